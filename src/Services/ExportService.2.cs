/*
 * Writes one comparison result to a file as CSV, as an HTML report or as plain text. Each export
 * builds the whole content in a StringBuilder from the result's source and target databases, its
 * risk-level counts and its Differences list. It then writes that content with a single
 * File.WriteAllText call, replacing any existing file. The formats differ in how they treat text
 * from the databases: CSV quotes every field and doubles embedded quotes, HTML entity-escapes cell
 * contents, and plain text writes values as they are.
 */
using System;
using System.IO;
using System.Text;
using DatabaseStructureCompare.Models;

namespace DatabaseStructureCompare.Services
{
    /// <summary>
    /// Service for exporting comparison results to various formats
    /// </summary>
    public class ExportService
    {
        /// <summary>
        /// Export comparison results to CSV format
        /// </summary>
        public void ExportToCsv(CompareResult result, string filePath)
        {
            // Every field is wrapped in double quotes, so commas and line breaks in definitions
            // stay inside their field; EscapeCsv only has to double embedded quotes. A null value
            // becomes an empty quoted field.
            var csv = new StringBuilder();
            
            // Header
            csv.AppendLine("Difference Type,Risk Level,Table Name,Column Name,STD Definition,Customer Definition,Recommended Action,Notes");

            // Rows
            foreach (var diff in result.Differences)
            {
                // Difference type and risk are fixed texts; the table and column names come from
                // the databases, so they pass through EscapeCsv like the definitions.
                csv.AppendLine($"\"{diff.GetDifferenceTypeDescription()}\",\"{diff.RiskLevel}\",\"{EscapeCsv(diff.TableName)}\",\"{EscapeCsv(diff.ColumnName)}\",\"{EscapeCsv(diff.SourceDefinition)}\",\"{EscapeCsv(diff.TargetDefinition)}\",\"{EscapeCsv(diff.RecommendedAction)}\",\"{EscapeCsv(diff.Notes)}\"");
            }

            // Written with File.WriteAllText's default UTF-8 encoding without a byte order mark;
            // nothing reaches the file if building the text throws.
            File.WriteAllText(filePath, csv.ToString());
        }

        /// <summary>
        /// Export comparison results to HTML format
        /// </summary>
        public void ExportToHtml(CompareResult result, string filePath)
        {
            // The page carries its own style block, so the exported file needs no other resources
            // to display.
            var html = new StringBuilder();
            
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html>");
            html.AppendLine("<head>");
            html.AppendLine("    <meta charset='utf-8'>");
            html.AppendLine("    <title>Database Structure Comparison Report</title>");
            html.AppendLine("    <style>");
            html.AppendLine("        body { font-family: Arial, sans-serif; margin: 20px; }");
            html.AppendLine("        h1 { color: #333; }");
            html.AppendLine("        .summary { background-color: #f0f0f0; padding: 15px; margin-bottom: 20px; border-radius: 5px; }");
            html.AppendLine("        table { border-collapse: collapse; width: 100%; }");
            html.AppendLine("        th { background-color: #4CAF50; color: white; padding: 12px; text-align: left; }");
            html.AppendLine("        td { border: 1px solid #ddd; padding: 8px; }");
            html.AppendLine("        tr:nth-child(even) { background-color: #f2f2f2; }");
            // These class names must match the lowercased RiskLevel names built in the row loop; a
            // risk level without a matching rule is shown unstyled.
            html.AppendLine("        .risk-low { color: green; font-weight: bold; }");
            html.AppendLine("        .risk-medium { color: orange; font-weight: bold; }");
            html.AppendLine("        .risk-high { color: red; font-weight: bold; }");
            html.AppendLine("    </style>");
            html.AppendLine("</head>");
            html.AppendLine("<body>");
            
            html.AppendLine("    <h1>Database Structure Comparison Report</h1>");
            
            html.AppendLine("    <div class='summary'>");
            html.AppendLine("        <h2>Comparison Summary</h2>");
            // The null-conditional operators leave database name and server blank when either
            // database is missing, but Differences is dereferenced directly and must not be null.
            html.AppendLine($"        <p><strong>STD Database:</strong> {result.SourceDatabase?.DatabaseName} on {result.SourceDatabase?.ServerName}</p>");
            html.AppendLine($"        <p><strong>Customer Database:</strong> {result.TargetDatabase?.DatabaseName} on {result.TargetDatabase?.ServerName}</p>");
            // The format yields a sortable 24-hour timestamp with seconds.
            html.AppendLine($"        <p><strong>Comparison Date:</strong> {result.ComparisonDate:yyyy-MM-dd HH:mm:ss}</p>");
            html.AppendLine($"        <p><strong>Total Differences:</strong> {result.Differences.Count}</p>");
            // The three risk counts are written over three appends that together form one
            // paragraph, separated by vertical bars.
            html.AppendLine($"        <p><strong>Low Risk:</strong> {result.GetCountByRiskLevel(RiskLevel.Low)} | ");
            html.AppendLine($"           <strong>Medium Risk:</strong> {result.GetCountByRiskLevel(RiskLevel.Medium)} | ");
            html.AppendLine($"           <strong>High Risk:</strong> {result.GetCountByRiskLevel(RiskLevel.High)}</p>");
            html.AppendLine("    </div>");
            
            html.AppendLine("    <h2>Differences Detail</h2>");
            // Header order matches the seven cells appended per difference below; Notes appears in
            // the CSV and text exports but has no HTML column.
            html.AppendLine("    <table>");
            html.AppendLine("        <tr>");
            html.AppendLine("            <th>Type</th>");
            html.AppendLine("            <th>Risk</th>");
            html.AppendLine("            <th>Table</th>");
            html.AppendLine("            <th>Column</th>");
            html.AppendLine("            <th>STD Definition</th>");
            html.AppendLine("            <th>Customer Definition</th>");
            html.AppendLine("            <th>Recommended Action</th>");
            html.AppendLine("        </tr>");

            foreach (var diff in result.Differences)
            {
                // Builds the CSS class from the enum name, e.g. RiskLevel.High gives risk-high,
                // tying each row's risk cell to the style rules above.
                var riskClass = $"risk-{diff.RiskLevel.ToString().ToLower()}";
                
                html.AppendLine("        <tr>");
                // The type cell is a fixed text; table and column names come from the databases
                // and are escaped like the definition cells below.
                html.AppendLine($"            <td>{diff.GetDifferenceTypeDescription()}</td>");
                // The risk cell holds the enum name, which needs no escaping.
                html.AppendLine($"            <td class='{riskClass}'>{diff.RiskLevel}</td>");
                html.AppendLine($"            <td>{EscapeHtml(diff.TableName)}</td>");
                html.AppendLine($"            <td>{EscapeHtml(diff.ColumnName)}</td>");
                html.AppendLine($"            <td>{EscapeHtml(diff.SourceDefinition)}</td>");
                html.AppendLine($"            <td>{EscapeHtml(diff.TargetDefinition)}</td>");
                html.AppendLine($"            <td>{EscapeHtml(diff.RecommendedAction)}</td>");
                html.AppendLine("        </tr>");
            }

            // The closing tags follow the row loop, so an empty Differences list still yields a
            // valid table holding only the header row.
            html.AppendLine("    </table>");
            html.AppendLine("    <p style='margin-top: 30px; color: #666; font-size: 12px;'>");
            html.AppendLine("        Generated by DatabaseStructureCompare Tool | RALRAREX Ltd");
            html.AppendLine("    </p>");
            html.AppendLine("</body>");
            html.AppendLine("</html>");

            // Same single write as the CSV export; an existing file at filePath is overwritten.
            File.WriteAllText(filePath, html.ToString());
        }

