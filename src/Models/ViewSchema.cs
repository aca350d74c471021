/*
 * Holds a view's name, schema and definition text, and matches two views by comparing their
 * definitions after normalising them. Normalising drops comments, GO lines and
 * ANSI_NULLS/QUOTED_IDENTIFIER settings, reads ALTER VIEW as CREATE VIEW, collapses whitespace and
 * uppercases the text.
 */
using System.Text.RegularExpressions;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents a database view.
    /// </summary>
    public class ViewSchema
    {
        public string ViewName { get; set; }
        public string SchemaName { get; set; }
        public string Definition { get; set; }

        public ViewSchema()
        {
            SchemaName = "dbo";
        }

        /// <summary>
        /// Same rules as TriggerSchema: null other is false, and a null own definition matches only
        /// a null one.
        /// </summary>
        public bool IsSameDefinition(ViewSchema other)
        {
            if (other == null) return false;

            if (this.Definition == null)
            {
                return other.Definition == null;
            }

            string defA = NormaliseDefAdvanced(this.Definition);
            // A null other definition becomes an empty string here, so it equals an own definition
            // that is blank or holds only comments.
            string defB = NormaliseDefAdvanced(other.Definition);

            return defA == defB;
        }

        private static string NormaliseDefAdvanced(string def)
        {
            if (string.IsNullOrWhiteSpace(def)) return "";

            // For example, "ALTER view v AS", a new line, then "SELECT 1 -- note" ends up as
            // "CREATE VIEW V AS SELECT 1".
            def = Regex.Replace(def, @"/\*.*?\*/|--[^\r\n]*", "", RegexOptions.Singleline);
            def = Regex.Replace(def, @"\bALTER\s+VIEW\b", "CREATE VIEW", RegexOptions.IgnoreCase);
            def = Regex.Replace(def, @"\bSET\s+(ANSI_NULLS|QUOTED_IDENTIFIER)\s+(ON|OFF)\b", "", RegexOptions.IgnoreCase);
            // This runs after comment removal, so "GO -- end" is reduced to a bare GO and removed.
            // It runs before whitespace is collapsed, because that would erase the line breaks
            // this pattern anchors on.
            def = Regex.Replace(def, @"^\s*GO\s*$", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);

            def = Regex.Replace(def, @"\s+", " ");
            return def.Trim().ToUpperInvariant();
        }

        private static string NormaliseDef(string def)
        {
            if (string.IsNullOrWhiteSpace(def)) return "";
            return Regex.Replace(def.Trim(), @"\s+", " ").ToUpperInvariant();
        }

        public string GetFullName() => $"[{SchemaName}].[{ViewName}]";

        public override string ToString() => GetFullName();
    }
}
