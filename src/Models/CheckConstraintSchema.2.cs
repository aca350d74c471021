using System;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Describes one CHECK constraint as read from a database, for comparing a standard copy with a
    /// customer copy.
    /// </summary>
    public class CheckConstraintSchema
    {
        /// <summary>Constraint name in SQL Server.</summary>
        public string ConstraintName { get; set; }

        /// <summary>Name of the table this constraint belongs to.</summary>
        public string TableName { get; set; }

        public string SchemaName { get; set; }

        /// <summary>
        /// Column name if this is a column-level check.
        /// Empty string for table-level check constraints.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// The raw CHECK expression.
        /// </summary>
        public string Definition { get; set; }

        public bool IsDisabled { get; set; }

        /// <summary>
        /// The schema defaults to dbo, so a constraint read without a schema still compares as dbo.
        /// </summary>
        public CheckConstraintSchema() => SchemaName = "dbo";

        public bool IsSameDefinition(CheckConstraintSchema other)
        {
            if (other == null) return false;
            // Constraint name is not compared, only the normalised expression.
            return NormaliseDef(Definition) == NormaliseDef(other.Definition);
        }

        /// <summary>
        /// All spaces are removed, including those inside string literals, so 'A B' and 'AB'
        /// compare equal; case is ignored too.
        /// </summary>
        private static string NormaliseDef(string def)
        {
            if (string.IsNullOrWhiteSpace(def)) return "";
            // Remove whitespace variations only
            return def.Trim().ToUpperInvariant()
                      .Replace(" ", "").Replace("\t", "").Replace("\r", "").Replace("\n", "");
        }

        public override string ToString() =>
            $"{ConstraintName} ON [{TableName}]: {Definition}";
    }
}
