using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Stored Procedure definition
    /// </summary>
    public class StoredProcedureSchema
    {
        /// <summary>
        /// Name without schema; GetFullName adds the schema.
        /// </summary>
        public string Name { get; set; }
        public string SchemaName { get; set; }
        
        /// <summary>
        /// Full T-SQL definition (CREATE PROCEDURE ... END)
        /// </summary>
        public string Definition { get; set; }
        
        public List<RoutineParameterSchema> Parameters { get; set; }

        public StoredProcedureSchema()
        {
            Parameters = new List<RoutineParameterSchema>();
            SchemaName = "dbo";
        }

        /// <summary>
        /// Normalize definition for comparison (ignore whitespace differences)
        /// </summary>
        public bool IsSameDefinition(StoredProcedureSchema other)
        {
            if (other == null) return false;
            // A null definition (encrypted, unreadable) matches only another null one.
            if (Definition == null) return other.Definition == null;
            
            string norm1 = NormaliseDefAdvanced(Definition);
            string norm2 = NormaliseDefAdvanced(other.Definition);
            
            return norm1 == norm2;
        }

        /// <summary>
        /// Advanced normalization that ignores comments, extra whitespace, and keyword variations
        /// </summary>
        private static string NormaliseDefAdvanced(string def)
        {
            if (string.IsNullOrWhiteSpace(def)) return "";
            
            // Remove multi-line and single-line comments in one pass, left to right, so a "--"
            // inside a block comment cannot cut its closing marker
            def = Regex.Replace(def, @"/\*.*?\*/|--[^\r\n]*", "", RegexOptions.Singleline);
            
            // Normalize ALTER PROCEDURE / ALTER PROC to CREATE PROCEDURE
            def = Regex.Replace(def, @"\bALTER\s+(PROCEDURE|PROC)\b", "CREATE PROCEDURE", RegexOptions.IgnoreCase);
            
            // Remove SET ANSI_NULLS / SET QUOTED_IDENTIFIER statements (defaults)
            def = Regex.Replace(def, @"\bSET\s+(ANSI_NULLS|QUOTED_IDENTIFIER)\s+(ON|OFF)\b", "", RegexOptions.IgnoreCase);
            
            // Remove GO statements
            def = Regex.Replace(def, @"^\s*GO\s*$", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            
            // Collapse multiple spaces/tabs/newlines into single space
            def = Regex.Replace(def, @"\s+", " ");
            
            // Upper-casing also changes the case of string literals, so text differing only in
            // case compares equal.
            return def.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Simple normalization for basic comparison
        /// </summary>
        private static string NormaliseDef(string def)
        {
            // Not used by IsSameDefinition, which calls NormaliseDefAdvanced.
            if (string.IsNullOrWhiteSpace(def)) return "";
            // Collapse multiple spaces/tabs/newlines into single space for comparison
            return Regex.Replace(def.Trim(), @"\s+", " ").ToUpperInvariant();
        }

        public string GetFullName()
        {
            // The name is wrapped in brackets as is; a ] inside it is not doubled.
            return $"[{SchemaName}].[{Name}]";
        }

        public override string ToString()
        {
            return GetFullName();
        }
    }
}
