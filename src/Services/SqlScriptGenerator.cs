/*
 * Turns a list of schema comparison differences into one T-SQL update script, and separately into
 * a plain-text count summary. GenerateScript writes a header and sorts the differences into
 * buckets by DifferenceType. It then emits one section for each non-empty bucket, in a fixed
 * order: tables, columns, keys, defaults, checks, indexes, then views, procedures, functions and
 * triggers. Most runnable changes sit inside an IF EXISTS or IF NOT EXISTS guard and end with GO,
 * and kinds that need review come out as comment lines only. Private helpers build the guarded
 * blocks, double quotes for literals, and swap Unicode look-alike characters in comment text and
 * object definitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DatabaseStructureCompare.Models;
namespace DatabaseStructureCompare.Services
{
    /// <summary>
    /// Has no fields, and every method builds its text in a new local StringBuilder, so one
    /// instance can serve any number of calls.
    /// </summary>
    public class SqlScriptGenerator
    {
        /// <summary>
        /// Sections come out in the fixed order coded below, whatever order the input has. Inside a
        /// section, items keep their input order, because Where keeps the order of the source list.
        /// </summary>
        public string GenerateScript(List<CompareDifference> differences)
        {
            // A null or empty list returns a single SQL comment line instead of an empty string,
            // so the caller still gets text that runs without error.
            if (differences == null || differences.Count == 0)
            {
                return "-- No differences selected for script generation";
            }

            var sb = new StringBuilder();
            sb.AppendLine("-- =============================================");
            sb.AppendLine("-- Database Structure Update Script");
            // Uses local time, so two runs on the same input give different headers.
            sb.AppendLine($"-- Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // Counts every input difference, so a difference whose type matches none of the
            // buckets below is counted here but adds no statement.
            sb.AppendLine($"-- Total Changes: {differences.Count}");
            sb.AppendLine("-- =============================================");
            sb.AppendLine();
            sb.AppendLine("-- IMPORTANT: Review this script carefully before execution!");
            sb.AppendLine("-- Backup your database before running this script.");
            sb.AppendLine();
            // NOCOUNT stops row-count messages, so the PRINT lines are the main output of a run.
            // GO is a batch separator read by client tools, not a T-SQL statement.
            sb.AppendLine("SET NOCOUNT ON;");
            sb.AppendLine("GO");
            sb.AppendLine();

            // Each bucket is keyed on a different enum value, so a difference falls into at most
            // one bucket.
            var missingTables = OfType(differences, DifferenceType.MissingTable);
            var missingColumns = OfType(differences, DifferenceType.MissingColumn);
            // These five kinds share one section because all go through GenerateAlterColumnScript,
            // which runs RecommendedAction inside a column-exists guard.
            var changedColumns = differences.Where(d =>
                d.DifferenceType == DifferenceType.DifferentColumnLength   ||
                d.DifferenceType == DifferenceType.DifferentPrecision      ||
                d.DifferenceType == DifferenceType.DifferentScale          ||
                d.DifferenceType == DifferenceType.DifferentNullable       ||
                d.DifferenceType == DifferenceType.DifferentColumnType).ToList();
            var missingPrimaryKeys = OfType(differences, DifferenceType.MissingPrimaryKey);
            var missingForeignKeys = OfType(differences, DifferenceType.MissingForeignKey);
            var differentForeignKeys = OfType(differences, DifferenceType.DifferentForeignKey);
            var missingDefaults = OfType(differences, DifferenceType.MissingDefaultConstraint);
            var differentDefaults = OfType(differences, DifferenceType.DifferentDefaultConstraint);
            var missingChecks = OfType(differences, DifferenceType.MissingCheckConstraint);
            var differentChecks = OfType(differences, DifferenceType.DifferentCheckConstraint);
            var missingIndexes = OfType(differences, DifferenceType.MissingIndex);
            var differentIndexes = OfType(differences, DifferenceType.DifferentIndex);
            var missingViews = OfType(differences, DifferenceType.MissingView);
            var differentViews = OfType(differences, DifferenceType.DifferentView);
            var missingSPs = OfType(differences, DifferenceType.MissingStoredProcedure);
            var differentSPs = OfType(differences, DifferenceType.DifferentStoredProcedure);
            var missingFuncs = OfType(differences, DifferenceType.MissingFunction);
            var differentFuncs = OfType(differences, DifferenceType.DifferentFunction);
            var missingTriggers = OfType(differences, DifferenceType.MissingTrigger);
            var differentTriggers = OfType(differences, DifferenceType.DifferentTrigger);

            // Tables are built from SourceTableSchema rather than RecommendedAction, and come
            // first so that later sections find their tables in place.
            if (missingTables.Count > 0)
            {
                Section(sb, "CREATE MISSING TABLES");
                foreach (var diff in missingTables)
                {
                    // The header is a SQL comment line. SanitizeComment only swaps look-alike
                    // characters, and TableName is printed as it is.
                    sb.AppendLine($"-- Table: {diff.TableName}  |  {SanitizeComment(diff.Notes)}");
                    sb.AppendLine(GenerateCreateTableScript(diff));
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            if (missingColumns.Count > 0)
            {
                Section(sb, "ADD MISSING COLUMNS");
                foreach (var diff in missingColumns)
                {
                    sb.AppendLine($"-- {diff.TableName}.{diff.ColumnName}  |  Risk: {diff.RiskLevel}  |  {SanitizeComment(diff.Notes)}");
                    sb.AppendLine(GenerateAddColumnScript(diff));
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // The comment shows the target (current) definition first and the source (new) one
            // second. GenerateAlterColumnScript decides whether the change runs or is only noted.
            if (changedColumns.Count > 0)
            {
                Section(sb, "MODIFY EXISTING COLUMNS");
                foreach (var diff in changedColumns)
                {
                    sb.AppendLine($"-- {diff.TableName}.{diff.ColumnName}  |  Risk: {diff.RiskLevel}");
                    sb.AppendLine($"-- Current: {SanitizeComment(diff.TargetDefinition)}   New: {SanitizeComment(diff.SourceDefinition)}");
                    sb.AppendLine($"-- Note: {SanitizeComment(diff.Notes)}");
                    sb.AppendLine(GenerateAlterColumnScript(diff));
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            if (missingPrimaryKeys.Count > 0)
            {
                Section(sb, "ADD PRIMARY KEYS");
                foreach (var diff in missingPrimaryKeys)
                {
                    sb.AppendLine($"-- {diff.TableName}  |  {SanitizeComment(diff.Notes)}");
                    sb.AppendLine(GenerateAddPrimaryKeyScript(diff));
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // No existence check is added here. WrapExistence only puts BEGIN, PRINT and END
            // around RecommendedAction, and shouldExist false picks the "Added" wording.
            if (missingForeignKeys.Count > 0)
            {
                Section(sb, "ADD MISSING FOREIGN KEYS");
                foreach (var diff in missingForeignKeys)
                {
                    sb.AppendLine($"-- {diff.TableName}  |  {SanitizeComment(diff.Notes)}");
                    sb.AppendLine(WrapExistence(diff, false, "FOREIGN KEY", diff.RecommendedAction));
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // Emits comment lines only, with no GO. STD is the source side and Customer the target
            // side, so nothing runs for these items.
            if (differentForeignKeys.Count > 0)
            {
                Section(sb, "DIFFERENT FOREIGN KEYS -- REVIEW REQUIRED");
                foreach (var diff in differentForeignKeys)
                {
                    sb.AppendLine($"-- {diff.TableName}  |  STD: {SanitizeComment(diff.SourceDefinition)}");
                    sb.AppendLine($"-- Customer: {SanitizeComment(diff.TargetDefinition)}");
                    sb.AppendLine($"-- Action: {SanitizeComment(diff.RecommendedAction)}");
                    sb.AppendLine();
                }
            }

            if (missingDefaults.Count > 0)
            {
                Section(sb, "ADD MISSING DEFAULT CONSTRAINTS");
                foreach (var diff in missingDefaults)
                {
                    sb.AppendLine($"-- {diff.TableName}.{diff.ColumnName}  |  {SanitizeComment(diff.Notes)}");
                    // The guard finds any default constraint on that column of a table with that
                    // name. OBJECT_NAME only yields the bare table name, so the lookup ignores
                    // schema.
                    sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM sys.default_constraints dc JOIN sys.columns c ON dc.parent_object_id=c.object_id AND dc.parent_column_id=c.column_id WHERE OBJECT_NAME(dc.parent_object_id)='{EscapeLiteral(diff.TableName)}' AND c.name='{EscapeLiteral(diff.ColumnName)}')");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine($"    {diff.RecommendedAction};");
                    sb.AppendLine($"    PRINT 'Added default constraint on [{diff.TableName}].[{diff.ColumnName}]';");
                    sb.AppendLine("END");
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // RecommendedAction runs here with no guard, so it runs again on every execution of
            // the script.
            if (differentDefaults.Count > 0)
            {
                Section(sb, "DIFFERENT DEFAULT CONSTRAINTS");
                foreach (var diff in differentDefaults)
                {
                    sb.AppendLine($"-- {diff.TableName}.{diff.ColumnName}  STD: {SanitizeComment(diff.SourceDefinition)}  Customer: {SanitizeComment(diff.TargetDefinition)}");
                    sb.AppendLine($"{diff.RecommendedAction};");
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            if (missingChecks.Count > 0)
            {
                Section(sb, "ADD MISSING CHECK CONSTRAINTS");
                foreach (var diff in missingChecks)
                {
                    sb.AppendLine($"-- {diff.TableName}  |  {SanitizeComment(diff.Notes)}");
                    // The constraint name is the text before the first colon of SourceDefinition.
                    // For example, "CK_Age: ([Age]>0)" gives CK_Age. SourceDefinition must be
                    // non-null, or Split throws.
                    sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE OBJECT_NAME(parent_object_id)='{EscapeLiteral(diff.TableName)}' AND name='{EscapeLiteral(diff.SourceDefinition.Split(':')[0].Trim())}')");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine($"    {diff.RecommendedAction};");
                    sb.AppendLine($"    PRINT 'Added check constraint on [{diff.TableName}]';");
                    sb.AppendLine("END");
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // As with foreign keys, differing check constraints are only described in comments for
            // manual handling.
            if (differentChecks.Count > 0)
            {
                Section(sb, "DIFFERENT CHECK CONSTRAINTS -- REVIEW REQUIRED");
                foreach (var diff in differentChecks)
                {
                    sb.AppendLine($"-- {diff.TableName}  STD: {SanitizeComment(diff.SourceDefinition)}  Customer: {SanitizeComment(diff.TargetDefinition)}");
                    sb.AppendLine($"-- {SanitizeComment(diff.RecommendedAction)}");
                    sb.AppendLine();
                }
            }

            if (missingIndexes.Count > 0)
            {
                Section(sb, "CREATE MISSING INDEXES");
                foreach (var diff in missingIndexes)
                {
                    sb.AppendLine($"-- {diff.TableName} : {SanitizeComment(diff.SourceDefinition)}  |  {SanitizeComment(diff.Notes)}");
                    // A null action becomes an empty string. Trimming stops a trailing newline
                    // from separating the statement from the appended semicolon.
                    string stmt = diff.RecommendedAction?.Trim() ?? "";
                    // For example, "CREATE CLUSTERED INDEX ..." counts as clustered, while "CREATE
                    // NONCLUSTERED INDEX ..." and a plain "CREATE INDEX ..." do not.
                    bool isClustered = HasWord(stmt, "CLUSTERED") && !HasWord(stmt, "NONCLUSTERED");
                    // Gives "" when no bracketed name follows INDEX, in which case the guard below
                    // compares against an empty name.
                    string idxName = ExtractBracketedName(stmt, "INDEX");
                    // The table is always looked up in the dbo schema. Quotes in the name are
                    // doubled so that it can sit inside the string literal.
                    sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.{EscapeLiteral(diff.TableName)}') AND name = '{idxName.Replace("'","''")}')");
                    sb.AppendLine("BEGIN");
                    if (isClustered)
                    {
                        // Because isClustered excludes any statement already containing
                        // NONCLUSTERED, the whole-word replace cannot produce "NONNONCLUSTERED".
                        string nonClustered = Regex.Replace(stmt, @"\bCLUSTERED\b", "NONCLUSTERED",
                                              RegexOptions.IgnoreCase);
                        // A table can have only one clustered index. The inner check therefore
                        // runs the clustered statement only when none exists, and otherwise runs
                        // the copy rewritten to NONCLUSTERED.
                        sb.AppendLine($"    IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.{EscapeLiteral(diff.TableName)}') AND type_desc = 'CLUSTERED')");
                        sb.AppendLine("    BEGIN");
                        sb.AppendLine($"        {stmt};");
                        sb.AppendLine($"        PRINT 'Created clustered index on [{diff.TableName}]';");
                        sb.AppendLine("    END");
                        sb.AppendLine("    ELSE");
                        sb.AppendLine("    BEGIN");
                        sb.AppendLine("        -- Target already has a clustered index; creating NONCLUSTERED index instead");
                        sb.AppendLine($"        {nonClustered};");
                        sb.AppendLine($"        PRINT 'Created nonclustered fallback index on [{diff.TableName}]';");
                        sb.AppendLine("    END");
                    }
                    else
                    {
                        sb.AppendLine($"    {stmt};");
                        sb.AppendLine($"    PRINT 'Created index on [{diff.TableName}]';");
                    }
                    sb.AppendLine("END");
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // For each differing index there are three outcomes: a primary-key drop script, a
            // guarded rebuild from a CREATE statement, or a comment saying it was skipped.
            if (differentIndexes.Count > 0)
            {
                Section(sb, "DIFFERENT INDEXES -- REVIEW REQUIRED");
                foreach (var diff in differentIndexes)
                {
                    sb.AppendLine($"-- {diff.TableName}  STD: {SanitizeComment(diff.SourceDefinition)}");
                    sb.AppendLine($"-- Customer: {SanitizeComment(diff.TargetDefinition)}");
                    sb.AppendLine();

                    // Extract index name robustly: try "INDEX [name]" then "DROP INDEX [name]"
                    string action = (diff.RecommendedAction ?? "").Trim();
                    // Finds the first "INDEX" followed by whitespace and a bracketed name,
                    // matching anywhere in the action text.
                    string idxName = ExtractBracketedName(action, "INDEX");
                    if (idxName.Length == 0)
                        idxName = ExtractBracketedName(action, "DROP INDEX");
                    // Takes the first token of SourceDefinition, split on spaces and "(". For
                    // example, "IX_Orders_Date (OrderDate ASC)" gives IX_Orders_Date. An empty or
                    // separator-only SourceDefinition makes the [0] index throw.
                    if (idxName.Length == 0)
                    {
                        // Last resort: grab first token of SourceDefinition
                        idxName = diff.SourceDefinition.Split(
                            new[] { " ", "(" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
                    }

                    // Detect whether this is a PK index by name or by SourceDefinition content
                    bool isPkIdx = idxName.StartsWith("PK_", StringComparison.OrdinalIgnoreCase) ||
                                   diff.SourceDefinition.IndexOf("PRIMARY KEY",
                                       StringComparison.OrdinalIgnoreCase) >= 0;

                    // Only step 2, which drops the current primary key, is executable. Steps 1 and
                    // 3 stay as comments, so running this part removes the key and leaves
                    // recreating it to be done by hand.
                    if (isPkIdx)
                    {
                        // PK cannot be dropped while referenced by FK constraints -> steps are commented.
                        sb.AppendLine("-- PRIMARY KEY index differs. To apply STD definition:");
                        sb.AppendLine("-- Step 1: Disable/drop any FK constraints that reference [" + diff.TableName + "]");
                        sb.AppendLine("-- Step 2:");
                        sb.AppendLine("IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS");
                        sb.AppendLine("           WHERE CONSTRAINT_TYPE='PRIMARY KEY' AND TABLE_NAME='" + EscapeLiteral(diff.TableName) + "')");
                        sb.AppendLine("BEGIN");
                        // A local variable lasts only until the next GO, so the name is declared,
                        // looked up and used inside this one batch; one fixed variable name serves
                        // every table, whatever characters its name holds.
                        sb.AppendLine("    DECLARE @pkName NVARCHAR(256);");
                        sb.AppendLine("    SELECT @pkName = CONSTRAINT_NAME");
                        sb.AppendLine("    FROM   INFORMATION_SCHEMA.TABLE_CONSTRAINTS");
                        sb.AppendLine("    WHERE  CONSTRAINT_TYPE='PRIMARY KEY' AND TABLE_NAME='" + EscapeLiteral(diff.TableName) + "';");
                        // DROP CONSTRAINT does not accept a variable, so the name found at run
                        // time is joined into a dynamic statement inside brackets.
                        sb.AppendLine("    EXEC('ALTER TABLE [dbo].[" + diff.TableName + "] DROP CONSTRAINT [' + @pkName + ']');");
                        sb.AppendLine("    PRINT 'Dropped PK on [" + diff.TableName + "]';");
                        sb.AppendLine("END");
                        sb.AppendLine("GO");
                        sb.AppendLine();
                        sb.AppendLine("-- Step 3: Recreate PK with STD definition (CLUSTERED)");
                        sb.AppendLine("-- IMPORTANT: Verify no data issues before running");
                        sb.AppendLine("-- " + SanitizeComment(diff.RecommendedAction));
                    }
                    else if (action.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase))
                    {
                        // Non-PK index has a CREATE -- wrap in IF EXISTS so it's safe to
                        // re-run. WITH (DROP_EXISTING = ON) rebuilds the index in place; a CREATE
                        // without it needs the old index dropped first.
                        sb.AppendLine("IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo." + EscapeLiteral(diff.TableName) + "') AND name = '" + idxName.Replace("'", "''") + "')");
                        sb.AppendLine("BEGIN");
                        // The regex \b counts underscore as a word character, so DROP_EXISTING
                        // matches as one token. When it is absent, the old index is dropped first
                        // so that the CREATE does not collide with it.
                        if (!HasWord(action, "DROP_EXISTING"))
                            sb.AppendLine("    DROP INDEX [" + idxName + "] ON [dbo].[" + diff.TableName + "];");
                        sb.AppendLine("    " + action + ";");
                        sb.AppendLine("    PRINT 'Rebuilt index [" + idxName + "] on [" + diff.TableName + "] to STD definition';");
                        sb.AppendLine("END");
                    }
                    else
                    {
                        // Actions that neither describe a primary key nor start with CREATE are
                        // printed as comments. The GO after them then closes an empty batch.
                        sb.AppendLine($"-- SKIPPED: no runnable CREATE for [{idxName}] on [{diff.TableName}].");
                        sb.AppendLine(   "-- Re-run the comparison, or rebuild the index by hand:");
                        sb.AppendLine($"-- {SanitizeComment(diff.RecommendedAction)}");
                    }
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // Programmable objects come after all table-level changes. Each pair handles missing
            // objects first, then differing ones, and uses the same drop-and-recreate path.
            AppendDefinitionSection(sb, "CREATE MISSING VIEWS",  missingViews,  "VIEW",      isAlter: false);
            AppendDefinitionSection(sb, "ALTER DIFFERENT VIEWS", differentViews, "VIEW",      isAlter: true);
            AppendDefinitionSection(sb, "CREATE MISSING STORED PROCEDURES",  missingSPs,     "PROCEDURE", isAlter: false);
            AppendDefinitionSection(sb, "ALTER DIFFERENT STORED PROCEDURES", differentSPs,   "PROCEDURE", isAlter: true);
            AppendDefinitionSection(sb, "CREATE MISSING FUNCTIONS",  missingFuncs,   "FUNCTION",  isAlter: false);
            AppendDefinitionSection(sb, "ALTER DIFFERENT FUNCTIONS", differentFuncs, "FUNCTION",  isAlter: true);
            AppendDefinitionSection(sb, "CREATE MISSING TRIGGERS",   missingTriggers, "TRIGGER",   isAlter: false);
            AppendDefinitionSection(sb, "ALTER DIFFERENT TRIGGERS",  differentTriggers,"TRIGGER",  isAlter: true);

            // Section uppercases the title, so this closes the script with "SCRIPT COMPLETED".
            Section(sb, "Script completed");

            return sb.ToString();
        }

        /// <summary>
        /// Filters by exact enum match and keeps the source order. The result is a new list, so
        /// later code never changes the input list.
        /// </summary>
        private static List<CompareDifference> OfType(List<CompareDifference> src,
                                                           DifferenceType type)
            => src.Where(d => d.DifferenceType == type).ToList();

        /// <summary>
        /// Writes a three-line banner and a blank line. The title is uppercased, so callers may
        /// pass any casing.
        /// </summary>
        private static void Section(StringBuilder sb, string title)
        {
            sb.AppendLine("-- =============================================");
            sb.AppendLine($"-- {title.ToUpper()}");
            sb.AppendLine("-- =============================================");
            sb.AppendLine();
        }

        // Doubles single quotes so a value can sit inside a T-SQL string literal.
        private static string EscapeLiteral(string value)
            => (value ?? "").Replace("'", "''");

        // Replaces Unicode chars that can appear in DB schema names with ASCII equivalents.
        // Applied to all human-readable comment text (NOT to object definitions).
        private static string SanitizeComment(string text)
        {
            // A null or empty value is returned as it is, and a null shows as nothing inside the
            // interpolated comment lines.
            if (string.IsNullOrEmpty(text)) return text;
            return text
                .Replace("—", "-")   // em dash → hyphen
                .Replace("–", "-")   // en dash → hyphen
                .Replace("‘", "'")   // left single quote
                .Replace("’", "'")   // right single quote
                .Replace("“", "\"")  // left double quote
                .Replace("”", "\"")  // right double quote
                .Replace("\u00A0", " ") // non-breaking space → regular space
                .Replace("\u200B", "") // zero-width space
                .Replace("\uFEFF", ""); // BOM character
        }

        /// <summary>
        /// Recreates each object from its definition text: an IF-guarded DROP in one batch, then
        /// the CREATE in its own batch. Missing and differing objects go through the same steps,
        /// and isAlter only changes the comment header.
        /// </summary>
        private void AppendDefinitionSection(StringBuilder sb, string title,
                                              List<CompareDifference> diffs,
                                              string objectType, bool isAlter)
        {
            // An empty bucket writes nothing, not even its banner.
            if (diffs.Count == 0) return;
            Section(sb, title);

            foreach (var diff in diffs)
            {
                // For these kinds, TableName holds the view, procedure, function or trigger name,
                // which is always placed in the dbo schema below.
                string objName = diff.TableName ?? "";
                sb.AppendLine($"-- {objectType}: [{objName}]  |  Risk: {diff.RiskLevel}");
                // Notes are printed only for missing objects. The differing-object sections show
                // just the name and risk.
                if (!isAlter)
                    sb.AppendLine($"-- {SanitizeComment(diff.Notes)}");

                // Use the stored object definition (SourceObjectDefinition).
                // Fall back to the CREATE template from RecommendedAction when it is empty.
                string defRaw = string.IsNullOrWhiteSpace(diff.SourceObjectDefinition)
                    ? (diff.RecommendedAction ?? "")
                    : diff.SourceObjectDefinition;

                // Strip leading BOM / zero-width chars that can confuse SQL Server
                string def = defRaw.TrimStart('\uFEFF', '\u200B', '\u00A0', '\r', '\n', ' ', '\t');

                // A definition with no CREATE or ALTER for this object type gets a warning and is
                // skipped, and no DROP is written for it. This also covers the RecommendedAction
                // fallback.
                if (!ContainsCreateStatement(def, objectType))
                {
                    sb.AppendLine($"-- WARNING: No definition available for [{objName}].");
                    sb.AppendLine($"-- The object may be encrypted (WITH ENCRYPTION). Manual review required.");
                    sb.AppendLine();
                    continue;
                }

                // The object is dropped first, so a leading ALTER becomes CREATE.
                string resolvedDef = NormaliseToCreate(def);

                // Replace Unicode look-alikes with ASCII equivalents.
                resolvedDef = SanitiseDefinition(resolvedDef);

                // SQL Server requires CREATE VIEW, PROCEDURE, FUNCTION and TRIGGER to be the first
                // statement in a batch. So the drop sits in its own batch, and the GO before the
                // definition is required.
                string existsCondition = BuildDropCondition(objectType, objName);
                string dropStmt        = BuildDropStatement(objectType, objName);

                sb.AppendLine($"IF {existsCondition}");
                sb.AppendLine($"    {dropStmt}");
                sb.AppendLine($"GO");
                sb.AppendLine();
                // The definition is written without indentation as its own batch, and the GO after
                // it ends that batch.
                sb.AppendLine(resolvedDef);
                sb.AppendLine($"GO");
                sb.AppendLine();
            }
        }

        // Returns true when the definition contains a CREATE or ALTER statement
        // for the given object type.  False means no definition was available
        // (e.g. encrypted) and OBJECT_DEFINITION returned NULL.
        private static bool ContainsCreateStatement(string def, string objectType)
        {
            // Any object type other than VIEW, FUNCTION or TRIGGER is treated as a procedure, and
            // PROC(EDURE)? accepts both PROC and PROCEDURE.
            if (string.IsNullOrWhiteSpace(def)) return false;
            string typePattern = objectType.ToUpperInvariant() switch
            {
                "VIEW"     => "VIEW",
                "FUNCTION" => "FUNCTION",
                "TRIGGER"  => "TRIGGER",
                _          => @"PROC(EDURE)?"
            };
            // Matches anywhere in the text, not just at the start, and accepts CREATE, ALTER and
            // CREATE OR ALTER. For example, "create proc dbo.X" and "CREATE OR ALTER VIEW v" both
            // match.
            return Regex.IsMatch(def,
                $@"\b(CREATE|ALTER)\s+(OR\s+ALTER\s+)?{typePattern}\b",
                RegexOptions.IgnoreCase);
        }

        /// SQL expression that evaluates to TRUE when the object EXISTS in the target DB.
        private static string BuildDropCondition(string objectType, string objectName)
            => objectType.ToUpperInvariant() switch
            {
                "VIEW"     => $"OBJECT_ID(N'[dbo].[{objectName}]', N'V') IS NOT NULL",
                "FUNCTION" => $"EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA = 'dbo' AND ROUTINE_NAME = '{objectName.Replace("'","''")}' AND ROUTINE_TYPE = 'FUNCTION')",
                "TRIGGER"  => $"OBJECT_ID(N'[dbo].[{objectName}]', N'TR') IS NOT NULL",
                _          => $"EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA = 'dbo' AND ROUTINE_NAME = '{objectName.Replace("'","''")}' AND ROUTINE_TYPE = 'PROCEDURE')"
            };

        /// SQL statement that drops the object using the correct syntax.
        private static string BuildDropStatement(string objectType, string objectName)
            => objectType.ToUpperInvariant() switch
            {
                "VIEW"     => $"DROP VIEW      [dbo].[{objectName}]",
                "FUNCTION" => $"DROP FUNCTION  [dbo].[{objectName}]",
                "TRIGGER"  => $"DROP TRIGGER   [dbo].[{objectName}]",
                _          => $"DROP PROCEDURE [dbo].[{objectName}]"
            };

        /// Replaces a leading ALTER keyword with CREATE so the definition is safe
        /// to run after the IF EXISTS / DROP block.
        private static string NormaliseToCreate(string def)
        {
            // Without Multiline, ^ anchors at the start of the whole string, so only an ALTER that
            // opens the definition is changed. "ALTER PROC x" becomes "CREATE PROC x". "CREATE OR
            // ALTER ..." and a definition that starts with a comment are left alone.
            return Regex.Replace(
                def,
                @"^\s*ALTER\s+(PROCEDURE|PROC|VIEW|FUNCTION|TRIGGER)\b",
                @"CREATE $1",
                RegexOptions.IgnoreCase);
        }

        // Replaces common Unicode look-alike characters that may appear in object
        // definitions with ASCII equivalents and removes invisible ones.
        // We do NOT try to replace every possible Unicode char -- the goal is to handle
        // the most common "look-alike" chars that authors accidentally paste.
        private static string SanitiseDefinition(string def)
        {
            // Uses the same character map as SanitizeComment but in one pass. It covers the whole
            // body, including string literals inside the object, so those literals change too.
            if (string.IsNullOrEmpty(def)) return def;

            // Pre-sizing to the input length fits the usual case, where characters are only
            // swapped or dropped, never expanded.
            var sb = new StringBuilder(def.Length);
            foreach (char ch in def)
            {
                switch (ch)
                {
                    case '–':  case '—':  sb.Append('-'); break;   // en/em dash -> hyphen
                    case '‘':  case '’':  sb.Append('\''); break;  // smart single quotes
                    case '“':  case '”':  sb.Append('"'); break;   // smart double quotes
                    case '\u00A0':        sb.Append(' '); break;   // non-breaking space -> regular space
                    case '\u200B':                                   // zero-width space -> removed
                    case '\uFEFF':        break;                     // BOM -> removed
                    default:              sb.Append(ch);   break;
                }
            }
            return sb.ToString();
        }

        // Wraps a SQL fragment in a BEGIN / END block with a PRINT message.
        private string WrapExistence(CompareDifference diff, bool shouldExist,
                                      string objType, string action)
        {
            // Adds no IF guard, so the wrapped action runs every time. objType and the shouldExist
            // flag only shape the PRINT message.
            var sb = new StringBuilder();
            // Same shape as every other generator output: BEGIN + PRINT + END
            // with no surrounding whitespace.
            sb.AppendLine($"BEGIN");
            sb.AppendLine($"    {action};");
            sb.AppendLine($"    PRINT '{(shouldExist ? "Modified" : "Added")} {objType} on [{diff.TableName}]';");
            sb.AppendLine($"END");
            return sb.ToString();
        }

        // Emits a full CREATE TABLE with IF NOT EXISTS guard.
        private string GenerateCreateTableScript(CompareDifference diff)
        {
            // The table is built from the structured SourceTableSchema columns and primary key.
            // RecommendedAction is not used here.
            var sb = new StringBuilder();

            // Use the enriched TableSchema.Columns when available (gives us types, nullability, identity, defaults).
            // This is the source of all column info — build the CREATE TABLE directly from structured data.
            var ts = diff.SourceTableSchema;
            // If there are no column data, only a warning comment and a PRINT are written, and no
            // CREATE TABLE is attempted.
            if ((ts == null || ts.Columns == null) || ts.Columns.Count == 0)
            {
                sb.AppendLine($"-- WARNING: Column definitions not available for [{diff.TableName}]");
                sb.AppendLine($"PRINT 'Skipping CREATE TABLE [{diff.TableName}] - column data unavailable'");
                return sb.ToString();
            }

            // A primary key counts only when HasPrimaryKey() is true, PrimaryKey is set and it
            // lists at least one column. Otherwise no constraint line is written.
            bool hasPk = ts.HasPrimaryKey() && ts.PrimaryKey != null && ts.PrimaryKey.ColumnNames.Count > 0;

            // Checks for the table by name in the dbo schema, so running the script again prints
            // "skipped" instead of failing.
            sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = '{EscapeLiteral(ts.TableName)}' AND schema_id = SCHEMA_ID('dbo'))");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    CREATE TABLE [dbo].[{ts.TableName}]");
            sb.AppendLine("    (");

            // Columns are written in OrdinalPosition order, whatever their order in the list.
            var orderedColumns = ts.Columns.OrderBy(c => c.OrdinalPosition).ToList();
            for (int i = 0; i < orderedColumns.Count; i++)
            {
                var col = orderedColumns[i];
                // Example: with three columns and no key, columns 1 and 2 get commas and column 3
                // does not. With a key, all three get commas and the CONSTRAINT line, which has no
                // comma, comes last.
                bool isLast = (i == orderedColumns.Count - 1) && !hasPk;

                // Identity is always written as seed 1, increment 1, because the schema only gives
                // the IsIdentity flag.
                string identity = col.IsIdentity ? " IDENTITY(1,1)" : "";
                string nullable = col.IsNullable ? "NULL" : "NOT NULL";
                // DefaultValue is pasted in as it stands, so it must already be valid SQL
                // expression text.
                string defaultVal = !string.IsNullOrEmpty(col.DefaultValue) ? $" DEFAULT {col.DefaultValue}" : "";
                string comma = isLast ? "" : ",";

                sb.AppendLine($"        [{col.ColumnName}] {col.GetFullTypeDefinition()}{identity} {nullable}{defaultVal}{comma}");
            }

            if (hasPk)
            {
                var pkColumns = string.Join(", ", ts.PrimaryKey.ColumnNames.Select(c => $"[{c}]"));
                // If no constraint name is given, it falls back to PK_ plus the table name. For
                // example, table Orders gives PK_Orders.
                var pkName = !string.IsNullOrEmpty(ts.PrimaryKey.ConstraintName)
                    ? ts.PrimaryKey.ConstraintName
                    : $"PK_{ts.TableName}";
                // Neither CLUSTERED nor NONCLUSTERED is written, so SQL Server picks the index
                // type for the key.
                sb.AppendLine($"        CONSTRAINT [{pkName}] PRIMARY KEY ({pkColumns})");
            }

            sb.AppendLine("    )");
            sb.AppendLine($"    PRINT 'Created table [{ts.TableName}]'");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    PRINT 'Table [{ts.TableName}] already exists - skipped'");
            sb.AppendLine("END");

            return sb.ToString();
        }

        /// <summary>
        /// The guard matches the table by name only, across all schemas. RecommendedAction must be
        /// a full ALTER TABLE ... ADD statement without a trailing semicolon, because one is added
        /// after it.
        /// </summary>
        private string GenerateAddColumnScript(CompareDifference diff)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '{EscapeLiteral(diff.TableName)}' AND COLUMN_NAME = '{EscapeLiteral(diff.ColumnName)}')");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    {diff.RecommendedAction};");
            sb.AppendLine($"    PRINT 'Added column [{diff.ColumnName}] to table [{diff.TableName}]';");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    PRINT 'Column [{diff.ColumnName}] already exists in table [{diff.TableName}]';");
            sb.AppendLine("END");
            return sb.ToString();
        }

        /// <summary>
        /// Runs RecommendedAction only if the column exists. Inside that, unselected High-risk
        /// items and manual-review notes are written as comments with a SKIPPED message.
        /// </summary>
        private string GenerateAlterColumnScript(CompareDifference diff)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '{EscapeLiteral(diff.TableName)}' AND COLUMN_NAME = '{EscapeLiteral(diff.ColumnName)}')");
            sb.AppendLine("BEGIN");

            // Skip HIGH RISK changes with warning comments
            // IMPORTANT: If user explicitly SELECTED this item, include it even if High Risk
            bool isHighRisk = diff.RiskLevel == RiskLevel.High && !diff.IsSelected;
            // An action starting with "Review manually" is a note, not SQL, so it is skipped even
            // when the user selected it.
            bool isManualReview = diff.RecommendedAction != null &&
                                  diff.RecommendedAction.StartsWith("Review manually", StringComparison.OrdinalIgnoreCase);

            // Manual-review notes of any risk level print the same "HIGH RISK" and "SKIPPED" text.
            if (isHighRisk || isManualReview)
            {
                sb.AppendLine("    -- HIGH RISK: This change requires manual review");
                sb.AppendLine($"    -- {SanitizeComment(diff.RecommendedAction)}");
                sb.AppendLine($"    PRINT 'SKIPPED: High-risk modification of [{diff.ColumnName}] in table [{diff.TableName}] - Manual review required';");
            }
            else
            {
                // Add warning for selected High Risk items
                if (diff.RiskLevel == RiskLevel.High)
                {
                    sb.AppendLine($"    -- WARNING: HIGH RISK change - User explicitly selected to apply");
                    sb.AppendLine($"    -- {SanitizeComment(diff.Notes)}");
                }
                sb.AppendLine($"    {diff.RecommendedAction};");
                sb.AppendLine($"    PRINT 'Modified column [{diff.ColumnName}] in table [{diff.TableName}]';");
            }

            // When the column is missing, only a message is printed, because an ALTER COLUMN on it
            // would fail.
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    PRINT 'Column [{diff.ColumnName}] does not exist in table [{diff.TableName}]';");
            sb.AppendLine("END");
            return sb.ToString();
        }

        /// <summary>
        /// Adds the key only when the table has no primary key yet. The data check in the comment
        /// is left for the person running the script.
        /// </summary>
        private string GenerateAddPrimaryKeyScript(CompareDifference diff)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_TYPE = 'PRIMARY KEY' AND TABLE_NAME = '{EscapeLiteral(diff.TableName)}')");
            sb.AppendLine("BEGIN");
            sb.AppendLine("    -- Verify all PK columns are NOT NULL and contain unique values before executing");
            sb.AppendLine($"    {diff.RecommendedAction};");
            sb.AppendLine($"    PRINT 'Added primary key to table [{diff.TableName}]';");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    PRINT 'Primary key already exists on table [{diff.TableName}]';");
            sb.AppendLine("END");
            return sb.ToString();
        }

        /// <summary>
        /// Returns true when <paramref name="text"/> contains <paramref name="word"/> as a
        /// complete, whole-word token -- i.e. it is preceded and followed by a non-word
        /// character or a string boundary.  This prevents false matches on tokens such as
        /// "NONCLUSTERED" which contains "CLUSTERED" as a substring.
        /// </summary>
        private static bool HasWord(string text, string word)
        {
            // The word goes into the pattern without escaping, so it must contain only regex-safe
            // characters. Callers pass letters and underscores.
            if (string.IsNullOrEmpty(text)) return false;
            return Regex.IsMatch(text,
                $@"\b{word}\b",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Extracts the name inside the first [bracket] pair that immediately follows
        /// <paramref name="keyword"/> (case-insensitive).
        /// Example: ExtractBracketedName("INDEX [IX_Foo] ON ...", "INDEX") returns "IX_Foo".
        /// </summary>
        private static string ExtractBracketedName(string text, string keyword)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // The keyword is not escaped either, and its spaces must match exactly. The group
            // captures up to the first closing bracket. For example, "CREATE INDEX [IX_A] ON
            // [dbo].[T]" gives IX_A.
            var m = Regex.Match(text,
                keyword + @"\s+\[([^\]]+)\]",
                RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Counts every difference, including types that GenerateScript writes nothing for. GroupBy
        /// lists the groups in the order each key first appears.
        /// </summary>
        public string GenerateSummary(List<CompareDifference> differences)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Script Summary");
            sb.AppendLine("==============");
            sb.AppendLine($"Total Changes: {differences.Count}");
            sb.AppendLine();
            foreach (var group in differences.GroupBy(d => d.DifferenceType))
            {
                sb.AppendLine($"{group.Key}: {group.Count()}");
            }
            sb.AppendLine();
            sb.AppendLine("Risk Level Distribution:");
            // Risk levels are grouped the same way, so only levels that occur in the list are
            // shown.
            foreach (var group in differences.GroupBy(d => d.RiskLevel))
            {
                sb.AppendLine($"  {group.Key}: {group.Count()}");
            }
            return sb.ToString();
        }
    }
}
