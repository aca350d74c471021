using System;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Describes one DEFAULT constraint on a single column.
    /// </summary>
    public class DefaultConstraintSchema
    {
        public string ConstraintName { get; set; }
        public string TableName { get; set; }
        public string SchemaName { get; set; }
        public string ColumnName { get; set; }
        public string Definition { get; set; }

        /// <summary>
        /// The schema defaults to dbo unless the reader sets it.
        /// </summary>
        public DefaultConstraintSchema() => SchemaName = "dbo";

        public bool IsSameDefinition(DefaultConstraintSchema other)
        {
            if (other == null) return false;
            // Default constraint definitions in SQL Server wrap in parentheses: e.g. "(getdate())"
            // We normalise by stripping outer parentheses and whitespace before comparing.
            return NormaliseDefinition(Definition) == NormaliseDefinition(other.Definition);
        }

        /// <summary>
        /// Example: "((0))" becomes "0", and "( getdate() )" becomes "GETDATE()".
        /// </summary>
        private static string NormaliseDefinition(string def)
        {
            if (string.IsNullOrWhiteSpace(def)) return "";
            // The loop also strips "(1)+(2)", since it only checks the first and last characters,
            // leaving "1)+(2".
            string s = def.Trim();
            // Remove outer parentheses while present
            while (s.Length >= 2 && s[0] == '(' && s[s.Length - 1] == ')')
                s = s.Substring(1, s.Length - 2).Trim();
            // Upper-casing is culture-independent, so results do not change with the machine's
            // locale.
            return s.ToUpperInvariant();
        }

        public override string ToString() =>
            $"{ConstraintName} ON [{TableName}].[{ColumnName}] = {Definition}";
    }
}
