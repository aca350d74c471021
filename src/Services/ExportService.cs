/*
 * Turns a CompareResult into a report file in one of three formats: CSV, HTML or plain text. Each
 * export method builds the whole report in memory from the result's two databases, its comparison
 * date, its per-risk counts and its list of differences. It then writes the report with a single
 * File.WriteAllText call, which replaces any file already at the path. In the CSV and HTML paths,
 * difference fields pass through EscapeCsv or EscapeHtml, while the text report writes them
 * unchanged. The methods share no state, so they can be called in any order and any number of
 * times.
 */
using System;
using System.IO;
using System.Text;
using DatabaseStructureCompare.Models;

namespace DatabaseStructureCompare.Services
{
    /// <summary>
    /// Export Service - Export comparison results to various formats
    /// </summary>
    public class ExportService
    {
        /// <summary>
        /// Export to CSV format
        /// </summary>
        public void ExportToCsv(CompareResult result, string filePath)
        {
            // The report is built fully before anything touches the disk, so an error while
            // formatting leaves no half-written file. Errors from the write itself reach the
            // caller, since nothing here catches them.
            StringBuilder csv = new StringBuilder();

            // Header
            csv.AppendLine("Difference Type,Risk Level,Table Name,Column Name,STD Definition,Customer Definition,Recommended Action,Notes");

            // Data rows
            foreach (var diff in result.Differences)
            {
                // Every field is quoted, so commas and line breaks inside definitions stay within
                // one cell. Names and definitions come from the databases, so their quotes are
                // doubled by EscapeCsv.
                csv.AppendLine($"\"{diff.GetDifferenceTypeDescription()}\",\"{diff.RiskLevel}\",\"{EscapeCsv(diff.TableName)}\",\"{EscapeCsv(diff.ColumnName)}\",\"{EscapeCsv(diff.SourceDefinition)}\",\"{EscapeCsv(diff.TargetDefinition)}\",\"{EscapeCsv(diff.RecommendedAction)}\",\"{EscapeCsv(diff.Notes)}\"");
            }

            // The one-argument-encoding overload writes UTF-8 without a byte order mark and
            // overwrites an existing file at filePath.
            File.WriteAllText(filePath, csv.ToString());
        }

        /// <summary>
        /// Export to HTML format
        /// </summary>
        public void ExportToHtml(CompareResult result, string filePath)
        {
            // Same pattern as the CSV export: the page is assembled in memory with an inline
            // stylesheet, so the output is a single self-contained file.
            StringBuilder html = new StringBuilder();

            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html>");
            html.AppendLine("<head>");
            // Declares UTF-8, which matches the encoding File.WriteAllText uses when the page is
            // written.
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
            html.AppendLine("        .risk-low { color: green; font-weight: bold; }");
            html.AppendLine("        .risk-medium { color: orange; font-weight: bold; }");
            html.AppendLine("        .risk-high { color: red; font-weight: bold; }");
            html.AppendLine("    </style>");
            html.AppendLine("</head>");
            html.AppendLine("<body>");
            html.AppendLine("    <h1>Database Structure Comparison Report</h1>");

            html.AppendLine("    <div class='summary'>");
            html.AppendLine("        <h2>Comparison Summary</h2>");
            // The null-conditional operators print a blank name and server when a database object
            // is missing. By contrast, result and result.Differences must be non-null, or the
            // summary throws.
            html.AppendLine($"        <p><strong>STD Database:</strong> {result.SourceDatabase?.DatabaseName} on {result.SourceDatabase?.ServerName}</p>");
            html.AppendLine($"        <p><strong>Customer Database:</strong> {result.TargetDatabase?.DatabaseName} on {result.TargetDatabase?.ServerName}</p>");
            // A fixed, culture-independent layout, so the date reads the same on any machine.
            html.AppendLine($"        <p><strong>Comparison Date:</strong> {result.ComparisonDate:yyyy-MM-dd HH:mm:ss}</p>");
            html.AppendLine($"        <p><strong>Total Differences:</strong> {result.Differences.Count}</p>");
            // One paragraph spread over three AppendLine calls; each count comes from
            // CompareResult.GetCountByRiskLevel.
            html.AppendLine($"        <p><strong>Low Risk:</strong> {result.GetCountByRiskLevel(RiskLevel.Low)} | ");
            html.AppendLine($"           <strong>Medium Risk:</strong> {result.GetCountByRiskLevel(RiskLevel.Medium)} | ");
            html.AppendLine($"           <strong>High Risk:</strong> {result.GetCountByRiskLevel(RiskLevel.High)}</p>");
            html.AppendLine("    </div>");

            html.AppendLine("    <h2>Differences Detail</h2>");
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

            // The HTML table has seven columns and leaves out Notes, which the CSV and text
            // reports include.
            foreach (var diff in result.Differences)
            {
                // Builds the CSS class from the enum name, so RiskLevel.Medium becomes
                // "risk-medium" and picks up the matching style above. Only low, medium and high
                // have rules in the stylesheet.
                string riskClass = $"risk-{diff.RiskLevel.ToString().ToLower()}";
                html.AppendLine("        <tr>");
                html.AppendLine($"            <td>{diff.GetDifferenceTypeDescription()}</td>");
                html.AppendLine($"            <td class='{riskClass}'>{diff.RiskLevel}</td>");
                html.AppendLine($"            <td>{EscapeHtml(diff.TableName)}</td>");
                html.AppendLine($"            <td>{EscapeHtml(diff.ColumnName)}</td>");
                html.AppendLine($"            <td>{EscapeHtml(diff.SourceDefinition)}</td>");
                html.AppendLine($"            <td>{EscapeHtml(diff.TargetDefinition)}</td>");
                html.AppendLine($"            <td>{EscapeHtml(diff.RecommendedAction)}</td>");
                html.AppendLine("        </tr>");
            }

            html.AppendLine("    </table>");
            html.AppendLine("    <p style='margin-top: 30px; color: #666; font-size: 12px;'>");
            html.AppendLine("        Generated by DatabaseStructureCompare Tool | RALRAREX Ltd");
            html.AppendLine("    </p>");
            html.AppendLine("</body>");
            html.AppendLine("</html>");

            File.WriteAllText(filePath, html.ToString());
        }

