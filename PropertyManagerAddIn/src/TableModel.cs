/*
 * Holds the data a property read produces and an edit targets. A ReadResult lists the property
 * names found per scope and one TableRowInfo per file, configuration and cut-list item; each row
 * maps property names to immutable CellValue objects. A PropertyTarget names one property of one
 * file and scope and finds the rows it affects with AppliesTo; Identity and SourceKey give it
 * stable keys.
 */
using System.Collections.Generic;

namespace PropertyManagerAddIn
{
    /// <summary>
    /// One property value: its expression, its evaluated value, whether it is
    /// linked, and the <see cref="Scope"/> that produced it.
    /// </summary>
    public sealed class CellValue
    {
        public CellValue(string expression, string evaluated, bool linked, PropertyScope scope)
        {
            // Null text becomes empty, so consumers can compare and display values without null
            // checks.
            Expression = expression ?? string.Empty;
            Evaluated = evaluated ?? string.Empty;
            Linked = linked;
            Scope = scope;
        }

        public string Expression { get; }
        public string Evaluated { get; }
        public bool Linked { get; }
        public PropertyScope Scope { get; }
    }

    /// <summary>One table row: a file, a configuration name and the cut-list
    /// item name, with the row's property values.
    /// </summary>
    public sealed class TableRowInfo
    {
        public int Id { get; set; }
        public string FilePath { get; set; }
        public string Configuration { get; set; }
        public string CutListItem { get; set; }
        public int? Quantity { get; set; }
        /// <summary>
        /// Keys are compared ordinally, so property names that differ only in case are separate
        /// entries.
        /// </summary>
        public Dictionary<string, CellValue> Values { get; } =
            new Dictionary<string, CellValue>(System.StringComparer.Ordinal);

        /// <summary>A new row for one body with a copy of this row's
        /// <see cref="Values"/>.</summary>
        public TableRowInfo CloneForBody(string cutListItem)
        {
            // Id is not copied and stays 0. The clone gets its own dictionary, so changing its
            // values leaves this row untouched; the CellValue objects are shared but have no
            // setters.
            var clone = new TableRowInfo
            {
                FilePath = FilePath,
                Configuration = Configuration,
                CutListItem = cutListItem,
                Quantity = Quantity
            };
            foreach (var kvp in Values)
            {
                clone.Values[kvp.Key] = kvp.Value;
            }
            return clone;
        }
    }

    /// <summary>Result of a read: the property names per scope and the rows.</summary>
    public sealed class ReadResult
    {
        public List<string> FileProperties { get; } = new List<string>();
        public List<string> ConfigurationProperties { get; } = new List<string>();
        public List<string> CutListProperties { get; } = new List<string>();
        public List<TableRowInfo> Rows { get; } = new List<TableRowInfo>();
        public bool HasQuantity { get; set; }
        public bool HasCutList { get; set; }
        public bool CutListEditable { get; set; }
    }

    /// <summary>A <em>(file, scope, name)</em> edit target, keyed by the file
    /// rather than a table row, so it can be matched to rows with
    /// <see cref="AppliesTo"/>.</summary>
    public sealed class PropertyTarget
    {
        public string FilePath { get; set; }
        public string Configuration { get; set; }
        public PropertyScope Scope { get; set; }
        public string Name { get; set; }
        /// <summary>Cut-list item name; only meaningful for
        /// <see cref="PropertyScope.CutList"/>.</summary>
        public string CutListItem { get; set; }

        /// <summary>The write source-key: the property name plus its scope
        /// suffix ("-CS"/"-CL"; none for a file property).</summary>
        public string SourceKey => Name + Suffix(Scope);

        /// <summary>
        /// Example: file c:\p\a.prt, Configuration scope, configuration Default and name Weight
        /// give C:\P\A.PRT|Configuration|Default||Weight. The path is upper-cased, so paths
        /// differing only in case share one identity, and the unused part stays empty.
        /// </summary>
        public string Identity => FilePath.ToUpperInvariant() + "|" + Scope.ToString() + "|" +
            (Scope == PropertyScope.Configuration ? Configuration : "") + "|" +
            (Scope == PropertyScope.CutList ? CutListItem : "") + "|" + Name;

        /// <summary>Whether a table row could carry this edit: the same file, and
        /// for a scoped property the same configuration / cut-list item.</summary>
        public bool AppliesTo(TableRowInfo row)
        {
            if (!string.Equals(row.FilePath, FilePath, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The path test ignores case, but configuration and cut-list names must match exactly;
            // a row without a cut-list item never matches a cut-list target.
            switch (Scope)
            {
                case PropertyScope.Configuration: return row.Configuration == Configuration;
                case PropertyScope.CutList: return row.CutListItem != null && row.CutListItem == CutListItem;
                default: return true;
            }
        }

        /// <summary>
        /// So SourceKey for Weight in configuration scope is "Weight-CS".
        /// </summary>
        public static string Suffix(PropertyScope scope)
        {
            switch (scope)
            {
                case PropertyScope.CutList: return "-CL";
                case PropertyScope.Configuration: return "-CS";
                default: return string.Empty;
            }
        }
    }
}
