using System;
using System.Collections.Generic;
using System.Linq;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents the primary key constraint for a table
    /// </summary>
    public class PrimaryKeySchema
    {
        /// <summary>
        /// Gets or sets the constraint name
        /// </summary>
        public string ConstraintName { get; set; }

        /// <summary>
        /// Gets or sets the table name this primary key belongs to
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Gets or sets the column names that make up the primary key
        /// </summary>
        public List<string> ColumnNames { get; set; }

        /// <summary>
        /// Initializes a new instance
        /// </summary>
        public PrimaryKeySchema()
        {
            ColumnNames = new List<string>();
        }

        /// <summary>
        /// Gets the comma-separated list of columns
        /// </summary>
        /// <returns>Column list as string</returns>
        public string GetColumnList()
        {
            return string.Join(", ", ColumnNames);
        }

        /// <summary>
        /// Checks if this primary key has the same columns as another (in any order)
        /// </summary>
        /// <param name="other">The other primary key to compare</param>
        /// <returns>True if the columns are the same (order-independent)</returns>
        public bool HasSameColumns(PrimaryKeySchema other)
        {
            // A null other, or a different column count, is never a match. For example, (A, B)
            // against (A, B, C) returns false.
            if (other == null || ColumnNames.Count != other.ColumnNames.Count)
                return false;

            // Sorting makes the check order-independent, so (B, A) matches (A, B). The comparison
            // is ordinal and case-sensitive, unlike TableSchema lookups, and key column order is
            // ignored even though it affects the index.
            var thisColumns = ColumnNames.OrderBy(c => c).ToList();
            var otherColumns = other.ColumnNames.OrderBy(c => c).ToList();

            return thisColumns.SequenceEqual(otherColumns);
        }

        /// <summary>
        /// Returns a string representation of this primary key
        /// </summary>
        /// <returns>A descriptive string</returns>
        public override string ToString()
        {
            // The display text always uses "PK_" plus the table name, not ConstraintName.
            return $"PK_{TableName} ({GetColumnList()})";
        }
    }
}
