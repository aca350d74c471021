/*
 * Describes one index of a table and compares two indexes by structure. KeyColumns hold the key
 * entries with their direction, and IncludeColumns hold non-key column names. The list builders
 * turn both into bracketed SQL fragments for display, and IsSameDefinition decides whether two
 * indexes match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DatabaseStructureCompare.Models
{
    public class IndexSchema
    {
        public string IndexName { get; set; }
        public string TableName { get; set; }
        public string SchemaName { get; set; }
        public bool IsUnique { get; set; }
        public bool IsClustered { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsDisabled { get; set; }
        public List<IndexColumnSchema> KeyColumns { get; set; }
        public List<string> IncludeColumns { get; set; }
        /// <summary>WHERE clause of a filtered index, as sys.indexes gives it; null when unfiltered.</summary>
        public string FilterDefinition { get; set; }

        public IndexSchema()
        {
            KeyColumns = new List<IndexColumnSchema>();
            IncludeColumns = new List<string>();
            SchemaName = "dbo";
        }

        /// <summary>
        /// Uses KeyColumns in stored order, not KeyOrdinal order; e.g. Id ascending then Date
        /// descending gives "[Id], [Date] DESC".
        /// </summary>
        public string GetKeyColumnList()
        {
            return string.Join(", ", KeyColumns.Select(c => 
                $"[{c.ColumnName}]" + (c.IsDescending ? " DESC" : "")));
        }

        public string GetIncludeColumnList()
        {
            if (IncludeColumns.Count == 0) return "";
            return string.Join(", ", IncludeColumns.Select(c => $"[{c}]"));
        }

        /// <summary>
        /// Index name and table are not compared, so the same structure under different names
        /// counts as equal; uniqueness and clustering must match first.
        /// </summary>
        public bool IsSameDefinition(IndexSchema other)
        {
            if (other == null) return false;
            if (IsUnique != other.IsUnique || IsClustered != other.IsClustered) return false;

            // Each key column becomes its name plus A or D, sorted by KeyOrdinal, so order and
            // direction both count: Id asc, Date desc gives IdA, DateD, which differs from DateD,
            // IdA or from IdD, DateD; names compare case-insensitively.
            var thisKey = KeyColumns.OrderBy(c => c.KeyOrdinal)
                .Select(c => c.ColumnName + (c.IsDescending ? "D" : "A")).ToList();
            var otherKey = other.KeyColumns.OrderBy(c => c.KeyOrdinal)
                .Select(c => c.ColumnName + (c.IsDescending ? "D" : "A")).ToList();

            if (!thisKey.SequenceEqual(otherKey, StringComparer.OrdinalIgnoreCase))
                return false;

            // Include columns are sorted before comparing, so their listed order never matters.
            var thisInclude = IncludeColumns.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            var otherInclude = other.IncludeColumns.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();

            return thisInclude.SequenceEqual(otherInclude, StringComparer.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            string type = IsClustered ? "CLUSTERED" : "NONCLUSTERED";
            string uniqueStr = IsUnique ? "UNIQUE " : "";
            string keyStr = GetKeyColumnList();
            return $"{IndexName} — {uniqueStr}{type} ({keyStr})";
        }
    }
}
