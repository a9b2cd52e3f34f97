/*
 * Defines the REST-side table metadata tree and the containers for parsed data. FieldMetadata and
 * RestTableMetadata convert to and from the parse library's hierarchical metadata types.
 * RestDataTable and HDataRow hold rows together with nested child tables; they can assign primary
 * and foreign keys through a key cache and flatten rows into dictionaries. SourceOptions reads the
 * response type and CSV settings from custom parameters, resolves "custom" delimiter and quote
 * choices, and writes them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeNix.Parse;
using LormeNix.Parse.Data;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;

namespace LormeNix.Rest.Parser
{
  [System.Diagnostics.DebuggerDisplay("{Name} ({FullName}) ({Alias})")]
  public class FieldMetadata
  {
    /// <summary>
    /// FullName falls back to Name until it is set explicitly; HasFullName reports whether it was.
    /// </summary>
    public string FullName { get => _fullName ?? _name; set => _fullName = value; }

    public string Name { get => _name; set => _name = value; }

    /// <summary>
    /// Alias falls back to Name, and setting null restores that fallback. For example, new
    /// FieldMetadata("id") has Alias "id" but HasAlias false.
    /// </summary>
    public string Alias { get => _alias ?? _name; set => _alias = value; }

    public bool HasAlias => _alias != null;

    public bool HasFullName => _fullName != null;

    public bool IsInternalUsage { get; set; }
    public bool IsPaginationField { get; set; }
    public bool IsKey { get; set; }

    private string _alias;
    private string _name;
    private string _fullName;


    public FieldMetadata(string name)
      : this(name, null)
    {

    }

    public FieldMetadata(string name, string alias)
    {
      Name = name;
      Alias = alias;
    }

    /// <summary>
    /// Only the three names are copied, so IsInternalUsage, IsPaginationField and IsKey start false
    /// here.
    /// </summary>
    public FieldMetadata(HierarchicalFieldMetadata hField)
    {
      Name = hField.Name;
      Alias = hField.Alias;
      FullName = hField.FullName;
    }

    public HierarchicalFieldMetadata ToHFieldMetadata()
    {
      // Alias and FullName are read through their getters, so unset values reach the hierarchical
      // field as Name rather than null.
      return new HierarchicalFieldMetadata(Name, Alias)
      {
        FullName = FullName,
        IsInternalUsage = IsInternalUsage,
        IsPaginationField = IsPaginationField,
        IsKey = IsKey,
      };
    }
  }

  [System.Diagnostics.DebuggerDisplay("{Name} ({Fields.Count} fields, {NestedTables.Count} nested tables)")]
  public class RestTableMetadata
  {
    public bool IsInternalUsage { get; set; }

    public string Name { get; set; }

    public string Alias { get; set; }

    public List<FieldMetadata> Fields { get; set; }

    public List<RestTableMetadata> NestedTables { get; set; }

    public RestTableMetadata Parent { get; set; }

    public string PkFieldName { get; set; }

    public string FkFieldName { get; set; }

    public bool XmlHasContent { get; set; }
    public string XmlContentFieldName { get; set; }
    public string XmlContentFieldAlias { get; set; }

    public bool JsonWrap { get; set; }
    public bool JsonArrayContainsSimpleValues { get; set; }
    public string JsonArrayItemFieldName { get; set; }
    public string JsonArrayValueFieldAlias { get; set; }

    public bool HasSourceOptions { get; set; }

    /// <param name="tableName">The name of the table</param>
    public RestTableMetadata(string tableName)
      : this(tableName, tableName)
    {
    }

    /// <param name="tableName">The name of the table</param>
    /// <param name="alias">The table alias</param>
    public RestTableMetadata(string tableName, string alias)
    {
      Name = tableName;
      Alias = alias;

      Fields = new List<FieldMetadata>();
      NestedTables = new List<RestTableMetadata>();
    }

    public bool ForQDL { get; set; }

    public RestTableMetadata[] AllTables
    {
      get
      {
        return this.Expand(t => t.NestedTables).ToArray();
      }
    }

    public SourceType SourceType { get; set; }

    public SourceOptions SourceOptions { get; set; }

    /// <summary>
    /// Nested tables are converted recursively, but Parent stays null until SetParent is called.
    /// IsInternalUsage, XmlHasContent and JsonArrayContainsSimpleValues are not copied.
    /// </summary>
    public RestTableMetadata(HierarchicalTableMetadata hTable)
    {
      Name = hTable.Name;
      Alias = hTable.Alias;
      FkFieldName = hTable.FkFieldName;
      PkFieldName = hTable.PkFieldName;

      XmlContentFieldAlias = hTable.XmlContentFieldAlias;
      XmlContentFieldName = hTable.XmlContentFieldName;
      JsonArrayItemFieldName = hTable.JsonArrayItemFieldName;
      JsonArrayValueFieldAlias = hTable.JsonArrayItemFieldAlias;
      JsonWrap = hTable.JsonWrap;
      HasSourceOptions = hTable.HasSourceOptions;

      Fields = new List<FieldMetadata>(hTable.Fields.Select(f => new FieldMetadata(f)));
      NestedTables = new List<RestTableMetadata>(hTable.NestedTables.Select(t => new RestTableMetadata(t)));
    }

    /// <summary>
    /// Sets each nested table's Parent to the table that lists it; the constructors never set
    /// Parent.
    /// </summary>
    public void SetParent()
    {
      this.TreeForeach(t => t.NestedTables, t =>
        t.NestedTables.ForEach(nt =>
        {
          nt.Parent = t;
        }));
    }

    /// <summary>
    /// The internal copy calls ToHTableMetadata for each nested table, so parent links are set on
    /// every subtree as well as on this root.
    /// </summary>
    public HierarchicalTableMetadata ToHTableMetadata()
    {
      var hTable = ToHierarchicalTableMetadataInternal();

      hTable.SetParent();

      return hTable;
    }

    private HierarchicalTableMetadata ToHierarchicalTableMetadataInternal()
    {
      return new HierarchicalTableMetadata(Name, Alias)
      {
        FkFieldName = FkFieldName,
        PkFieldName = PkFieldName,

        XmlContentFieldAlias = XmlContentFieldAlias,
        XmlContentFieldName = XmlContentFieldName,
        JsonArrayItemFieldName = JsonArrayItemFieldName,
        JsonArrayItemFieldAlias = JsonArrayValueFieldAlias,
        JsonWrap = JsonWrap,
        HasSourceOptions = HasSourceOptions,

        Fields = new List<HierarchicalFieldMetadata>(Fields.Select(f => f.ToHFieldMetadata())),

        NestedTables = new List<HierarchicalTableMetadata>(NestedTables.Select(t => t.ToHTableMetadata())),

        IsInternalUsage = IsInternalUsage,
      };
    }
  }
    
  public class RestDataTable
  {
    public string Name
    {
      get
      {
        return Metadata.Name;
      }
    }

    public RestTableMetadata Metadata { get; private set; }

    public List<HDataRow> Rows { get; private set; }

    public RestDataTable(RestTableMetadata metadata)
    {
      Metadata = metadata;
      Rows = new List<HDataRow>();
    }
    
    /// <summary>
    /// Each row may expand into several dictionaries; the results are concatenated in row order.
    /// </summary>
    public Dictionary<string, string>[] Flat()
    {
      return Rows.SelectMany(row => row.Flat()).ToArray();
    }

    /// <summary>
    /// For each row: when a PK name exists, a new key is written to the row and into the FK field
    /// of every direct child row. Then each child table is recursed into for its own keys. For
    /// example, with PK "oid" and child FK "oid_fk", key 5 goes to row["oid"] and to each child's
    /// "oid_fk". Child tables are still recursed into when this table has no PK name.
    /// </summary>
    public void GenerateKeys(IKeyCache keyCache)
    {
      foreach (var row in Rows)
      {
        if (!string.IsNullOrEmpty(Metadata.PkFieldName))
        {
          var key = keyCache.GetNew(Metadata.PkFieldName);

          row.SimpleFields[Metadata.PkFieldName] = key;

          foreach (var childTable in row.TableFields.Values)
          {
            foreach (var childRow in childTable.Rows)
            {
              childRow.SimpleFields[childTable.Metadata.FkFieldName] = key;
            }
          }
        }

        foreach (var childTable in row.TableFields.Values)
        {
          childTable.GenerateKeys(keyCache);
        }
      }
    }
  }

  public class HDataRow
  {
    public Dictionary<string, string> SimpleFields { get; private set; }

    public Dictionary<string, RestDataTable> TableFields { get; private set; }

    public HDataRow()
    {
      SimpleFields = new Dictionary<string, string>();
      TableFields = new Dictionary<string, RestDataTable>();
    }

    public HDataRow(Dictionary<string, string> simpleFields)
    {
      SimpleFields = simpleFields;
      TableFields = new Dictionary<string, RestDataTable>();
    }

    /// <summary>
    /// The row count is the longest child flattening, or at least 1. Simple fields go only into the
    /// first row, and the i-th flat row of each child table merges into row i, with later child
    /// tables overwriting equal keys. For example, child A with 3 rows and child B with 1 row give
    /// 3 rows: row 0 holds the simple fields plus A[0] and B[0], and rows 1 and 2 hold only A's
    /// rows.
    /// </summary>
    public IEnumerable<Dictionary<string, string>> Flat()
    {
      var childRows = TableFields.Select(t => t.Value.Flat()).ToArray();
      // DefaultIfEmpty(0) keeps Max from throwing when there are no child tables.
      var rows = new Dictionary<string, string>[Math.Max(1, childRows.Select(list => list.Length).DefaultIfEmpty(0).Max())];

      {
        for (var i = 0; i < rows.Length; i++)
        {
          rows[i] = new Dictionary<string, string>();
        }
      }

      #region copy data

      {
        var rowIndex = 0;
        foreach (var kVal in SimpleFields)
        {
          // rowIndex stays 0 here, so every simple field lands in the first row.
          rows[rowIndex][kVal.Key] = kVal.Value;
        }

        foreach (var cRows in childRows)
        {
          rowIndex = 0;

          foreach (var cRow in cRows)
          {
            foreach (var kVal in cRow)
            {
              rows[rowIndex][kVal.Key] = kVal.Value;
            }

            rowIndex++;
          }
        }
      }
      #endregion

      return rows;
    }
  }

  public class SourceOptions
  {
    public string ResponseType { get; set; }
    public bool CsvHasHeader { get; set; }
    public string CsvDelimiter { get; set; }
    public string CsvQuote { get; set; }
    public bool IncludeHttpResponseHeader { get; set; }

    /// <summary>
    /// The CSV settings and the stored raw selections keep their default values.
    /// </summary>
    public SourceOptions(string responseType)
    {
      this.ResponseType = responseType;
    }

    /// <summary>
    /// A value of "custom" selects the matching custom value. For example, csvDelimiter "custom"
    /// with csvCustomDelimiter ";" gives CsvDelimiter ";". The raw inputs are kept for
    /// GetTableMetadata.
    /// </summary>
    public SourceOptions(string responseType, bool csvHasHeader, string csvDelimiter, string csvCustomDelimiter, string csvQuote, string csvCustomQuote)
    {
      this.ResponseType = responseType;
      CsvHasHeader = csvHasHeader;
      initialCsvDelimiter = csvDelimiter;
      initialCsvCustomDelimiter = csvCustomDelimiter;
      CsvDelimiter = initialCsvDelimiter == "custom" ? initialCsvCustomDelimiter : initialCsvDelimiter;
      initialCsvQuote = csvQuote;
      initialCsvCustomQuote = csvCustomQuote;
      CsvQuote = initialCsvQuote == "custom" ? initialCsvCustomQuote : initialCsvQuote;
    }

    public static SourceOptions CreateFromTableMetadata(GetTableMetadataParameters parameters)
    {
      return CreateFromCustomParameters(parameters.CustomParameters);
    }

    public static SourceOptions CreateFromCustomParameters(CustomParametersDictionary parameters)
    {
      return new SourceOptions(
        parameters.GetStringValue("responseType"),
        parameters.GetBooleanValue("csvHasHeader"),
        parameters.GetStringValue("csvDelimiter"), parameters.GetStringValue("csvCustomDelimiter"),
        parameters.GetStringValue("csvQuote"), parameters.GetStringValue("csvCustomQuote"))
      {
        IncludeHttpResponseHeader = parameters.GetBooleanValue("includeHttpResponseHeader"),
      };
    }

    public static string GetCsvQuote(CustomParametersDictionary parameters)
    {
      return CreateFromCustomParameters(parameters).CsvQuote;
    }

    public static string GetCsvDelimiter(CustomParametersDictionary parameters)
    {
      return CreateFromCustomParameters(parameters).CsvDelimiter;
    }

    /// <summary>
    /// Writes the raw selections back first, then puts the current effective value into whichever
    /// slot was selected. A changed CsvDelimiter therefore lands in csvCustomDelimiter when
    /// "custom" was chosen, and in csvDelimiter otherwise; quotes work the same way.
    /// </summary>
    public CustomParametersDictionary GetTableMetadata()
    {
      var dict = new CustomParametersDictionary();

      dict["responseType"] = ResponseType;
      dict["csvHasHeader"] = CsvHasHeader;
      dict["includeHttpResponseHeader"] = IncludeHttpResponseHeader;
      dict["csvDelimiter"] = initialCsvDelimiter;
      dict["csvCustomDelimiter"] = initialCsvCustomDelimiter;

      if (initialCsvDelimiter == "custom")
      {
        dict["csvCustomDelimiter"] = CsvDelimiter;
      }
      else
      {
        dict["csvDelimiter"] = CsvDelimiter;
      }

      dict["csvQuote"] = initialCsvQuote;
      dict["csvCustomQuote"] = initialCsvCustomQuote;

      if (initialCsvQuote == "custom")
      {
        dict["csvCustomQuote"] = CsvQuote;
      }
      else
      {
        dict["csvQuote"] = CsvQuote;
      }

      return dict;
    }

    private readonly string initialCsvDelimiter;
    private readonly string initialCsvCustomDelimiter;
    private readonly string initialCsvQuote;
    private readonly string initialCsvCustomQuote;
  }
}
