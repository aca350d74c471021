using System;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents CHECK constraint metadata
    /// CHECK constraints enforce data integrity rules on table columns
    /// </summary>
    public class CheckConstraintSchema
    {
        /// <summary>
        /// Constraint name (e.g., "CK_Product_Price_Positive")
        /// </summary>
        public string ConstraintName { get; set; }

        /// <summary>
        /// Table name this constraint belongs to
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Schema name (e.g., "dbo")
        /// </summary>
        public string SchemaName { get; set; }

        /// <summary>
        /// Column name (if constraint is on a specific column)
        /// Null if constraint is table-level
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Constraint definition (e.g., "([Price]>=(0))")
        /// </summary>
        public string Definition { get; set; }

        /// <summary>
        /// Whether constraint is disabled
        /// </summary>
        public bool IsDisabled { get; set; }

        /// <summary>
        /// Defaults to dbo when the reader sets no schema.
        /// </summary>
        public CheckConstraintSchema()
        {
            SchemaName = "dbo";
        }

        /// <summary>
        /// Check if this constraint has the same definition as another constraint
        /// </summary>
        public bool IsSameDefinition(CheckConstraintSchema other)
        {
            // Constraint name, table and disabled state are not compared, only the definition.
            if (other == null) return false;

            // Normalise definition (remove extra spaces, convert to uppercase for comparison)
            string thisDef = NormaliseDef(Definition);
            string otherDef = NormaliseDef(other.Definition);

            return thisDef == otherDef;
        }

        private static string NormaliseDef(string def)
        {
            // Null, empty and whitespace-only definitions all compare as equal.
            if (string.IsNullOrWhiteSpace(def)) return "";

            // Remove all whitespace for comparison
            return def.Trim()
                .ToUpperInvariant()
                .Replace(" ", "")
                .Replace("\t", "")
                .Replace("\r", "")
                .Replace("\n", "");
        }

        public override string ToString()
        {
            return $"{ConstraintName} ON [{TableName}]: {Definition}";
        }
    }
}
