/*
 * Finishes hierarchical table metadata for JSON, XML and CSV input. The JSON and XML passes first
 * change each table's fields: JSON arrays with no fields and no nested tables get an added item
 * field, and XML fields that share a nested table's name are removed and replaced by a content
 * field. Every pass then calls SetKeysAndAliases, which gives tables and fields unique aliases
 * free of brackets and quotes, then names the primary and foreign key fields. The aliases of the
 * added fields are read only after that call. ForHeaders does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LormeNix.Parse.Data;
using LormeNix.Common.Utilities;

namespace LormeNix.Parse
{
    static class TableMetadataUtils
    {
        public static void ForJson(HierarchicalTableMetadata hTable, MetadataBuilderOptions metadataBuilderOptions)
        {
            List<HierarchicalTableMetadata> allTables = hTable.AllTables.ToList();
            // A JSON array table with no fields and no nested tables is treated as holding simple
            // items.
            foreach (HierarchicalTableMetadata table in allTables.Where(t => t.JsonIsArray && t.Fields.Count == 0 && t.NestedTables.Count == 0))
            {
                table.JsonArrayContainsSimpleItems = true;
            }
            foreach (HierarchicalTableMetadata table in allTables)
            {
                if (table.JsonArrayContainsSimpleItems)
                {
                    // The options' builder makes the name and is given the table's current field
                    // list.
                    string newFieldName =  metadataBuilderOptions.InternalJsonArrayItemFieldNameBuilder(table.Fields);
                    HierarchicalFieldMetadata newField = new HierarchicalFieldMetadata(newFieldName);
                    table.Fields.Add(newField);
                    table.JsonArrayItemFieldName = newFieldName;
                }
            }
            // Aliases have to exist before the added field's alias can be read in the next loop.
            SetKeysAndAliases(hTable);
            foreach (HierarchicalTableMetadata table in allTables)
            {
                if (table.JsonArrayContainsSimpleItems)
                {
                    string fieldName = table.JsonArrayItemFieldName;
                    // The lookup is by Name, which SetKeysAndAliases leaves unchanged; only Alias
                    // is set there.
                    string fieldAlias = table.Fields.Find(f => f.Name == fieldName).Alias;
                    table.JsonArrayItemFieldAlias = fieldAlias;
                }
            }
        }

        public static void ForHeaders(HierarchicalTableMetadata hTable, List<string> headerKeys)
        {
        }

        public static void ForXml(HierarchicalTableMetadata hTable, MetadataBuilderOptions metadataBuilderOptions)
        {
            foreach (HierarchicalTableMetadata table in hTable.AllTables)
            {
                foreach (HierarchicalTableMetadata nestedTable in table.NestedTables)
                {
                    // A field named like a nested table is removed, and that nested table is
                    // flagged so it gets its own content field below.
                    HierarchicalFieldMetadata fieldToRemove = table.Fields.FirstOrDefault(f => f.Name == nestedTable.Name);
                    if (fieldToRemove != null)
                    {
                        table.Fields.Remove(fieldToRemove);
                        nestedTable.XmlHasContent = true;
                    }
                }
            }

            // This loop runs after the first one ends, because the first loop sets XmlHasContent
            // on nested tables.
            foreach (HierarchicalTableMetadata table in hTable.AllTables)
            {
                if (table.XmlHasContent)
                {
                    string fieldName = metadataBuilderOptions.InternalXmlContentFieldNameBuilder(table.Fields);
                    table.XmlContentFieldName = fieldName;
                    HierarchicalFieldMetadata field = new HierarchicalFieldMetadata(fieldName);
                    table.Fields.Add(field);
                }
                // Duplicate field names in each table are renamed with the "_u{}" pattern, whether
                // or not the table got a content field.
                Unique.MakeUniqueNames(
                  table.Fields,
                  meta => meta.Name,
                  (meta, s) => { meta.Name = s; },
                  "_u{}"
                );
            }

            SetKeysAndAliases(hTable);

            // The content field's alias is available only now that SetKeysAndAliases has run.
            foreach (HierarchicalTableMetadata table in hTable.AllTables)
            {
                if (table.XmlHasContent)
                {
                    string fieldName = table.XmlContentFieldName;
                    string fieldAlias = table.Fields.Find(f => f.Name == fieldName).Alias;
                    table.XmlContentFieldAlias = fieldAlias;
                }
            }
        }

        public static void ForCsv(HierarchicalTableMetadata hTable, MetadataBuilderOptions metadataBuilderOptions)
        {
            // CSV tables need no field changes, only aliases and key names.
            SetKeysAndAliases(hTable);
        }

        private static void SetKeysAndAliases(HierarchicalTableMetadata hTable)
        {
            List<HierarchicalTableMetadata> allTables = hTable.AllTables.ToList();
            // Table aliases come from the names with brackets and quotes replaced, and are then
            // made unique across the whole tree.
            allTables.ForEach(t => t.Alias = ReplaceQvQuotes(t.Name));
            Unique.MakeUniqueNames(
              allTables,
              meta => meta.Alias,
              (meta, s) => { meta.Alias = s; },
              "_u{}"
            );
            // Field aliases are made unique across all tables, not per table. For example, two
            // tables that each have a field "id" cannot both keep the alias "id".
            List<HierarchicalFieldMetadata> fields = allTables.SelectMany(t => t.Fields).ToList();
            fields.ForEach(f => f.Alias = ReplaceQvQuotes(f.Name));
            Unique.MakeUniqueNames(
              fields,
              meta => meta.Alias,
              (meta, s) => { meta.Alias = s; },
              "_u{}"
            );
            InsertKeyFields(hTable);
        }

        private static void InsertKeyFields(HierarchicalTableMetadata hTable)
        {
            // Parents must be set before the traversal, which checks Parent to decide on a foreign
            // key.
            hTable.SetParent();
            // Generated key names are checked against the aliases in this list. Each new key field
            // is appended to it, so later keys avoid earlier ones too.
            List<HierarchicalFieldMetadata> fields = hTable.Expand(t => t.NestedTables).SelectMany(t => t.Fields).ToList();
            hTable.TreeForeach(t => t.NestedTables, table =>
            {
                string t_name = ReplaceQvQuotes(table.Name);
                // Only tables with a parent get a foreign key name. For example, a table "Item"
                // gets "__FK_Item" unless that is already taken.
                if (table.Parent != null)
                {
                    table.FkFieldName = Unique.MakeUniqueName("__FK_" + t_name, fields, f => f.Alias, "_u{}");
                    fields.Add(new HierarchicalFieldMetadata(table.FkFieldName));
                }
                // Only tables with nested tables get a primary key name, built as "__KEY_" plus
                // the cleaned name.
                if (table.NestedTables.Any())
                {
                    table.PkFieldName = Unique.MakeUniqueName("__KEY_" + t_name, fields, f => f.Alias, "_u{}");
                    fields.Add(new HierarchicalFieldMetadata(table.PkFieldName));
                }
            }, null);
        }

        private static string ReplaceQvQuotes(string input)
        {
            // Null, empty or whitespace input becomes "unknown" plus one underscore per original
            // character. For example, two spaces give "unknown__" and null gives "unknown".
            if (string.IsNullOrWhiteSpace(input))
            {
                input = "unknown" + new string('_', (input ?? string.Empty).Length);
            }
            // Each square bracket and double quote becomes an underscore. For example, "[a]"
            // becomes "_a_".
            return Regex.Replace(input, @"[\[\]""]", "_");
        }
    }
}
