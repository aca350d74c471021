/*
 * Turns a list of CompareDifference entries into one T-SQL update script for SQL Server, plus a
 * plain-text count summary. GenerateScript sorts the differences into buckets by DifferenceType.
 * It writes them in a fixed order of sections: tables first, then columns, keys, constraints and
 * indexes, and last views, procedures, functions and triggers. Each entry ends with GO, so it runs
 * as its own batch. Most entries are wrapped in IF EXISTS or IF NOT EXISTS tests against the
 * catalog views, so a partly applied script can be run again, while a few kinds are written only
 * as comments for manual review. Helper methods build each block from the difference's fields,
 * mostly RecommendedAction, and text placed in SQL comments passes through SanitizeComment first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DatabaseStructureCompare.Models;

namespace DatabaseStructureCompare.Services
{
    public class SqlScriptGenerator
    {
        /// <summary>
        /// Builds the whole script in one StringBuilder. Nothing here filters on IsSelected, so
        /// every entry passed in is written. IsSelected only changes how NOT NULL column adds and
        /// high-risk column modifications come out.
        /// </summary>
        public string GenerateScript(List<CompareDifference> differences)
        {
            // A null or empty list gives a single comment line instead of a script, so the caller
            // always gets a non-null string back.
            if (differences == null || differences.Count == 0)
            {
                return "-- No differences selected for script generation";
            }

            var sb = new StringBuilder();

            // Header
            sb.AppendLine("-- =============================================");
            sb.AppendLine("-- Database Structure Update Script");
            // DateTime.Now is the local time of the machine that generates the script, not the
            // time on the database server.
            sb.AppendLine($"-- Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // The count covers every entry passed in, including kinds that are written only as
            // review comments.
            sb.AppendLine($"-- Total Changes: {differences.Count}");
            sb.AppendLine("-- =============================================");
            sb.AppendLine();
            sb.AppendLine("-- IMPORTANT: Review this script carefully before execution!");
            sb.AppendLine("-- Backup your database before running this script.");
            sb.AppendLine();
            // SET NOCOUNT ON stops the rows-affected messages, so the PRINT lines below are what
            // appear in the message output.
            sb.AppendLine("SET NOCOUNT ON;");
            sb.AppendLine("GO");
            sb.AppendLine();

            // Group differences by category
            var missingTables = OfType(differences, DifferenceType.MissingTable);
            var missingColumns = OfType(differences, DifferenceType.MissingColumn);
            // Five column-level kinds share one section because GenerateAlterColumnScript treats
            // them all the same way: it runs their RecommendedAction.
            var colModifications = differences.Where(d =>
                d.DifferenceType == DifferenceType.DifferentColumnLength ||
                d.DifferenceType == DifferenceType.DifferentPrecision ||
                d.DifferenceType == DifferenceType.DifferentScale ||
                d.DifferenceType == DifferenceType.DifferentNullable ||
                d.DifferenceType == DifferenceType.DifferentColumnType).ToList();
            var missingPks = OfType(differences, DifferenceType.MissingPrimaryKey);
            var missingFks = OfType(differences, DifferenceType.MissingForeignKey);
            var diffFks = OfType(differences, DifferenceType.DifferentForeignKey);
            var missingDefaults = OfType(differences, DifferenceType.MissingDefaultConstraint);
            var diffDefaults = OfType(differences, DifferenceType.DifferentDefaultConstraint);
            var missingChecks = OfType(differences, DifferenceType.MissingCheckConstraint);
            var diffChecks = OfType(differences, DifferenceType.DifferentCheckConstraint);
            var missingIndexes = OfType(differences, DifferenceType.MissingIndex);
            var diffIndexes = OfType(differences, DifferenceType.DifferentIndex);
            var missingViews = OfType(differences, DifferenceType.MissingView);
            var diffViews = OfType(differences, DifferenceType.DifferentView);
            var missingProcs = OfType(differences, DifferenceType.MissingStoredProcedure);
            var diffProcs = OfType(differences, DifferenceType.DifferentStoredProcedure);
            var missingFuncs = OfType(differences, DifferenceType.MissingFunction);
            var diffFuncs = OfType(differences, DifferenceType.DifferentFunction);
            var missingTriggers = OfType(differences, DifferenceType.MissingTrigger);
            var diffTriggers = OfType(differences, DifferenceType.DifferentTrigger);

            // 1. Create missing tables
            if (missingTables.Count > 0)
            {
                // Tables come first, so the later sections that add columns, keys, constraints or
                // indexes to a table find it already present.
                Section(sb, "CREATE MISSING TABLES");
                foreach (var diff in missingTables)
                {
                    sb.AppendLine("-- Table: " + diff.TableName + "  |  " + SanitizeComment(diff.Notes));
                    // The CREATE is built from SourceTableSchema rather than from
                    // RecommendedAction.
                    sb.AppendLine(GenerateCreateTableScript(diff));
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // 2. Add missing columns
            if (missingColumns.Count > 0)
            {
                Section(sb, "ADD MISSING COLUMNS");
                foreach (var diff in missingColumns)
                {
                    // Notes may be null. SanitizeComment then returns null, and C# string
                    // interpolation or concatenation writes it as empty text.
                    sb.AppendLine($"-- {diff.TableName}.{diff.ColumnName}  |  Risk: {diff.RiskLevel}  |  {SanitizeComment(diff.Notes)}");
                    sb.AppendLine(GenerateAddColumnScript(diff));
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // 3. Column definition updates
            if (colModifications.Count > 0)
            {
                Section(sb, "MODIFY EXISTING COLUMNS");
                foreach (var diff in colModifications)
                {
                    sb.AppendLine($"-- {diff.TableName}.{diff.ColumnName}  |  Risk: {diff.RiskLevel}");
                    // Current shows TargetDefinition and New shows SourceDefinition, so the target
                    // database is the one being changed to match the source.
                    sb.AppendLine("-- Current: " + SanitizeComment(diff.TargetDefinition) + "   New: " + SanitizeComment(diff.SourceDefinition));
                    sb.AppendLine("-- Note: " + SanitizeComment(diff.Notes));
                    sb.AppendLine(GenerateAlterColumnScript(diff));
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // 4. Primary keys
            if (missingPks.Count > 0)
            {
                // Primary keys are added after column changes and before foreign keys, because a
                // foreign key can only reference a primary key or unique constraint that already
                // exists.
                Section(sb, "ADD PRIMARY KEYS");
                foreach (var diff in missingPks)
                {
                    sb.AppendLine($"-- {diff.TableName}  |  {SanitizeComment(diff.Notes)}");
                    sb.AppendLine(GenerateAddPrimaryKeyScript(diff));
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // 5. Foreign keys - missing
            if (missingFks.Count > 0)
            {
                Section(sb, "ADD MISSING FOREIGN KEYS");
                foreach (var diff in missingFks)
                {
                    sb.AppendLine($"-- {diff.TableName}  |  {SanitizeComment(diff.Notes)}");
                    // WrapExistence only puts BEGIN/END and a PRINT around RecommendedAction, and
                    // no IF test is written here. With shouldExist false, the message reads Added
                    // FOREIGN KEY.
                    sb.AppendLine(WrapExistence(diff, false, "FOREIGN KEY", diff.RecommendedAction));
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // 6. Foreign keys - different (not auto-generated - needs review)
            if (diffFks.Count > 0)
            {
                // Nothing executable is written for changed foreign keys. The source (STD)
                // definition, the target (Customer) definition and the action all go out as
                // comments.
                Section(sb, "DIFFERENT FOREIGN KEYS -- REVIEW REQUIRED");
                foreach (var diff in diffFks)
                {
                    sb.AppendLine($"-- {diff.TableName}  |  STD: {SanitizeComment(diff.SourceDefinition)}");
                    sb.AppendLine($"-- Customer: {SanitizeComment(diff.TargetDefinition)}");
                    sb.AppendLine($"-- Action: {SanitizeComment(diff.RecommendedAction)}");
                    sb.AppendLine();
                }
            }

            // 7. Missing default constraints
            if (missingDefaults.Count > 0)
            {
                Section(sb, "ADD MISSING DEFAULT CONSTRAINTS");
                foreach (var diff in missingDefaults)
                {
                    sb.AppendLine("-- " + diff.TableName + "." + diff.ColumnName + "  |  " + SanitizeComment(diff.Notes));
                    // The existence test matches on table name through OBJECT_NAME and on column
                    // name, with no schema filter. Any default already on that column, whatever
                    // its name or expression, therefore turns the block into a no-op.
                    sb.AppendLine("IF NOT EXISTS (SELECT 1 FROM sys.default_constraints dc JOIN sys.columns c ON dc.parent_object_id=c.object_id AND dc.parent_column_id=c.column_id WHERE OBJECT_NAME(dc.parent_object_id)='" + diff.TableName + "' AND c.name='" + diff.ColumnName + "')");
                    sb.AppendLine("BEGIN");
                    // RecommendedAction is inserted as it stands, so it must be a complete T-SQL
                    // statement.
                    sb.AppendLine("    " + diff.RecommendedAction + ";");
                    sb.AppendLine("    PRINT 'Added default constraint on [" + diff.TableName + "].[" + diff.ColumnName + "]';");
                    sb.AppendLine("END");
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // 8. Different default constraints
            if (diffDefaults.Count > 0)
            {
                Section(sb, "DIFFERENT DEFAULT CONSTRAINTS");
                foreach (var diff in diffDefaults)
                {
                    sb.AppendLine("-- " + diff.TableName + "." + diff.ColumnName + "  STD: " + SanitizeComment(diff.SourceDefinition) + "  Customer: " + SanitizeComment(diff.TargetDefinition));
                    // Changed defaults run RecommendedAction directly with no existence guard, so
                    // it runs on every execution of the script.
                    sb.AppendLine(diff.RecommendedAction + ";");
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // 9. Missing check constraints
            if (missingChecks.Count > 0)
            {
                Section(sb, "ADD MISSING CHECK CONSTRAINTS");
                foreach (var diff in missingChecks)
                {
                    sb.AppendLine("-- " + diff.TableName + "  |  " + SanitizeComment(diff.Notes));
                    // The constraint name is the text before the first colon of SourceDefinition,
                    // trimmed; for example "CK_Qty : ([Qty]>0)" gives "CK_Qty". SourceDefinition
                    // must be non-null here, because Split is called on it directly.
                    sb.AppendLine("IF NOT EXISTS (SELECT 1 FROM sys.check_constraints WHERE OBJECT_NAME(parent_object_id)='" + diff.TableName + "' AND name='" + diff.SourceDefinition.Split(':')[0].Trim() + "')");
                    sb.AppendLine("BEGIN");
                    sb.AppendLine("    " + diff.RecommendedAction + ";");
                    sb.AppendLine("    PRINT 'Added check constraint on [" + diff.TableName + "]';");
                    sb.AppendLine("END");
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // 10. Different check constraints
            if (diffChecks.Count > 0)
            {
                // Changed check constraints are written only as comments, like changed foreign
                // keys.
                Section(sb, "DIFFERENT CHECK CONSTRAINTS -- REVIEW REQUIRED");
                foreach (var diff in diffChecks)
                {
                    sb.AppendLine("-- " + diff.TableName + "  STD: " + SanitizeComment(diff.SourceDefinition) + "  Customer: " + SanitizeComment(diff.TargetDefinition));
                    sb.AppendLine("-- " + SanitizeComment(diff.RecommendedAction));
                    sb.AppendLine();
                }
            }

            // 11. Missing indexes
            if (missingIndexes.Count > 0)
            {
                Section(sb, "CREATE MISSING INDEXES");
                foreach (var diff in missingIndexes)
                {
                    sb.AppendLine("-- " + diff.TableName + " : " + SanitizeComment(diff.SourceDefinition) + "  |  " + SanitizeComment(diff.Notes));
                    
                    // A null action becomes an empty string, so neither the test below nor the
                    // emitted lines see null.
                    var action = diff.RecommendedAction?.Trim() ?? "";
                    // Any action whose text contains CLUSTERED, ignoring case, is guarded on
                    // whether the table already has a clustered index rather than on the index
                    // name.
                    if (action.IndexOf("CLUSTERED", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // User has no clustered index - create one
                        sb.AppendLine("IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo." + diff.TableName + "') AND type_desc = 'CLUSTERED')");
                        sb.AppendLine("BEGIN");
                        sb.AppendLine("    " + action + ";");
                        sb.AppendLine("    PRINT 'Created clustered index on [" + diff.TableName + "]';");
                        sb.AppendLine("END");
                        sb.AppendLine("ELSE");
                        sb.AppendLine("BEGIN");
                        // Clustered exists so create nonclustered instead
                        var nonClustered = Regex.Replace(action, @"\bCLUSTERED\b", "NONCLUSTERED", RegexOptions.IgnoreCase);
                        sb.AppendLine("    -- Target already has a clustered index; creating NONCLUSTERED index instead");
                        sb.AppendLine("    " + nonClustered + ";");
                        sb.AppendLine("    PRINT 'Created nonclustered fallback index on [" + diff.TableName + "]';");
                        sb.AppendLine("END");
                    }
                    else
                    {
                        // The index name is the text before the first '(' of SourceDefinition,
                        // trimmed; "IX_Orders_Date (OrderDate)" gives "IX_Orders_Date".
                        sb.AppendLine("IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE OBJECT_NAME(object_id)='" + diff.TableName + "' AND name='" + diff.SourceDefinition.Split('(')[0].Trim() + "')");
                        sb.AppendLine("BEGIN");
                        sb.AppendLine("    " + action + ";");
                        sb.AppendLine("    PRINT 'Created index on [" + diff.TableName + "]';");
                        sb.AppendLine("END");
                    }
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // 12. Different indexes
            // Primary key indexes cannot be dropped with DROP INDEX, so they get a DROP CONSTRAINT step instead.
            if (diffIndexes.Count > 0)
            {
                Section(sb, "DIFFERENT INDEXES -- REVIEW REQUIRED");
                foreach (var diff in diffIndexes)
                {
                    sb.AppendLine("-- " + diff.TableName + "  STD: " + SanitizeComment(diff.SourceDefinition));
                    sb.AppendLine("-- Customer: " + SanitizeComment(diff.TargetDefinition));
                    sb.AppendLine();

                    // Resolve the actual index name from the display text
                    var rawIndexName = diff.SourceDefinition.Split(new[] { " –", " -", "(", "?" }, StringSplitOptions.None)[0].Trim();

                    // A name starting with PK_, or a definition that mentions PRIMARY KEY, sends
                    // the entry down the constraint path; every other index goes through DROP
                    // INDEX.
                    if (rawIndexName.StartsWith("PK_", StringComparison.OrdinalIgnoreCase) ||
                        diff.SourceDefinition.IndexOf("PRIMARY KEY", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // This is a Primary Key mismatch - cannot use DROP INDEX.
                        // Generate the correct sequence: drop existing PK constraint then add correct one.
                        sb.AppendLine("-- PRIMARY KEY index differs. To apply STD definition:");
                        // Steps 1 and 3 are comments only, and just the drop in Step 2 executes.
                        // That drop fails while any foreign key still references the key.
                        sb.AppendLine("-- Step 1: Disable/drop any FK constraints that reference [" + diff.TableName + "]");
                        sb.AppendLine("-- Step 2:");
                        // The lookup matches on TABLE_NAME alone, so a table with the same name in
                        // another schema also satisfies it.
                        sb.AppendLine("IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS");
                        sb.AppendLine("           WHERE CONSTRAINT_TYPE='PRIMARY KEY' AND TABLE_NAME='" + diff.TableName + "')");
                        sb.AppendLine("BEGIN");
                        // Each block ends with GO, which closes the batch the DECLARE belongs to, so
                        // one fixed variable name serves every table, whatever its name holds.
                        sb.AppendLine("    DECLARE @pkName NVARCHAR(256);");
                        sb.AppendLine("    SELECT @pkName = CONSTRAINT_NAME");
                        sb.AppendLine("    FROM   INFORMATION_SCHEMA.TABLE_CONSTRAINTS");
                        sb.AppendLine("    WHERE  CONSTRAINT_TYPE='PRIMARY KEY' AND TABLE_NAME='" + diff.TableName + "';");
                        // The constraint name is only known when the script runs, and ALTER TABLE
                        // does not accept a variable for it, so the statement is built as a string
                        // and run with EXEC.
                        sb.AppendLine("    EXEC('ALTER TABLE [dbo].[" + diff.TableName + "] DROP CONSTRAINT [' + @pkName + ']');");
                        sb.AppendLine("    PRINT 'Dropped PK on [" + diff.TableName + "]';");
                        sb.AppendLine("END");
                        sb.AppendLine("GO");
                        sb.AppendLine();
                        sb.AppendLine("-- Step 3: Recreate PK with STD definition (CLUSTERED)");
                        sb.AppendLine("-- IMPORTANT: Verify no data issues before running");
                        // RecommendedAction is placed only in a comment, so after this block the
                        // table has no primary key until the STD definition is run by hand.
                        sb.AppendLine("-- " + SanitizeComment(diff.RecommendedAction));
                    }
                    else
                    {
                        // Normal index - safe to drop and recreate
                        sb.AppendLine("IF EXISTS (SELECT 1 FROM sys.indexes WHERE OBJECT_NAME(object_id)='" + diff.TableName + "' AND name='" + rawIndexName + "')");
                        sb.AppendLine("BEGIN");
                        // Only the drop executes here. The recreate below is a comment, so the
                        // index stays absent until someone runs the STD definition manually.
                        sb.AppendLine("    DROP INDEX [" + rawIndexName + "] ON [dbo].[" + diff.TableName + "];");
                        sb.AppendLine("    PRINT 'Dropped index [" + rawIndexName + "] on [" + diff.TableName + "]';");
                        sb.AppendLine("END");
                        sb.AppendLine("GO");
                        sb.AppendLine();
                        sb.AppendLine("-- Recreate with STD definition:");
                        sb.AppendLine("-- " + SanitizeComment(diff.RecommendedAction));
                    }
                    sb.AppendLine("GO");
                    sb.AppendLine();
                }
            }

            // 13-18. Views, Procs, Functions, Triggers
            AppendDefinitionSection(sb, "CREATE MISSING VIEWS",           missingViews,  "VIEW",       isAlter: false);
            AppendDefinitionSection(sb, "ALTER DIFFERENT VIEWS",          diffViews,     "VIEW",       isAlter: true);
            AppendDefinitionSection(sb, "CREATE MISSING STORED PROCEDURES", missingProcs, "PROCEDURE", isAlter: false);
            AppendDefinitionSection(sb, "ALTER DIFFERENT STORED PROCEDURES", diffProcs,   "PROCEDURE", isAlter: true);
            AppendDefinitionSection(sb, "CREATE MISSING FUNCTIONS",       missingFuncs,  "FUNCTION",   isAlter: false);
            AppendDefinitionSection(sb, "ALTER DIFFERENT FUNCTIONS",      diffFuncs,     "FUNCTION",   isAlter: true);
            AppendDefinitionSection(sb, "CREATE MISSING TRIGGERS",        missingTriggers, "TRIGGER",  isAlter: false);
            AppendDefinitionSection(sb, "ALTER DIFFERENT TRIGGERS",       diffTriggers,    "TRIGGER",  isAlter: true);

            // Footer
            Section(sb, "Script completed");

            return sb.ToString();
        }

        // ----------------------------------------------------------------
        // Generates a conditional DROP + CREATE block for a
        // VIEW, PROCEDURE, FUNCTION, or TRIGGER named by the diff.
        // Uses INFORMATION_SCHEMA / OBJECT_ID tests so the script
        // can be re-run safely on an already-partially-updated database.
        // ----------------------------------------------------------------
        private void AppendDefinitionSection(
            StringBuilder sb,
            string title,
            List<CompareDifference> diffs,
            string objectType,   // "VIEW", "PROCEDURE", "FUNCTION", "TRIGGER"
            bool isAlter)
        {
            // An empty list writes nothing, not even the section header.
            if (diffs.Count == 0) return;

            Section(sb, title);

            foreach (var diff in diffs)
            {
                // The object's name comes from TableName. A null name becomes empty, which
                // produces [dbo].[] in the drop lines.
                var objectName = diff.TableName ?? "";

                sb.AppendLine($"-- {objectType}: [{objectName}]  |  Risk: {diff.RiskLevel}");
                // isAlter only controls whether Notes is printed. Missing and changed objects both
                // go through the same drop-then-create sequence below.
                if (!isAlter)
                    sb.AppendLine("-- " + SanitizeComment(diff.Notes));

                // Prefer SourceObjectDefinition; fall back to RecommendedAction.
                string definition;
                // SourceObjectDefinition is used when it holds non-whitespace text. Otherwise
                // RecommendedAction is used, or an empty string when that is null as well.
                if (!string.IsNullOrWhiteSpace(diff.SourceObjectDefinition))
                    definition = diff.SourceObjectDefinition;
                else
                    definition = diff.RecommendedAction ?? "";

                // Leading BOM, zero-width and no-break spaces are stripped, so they do not end up
                // ahead of CREATE, where the ALTER-to-CREATE regex would miss them.
                definition = definition.TrimStart('\uFEFF', '\u200B', '\u00A0', '\r', '\n', ' ', '\t');

                // Guard: only proceed if there is an actual definition body. A stored definition
                // may open with header comments, so the CREATE or ALTER is looked for anywhere;
                // a comment-only placeholder has none.
                bool hasDefinition = !string.IsNullOrWhiteSpace(definition)
                    && Regex.IsMatch(definition, @"\b(CREATE|ALTER)\s+(OR\s+ALTER\s+)?(PROC(EDURE)?|VIEW|FUNCTION|TRIGGER)\b", RegexOptions.IgnoreCase);

                if (!hasDefinition)
                {
                    sb.AppendLine($"-- WARNING: No definition available for [{objectName}].");
                    sb.AppendLine("-- The object may be encrypted (WITH ENCRYPTION). Manual review required.");
                    sb.AppendLine();
                    continue;
                }

                // Normalise: leading ALTER -> CREATE so the
                // drop-then-recreate guard works even if the object is missing.
                var createDef = NormaliseToCreate(definition);

                // Sanitise non-ASCII lookalike characters to plain ASCII equivalents.
                createDef = SanitiseDefinition(createDef);

                // The drop and the create go in separate batches because the CREATE of a view,
                // procedure, function or trigger has to be the first statement in its batch. The
                // GO after the DROP is what makes that possible.
                var dropCondition  = BuildDropCondition(objectType, objectName);
                var dropStatement  = BuildDropStatement(objectType, objectName);

                // The IF governs only the single DROP line that follows, so no BEGIN/END is
                // needed.
                sb.AppendLine("IF " + dropCondition);
                sb.AppendLine("    " + dropStatement);
                sb.AppendLine("GO");
                sb.AppendLine();
                // The definition is not wrapped in any IF, so it runs whether or not the DROP
                // fired. If the object still exists at that point, the CREATE fails.
                sb.AppendLine(createDef);
                sb.AppendLine("GO");
                sb.AppendLine();
            }
        }

        // Builds the existence check used in the IF EXISTS guard before DROP.
        private static string BuildDropCondition(string objectType, string objectName)
        {
            // Views and triggers use OBJECT_ID() with the sys.objects type shortcode;
            // functions and procedures are looked up in INFORMATION_SCHEMA.ROUTINES.
            switch (objectType.ToUpperInvariant())
            {
                // ToUpperInvariant makes the type match case-insensitive, and every branch fixes
                // the schema to dbo.
                case "VIEW":
                    // 'V' = view
                    return $"OBJECT_ID(N'[dbo].[{objectName}]', N'V') IS NOT NULL";
                // Apostrophes in the name are doubled for the string literal, so Emp'Log becomes
                // 'Emp''Log'.
                case "FUNCTION":
                    // Scalar/table/inline functions. Use INFORMATION_SCHEMA which covers all three.
                    return $"EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA = 'dbo' AND ROUTINE_NAME = '{objectName.Replace("'", "''")}' AND ROUTINE_TYPE = 'FUNCTION')";
                case "TRIGGER":
                    // 'TR' = SQL trigger
                    return $"OBJECT_ID(N'[dbo].[{objectName}]', N'TR') IS NOT NULL";
                case "PROCEDURE":
                case "PROC":
                // Any type string not listed above, including an empty one, is treated as a
                // procedure.
                default:
                    // Use INFORMATION_SCHEMA for procedures in the dbo schema.
                    return $"EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA = 'dbo' AND ROUTINE_NAME = '{objectName.Replace("'", "''")}' AND ROUTINE_TYPE = 'PROCEDURE')";
            }
        }

        // Builds the DROP statement used inside the IF EXISTS guard.
        private static string BuildDropStatement(string objectType, string objectName)
        {
            // Uses the same type mapping as BuildDropCondition, including the fall-through to
            // PROCEDURE, so the guard and the statement name the same kind of object. The padding
            // only lines up the object names in the output.
            switch (objectType.ToUpperInvariant())
            {
                case "VIEW":
                    return $"DROP VIEW      [dbo].[{objectName}]";
                case "FUNCTION":
                    return $"DROP FUNCTION  [dbo].[{objectName}]";
                case "TRIGGER":
                    return $"DROP TRIGGER   [dbo].[{objectName}]";
                case "PROCEDURE":
                case "PROC":
                default:
                    return $"DROP PROCEDURE [dbo].[{objectName}]";
            }
        }

        // Replaces a leading ALTER with CREATE for the drop-guard path.
        private static string NormaliseToCreate(string def)
        {
            // Without RegexOptions.Multiline the ^ anchors to the start of the whole text, so only
            // an opening ALTER is rewritten. "ALTER PROC dbo.P" becomes "CREATE PROC dbo.P", while
            // CREATE OR ALTER, or an ALTER that follows a leading comment, is left unchanged.
            return Regex.Replace(
                def,
                @"^\s*ALTER\s+(PROCEDURE|PROC|VIEW|FUNCTION|TRIGGER)\b",
                "CREATE $1",
                RegexOptions.IgnoreCase);
        }

        // ----------------------------------------------------------------
        // Replaces non-ASCII lookalike characters with plain ASCII equivalents.
        // Prevents "Incorrect syntax near..." errors caused by smart/fancy
        // punctuation (em-dash, en-dash, curly quotes).
        // ----------------------------------------------------------------
        private static string SanitiseDefinition(string def)
        {
            // Null or empty input is returned as it is.
            if (string.IsNullOrEmpty(def)) return def;

            // Single-pass replacement using switch
            var sb = new System.Text.StringBuilder(def.Length);
            // Every character of the definition is mapped, string literals and comments included.
            // Each character maps to at most one character, so the output is never longer than the
            // input.
            foreach (char c in def)
            {
                switch (c)
                {
                    case '–':  // en-dash  U+2013
                    case '—':  // em-dash  U+2014
                        sb.Append('-');
                        break;
                    case '‘':  // LEFT SINGLE QUOTATION MARK
                    case '’':  // RIGHT SINGLE QUOTATION MARK
                        sb.Append('\'');
                        break;
                    case '“':  // LEFT DOUBLE QUOTATION MARK
                    case '”':  // RIGHT DOUBLE QUOTATION MARK
                        sb.Append('"');
                        break;
                    case '\u00A0': // NO-BREAK SPACE  (U+00A0) - invisible in SSMS
                        sb.Append(' ');
                        break;
                    case '\u200B': // ZERO WIDTH SPACE (U+200B)
                    case '\uFEFF': // BOM / ZERO WIDTH NO-BREAK SPACE (U+FEFF)
                        break; // drop invisible chars that cause parse errors
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // Wraps a statement in a BEGIN/END block with a PRINT message
        private string WrapExistence(CompareDifference diff, bool shouldExist, string objType, string action)
        {
            // shouldExist only picks the word Modified or Added in the PRINT. objType is inserted
            // verbatim, and the action gets a trailing semicolon.
            var sb = new StringBuilder();
            sb.AppendLine("BEGIN");
            sb.AppendLine("    " + action + ";");
            sb.AppendLine("    PRINT '" + (shouldExist ? "Modified" : "Added") + " " + objType + " on [" + diff.TableName + "]';");
            sb.AppendLine("END");
            return sb.ToString();
        }

        private string GenerateCreateTableScript(CompareDifference diff)
        {
            var sb = new StringBuilder();

            // Try to extract column info from the stored schema
            var schema = diff.SourceTableSchema;
            // Without column data no CREATE is attempted. The block is just a warning comment and
            // a PRINT, so the rest of the script still runs.
            if (schema == null || schema.Columns == null || schema.Columns.Count == 0)
            {
                // Fallback: create a minimal comment
                sb.AppendLine($"-- WARNING: Column definitions not available for [{diff.TableName}]");
                sb.AppendLine($"PRINT 'Skipping CREATE TABLE [{diff.TableName}] - column data unavailable'");
                return sb.ToString();
            }

            // hasPk needs both HasPrimaryKey() and at least one key column. A null PrimaryKey
            // makes the lifted comparison false.
            bool hasPk = schema.HasPrimaryKey() && schema.PrimaryKey?.ColumnNames.Count > 0;
            // Columns are written in OrdinalPosition order, not in list order.
            var orderedCols = schema.Columns.OrderBy(c => c.OrdinalPosition).ToList();

            // This guard, the CREATE and the PRINTs use schema.TableName, while the section
            // heading uses diff.TableName.
            sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = '{schema.TableName}' AND schema_id = SCHEMA_ID('dbo'))");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    CREATE TABLE [dbo].[{schema.TableName}]");
            sb.AppendLine("    (");

            for (int i = 0; i < orderedCols.Count; i++)
            {
                var col = orderedCols[i];
                // The comma is dropped only on the last column, and only when no PRIMARY KEY line
                // follows. With three columns and no key, columns 1 and 2 end in a comma and
                // column 3 does not; with a key, all three do and the CONSTRAINT line closes the
                // list.
                bool isLast = i == orderedCols.Count - 1 && !hasPk;

                // IDENTITY is always written with seed 1 and increment 1.
                var identityStr = col.IsIdentity ? " IDENTITY(1,1)" : "";
                var nullStr = col.IsNullable ? "NULL" : "NOT NULL";
                // DefaultValue is inserted after DEFAULT as raw SQL, so it must already be a valid
                // expression such as (getdate()) or ((0)).
                var defaultStr = !string.IsNullOrEmpty(col.DefaultValue) ? $" DEFAULT {col.DefaultValue}" : "";
                var comma = isLast ? "" : ",";

                sb.AppendLine($"        [{col.ColumnName}] {col.GetFullTypeDefinition()}{identityStr} {nullStr}{defaultStr}{comma}");
            }

            if (hasPk)
            {
                var pkCols = string.Join(", ", schema.PrimaryKey.ColumnNames.Select(n => $"[{n}]"));
                // When no constraint name is stored, the key is called PK_ plus the table name,
                // for example PK_Orders.
                var pkName = !string.IsNullOrEmpty(schema.PrimaryKey.ConstraintName)
                    ? schema.PrimaryKey.ConstraintName
                    : $"PK_{schema.TableName}";
                sb.AppendLine($"        CONSTRAINT [{pkName}] PRIMARY KEY ({pkCols})");
            }

            sb.AppendLine("    )");
            sb.AppendLine($"    PRINT 'Created table [{schema.TableName}]'");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    PRINT 'Table [{schema.TableName}] already exists - skipped'");
            sb.AppendLine("END");

            return sb.ToString();
        }

        private string GenerateAddColumnScript(CompareDifference diff)
        {
            var sb = new StringBuilder();
            
            // Both tests are case-sensitive substring checks on SourceDefinition. A null
            // definition counts as neither NOT NULL nor IDENTITY.
            bool hasNotNull = diff.SourceDefinition?.Contains("NOT NULL") ?? false;
            bool hasIdentity = diff.SourceDefinition?.Contains("IDENTITY") ?? false;

            sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '{diff.TableName}' AND COLUMN_NAME = '{diff.ColumnName}')");
            sb.AppendLine("BEGIN");
            
            // Identity columns are excluded because SQL Server fills them in for existing rows, so
            // only a NOT NULL non-identity column counts as risky. If such a column is not
            // selected, the ALTER appears only as a comment and the block just PRINTs SKIPPED; if
            // it is selected, it runs below with a warning.
            if (hasNotNull && !hasIdentity && !diff.IsSelected)
            {
                // NOT NULL column without explicit user selection - add safety comments
                sb.AppendLine($"    -- WARNING: Adding NOT NULL column to potentially non-empty table");
                sb.AppendLine($"    -- This script will fail if the table contains data.");
                sb.AppendLine($"    -- Options:");
                sb.AppendLine($"    --   1. Add column as NULL first, update data, then make NOT NULL");
                sb.AppendLine($"    --   2. Add with DEFAULT constraint");
                sb.AppendLine($"    --   3. Ensure table is empty before running this script");
                sb.AppendLine($"    --");
                sb.AppendLine($"    -- Current script attempts the ALTER TABLE ADD (will fail on non-empty table):");
                sb.AppendLine($"    -- {diff.RecommendedAction}");
                sb.AppendLine($"    PRINT 'SKIPPED: Column [{diff.ColumnName}] in table [{diff.TableName}] - Manual intervention required for NOT NULL column';");
            }
            else
            {
                if (hasNotNull && !hasIdentity && diff.IsSelected)
                {
                    sb.AppendLine($"    -- WARNING: Adding NOT NULL column - User explicitly selected to apply");
                    sb.AppendLine($"    -- This will FAIL if table contains data. Ensure table is empty or has DEFAULT value.");
                }
                // This path also covers nullable and identity columns, which SQL Server can add to
                // a table that already holds rows.
                sb.AppendLine("    " + diff.RecommendedAction + ";");
                sb.AppendLine($"    PRINT 'Added column [{diff.ColumnName}] to table [{diff.TableName}]';");
            }
            
            sb.AppendLine("END");
            // When the column is already present, a rerun only prints a message.
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    PRINT 'Column [{diff.ColumnName}] already exists in table [{diff.TableName}]';");
            sb.AppendLine("END");

            return sb.ToString();
        }

        private string GenerateAlterColumnScript(CompareDifference diff)
        {
            var sb = new StringBuilder();
            // The test matches table and column names in any schema. If the column is missing,
            // nothing is altered and the ELSE branch PRINTs that.
            sb.AppendLine($"IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '{diff.TableName}' AND COLUMN_NAME = '{diff.ColumnName}')");
            sb.AppendLine("BEGIN");
            
            // Worked cases: High and unselected is skipped, High and selected runs with the
            // warning, a "Review manually" action is skipped at any level whether selected or not,
            // and anything else runs.
            bool isHighRisk = diff.RiskLevel == RiskLevel.High ||
                              (diff.RecommendedAction != null && diff.RecommendedAction.StartsWith("Review manually", StringComparison.OrdinalIgnoreCase));

            // A "Review manually" action is a note, not SQL, so it is skipped even when selected.
            if ((isHighRisk && !diff.IsSelected) || diff.RecommendedAction?.StartsWith("Review manually", StringComparison.OrdinalIgnoreCase) == true)
            {
                // HIGH RISK change without explicit user selection - skip with comment
                sb.AppendLine($"    -- HIGH RISK: This change requires manual review");
                sb.AppendLine($"    -- {SanitizeComment(diff.RecommendedAction)}");
                sb.AppendLine($"    PRINT 'SKIPPED: High-risk modification of [{diff.ColumnName}] in table [{diff.TableName}] - Manual review required';");
            }
            else
            {
                // This warning depends on RiskLevel alone; "Review manually" notes never reach it.
                if (diff.RiskLevel == RiskLevel.High)
                {
                    sb.AppendLine($"    -- WARNING: HIGH RISK change - User explicitly selected to apply");
                    sb.AppendLine($"    -- {SanitizeComment(diff.Notes)}");
                }
                // The action runs with a semicolon appended, inside the IF EXISTS block.
                sb.AppendLine("    " + diff.RecommendedAction + ";");
                sb.AppendLine($"    PRINT 'Modified column [{diff.ColumnName}] in table [{diff.TableName}]';");
            }
            
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    PRINT 'Column [{diff.ColumnName}] does not exist in table [{diff.TableName}]';");
            sb.AppendLine("END");
            return sb.ToString();
        }

        private string GenerateAddPrimaryKeyScript(CompareDifference diff)
        {
            var sb = new StringBuilder();
            // The guard looks for any primary key on a table with that name, so an existing key
            // with a different definition still skips the add.
            sb.AppendLine($"IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_TYPE = 'PRIMARY KEY' AND TABLE_NAME = '{diff.TableName}')");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    -- Verify all PK columns are NOT NULL and contain unique values before executing");
            sb.AppendLine($"    {diff.RecommendedAction};");
            sb.AppendLine($"    PRINT 'Added primary key to table [{diff.TableName}]';");
            sb.AppendLine("END");
            sb.AppendLine("ELSE");
            sb.AppendLine("BEGIN");
            sb.AppendLine($"    PRINT 'Primary key already exists on table [{diff.TableName}]';");
            sb.AppendLine("END");
            return sb.ToString();
        }

        public string GenerateSummary(List<CompareDifference> differences)
        {
            // Unlike GenerateScript, this method has no null check, so differences must be
            // non-null. An empty list gives a total of 0 and no group lines.
            var sb = new StringBuilder();
            sb.AppendLine("Script Summary");
            sb.AppendLine("==============");
            sb.AppendLine($"Total Changes: {differences.Count}");
            sb.AppendLine();

            // GroupBy keeps the order in which each type first appears, so the lines follow the
            // input rather than the enum order. group.Key prints as the enum member name.
            var grouped = differences.GroupBy(d => d.DifferenceType);
            foreach (var group in grouped)
            {
                sb.AppendLine($"{group.Key}: {group.Count()}");
            }

            sb.AppendLine();
            sb.AppendLine("Risk Level Distribution:");
            // Risk levels are grouped the same way, in order of first appearance, each line
            // indented two spaces.
            var byRisk = differences.GroupBy(d => d.RiskLevel);
            foreach (var group in byRisk)
            {
                sb.AppendLine($"  {group.Key}: {group.Count()}");
            }

            return sb.ToString();
        }

        // Returns all differences matching the requested type
        private static List<CompareDifference> OfType(List<CompareDifference> all, DifferenceType type)
        {
            // Returns a new list in input order, or an empty list when nothing matches.
            return all.Where(d => d.DifferenceType == type).ToList();
        }

        // Writes a visual section header into the script
        private static void Section(StringBuilder sb, string title)
        {
            sb.AppendLine("-- =============================================");
            // Titles are upper-cased, so the footer "Script completed" prints in capitals.
            sb.AppendLine("-- " + title.ToUpper());
            sb.AppendLine("-- =============================================");
            sb.AppendLine();
        }

        // Replaces non-ASCII punctuation and invisible characters in comment text
        // with plain ASCII equivalents.
        private static string SanitizeComment(string text)
        {
            // Null stays null, which concatenation and interpolation then write as empty text. The
            // same nine characters are mapped as in SanitiseDefinition, but here through chained
            // string replacements.
            if (string.IsNullOrEmpty(text)) return text;
            return text
                .Replace("—", "-")   // em-dash
                .Replace("–", "-")   // en-dash
                .Replace("‘", "'")   // left single quote
                .Replace("’", "'")   // right single quote
                .Replace("“", "\"")  // left double quote
                .Replace("”", "\"")  // right double quote
                .Replace("\u00A0", " ")   // non-breaking space
                .Replace("\u200B", "")    // zero-width space
                .Replace("\uFEFF", "");   // BOM / zero-width no-break space
        }
    }
}