        /// <summary>
        /// Export to plain text format
        /// </summary>
        public void ExportToText(CompareResult result, string filePath)
        {
            // The plain-text report lists each difference as an indented block instead of a table
            // row.
            StringBuilder text = new StringBuilder();

            text.AppendLine("=============================================================================");
            text.AppendLine("DATABASE STRUCTURE COMPARISON REPORT");
            text.AppendLine("=============================================================================");
            text.AppendLine();

            text.AppendLine("COMPARISON SUMMARY");
            text.AppendLine("-----------------------------------------------------------------------------");
            // As in the HTML summary, a missing database prints as a blank name.
            text.AppendLine($"STD Database      : {result.SourceDatabase?.DatabaseName} on {result.SourceDatabase?.ServerName}");
            text.AppendLine($"Customer Database : {result.TargetDatabase?.DatabaseName} on {result.TargetDatabase?.ServerName}");
            text.AppendLine($"Comparison Date   : {result.ComparisonDate:yyyy-MM-dd HH:mm:ss}");
            text.AppendLine($"Total Differences : {result.Differences.Count}");
            text.AppendLine();
            text.AppendLine("Risk Distribution:");
            text.AppendLine($"  Low Risk    : {result.GetCountByRiskLevel(RiskLevel.Low)}");
            text.AppendLine($"  Medium Risk : {result.GetCountByRiskLevel(RiskLevel.Medium)}");
            text.AppendLine($"  High Risk   : {result.GetCountByRiskLevel(RiskLevel.High)}");
            text.AppendLine();

            text.AppendLine("DIFFERENCES DETAIL");
            text.AppendLine("=============================================================================");
            text.AppendLine();

            // Starts at 1 so the bracketed numbers in the report count from one.
            int index = 1;
            foreach (var diff in result.Differences)
            {
                text.AppendLine($"[{index}] {diff.GetDifferenceTypeDescription()} - {diff.RiskLevel} Risk");
                text.AppendLine($"    Table  : {diff.TableName}");
                // The Column line is left out when the difference has no column name, for example
                // when it concerns a whole table.
                if (!string.IsNullOrEmpty(diff.ColumnName))
                {
                    text.AppendLine($"    Column : {diff.ColumnName}");
                }
                // Values are written as they are; a definition spanning several lines continues at
                // the left margin of the following lines.
                text.AppendLine($"    STD    : {diff.SourceDefinition}");
                text.AppendLine($"    Customer: {diff.TargetDefinition}");
                text.AppendLine($"    Action : {diff.RecommendedAction}");
                // Notes appear only when present, so most blocks end after the Action line.
                if (!string.IsNullOrEmpty(diff.Notes))
                {
                    text.AppendLine($"    Notes  : {diff.Notes}");
                }
                text.AppendLine();
                index++;
            }

            text.AppendLine("=============================================================================");
            text.AppendLine("END OF REPORT");
            text.AppendLine("=============================================================================");

            File.WriteAllText(filePath, text.ToString());
        }

        /// <summary>
        /// Escape CSV special characters
        /// </summary>
        private string EscapeCsv(string value)
        {
            // Null becomes an empty string, so the quoted cell in ExportToCsv comes out as "" and
            // not as the text "null".
            if (string.IsNullOrEmpty(value))
                return "";

            // Doubles each quote, which RFC 4180 requires inside a quoted field. For example, the
            // value 5" wide becomes 5"" wide, and the cell reads "5"" wide".
            return value.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Escape HTML special characters
        /// </summary>
        private string EscapeHtml(string value)
        {
            // Null and empty both give an empty cell.
            if (string.IsNullOrEmpty(value))
                return "";

            // & must be replaced first, or the & in the entities added later would be escaped
            // again. For example, a<b & c becomes a&lt;b &amp; c.
            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }
    }
}
