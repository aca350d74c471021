using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// User-Defined Function definition (Scalar, Inline Table-Valued, Multi-Statement Table-Valued)
    /// </summary>
    public class FunctionSchema
    {
        public string Name { get; set; }
        public string SchemaName { get; set; }
        
        /// <summary>
        /// Full T-SQL definition (CREATE FUNCTION ... END)
        /// </summary>
        public string Definition { get; set; }
        
        /// <summary>
        /// Function type: FN (Scalar), TF (Table-Valued), IF (Inline Table-Valued)
        /// </summary>
        public string FunctionType { get; set; }
        
        /// <summary>
        /// Parameters are filled by the reader; IsSameDefinition does not compare them separately.
        /// </summary>
        public List<RoutineParameterSchema> Parameters { get; set; }

        public FunctionSchema()
        {
            Parameters = new List<RoutineParameterSchema>();
            SchemaName = "dbo";
        }

        public bool IsSameDefinition(FunctionSchema other)
        {
            if (other == null) return false;
            // A null definition (encrypted, unreadable) matches only another null one.
            if (Definition == null) return other.Definition == null;
            
            var norm1 = NormaliseDefAdvanced(Definition);
            var norm2 = NormaliseDefAdvanced(other.Definition);
            
            return norm1 == norm2;
        }

        private static string NormaliseDefAdvanced(string def)
        {
            if (string.IsNullOrWhiteSpace(def)) return "";
            
            // Comments are removed before whitespace is collapsed, so comment-only edits do not
            // count as differences; the patterns also match inside string literals.
            // Both kinds go in one pass, left to right, so a "--" inside a block comment cannot
            // cut its closing marker.
            def = Regex.Replace(def, @"/\*.*?\*/|--[^\r\n]*", "", RegexOptions.Singleline);
            // ALTER and CREATE forms of the same body compare equal.
            def = Regex.Replace(def, @"\bALTER\s+FUNCTION\b", "CREATE FUNCTION", RegexOptions.IgnoreCase);
            def = Regex.Replace(def, @"\bSET\s+(ANSI_NULLS|QUOTED_IDENTIFIER)\s+(ON|OFF)\b", "", RegexOptions.IgnoreCase);
            // This runs before whitespace is collapsed, while GO is still on its own line.
            def = Regex.Replace(def, @"^\s*GO\s*$", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            def = Regex.Replace(def, @"\s+", " ");
            
            return def.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Simpler whitespace-only normalisation; IsSameDefinition calls the advanced version
        /// instead.
        /// </summary>
        private static string NormaliseDef(string def)
        {
            if (string.IsNullOrWhiteSpace(def)) return "";
            return Regex.Replace(def.Trim(), @"\s+", " ").ToUpperInvariant();
        }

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
