using System.Text.RegularExpressions;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents a database trigger.
    /// </summary>
    public class TriggerSchema
    {
        public string TriggerName { get; set; }
        public string TableName { get; set; }
        public string SchemaName { get; set; }
        public string Definition { get; set; }

        /// <summary>Triggering event(s): "INSERT", "UPDATE", "DELETE" or a comma-separated combination.</summary>
        public string Events { get; set; }

        /// <summary>"AFTER", "INSTEAD OF", or "FOR" (SQL Server legacy).</summary>
        public string Timing { get; set; }

        public bool IsDisabled { get; set; }

        public TriggerSchema()
        {
            // Defaults to dbo when the source does not give a schema.
            SchemaName = "dbo";
        }

        public bool IsSameDefinition(TriggerSchema other)
        {
            if (other == null) return false;

            // A null definition (encrypted, unreadable) matches only another null one, so an
            // unreadable STD trigger against readable customer text is reported as different.
            if (this.Definition == null)
            {
                return other.Definition == null;
            }

            string defA = NormaliseDefAdvanced(this.Definition);
            string defB = NormaliseDefAdvanced(other.Definition);

            return defA == defB;
        }

        private static string NormaliseDefAdvanced(string def)
        {
            if (string.IsNullOrWhiteSpace(def)) return "";

            // Block and line comments are removed in one pass, left to right, so a "--" inside a
            // block comment cannot cut that block's closing marker. Comment-like text inside
            // string literals is stripped too.
            def = Regex.Replace(def, @"/\*.*?\*/|--[^\r\n]*", "", RegexOptions.Singleline);
            // ALTER is rewritten to CREATE so that scripted forms of the same trigger compare as
            // equal.
            def = Regex.Replace(def, @"\bALTER\s+TRIGGER\b", "CREATE TRIGGER", RegexOptions.IgnoreCase);
            def = Regex.Replace(def, @"\bSET\s+(ANSI_NULLS|QUOTED_IDENTIFIER)\s+(ON|OFF)\b", "", RegexOptions.IgnoreCase);
            // Batch separators are dropped only when GO stands alone on a line, which requires
            // Multiline.
            def = Regex.Replace(def, @"^\s*GO\s*$", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);

            // All whitespace is collapsed and everything is upper-cased, so changes that affect
            // only case, such as in string literals, are not detected.
            def = Regex.Replace(def, @"\s+", " ");
            return def.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Simpler normaliser that does whitespace and case only; nothing calls it.
        /// </summary>
        private static string NormaliseDef(string def)
        {
            if (string.IsNullOrWhiteSpace(def)) return "";
            return Regex.Replace(def.Trim(), @"\s+", " ").ToUpperInvariant();
        }

        public override string ToString()
            => $"{TriggerName} ON [{SchemaName}].[{TableName}] {Timing} {Events}";
    }
}
