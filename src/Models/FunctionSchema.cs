using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents a function
    /// </summary>
    public class FunctionSchema
    {
        /// <summary>
        /// Function name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Schema name
        /// </summary>
        public string SchemaName { get; set; }

        /// <summary>
        /// Function definition (CREATE FUNCTION statement)
        /// </summary>
        public string Definition { get; set; }

        /// <summary>
        /// Function type (SCALAR, TABLE, INLINE_TABLE)
        /// </summary>
        public string FunctionType { get; set; }

        /// <summary>
        /// Function parameters
        /// </summary>
        public List<RoutineParameterSchema> Parameters { get; set; }

        /// <summary>
        /// Defaults to dbo when the reader sets no schema.
        /// </summary>
        public FunctionSchema()
        {
            Parameters = new List<RoutineParameterSchema>();
            SchemaName = "dbo";
        }

        /// <summary>
        /// Check if this function has the same definition as another
        /// Ignores "ALTER FUNCTION" vs "CREATE FUNCTION" and GO statements
        /// </summary>
        public bool IsSameDefinition(FunctionSchema other)
        {
            if (other == null) return false;

            // Handle NULL definitions: an unreadable (encrypted) one matches only another one
            if (this.Definition == null)
                return other.Definition == null;

            // Use advanced normalisation for better comparison
            string thisNormalised = NormaliseDefAdvanced(this.Definition);
            // A null Definition on the other side normalises to "", so it matches only an empty or
            // whitespace definition.
            string otherNormalised = NormaliseDefAdvanced(other.Definition);

            return thisNormalised == otherNormalised;
        }

        /// <summary>
        /// Advanced normalisation using Regex to remove comments, normalise whitespace, and standardise CREATE/ALTER
        /// </summary>
        private static string NormaliseDefAdvanced(string def)
        {
            if (string.IsNullOrWhiteSpace(def))
                return "";

            string normalised = def;

            // Remove SQL comments (/* */ style and -- style) in one pass, left to right, so a "--"
            // inside a block comment cannot cut its closing marker
            normalised = Regex.Replace(normalised, @"/\*.*?\*/|--[^\r\n]*", "", RegexOptions.Singleline);

            // Replace "ALTER FUNCTION" with "CREATE FUNCTION" (for comparison purposes)
            normalised = Regex.Replace(normalised, @"\bALTER\s+FUNCTION\b", "CREATE FUNCTION", RegexOptions.IgnoreCase);

            // Remove SET statements (ANSI_NULLS, QUOTED_IDENTIFIER) - they're often different
            normalised = Regex.Replace(normalised, @"\bSET\s+(ANSI_NULLS|QUOTED_IDENTIFIER)\s+(ON|OFF)\b", "", RegexOptions.IgnoreCase);

            // Remove GO statements (SQL Server batch separator)
            normalised = Regex.Replace(normalised, @"^\s*GO\s*$", "", RegexOptions.Multiline | RegexOptions.IgnoreCase);

            // Normalise all whitespace (tabs, newlines, multiple spaces -> single space)
            normalised = Regex.Replace(normalised, @"\s+", " ");

            // Trim and convert to uppercase for case-insensitive comparison
            return normalised.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Legacy normalisation (simple whitespace normalisation)
        /// </summary>
        private static string NormaliseDef(string def)
        {
            if (string.IsNullOrWhiteSpace(def))
                return "";

            string normalised = Regex.Replace(def.Trim(), @"\s+", " ");
            return normalised.ToUpperInvariant();
        }

        /// <summary>
        /// Get full name (schema.function)
        /// </summary>
        public string GetFullName()
        {
            return $"[{SchemaName}].[{Name}]";
        }

        public override string ToString()
        {
            return $"{GetFullName()} ({FunctionType})";
        }
    }
}
