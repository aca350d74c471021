using System;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents a DEFAULT constraint on a column
    /// </summary>
    public class DefaultConstraintSchema
    {
        /// <summary>
        /// Constraint name (e.g., "DF_Product_IsActive")
        /// </summary>
        public string ConstraintName { get; set; }

        /// <summary>
        /// Table name this constraint belongs to
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Schema name (usually "dbo")
        /// </summary>
        public string SchemaName { get; set; }

        /// <summary>
        /// Column name this default applies to
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Default value expression (e.g., "(1)", "(getdate())", "('')")
        /// </summary>
        public string Definition { get; set; }

        /// <summary>
        /// Defaults to dbo when the reader sets no schema.
        /// </summary>
        public DefaultConstraintSchema()
        {
            SchemaName = "dbo";
        }

        /// <summary>
        /// Check if this default constraint has the same definition as another
        /// </summary>
        public bool IsSameDefinition(DefaultConstraintSchema other)
        {
            // Only the expression is compared; constraint names usually differ between databases.
            if (other == null) return false;

            // Normalise definition (remove extra parentheses and spaces)
            string thisDef = NormaliseDefinition(Definition);
            string otherDef = NormaliseDefinition(other.Definition);

            return thisDef == otherDef;
        }

        /// <summary>
        /// Normalise default value expression for comparison
        /// </summary>
        private static string NormaliseDefinition(string def)
        {
            if (string.IsNullOrWhiteSpace(def))
                return "";

            // Remove outer parentheses, trim, normalise whitespace
            string normalised = def.Trim();

            // Remove ALL outer parentheses iteratively (SQL Server wraps defaults as ((value)))
            // This loop handles nested parentheses like ((GETDATE())), ((0)), (('')) etc.
            while (normalised.Length >= 2 &&
                   normalised[0] == '(' &&
                   normalised[normalised.Length - 1] == ')')
            {
                // Strips one matching pair per pass. For example, ((0)) becomes 0, and (getdate())
                // becomes getdate() and then GETDATE() after uppercasing.
                normalised = normalised.Substring(1, normalised.Length - 2).Trim();
            }

            // Uppercased so that getdate() and GETDATE() compare as equal.
            return normalised.ToUpperInvariant();
        }

        public override string ToString()
        {
            return $"{ConstraintName} ON [{TableName}].[{ColumnName}] = {Definition}";
        }
    }
}
