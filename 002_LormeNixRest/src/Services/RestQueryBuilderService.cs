/*
 * Generates Qlik-style load-script text for a hierarchical REST table selection. Each build path
 * casts the table to HierarchicalTableInfo and turns the selected fields into a SelectionTree
 * through BuildSelectionTree, which assigns weights and PK/FK insertion flags.
 * BuildSelectStatement then renders that tree recursively as one nested SQL SELECT ... FROM
 * statement. Build also labels the statement's result as a master table, can wrap it in a paging
 * loop when the PaginationType connection property is Custom, writes one RESIDENT LOAD per node
 * that has selected fields, and finally drops the master table. BuildForPreview and BuildRaw reuse
 * the same tree and rendering with different flags for aliasing and auxiliary key columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Query;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Utils;
using LormeNix.Rest.Properties;

namespace LormeNix.Rest.Services
{

    /// <summary>
    /// Implements the query builder contract for REST sources; several members return fixed values
    /// or throw NotImplementedException.
    /// </summary>
    [Localizable(false)]
    public class RestQueryBuilderService : IQueryBuilderService
    {
        /// <summary>
        /// Shared name for the intermediate table: Build writes it as the label of the SQL
        /// statement, every LOAD reads RESIDENT from it and Build drops it at the end, so all three
        /// uses must agree.
        /// </summary>
        internal const string RestConnectorMasterTable = "RestConnectorMasterTable";

        /// <summary>
        /// Non-QDL output is laid out as an optional paging preamble, the master label, the SQL
        /// statement, an optional WITH CONNECTION clause, the terminator, an optional NEXT, then
        /// one LOAD per selected table and a DROP TABLE. With forQDL set, only "SQL SELECT ... ;"
        /// is produced.
        /// </summary>
        public string Build(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo,
            IEnumerable<string> objectQualifiers = null, bool forQDL = false, bool includeTableLabel = true, IConnectionProperties connectionProperties = null, string connectionName = null)
        {
            // The cast throws InvalidCastException for any TableInfo that is not a
            // HierarchicalTableInfo.
            var hTableInfo = (HierarchicalTableInfo)tableInfo;

            var selectionTree = BuildSelectionTree(hTableInfo, selectedFieldsInfo, forQDL);

            // Keeps only tree nodes with at least one selected field; these are the tables that
            // later get their own LOAD statement.
            var nodes = selectionTree.Expand(tree => tree.Nodes).Where(node => node.ToUseInLoad).ToArray();

            // With nothing selected the result is an empty string, so no label, SQL statement or
            // DROP TABLE is written.
            if (nodes.Length == 0)
            {
                return string.Empty;
            }

            var sb = new IndentedStringBuilder();

            // False when connectionProperties is null, which is the case for every call through
            // the explicit interface overload.
            bool customPaginationType = CheckIfPaginationTypeIsCustom(connectionProperties);

            if (!forQDL)
            {
                if (customPaginationType)
                {
                    // Writes a localized resource line ahead of the paging variables.
                    sb.AppendLine(LormeNix.Rest.Properties.LocalizableResourcesUI.RestQueryBuilderService_Build_TODO_Implement_the_logic_to_retrieve_the_total);
                    // total starts at 0, so the loop below runs exactly once (startAt = 0 to 0
                    // step 100) unless the generated script is edited.
                    sb.AppendLine("Let total = 0;");
                    sb.AppendLine();

                    sb.AppendLine("Let totalfetched = 0;");
                    sb.AppendLine("Let startAt = 0;");
                    sb.AppendLine("Let pageSize = 100;");
                    sb.AppendLine();

                    // Opens the paging loop; the SQL statement written below is its body, and NEXT
                    // startAt closes it.
                    sb.AppendLine("for startAt = 0 to total step pageSize");
                }

                // Label master table
                sb.AppendLine($@"{RestConnectorMasterTable}:");
            }

            // Build select statement
            sb.Append("SQL ");

            // forPreview false adds auxiliary PK/FK columns, and rawScript false lets fields take
            // their display aliases through BuildSelectFieldLine.
            BuildSelectStatement(sb, selectionTree, forQDL, false, false);

			// If QueryBuilder is used, add a WITH CONNECTION string to the script that would contain the initial URL so that it overrides the temporary URL defiend in the service
			if (customPaginationType && !forQDL)
			{
				sb.AppendLine();
				// connectionProperties is non-null here because customPaginationType needs it.
				// First throws InvalidOperationException when no property is named exactly "url"
				// (case-sensitive).
				sb.AppendFormat(@"WITH CONNECTION(Url ""{0}"")", connectionProperties.PropertiesList.First(prop => prop.Name == "url").Value);
			}

			// Terminates the SQL statement, after either the FROM clause or the WITH CONNECTION
			// clause.
			sb.AppendLine(";");

			if (customPaginationType && !forQDL)
            {
                // Writes a second localized resource line after the statement, inside the loop
                // body.
                sb.AppendLine(LormeNix.Rest.Properties.LocalizableResourcesUI.RestQueryBuilderService_Build_TODO__change_URL_included_in__WITH_CONNECTION);

                // Build the end of the for loop if the pagination type is custom.
                sb.AppendLine();
                // Written under the same condition as the loop header, so the for/NEXT pair always
                // stays balanced.
                sb.AppendLine("NEXT startAt;");
            }

            sb.AppendLine();

            if (!forQDL)
            {
                // Each LOAD reads from the master table. The statements come in the order the
                // flattened node list gives them.
                foreach (var node in nodes)
                {
                    var loadTable = BuildLoadStatement(node);
                    sb.AppendLine(loadTable);
                }

                // Dropped only after all LOAD statements, because each of them reads RESIDENT from
                // it.
                sb.AppendLine($"DROP TABLE {RestConnectorMasterTable};");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Forwards without connection properties, so calls through the interface never get the
        /// paging loop or the WITH CONNECTION clause.
        /// </summary>
        string IQueryBuilderService.Build(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers, bool forQDL, bool includeTableLabel)
        {
            return Build(sourceInfoMetadata, tableInfo, selectedFieldsInfo, objectQualifiers, forQDL, includeTableLabel);
        }

        /// <summary>
        /// Builds a LOAD field list for one table. Each selected field is written as "name" as
        /// "alias", taking the user alias first, then the table's alias for that field, then the
        /// field name itself. A WHERE clause then drops rows whose key is null.
        /// </summary>
        private static string BuildPrecedingLoadForQDL(List<SelectedFieldInfo> selectedFields, HierarchicalTableInfo qdlHTable)
        {
            // Build LOAD statement for top level table

            string result = "LOAD ";

            // ToDictionary throws ArgumentException if two fields share a FullName. The lookup
            // below throws KeyNotFoundException for a selected field that is not among the table's
            // fields.
            var aliases = qdlHTable.Fields.ToDictionary(f => f.FullName, f => f.Alias);

            if (qdlHTable.Parent != null)
            {
                var parentPkField = qdlHTable.Parent.PkFieldName;
                // Renames the FK column to the parent's PK name, so the loaded column carries the
                // same name as the parent's key.
                aliases[qdlHTable.FkFieldName] = parentPkField;
            }

            // Example: field "id" with no user alias and table alias "Id" gives a tab, then "id"
            // as "Id"; entries are joined by a comma and a newline.
            result += string.Join(", \n", selectedFields.Select(field => $"\t\"{field.FieldName}\" as \"{(!string.IsNullOrEmpty(field.UserAlias) ? field.UserAlias : (!string.IsNullOrEmpty(aliases[field.FieldName]) ? aliases[field.FieldName] : field.FieldName))}\""));

            // Filter all rows without primary key of the table

            if (qdlHTable.FkFieldName != null)
            {
                // The FK takes precedence over the PK as the filter column; when the table has
                // neither, no WHERE clause is added.
                result += $"\nWHERE NOT IsNull([{qdlHTable.FkFieldName}])";
            }
            else if (qdlHTable.PkFieldName != null)
            {
                result += $"\nWHERE NOT IsNull([{qdlHTable.PkFieldName}])";
            }

            result += ";\n\n";

            return result;
        }

        /// <summary>
        /// Returns only the SELECT ... FROM text, with no "SQL " prefix, terminator or LOAD
        /// statements. forPreview true leaves out auxiliary key columns, and the result is empty if
        /// the root node is not selectable.
        /// </summary>
        public string BuildForPreview(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null, int rowsToLoad = -1)
        {
            var hTableInfo = (HierarchicalTableInfo)tableInfo;

            var selectionTree = BuildSelectionTree(hTableInfo, selectedFieldsInfo, false);
            var sb = new IndentedStringBuilder();

            BuildSelectStatement(sb, selectionTree, false, true, false);

            return sb.ToString();

        }

        public string BuildLoadScriptSelect(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo,
            SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null)
        {
            // Any call throws NotImplementedException.
            throw new NotImplementedException();
        }

		public string BuildWithGeneratedLoad(IConnectionProperties connectionProperties, SourceInfoMetadata sourceInfoMetadata, IEnumerable<GenerateScriptSelectionInfo> generateScriptSelectionInfoList, string queryString, IList<QueryBuilderInfo> queryBuilderInfoList = null, bool forQDL = false)
        {
            // Any call throws NotImplementedException.
            throw new NotImplementedException();
        }

        /// <summary>
        /// This method is called for the old QDL version. In this version the script generation method is getFieldMetadata and so no script should be generated.
        /// </summary>
        public string BuildQueryDescriptorScript(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, GetFieldMetadataParameters parameters)
        {
            throw new NotImplementedException("BuildQueryDescriptorScript is not implemented for IQueryBuilderService");
        }

        /// <summary>
        /// Returns false for any connection properties.
        /// </summary>
        public bool ShowIncludeLoadStatement(IConnectionProperties connectionProperties)
        {
            return false;
        }

        /// <summary>
        /// Returns false; being virtual, a subclass can return a different default.
        /// </summary>
        public virtual bool IncludeLoadStatementDefault(IConnectionProperties connectionProperties)
        {
            return false;
        }

        /// <summary>
        /// This method should be false when a one-table script is returned.
        /// </summary>
        public bool UseTableNameAlias(IConnectionProperties connectionProperties)
        {
            // SQL SELECT ... FROM 'foo' becomes foo:LOAD ... FROM 'foo'
            return true;
        }

        /// <summary>
        /// Returns false for any connection properties.
        /// </summary>
        public bool GeneratesCustomLoadStatement(IConnectionProperties connectionProperties)
        {
            return false;
        }

        /// <summary>
        /// Builds a RAW Query Builder SQL statement.
        /// </summary>
        public string BuildRaw(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null, IConnectionProperties connectionProperties = null)
        {
            // forPreview true leaves out auxiliary key columns. rawScript true aliases each field
            // to its Name and uses the raw field names for the array-value and content options.
            // Output example: "SQL SELECT ... FROM JSON "root" QDL;" with no master label or LOAD
            // statements.
            var hTableInfo = (HierarchicalTableInfo)tableInfo;

            var selectionTree = BuildSelectionTree(hTableInfo, selectedFieldsInfo, false);

            var nodes = selectionTree.Expand(tree => tree.Nodes).Where(node => node.ToUseInLoad).ToArray();

            if (nodes.Length == 0)
            {
                return string.Empty;
            }

            var sb = new IndentedStringBuilder();

            // Build select statement
            sb.Append("SQL ");

            BuildSelectStatement(sb, selectionTree, false, true, true);

            sb.AppendLine(" QDL;");
            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Recursive renderer. It writes SELECT, this table's columns, each selectable child as a
        /// parenthesized sub-SELECT in the same column list, then the FROM clause with response
        /// type (root only), source options, table name, PK/FK markers and optional array-value or
        /// content alias options. It writes nothing when the node has zero weight and is not
        /// SelectAnyway.
        /// </summary>
        private void BuildSelectStatement(IndentedStringBuilder sb, SelectionTree selectionTree, bool forQDL, bool forPreview, bool rawScript)
        {
            if (!selectionTree.ToUseInSelect)
            {
                return;
            }

            sb.Append("SELECT ");
            // IndentUp and IndentDown bracket the column list, so each nesting level is indented
            // one step deeper.
            sb.IndentUp();

            bool hasPrevious = false;

            var hTableInfo = selectionTree.Table;

            // Filter available fields
            var fieldsToSelect = hTableInfo.Fields.Where(f => selectionTree.SelectedFields.Select(selectedField => selectedField.FieldName).Contains(f.FullName)).ToList();

            // Add auxiliary fields
            if (!forPreview && !selectionTree.SelectAnyway)
            {
                // The FK column is added unless the user selected it, so child rows can be related
                // to their parent. The created field's alias equals its name, so no AS is written
                // for it.
                if (selectionTree.Table.FkFieldName != null && !selectionTree.SelectedFields.Any(f => f.FieldName == selectionTree.Table.FkFieldName))
                {
                    fieldsToSelect.Add(new FieldInfo(selectionTree.Table.FkFieldName, "", "string", null) { Alias = selectionTree.Table.FkFieldName });
                }

                // The PK column is added in the same way. Preview and SelectAnyway nodes skip both
                // additions.
                if (selectionTree.Table.PkFieldName != null && !selectionTree.SelectedFields.Any(f => f.FieldName == selectionTree.Table.PkFieldName))
                {
                    fieldsToSelect.Add(new FieldInfo(selectionTree.Table.PkFieldName, "", "string", null) { Alias = selectionTree.Table.PkFieldName });
                }
            }

            string nextLineFormat;

            foreach (var field in fieldsToSelect)
            {
                // Key fields never get an AS in non-raw mode, so their column names stay the same
                // as the names given in the PK and FK markers.
                var isKeyField = field.FullName == hTableInfo.PkFieldName || field.FullName == hTableInfo.FkFieldName;

                // The separator is written at the end of the previous line: the first field gets
                // only a line break, and later ones get "," plus a line break. This gives SELECT,
                // then "a",, then "b" on separate lines.
                nextLineFormat = hasPrevious
                    ? ","
                    : "";

                sb.AppendLine(nextLineFormat);

                var fieldStr = rawScript
                    ? BuildRawSelectFieldLine(field)
                    : BuildSelectFieldLine(field, forQDL, isKeyField);

                sb.Append(fieldStr);

                hasPrevious = true;
            }

            // Only children with weight or SelectAnyway are nested. The same filter guarantees the
            // recursive call below writes a statement inside the parentheses.
            foreach (SelectionTree node in selectionTree.Nodes.Where(node => node.ToUseInSelect))
            {
                nextLineFormat = hasPrevious
                    ? ","
                    : "";

                sb.AppendLine(nextLineFormat);
                sb.Append("(");
                BuildSelectStatement(sb, node, forQDL, forPreview, rawScript);
                sb.Append(")");

                hasPrevious = true;
            }

            sb.IndentDown();
            sb.AppendLine();

            sb.Append("FROM ");

            // Only the root carries the response type keyword (for example JSON); nested levels go
            // straight to options and table name.
            if (hTableInfo.Parent == null)
            {
                // Add the response type of the root
                sb.Append(hTableInfo.GetCustomProperty("responseType").ToString());
                sb.Append(" ");
            }

            // Any source options come before the quoted table name.
            AppendSourceOptions(sb, hTableInfo);

            // Source of rows
            sb.AppendFormat(@"""{0}""", ScriptSupport.Encode(hTableInfo.TableName));

            // Flags set by BuildSelectionTree, for example FROM JSON "root" PK "id".
            if (selectionTree.InsertPk)
            {
                sb.AppendFormat(@" PK ""{0}""", ScriptSupport.Encode(hTableInfo.PkFieldName));
            }

            if (selectionTree.InsertFk)
            {
                sb.AppendFormat(@" FK ""{0}""", ScriptSupport.Encode(hTableInfo.FkFieldName));
            }
            // The option is written only when the table defines an array-value alias and its
            // array-value field is among the selected fields. QDL and raw scripts name the raw
            // field; other scripts use the alias.
            if (hTableInfo.CustomProperties.ContainsKey("ArrayValueFieldAlias"))
            {
                var arrayValueFieldName = (string)hTableInfo.CustomProperties["ArrayValueFieldName"];
                if (selectionTree.SelectedFields.Exists(f => f.FieldName == arrayValueFieldName))
                {
                    var arrayValueFieldAlias = (string)hTableInfo.CustomProperties["ArrayValueFieldAlias"];

                    sb.AppendFormat(@" ArrayValueAlias ""{0}""", ScriptSupport.Encode(forQDL || rawScript ? arrayValueFieldName : arrayValueFieldAlias));
                }
            }

            // Same pattern as the array-value option, for the content field.
            if (hTableInfo.CustomProperties.ContainsKey("ContentFieldAlias"))
            {
                var xmlContentFieldName = (string)hTableInfo.CustomProperties["ContentFieldName"];
                if (selectionTree.SelectedFields.Exists(f => f.FieldName == xmlContentFieldName))
                {
                    var xmlContentFieldAlias = (string)hTableInfo.CustomProperties["ContentFieldAlias"];

                    sb.AppendFormat(@" ContentFieldAlias ""{0}""", ScriptSupport.Encode(forQDL || rawScript ? xmlContentFieldName : xmlContentFieldAlias));
                }
            }
        }

        /// <summary>
        /// Writes a parenthesized option list only for tables flagged hasSourceOptions. CSV gets
        /// header on/off plus encoded delimiter and quote; JSON gets the wrap value as stored. Any
        /// other response type writes nothing.
        /// </summary>
        private static void AppendSourceOptions(IndentedStringBuilder sb, HierarchicalTableInfo hTable)
        {
            if (!hTable.CustomProperties.GetBooleanValue("hasSourceOptions", false))
            {
                return;
            }

            // The response type is read from the root table, so the walk goes up to the node
            // without a parent.
            var root = hTable;
            while (root.Parent != null)
            {
                root = root.Parent;
            }

            var responseType = root.GetCustomProperty("responseType").ToString();

            if (responseType == "CSV")
            {
                sb.AppendFormat("(header {0}, delimiter \"{1}\", quote \"{2}\") ",
                    hTable.CustomProperties.GetBooleanValue("csvHasHeader", false) ? "on" : "off",
                    ScriptSupport.Encode(SourceOptions.GetCsvDelimiter(hTable.CustomProperties)),
                    ScriptSupport.Encode(SourceOptions.GetCsvQuote(hTable.CustomProperties)));
            }
            else if (responseType == "JSON")
            {
                sb.AppendFormat("(wrap {0}) ", hTable.GetCustomProperty("wrap"));
            }
        }

        /// <summary>
        /// AS is added only when the alias is non-empty and differs from FullName, outside QDL, and
        /// not for key fields. Example: FullName "user/name" with Alias "name" gives "user/name" AS
        /// "name", with Encode applied to both.
        /// </summary>
        private static string BuildSelectFieldLine(FieldInfo field, bool forQDL, bool isKeyField)
        {
            // Skip using AS on key fields and QDL
            var useAs = field.FullName != field.Alias && !string.IsNullOrEmpty(field.Alias) && !forQDL && !isKeyField;

            var result = $@"""{ScriptSupport.Encode(field.FullName)}""";

            if (useAs)
            {
                result += $@" AS ""{ScriptSupport.Encode(field.Alias)}""";
            }
            return result;
        }

        private static string BuildRawSelectFieldLine(FieldInfo field)
        {
            // Raw scripts alias to the field's Name instead of its Alias, and only when Name
            // differs from FullName.
            var useAs = field.FullName != field.Name;

            var result = $@"""{ScriptSupport.Encode(field.FullName)}""";

            if (useAs)
            {
                result += $@" AS ""{ScriptSupport.Encode(field.Name)}""";
            }

            return result;
        }

        /// <summary>
        /// A user alias always wins. Otherwise only the FK is renamed, to the parent PK name that
        /// BuildLoadStatement stored in its Alias. The source column is Name for the FK or for
        /// alias-less fields, and Alias otherwise. Example: FK Name "parentId" with Alias "id"
        /// gives [parentId] AS [id].
        /// </summary>
        private static string BuildLoadFieldLine(FieldInfo field, bool isFk, string userAlias)
        {
            string alias = null;
            bool useAs = false;

            // FK or relating PK is renamed to differentiate with an existing column.
            if (!string.IsNullOrEmpty(userAlias))
            {
                alias = userAlias;
                useAs = true;
            }
            else if (isFk)
            {
                alias = field.Alias;
                useAs = true;
            }

            var fieldNameEscaped = string.IsNullOrEmpty(field.Alias) | isFk ? field.Name : field.Alias;

            return useAs ? $@"[{fieldNameEscaped}] AS [{alias}]" : $@"[{fieldNameEscaped}]";
        }

        /// <summary>
        /// Builds the LOAD statement for a table
        /// </summary>
        private string BuildLoadStatement(SelectionTree selectionTree)
        {
            // Labels the table in the script
            var sb = new StringBuilder();
            var hTable = selectionTree.Table;

            // The table alias labels the LOAD, so each selected table gets its own named table in
            // the script.
            sb.AppendLine($"[{hTable.Alias}]:");

            sb.Append($"LOAD");

            // Filter available fields
            var fieldsToSelect = hTable.Fields.Where(f => selectionTree.SelectedFields.Select(selectedField => selectedField.FieldName).Contains(f.FullName)).ToList();


            FieldInfo fkField = null;

            if (selectionTree.InsertFk)
            {
                // Only an FK the user selected is found here; auxiliary FK columns added in the
                // SELECT are not in this list.
                fkField = fieldsToSelect.Find(f => f.FullName == hTable.FkFieldName);
                if (fkField != null)
                {
                    // The assignment is made on the FieldInfo held in hTable.Fields, so the parent
                    // PK name stays as that field's Alias after this call.
                    fkField.Alias = hTable.Parent.PkFieldName;
                }
            }

            // Code the FK name so that it'd match its PK on the parent level
            bool hasPrevious = false;
            foreach (var field in fieldsToSelect)
            {
                if (hasPrevious)
                {
                    sb.AppendLine(",");
                }

                string userAlias = null;
                // Matches by FullName and takes the first entry if the same field was selected
                // twice.
                var selectedField = selectionTree.SelectedFields.FirstOrDefault(sf => sf.FieldName == field.FullName);
                if (selectedField != null)
                {
                    userAlias = selectedField.UserAlias;
                }

                // The reference comparison marks exactly the FK instance found above, not another
                // field with the same name.
                var fieldStr = "\t" + BuildLoadFieldLine(field, ReferenceEquals(field, fkField), userAlias);

                sb.Append(fieldStr);

                hasPrevious = true;
            }


            // Link to the master table and exclude mismatches
            sb.AppendLine();

            // not using the [ ] escaping for the Master table because it can cause issues in the nested tables
            sb.AppendFormat("RESIDENT {0}", RestConnectorMasterTable);
            // Keeps only master rows where this level's key is set, using the FK when both flags
            // are set.
            if (selectionTree.InsertFk || selectionTree.InsertPk)
            {
                sb.AppendLine();
                var field = selectionTree.InsertFk ? hTable.FkFieldName : hTable.PkFieldName;
                sb.AppendFormat("WHERE NOT IsNull([{0}])", field);
            }

            sb.AppendLine(";");
            sb.AppendLine();
            return sb.ToString();
        }

        /// <summary>
        /// Mirrors the selected-field tree as SelectionTree nodes, matching each node's TableKey
        /// against the root table and its nested tables. It then weights nodes, sets PK/FK
        /// insertion flags and, for XML responses, marks field-less children of weighted nodes. On
        /// failure it logs the inputs and its progress, then rethrows.
        /// </summary>
        private SelectionTree BuildSelectionTree(HierarchicalTableInfo hTableInfo, SelectedFieldsInfo selectedFieldsInfo, bool forQDL)
        {

            IEnumerable<HierarchicalTableInfo> allTables = null;
            SelectionTree selectionTree = null;
            // These progress flags only feed the failure log, showing which stage had completed.
            var weightSet = false;
            var attributeSet = false;
            IEnumerable<SelectionTree> allNodes = new List<SelectionTree>();

            try
            {
                allTables = hTableInfo.Expand(t => t.NestedTables); // Nested tables
                // FirstOrDefault leaves Table null when no table has the selected key; later steps
                // read Table without checking.
                selectionTree = selectedFieldsInfo.DeepConvert(sfi => sfi.NestedTables, sfi => new SelectionTree
                {
                    Table = allTables.FirstOrDefault(t => t.Key == sfi.TableKey),
                    SelectedFields = sfi.SelectedFieldFullNames.ToList()
                }, (tree, trees) => tree.Nodes = trees.ToList());

                // Parent links are set here because the weight and flag walks below climb from
                // each node to the root.
                selectionTree.TreeForeach(tree => tree.Nodes, node => node.Nodes.ForEach(nested => nested.Parent = node));

                allNodes = selectionTree.Expand(st => st.Nodes);

                // Weigh: 
                // 1. Main table should have the highest weight
                // 2. Children nodes should have less weight than the parent
                // 3. Children with usable attributes should weight more than children without attributes
                // 4. Tables with no attributes and just children should have weight only if they are required for upper levels to draw a connection

                foreach (SelectionTree focus in allNodes.Where(node => node.HasFields))
                {
                    SelectionTree focusClosure = focus;
                    do
                    {
                        // Each node with fields adds one to itself and every ancestor, so a node's
                        // weight counts the field-bearing nodes in its subtree. Example: root
                        // without fields, child A and grandchild B with fields gives B=1, A=2,
                        // root=2.
                        focusClosure.Weight++;
                        focusClosure = focusClosure.Parent;
                    } while (focusClosure != null);
                }
                weightSet = true;

                // Do it for each node containing attributes
                foreach (SelectionTree focus in allNodes.Where(node => node.HasFields))
                {

                    for (SelectionTree node = focus; node != null; node = node.Parent)
                    {
                        // A node that already has InsertFk was reached by an earlier walk, which
                        // also handled every ancestor above it, so climbing stops.
                        if (node.InsertFk)
                        {
                            break;
                        }

                        if (node.Table.PkFieldName != null)
                        {
                            // Every node on the path to a field-bearing node gets its PK (and FK
                            // below) marker, so the nesting levels can be joined.
                            node.InsertPk = true;
                        }

                        if (node.Table.FkFieldName != null)
                        {
                            node.InsertFk = true;
                        }
                    }
                }
                attributeSet = true;

                // Select base objects that may have no attributes of their own (e.g., Entities or XML/JSON Array base elements) so that FK/PK will be inserted up the chain, if those objects have children with attributes.
                if (hTableInfo.CustomProperties.GetStringValue("responseType", null) == "XML")
                {
                    // Only for XML roots: direct children of weighted nodes that have no selected
                    // fields are rendered in the SELECT anyway. They get no auxiliary keys and no
                    // LOAD.
                    foreach (SelectionTree childWithAttributes in allNodes.Where(n => n.Weight > 0))
                    {
                        foreach (SelectionTree root in childWithAttributes.Nodes.Where(n => n.SelectedFields.Count == 0))
                        {
                            root.SelectAnyway = true;
                        }
                    }
                }

                return selectionTree;
            }
            catch (Exception ex)
            {
                // Logged at Info level. throw; then rethrows the same exception with its original
                // stack trace.
                RestLogger.Info($"BuildSelectionTree failed with exception '{ex.Message}', input parameters: " +
                    $"hTableInfo={Log(hTableInfo)}, selectedFieldsInfo={Log(selectedFieldsInfo)}, forQDL={forQDL}. " +
                    $"Internal logic: allTables={allTables != null}, selectionTree={selectionTree != null}, weightSet={weightSet}, attributeSet={attributeSet}, allNodes={Log(allNodes)}");

                throw;
            }
        }

        /// <summary>
        /// Flattens the nodes into one bracketed line for the failure log; null tables show as
        /// empty values.
        /// </summary>
        private string Log(IEnumerable<SelectionTree> allNodes)
        {
            var sb = new StringBuilder();

            sb.Append("[");
            foreach (SelectionTree tree in allNodes)
            {
                sb.Append($"{{HasFields='{tree.HasFields}', TableKey='{tree.Table?.Key}', TableName='{tree.Table?.TableName}', " +
                          $"PkFieldName='{tree.Table?.PkFieldName}', FkFieldName='{tree.Table?.FkFieldName}', Weight='{tree.Weight}', Parent='{tree.Table?.Parent?.Key}'}}");
            }

            sb.Append("]");

            return sb.ToString();
        }

        /// <summary>
        /// Recurses into nested tables, so the whole table hierarchy appears in one log line.
        /// </summary>
        private string Log(HierarchicalTableInfo tableInfo)
        {
            var sb = new StringBuilder();

            sb.Append($"[Key='{tableInfo.Key}', TableName='{tableInfo.TableName}', " +
                $"TableQualifiers='{string.Join(",", tableInfo.TableQualifiers)}', Alias='{tableInfo.Alias}', PkFieldName='{tableInfo.PkFieldName}', " +
                $"FkFieldName='{tableInfo.FkFieldName}', CustomPropertiesCount='{tableInfo.CustomProperties?.Count}', NestedTables={{");

            if (tableInfo.NestedTables != null)
            {
                foreach (var childTable in tableInfo.NestedTables)
                {
                    sb.Append(Log(childTable) + ", ");
                }
            }

            sb.Append("}]");

            return sb.ToString();
        }

        /// <summary>
        /// Logs only the count of selected field names per level, recursing into nested selections.
        /// </summary>
        private string Log(SelectedFieldsInfo fieldsInfo)
        {
            var sb = new StringBuilder();

            sb.Append($"[TableKey='{fieldsInfo.TableKey}', SelectedFieldFullNames='{fieldsInfo.SelectedFieldFullNames?.Count}', NestedTables={{");

            if (fieldsInfo.NestedTables != null)
            {
                foreach (var childTable in fieldsInfo.NestedTables)
                {
                    sb.Append(Log(childTable) + ", ");
                }
            }

            sb.Append("}]");

            return sb.ToString();
        }

        /// <summary>
        /// One node per table in the selection, carrying its selected fields, computed weight, key
        /// flags and parent link.
        /// </summary>
        [DebuggerDisplay("{Table.TableName}")]
        private class SelectionTree
        {
            public HierarchicalTableInfo Table { get; set; }
            /// <summary>
            /// Only tables with their own selected fields get a LOAD statement.
            /// </summary>
            public bool ToUseInLoad { get { return HasFields; } }

            /// <summary>
            /// Tables appear in the SELECT when some descendant or the node itself has fields, or
            /// when forced by the XML rule.
            /// </summary>
            public bool ToUseInSelect { get { return Weight > 0 || SelectAnyway; } }
            public bool InsertPk { get; set; }
            public bool InsertFk { get; set; }
            public List<SelectionTree> Nodes { get; set; }
            /// <summary>
            /// Number of field-bearing nodes in this subtree, set by BuildSelectionTree.
            /// </summary>
            public int Weight { get; set; } = 0;
            /// <summary>
            /// Set only by the XML rule; it also stops auxiliary key columns from being added for
            /// this node.
            /// </summary>
            public bool SelectAnyway { get; set; } = false;
            public SelectionTree Parent { get; set; }

            public List<SelectedFieldInfo> SelectedFields { get; set; }
            public bool HasFields => SelectedFields != null && SelectedFields.Any();

            public SelectionTree()
            {
                SelectedFields = new List<SelectedFieldInfo>();
            }

            public SelectionTree(HierarchicalTableInfo table) : this()
            {
                Table = table;
            }
        }

		/// <summary>
		/// Checks if the user wishes to force-fetch all the pages of data (pagination type: Custom)
		/// </summary>
		/// <param name="connectionProperties">All the REST properties used to build the query script.</param>
		/// <returns></returns>
		private bool CheckIfPaginationTypeIsCustom(IConnectionProperties connectionProperties)
        {
            // The value must equal "Custom" exactly (ordinal, case-sensitive). A missing property
            // list or PaginationType entry gives false.
            bool isPaginationCustom = false;

            if (connectionProperties != null)
            {
                var paginationTypeProperty = connectionProperties.PropertiesList.FirstOrDefault(prop => prop.Name == "PaginationType");

                if (paginationTypeProperty != null && paginationTypeProperty.Value == "Custom")
                {
                    isPaginationCustom = true;
                }
            }

            return isPaginationCustom;
        }

        public string OverridePropertiesForScript(string query, IConnectionProperties connectionProperties, IList<Property> propertiesToOverride)
        {
            // The query is returned unchanged whatever properties are given.
            return query;
        }
    }
}