        /// <summary>
        /// Export comparison results to plain text format
        /// </summary>
        public void ExportToText(CompareResult result, string filePath)
        {
            // The text report applies no escaping; definitions containing line breaks continue on
            // lines without the field's indentation.
            var text = new StringBuilder();
            
            text.AppendLine("=============================================================================");
            text.AppendLine("DATABASE STRUCTURE COMPARISON REPORT");
            text.AppendLine("=============================================================================");
            text.AppendLine();
            
            text.AppendLine("COMPARISON SUMMARY");
            text.AppendLine("-----------------------------------------------------------------------------");
            text.AppendLine($"STD Database      : {result.SourceDatabase?.DatabaseName} on {result.SourceDatabase?.ServerName}");
            text.AppendLine($"Customer Database : {result.TargetDatabase?.DatabaseName} on {result.TargetDatabase?.ServerName}");
            text.AppendLine($"Comparison Date   : {result.ComparisonDate:yyyy-MM-dd HH:mm:ss}");
            text.AppendLine($"Total Differences : {result.Differences.Count}");
            text.AppendLine();
            text.AppendLine($"Risk Distribution:");
            text.AppendLine($"  Low Risk    : {result.GetCountByRiskLevel(RiskLevel.Low)}");
            text.AppendLine($"  Medium Risk : {result.GetCountByRiskLevel(RiskLevel.Medium)}");
            text.AppendLine($"  High Risk   : {result.GetCountByRiskLevel(RiskLevel.High)}");
            text.AppendLine();
            
            text.AppendLine("DIFFERENCES DETAIL");
            text.AppendLine("=============================================================================");
            text.AppendLine();

            // Differences are numbered from 1 in list order, e.g. the first appears as "[1] <type>
            // - High Risk".
            int index = 1;
            foreach (var diff in result.Differences)
            {
                text.AppendLine($"[{index}] {diff.GetDifferenceTypeDescription()} - {diff.RiskLevel} Risk");
                text.AppendLine($"    Table  : {diff.TableName}");
                // Column and Notes lines appear only when those values are non-empty, while the
                // Table, STD, Customer and Action lines are always printed, blank when null.
                if (!string.IsNullOrEmpty(diff.ColumnName))
                    text.AppendLine($"    Column : {diff.ColumnName}");
                text.AppendLine($"    STD    : {diff.SourceDefinition}");
                text.AppendLine($"    Customer: {diff.TargetDefinition}");
                text.AppendLine($"    Action : {diff.RecommendedAction}");
                if (!string.IsNullOrEmpty(diff.Notes))
                    text.AppendLine($"    Notes  : {diff.Notes}");
                text.AppendLine();
                index++;
            }

            text.AppendLine("=============================================================================");
            text.AppendLine("END OF REPORT");
            text.AppendLine("=============================================================================");

            File.WriteAllText(filePath, text.ToString());
        }

        /// <summary>
        /// Only doubles quotes and turns null or empty into an empty string; the callers'
        /// surrounding quotes are what keep commas and line breaks from splitting fields, e.g. say
        /// "hi" becomes say ""hi"".
        /// </summary>
        private string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            
            // Escape quotes by doubling them
            return value.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Null or empty gives an empty string; escaping both quote kinds also lets the result sit
        /// inside a quoted attribute value. For example a&lt;b &amp; "c" becomes a&amp;lt;b
        /// &amp;amp; &amp;quot;c&amp;quot;.
        /// </summary>
        private string EscapeHtml(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            
            // The ampersand must be replaced first; otherwise the & added by the later
            // replacements would be escaped again, turning < into &amp;lt;.
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }
    }
}
