/*
 * Compares a source schema (STD) against a target schema (Customer) and collects every structural
 * difference as a CompareDifference on one CompareResult, without touching either database.
 * Compare creates the result and runs four passes in a fixed order: tables, views, stored
 * procedures and functions. Each pass appends to the same Differences list. The table pass goes
 * further for tables present on both sides: it compares columns, primary key, foreign keys,
 * defaults, check constraints, indexes and triggers. Most object kinds use two loops:
 * source-to-target finds missing or changed objects, and target-to-source finds extra ones. Each
 * entry carries a risk level, a recommended action (often a ready T-SQL statement, sometimes
 * prose) and an IsSelected flag that preselects it; target-only objects are never preselected.
 */
using System;
using System.Linq;
using DatabaseStructureCompare.Models;

namespace DatabaseStructureCompare.Services
{
    /// <summary>
    /// Service that compares two DatabaseSchema objects and produces a CompareResult.
    /// Read-only — performs no writes.
    /// </summary>
    public class DatabaseCompareService
    {
        /// <summary>
        /// Compare STD (source) against Customer (target) and return a complete CompareResult.
        /// </summary>
        public CompareResult Compare(DatabaseSchema sourceDb, DatabaseSchema targetDb)
        {
            // The result object is the only state shared by the helpers; each one appends to
            // result.Differences and nothing is removed. ComparisonDate is local time, not UTC.
            var result = new CompareResult
            {
                SourceDatabase = sourceDb,
                TargetDatabase = targetDb,
                ComparisonDate = DateTime.Now
            };

            // The order of these four calls fixes the order of the Differences list. Table entries
            // come first, with each shared table's column and constraint entries right after it in
            // source order, then extra tables, then views, procedures and functions.
            CompareTables(sourceDb, targetDb, result);
            CompareViews(sourceDb, targetDb, result);
            CompareStoredProcedures(sourceDb, targetDb, result);
            CompareFunctions(sourceDb, targetDb, result);

            // Objects that match on both sides add nothing, so two identical schemas return a
            // result with an empty Differences list.
            return result;
        }

        // ─────────────────────────────────────────────────────────────
        //  TABLES
        // ─────────────────────────────────────────────────────────────

        private void CompareTables(DatabaseSchema sourceDb, DatabaseSchema targetDb, CompareResult result)
        {
            // Find missing tables (in STD but not in Customer)
            foreach (var stdTable in sourceDb.Tables)
            {
                // Matching is by TableName only, through GetTable on the target schema; any case
                // or schema rules for the match are GetTable's.
                var customerTable = targetDb.GetTable(stdTable.TableName);
                // A null lookup means the table exists only in STD; any non-null match, however
                // different, goes on to the detailed checks in the else branch.
                if (customerTable == null)
                {
                    // Missing tables are Low risk and preselected. RecommendedAction holds only
                    // the CREATE TABLE head with no column list, so the full source TableSchema is
                    // attached as SourceTableSchema for whatever builds the real statement.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingTable,
                        RiskLevel = RiskLevel.Low,
                        TableName = stdTable.TableName,
                        SourceDefinition = $"Table with {stdTable.Columns.Count} columns",
                        TargetDefinition = "Does not exist",
                        RecommendedAction = $"CREATE TABLE {stdTable.GetFullName()}",
                        IsSelected = true,
                        Notes = "Safe to add new table",
                        SourceTableSchema = stdTable
                    });
                }
                else
                {
                    // Table exists — compare columns
                    CompareColumns(stdTable, customerTable, result);

                    // Compare PK
                    ComparePrimaryKeys(stdTable, customerTable, result);

                    // Compare other structural elements
                    CompareForeignKeys(stdTable, customerTable, result);
                    // Each of these checks appends its own entries independently, so one table can
                    // produce many differences; their call order sets their order in the list.
                    CompareDefaultConstraints(stdTable, customerTable, result);
                    CompareCheckConstraints(stdTable, customerTable, result);
                    CompareIndexes(stdTable, customerTable, result);
                    CompareTriggers(stdTable, customerTable, result);
                }
            }

            // Find extra tables (in Customer but not in STD)
            foreach (var customerTable in targetDb.Tables)
            {
                // Tables found on both sides were handled in the first loop, so this reverse pass
                // only reports tables that exist in Customer alone.
                var stdTable = sourceDb.GetTable(customerTable.TableName);
                if (stdTable == null)
                {
                    // Extra tables are Medium risk and never preselected, and the action is prose
                    // rather than SQL, so nothing ever drops a customer table automatically.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraTable,
                        RiskLevel = RiskLevel.Medium,
                        TableName = customerTable.TableName,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = $"Table with {customerTable.Columns.Count} columns",
                        RecommendedAction = "Review manually — may be customer-specific table",
                        IsSelected = false,
                        Notes = "Do not drop customer tables automatically"
                    });
                }
            }
        }

        /// <summary>
        /// Compare columns within a matching table between STD and Customer.
        /// </summary>
        private void CompareColumns(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            // Find missing columns (in STD but not in Customer)
            foreach (var stdCol in sourceTable.Columns)
            {
                // Columns are matched by name through GetColumn on the other table; column order
                // and position play no part in the comparison.
                var custCol = targetTable.GetColumn(stdCol.ColumnName);
                // When the target lacks the column, an ADD is built. Risk is Low only for nullable
                // columns; any NOT NULL column is Medium, whether or not it has a default.
                if (custCol == null)
                {
                    // Determine risk: nullable columns are safe, NOT NULL without default needs care
                    RiskLevel risk = stdCol.IsNullable ? RiskLevel.Low : RiskLevel.Medium;
                    // Existing rows take the default; NOT NULL without one would fail on a populated
                    // table, so such a column is added as NULL.
                    bool hasDefault = !string.IsNullOrWhiteSpace(stdCol.DefaultValue);

                    // Worked examples of the action: a NOT NULL int with DefaultValue (0) gives
                    // "ADD [Qty] int NOT NULL DEFAULT (0)", a NOT NULL column without a default
                    // gives "ADD [Qty] int NULL", and a nullable column with a default gives "NULL
                    // DEFAULT (0)". The type text depends on GetFullTypeDefinition. DefaultValue
                    // is pasted as-is, so it must already be a valid T-SQL expression. A
                    // whitespace-only default counts as none.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingColumn,
                        RiskLevel = risk,
                        TableName = sourceTable.TableName,
                        ColumnName = stdCol.ColumnName,
                        SourceDefinition = stdCol.ToString(),
                        TargetDefinition = "Does not exist",
                        RecommendedAction = $"ALTER TABLE {sourceTable.GetFullName()} ADD [{stdCol.ColumnName}] {stdCol.GetFullTypeDefinition()} {(stdCol.IsNullable || !hasDefault ? "NULL" : "NOT NULL")}{(hasDefault ? " DEFAULT " + stdCol.DefaultValue : "")}",
                        IsSelected = true,
                        Notes = stdCol.IsNullable
                            ? "Safe to add nullable column"
                            : hasDefault ? "NOT NULL with DEFAULT - existing rows get the default value"
                            : "STD column is NOT NULL without a default; added as NULL - populate the data, then ALTER it to NOT NULL"
                    });
                }
                else
                {
                    // Column exists — check properties
                    CompareColumnProperties(sourceTable, stdCol, custCol, result);
                }
            }

            // Find extra columns (in Customer but not in STD)
            foreach (var custCol in targetTable.Columns)
            {
                // This reverse pass only looks for names absent from STD; columns present on both
                // sides were already compared in the loop above.
                var stdCol = sourceTable.GetColumn(custCol.ColumnName);
                if (stdCol == null)
                {
                    // Extra columns are Medium risk and never preselected, and the action is
                    // prose, so customer columns are never dropped by this service.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraColumn,
                        RiskLevel = RiskLevel.Medium,
                        TableName = targetTable.TableName,
                        ColumnName = custCol.ColumnName,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = custCol.ToString(),
                        RecommendedAction = "Review manually — may be customer-specific column",
                        IsSelected = false,
                        Notes = "Do not drop customer columns automatically"
                    });
                }
            }
        }

        /// <summary>
        /// Compare specific properties of columns that exist in both STD and Customer.
        /// </summary>
        private void CompareColumnProperties(TableSchema table, ColumnSchema sc, ColumnSchema tc, CompareResult result)
        {
            // ALTER COLUMN without NULL or NOT NULL makes the column nullable, so every statement
            // below restates the customer column's nullability; a change of it has its own entry.
            // Type change
            if (!sc.DataType.Equals(tc.DataType, StringComparison.OrdinalIgnoreCase))
            {
                // Data types are compared by name, ignoring case, so "INT" and "int" match. A type
                // change is High risk and never preselected. The ALTER restates the target's
                // nullability so that applying it changes only the type.
                result.Differences.Add(new CompareDifference
                {
                    DifferenceType = DifferenceType.DifferentColumnType,
                    RiskLevel = RiskLevel.High,
                    TableName = table.TableName,
                    ColumnName = sc.ColumnName,
                    SourceDefinition = sc.DataType,
                    TargetDefinition = tc.DataType,
                    RecommendedAction = $"ALTER TABLE {table.GetFullName()} ALTER COLUMN [{sc.ColumnName}] {sc.GetFullTypeDefinition()} {(tc.IsNullable ? "NULL" : "NOT NULL")}",
                    IsSelected = false,
                    Notes = "Data type change requires careful review and data migration"
                });
                // Returning here means a column whose type differs gets exactly one entry, even if
                // its length, precision, scale, nullability or default also differ.
                return; // Type change supersedes other property checks
            }

            // Length check — only for types where length matters
            if (sc.MaxLength != null && tc.MaxLength != null && sc.MaxLength != tc.MaxLength)
            {
                // MAX vs non-MAX: MAX is larger, usually safe to expand
                bool sourceIsMax = sc.MaxLength.Value == -1;
                // A MaxLength of -1 is treated as MAX throughout this block, both in the expand
                // rule and in the labels, which print MAX instead of -1.
                bool targetIsMax = tc.MaxLength.Value == -1;
                // Because && binds tighter than ||, this reads (source is MAX and target is not)
                // or (neither is MAX and source is longer). Examples: source 100 and target 50
                // gives true; source MAX and target 200 gives true; source 50 and target MAX gives
                // false, as does source 50 and target 100. Both sides being MAX cannot reach here,
                // because the lengths would be equal.
                bool canExpand = sourceIsMax && !targetIsMax || (!sourceIsMax && !targetIsMax && sc.MaxLength > tc.MaxLength);

                // Widening is Low risk and preselected. Narrowing is High risk and not
                // preselected, yet it still carries the same ALTER statement, so a user who
                // selects it applies a shrink.
                result.Differences.Add(new CompareDifference
                {
                    DifferenceType = DifferenceType.DifferentColumnLength,
                    RiskLevel = canExpand ? RiskLevel.Low : RiskLevel.High,
                    TableName = table.TableName,
                    ColumnName = sc.ColumnName,
                    SourceDefinition = $"{sc.DataType}({(sourceIsMax ? "MAX" : sc.MaxLength.Value.ToString())})",
                    TargetDefinition = $"{tc.DataType}({(targetIsMax ? "MAX" : tc.MaxLength.Value.ToString())})",
                    RecommendedAction = $"ALTER TABLE {table.GetFullName()} ALTER COLUMN [{sc.ColumnName}] {sc.GetFullTypeDefinition()} {(tc.IsNullable ? "NULL" : "NOT NULL")}",
                    IsSelected = canExpand,
                    Notes = canExpand
                        ? "Safe to expand to MAX or increase length"
                        : "Decreasing length may truncate data - verify no data exceeds new limit first"
                });
            }

            // Precision check
            if (sc.Precision != null && tc.Precision != null && sc.Precision != tc.Precision)
            {
                // A widening must also keep the digits before the decimal point.
                bool canExpand = sc.Precision.Value > tc.Precision.Value &&
                                 sc.Precision.Value - (sc.Scale ?? 0) >= tc.Precision.Value - (tc.Scale ?? 0);
                // Precision widens only if it grows without losing integer digits (precision minus
                // scale, with a null scale as 0). Source (12,4) against target (10,2): 12 > 10 and
                // 8 >= 8, so true, Low, selected. Source (12,6) against (10,2): 6 < 8, so false,
                // High, with a prose action instead of an ALTER. A smaller source precision is
                // always false.
                result.Differences.Add(new CompareDifference
                {
                    DifferenceType = DifferenceType.DifferentPrecision,
                    RiskLevel = canExpand ? RiskLevel.Low : RiskLevel.High,
                    TableName = table.TableName,
                    ColumnName = sc.ColumnName,
                    SourceDefinition = $"{sc.DataType}({sc.Precision.Value},{sc.Scale ?? 0})",
                    TargetDefinition = $"{tc.DataType}({tc.Precision.Value},{tc.Scale ?? 0})",
                    RecommendedAction = canExpand
                        ? $"ALTER TABLE {table.GetFullName()} ALTER COLUMN [{sc.ColumnName}] {sc.GetFullTypeDefinition()} {(tc.IsNullable ? "NULL" : "NOT NULL")}"
                        : $"Review manually — decreasing precision or integer digits may cause data loss",
                    IsSelected = canExpand,
                    Notes = canExpand
                        ? "Safe to increase precision"
                        : "Decreasing precision or integer digits requires data validation"
                });
            }

            // Scale check
            if (sc.Scale != null && tc.Scale != null && sc.Scale != tc.Scale)
            {
                // A larger scale is safe only when precision grows with it, keeping the digits
                // before the decimal point.
                bool canExpand = sc.Scale.Value > tc.Scale.Value &&
                                 (sc.Precision ?? 0) - sc.Scale.Value >= (tc.Precision ?? 0) - tc.Scale.Value;
                // Scale grows safely only if integer digits are kept, with a null precision as 0.
                // Source (12,4) against (10,2): 4 > 2 and 8 >= 8, so true. Source (10,4) against
                // (10,2): 6 < 8, so false and Medium. When precision and scale both differ, the
                // precision block above also adds an entry, so one column can get two selected
                // entries with the same ALTER statement.
                result.Differences.Add(new CompareDifference
                {
                    DifferenceType = DifferenceType.DifferentScale,
                    RiskLevel = canExpand ? RiskLevel.Low : RiskLevel.Medium,
                    TableName = table.TableName,
                    ColumnName = sc.ColumnName,
                    SourceDefinition = $"Scale: {sc.Scale.Value}",
                    TargetDefinition = $"Scale: {tc.Scale.Value}",
                    RecommendedAction = canExpand
                        ? $"ALTER TABLE {table.GetFullName()} ALTER COLUMN [{sc.ColumnName}] {sc.GetFullTypeDefinition()} {(tc.IsNullable ? "NULL" : "NOT NULL")}"
                        : $"Review manually - decreasing scale or integer digits may cause data loss",
                    IsSelected = canExpand,
                    Notes = canExpand
                        ? "Safe to increase decimal scale (adds precision)"
                        : "Decreasing scale may truncate decimal values, fewer integer digits may overflow - review data first"
                });
            }

            // Nullability change
            if (sc.IsNullable != tc.IsNullable)
            {
                // Tightening to NOT NULL, where STD forbids NULL but Customer allows it, is High
                // risk and not preselected, since existing NULLs would make the ALTER fail.
                // Loosening to NULL is Medium and preselected. Only this entry's ALTER uses the
                // source nullability; all the others restate the target's.
                bool changesToNotNull = !sc.IsNullable && tc.IsNullable; // target nullable → NOT NULL
                result.Differences.Add(new CompareDifference
                {
                    DifferenceType = DifferenceType.DifferentNullable,
                    RiskLevel = changesToNotNull ? RiskLevel.High : RiskLevel.Medium,
                    TableName = table.TableName,
                    ColumnName = sc.ColumnName,
                    SourceDefinition = sc.IsNullable ? "NULL" : "NOT NULL",
                    TargetDefinition = tc.IsNullable ? "NULL" : "NOT NULL",
                    RecommendedAction = $"ALTER TABLE {table.GetFullName()} ALTER COLUMN [{sc.ColumnName}] {sc.GetFullTypeDefinition()} {(sc.IsNullable ? "NULL" : "NOT NULL")}",
                    IsSelected = !changesToNotNull,
                    Notes = changesToNotNull
                        ? "Check for NULL values before changing to NOT NULL"
                        : "Changing to NULL is usually safe"
                });
            }

            // Default value change (logged separately since DefaultConstraint compare also exists)
            var sourceDefault = sc.DefaultValue?.Trim() ?? "";
            // Null defaults become empty strings and surrounding spaces are trimmed, so "(0)" and
            // " (0) " compare equal. The comparison ignores case but is otherwise textual, so
            // "(0)" and "((0))" count as different.
            var targetDefault = tc.DefaultValue?.Trim() ?? "";
            // This column-level check runs alongside CompareDefaultConstraints, so a differing
            // default can show up both here and as a default-constraint entry for the same column.
            if (!sourceDefault.Equals(targetDefault, StringComparison.OrdinalIgnoreCase))
            {
                // Only log if at least one side has a default value
                if (!string.IsNullOrEmpty(sourceDefault) || !string.IsNullOrEmpty(targetDefault))
                {
                    // The entry is Low risk but never preselected, and its action is prose;
                    // "(none)" marks the side without a default.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentDefaultValue,
                        RiskLevel = RiskLevel.Low,
                        TableName = table.TableName,
                        ColumnName = sc.ColumnName,
                        SourceDefinition = string.IsNullOrEmpty(sourceDefault) ? "(none)" : sourceDefault,
                        TargetDefinition = string.IsNullOrEmpty(targetDefault) ? "(none)" : targetDefault,
                        RecommendedAction = "Review manually — default value changes need constraint management",
                        IsSelected = false,
                        Notes = "Changing default value requires dropping and recreating default constraint"
                    });
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        //  PRIMARY KEYS
        // ─────────────────────────────────────────────────────────────

        private void ComparePrimaryKeys(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            // The three branches below cover PK only in STD, PK on both sides with different
            // columns, and PK only in Customer. Both sides without a PK, or both with the same
            // columns, adds nothing.
            var stdHasPK = sourceTable.HasPrimaryKey();
            // Only the key columns are compared, through HasSameColumns; a mere difference in
            // constraint name between two keys with the same columns is not reported.
            var custHasPK = targetTable.HasPrimaryKey();

            // Adding a key is Medium risk and not preselected, because it fails on duplicate or
            // NULL values in the customer data.
            if (stdHasPK && !custHasPK)
            {
                // When the STD key has no ConstraintName, the name falls back to "PK_" plus the
                // table name, so table Orders gets [PK_Orders].
                result.Differences.Add(new CompareDifference
                {
                    DifferenceType = DifferenceType.MissingPrimaryKey,
                    RiskLevel = RiskLevel.Medium,
                    TableName = sourceTable.TableName,
                    SourceDefinition = sourceTable.PrimaryKey.ToString(),
                    TargetDefinition = "No primary key",
                    RecommendedAction = $"ALTER TABLE {sourceTable.GetFullName()} ADD CONSTRAINT [{sourceTable.PrimaryKey.ConstraintName ?? "PK_" + sourceTable.TableName}] PRIMARY KEY ({sourceTable.PrimaryKey.GetColumnList()})",
                    IsSelected = false,
                    Notes = "Adding primary key requires all values to be unique and non-null"
                });
            }
            else if (stdHasPK && custHasPK && !sourceTable.PrimaryKey.HasSameColumns(targetTable.PrimaryKey))
            {
                // A key with different columns is High risk and gets only a prose action, because
                // replacing it means dropping a key that foreign keys may depend on.
                result.Differences.Add(new CompareDifference
                {
                    DifferenceType = DifferenceType.DifferentPrimaryKey,
                    RiskLevel = RiskLevel.High,
                    TableName = sourceTable.TableName,
                    SourceDefinition = sourceTable.PrimaryKey.GetColumnList(),
                    TargetDefinition = targetTable.PrimaryKey.GetColumnList(),
                    RecommendedAction = "Review manually — changing primary key is a complex operation",
                    IsSelected = false,
                    Notes = "Changing primary key requires dropping and recreating, which may affect foreign keys"
                });
            }
            else if (!stdHasPK && custHasPK)
            {
                // A key present only in Customer is reported under DifferentPrimaryKey rather than
                // an extra type, at Low risk, with no SQL.
                result.Differences.Add(new CompareDifference
                {
                    DifferenceType = DifferenceType.DifferentPrimaryKey,
                    RiskLevel = RiskLevel.Low,
                    TableName = sourceTable.TableName,
                    SourceDefinition = "No primary key",
                    TargetDefinition = targetTable.PrimaryKey.ToString(),
                    RecommendedAction = "Review manually — customer has additional primary key",
                    IsSelected = false,
                    Notes = "Customer database has primary key not in STD"
                });
            }
        }

        // ─────────────────────────────────────────────────────────────
        //  FOREIGN KEYS
        // ─────────────────────────────────────────────────────────────

        private void CompareForeignKeys(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            // STD foreign keys not in Customer
            foreach (var sfk in sourceTable.ForeignKeys)
            {
                // Foreign keys are matched by constraint name, ignoring case, not by their
                // columns. So the same relationship under two different names appears once as
                // missing and once as extra.
                var tfk = targetTable.ForeignKeys.FirstOrDefault(f =>
                    f.ConstraintName.Equals(sfk.ConstraintName, StringComparison.OrdinalIgnoreCase));

                // A null match means the constraint name is absent in Customer; a same-named FK is
                // checked with IsSameDefinition in the else branch.
                if (tfk == null)
                {
                    // The generated ADD CONSTRAINT pastes DeleteAction and UpdateAction as-is into
                    // the ON DELETE and ON UPDATE clauses. It is Medium risk and not preselected,
                    // since existing rows must already satisfy the reference.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingForeignKey,
                        RiskLevel = RiskLevel.Medium,
                        TableName = sourceTable.TableName,
                        SourceDefinition = sfk.ToString(),
                        TargetDefinition = "Does not exist",
                        RecommendedAction = $"ALTER TABLE {sourceTable.GetFullName()} ADD CONSTRAINT [{sfk.ConstraintName}] FOREIGN KEY ({sfk.GetColumnList()}) REFERENCES [{sfk.ReferencedSchemaName}].[{sfk.ReferencedTableName}] ({sfk.GetReferencedColumnList()}) ON DELETE {sfk.DeleteAction} ON UPDATE {sfk.UpdateAction}",
                        IsSelected = false,
                        Notes = "Verify referential data integrity before adding FK"
                    });
                }
                else if (!sfk.IsSameDefinition(tfk))
                {
                    // A same-named FK with a different definition is High risk, and the action is
                    // prose only; no DROP or ADD statement is generated.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentForeignKey,
                        RiskLevel = RiskLevel.High,
                        TableName = sourceTable.TableName,
                        SourceDefinition = sfk.ToString(),
                        TargetDefinition = tfk.ToString(),
                        RecommendedAction = "Review manually — drop and recreate FK with correct definition",
                        IsSelected = false,
                        Notes = "Changing FK requires DROP + recreate"
                    });
                }
            }

            // Customer foreign keys not in STD
            foreach (var tfk in targetTable.ForeignKeys)
            {
                // This reverse check uses Any with the same name rule as the forward lookup, so
                // any FK counted as matched above is never also reported as extra.
                if (!sourceTable.ForeignKeys.Any(f => f.ConstraintName.Equals(tfk.ConstraintName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Extra FKs are Low risk and never preselected.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraForeignKey,
                        RiskLevel = RiskLevel.Low,
                        TableName = targetTable.TableName,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = tfk.ToString(),
                        RecommendedAction = "Review manually — customer-specific FK",
                        IsSelected = false,
                        Notes = "Customer has an FK not present in STD"
                    });
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        //  DEFAULT CONSTRAINTS
        // ─────────────────────────────────────────────────────────────

        private void CompareDefaultConstraints(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            // Default constraints are matched by column name, not by constraint name, because a
            // column has at most one default. There is no reverse loop, so defaults found only in
            // Customer produce no entry here.
            foreach (var sd in sourceTable.DefaultConstraints)
            {
                // The column-name match ignores case, like the other name lookups in this service.
                var td = targetTable.DefaultConstraints.FirstOrDefault(d =>
                    d.ColumnName.Equals(sd.ColumnName, StringComparison.OrdinalIgnoreCase));

                // A null match means the STD column has a default constraint that the same column
                // in Customer lacks.
                if (td == null)
                {
                    // Adding a missing default is Low risk, but it is still not preselected; the
                    // statement uses the STD constraint name.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingDefaultConstraint,
                        RiskLevel = RiskLevel.Low,
                        TableName = sourceTable.TableName,
                        ColumnName = sd.ColumnName,
                        SourceDefinition = $"{sd.ConstraintName} = {sd.Definition}",
                        TargetDefinition = "Does not exist",
                        RecommendedAction = $"ALTER TABLE {sourceTable.GetFullName()} ADD CONSTRAINT [{sd.ConstraintName}] DEFAULT {sd.Definition} FOR [{sd.ColumnName}]",
                        IsSelected = false,
                        Notes = "Adding default constraint is generally safe"
                    });
                }
                else if (!sd.IsSameDefinition(td))
                {
                    // The fix drops the constraint under its Customer name and re-adds it under
                    // the STD name. The two statements are joined with a semicolon in one action
                    // string, so they run in that order when executed together.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentDefaultConstraint,
                        RiskLevel = RiskLevel.Low,
                        TableName = sourceTable.TableName,
                        ColumnName = sd.ColumnName,
                        SourceDefinition = sd.Definition,
                        TargetDefinition = td.Definition,
                        RecommendedAction = $"ALTER TABLE {sourceTable.GetFullName()} DROP CONSTRAINT [{td.ConstraintName}]; ALTER TABLE {sourceTable.GetFullName()} ADD CONSTRAINT [{sd.ConstraintName}] DEFAULT {sd.Definition} FOR [{sd.ColumnName}]",
                        IsSelected = false,
                        Notes = "Drop old default and recreate with new definition"
                    });
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        //  CHECK CONSTRAINTS
        // ─────────────────────────────────────────────────────────────

        private void CompareCheckConstraints(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            // Check constraints are matched by constraint name, ignoring case; ColumnName is
            // copied for display and may be null for table-level checks.
            foreach (var sc in sourceTable.CheckConstraints)
            {
                // The lookup returns the first match only, so duplicate names on the target side
                // would hide any later ones.
                var tc = targetTable.CheckConstraints.FirstOrDefault(c =>
                    c.ConstraintName.Equals(sc.ConstraintName, StringComparison.OrdinalIgnoreCase));

                // A null match means the check constraint is missing from Customer.
                if (tc == null)
                {
                    // A missing check is Medium risk and not preselected, because adding it fails
                    // if existing rows violate it. The definition is pasted after CHECK as-is, so
                    // it must already carry its parentheses.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingCheckConstraint,
                        RiskLevel = RiskLevel.Medium,
                        TableName = sourceTable.TableName,
                        ColumnName = sc.ColumnName,
                        SourceDefinition = $"{sc.ConstraintName}: {sc.Definition}",
                        TargetDefinition = "Does not exist",
                        RecommendedAction = $"ALTER TABLE {sourceTable.GetFullName()} ADD CONSTRAINT [{sc.ConstraintName}] CHECK {sc.Definition}",
                        IsSelected = false,
                        Notes = "Verify existing data satisfies the constraint before adding"
                    });
                }
                else if (!sc.IsSameDefinition(tc))
                {
                    // A changed check is High risk; like the default fix, it drops the Customer
                    // name and then adds the STD name, in that order.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentCheckConstraint,
                        RiskLevel = RiskLevel.High,
                        TableName = sourceTable.TableName,
                        ColumnName = sc.ColumnName,
                        SourceDefinition = sc.Definition,
                        TargetDefinition = tc.Definition,
                        RecommendedAction = $"ALTER TABLE {sourceTable.GetFullName()} DROP CONSTRAINT [{tc.ConstraintName}]; ALTER TABLE {sourceTable.GetFullName()} ADD CONSTRAINT [{sc.ConstraintName}] CHECK {sc.Definition}",
                        IsSelected = false,
                        Notes = "Changing check constraint requires drop + recreate"
                    });
                }
            }

            // Customer check constraints not in STD
            foreach (var tc in targetTable.CheckConstraints)
            {
                // This reverse pass reports checks that exist only in Customer; they are Low risk
                // with a prose action.
                if (!sourceTable.CheckConstraints.Any(c =>
                    c.ConstraintName.Equals(tc.ConstraintName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Extra check constraints are never preselected, so no customer check is
                    // dropped automatically.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraCheckConstraint,
                        RiskLevel = RiskLevel.Low,
                        TableName = targetTable.TableName,
                        ColumnName = tc.ColumnName,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = $"{tc.ConstraintName}: {tc.Definition}",
                        RecommendedAction = "Review manually — customer-specific check constraint",
                        IsSelected = false,
                        Notes = "Customer has a check constraint not in STD"
                    });
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        //  INDEXES
        // ─────────────────────────────────────────────────────────────

        private void CompareIndexes(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            // Indexes are matched by IndexName through GetIndex; an index renamed on one side
            // shows up as one missing and one extra.
            foreach (var si in sourceTable.Indexes)
            {
                // A null result means the index name is absent from the target table.
                var ti = targetTable.GetIndex(si.IndexName);

                if (ti == null)
                {
                    // The INCLUDE clause is added only when the index has included columns;
                    // otherwise it is an empty string.
                    var includeClause = si.IncludeColumns.Count > 0 ? " INCLUDE (" + si.GetIncludeColumnList() + ")" : "";
                    var uniqueClause = si.IsUnique ? "UNIQUE " : "";
                    // Every index is stated explicitly as CLUSTERED or NONCLUSTERED. Example: a
                    // unique nonclustered index with includes gives "CREATE UNIQUE NONCLUSTERED
                    // INDEX [IX_A] ON <table> (<keys>) INCLUDE (<cols>)".
                    var typeClause = si.IsClustered ? "CLUSTERED " : "NONCLUSTERED ";

                    // Missing indexes are Low risk and preselected; the note warns that building
                    // one on a large table takes time.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingIndex,
                        RiskLevel = RiskLevel.Low,
                        TableName = sourceTable.TableName,
                        SourceDefinition = si.ToString(),
                        TargetDefinition = "Does not exist",
                        RecommendedAction = $"CREATE {uniqueClause}{typeClause}INDEX [{si.IndexName}] ON {sourceTable.GetFullName()} ({si.GetKeyColumnList()}){includeClause}",
                        IsSelected = true,
                        Notes = "Adding an index is safe but may take time on large tables"
                    });
                }
                else if (!si.IsSameDefinition(ti))
                {
                    // A same-named index with a different definition gets only a DROP INDEX
                    // followed by prose; the recreate is left to the user, so the entry is not
                    // preselected.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentIndex,
                        RiskLevel = RiskLevel.Medium,
                        TableName = sourceTable.TableName,
                        SourceDefinition = si.ToString(),
                        TargetDefinition = ti.ToString(),
                        RecommendedAction = $"DROP INDEX [{ti.IndexName}] ON {sourceTable.GetFullName()}; then recreate with STD definition",
                        IsSelected = false,
                        Notes = "Drop and recreate index"
                    });
                }
            }

            // Customer indexes not in STD
            foreach (var ti in targetTable.Indexes)
            {
                // Reverse lookup by name; extra indexes are Low risk and never preselected.
                if (sourceTable.GetIndex(ti.IndexName) == null)
                {
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraIndex,
                        RiskLevel = RiskLevel.Low,
                        TableName = targetTable.TableName,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = ti.ToString(),
                        RecommendedAction = "Review manually — customer-specific index",
                        IsSelected = false,
                        Notes = "Customer has an index not present in STD"
                    });
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        //  TRIGGERS
        // ─────────────────────────────────────────────────────────────

        private void CompareTriggers(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            // Triggers are matched by TriggerName, ignoring case, within the one table being
            // compared.
            foreach (var st in sourceTable.Triggers)
            {
                // The lookup returns the first match only; later triggers with the same name on
                // the target are ignored.
                var tt = targetTable.Triggers.FirstOrDefault(t =>
                    t.TriggerName.Equals(st.TriggerName, StringComparison.OrdinalIgnoreCase));

                // For trigger entries, TableName holds the trigger name and the owning table
                // appears only in Notes.
                if (tt == null)
                {
                    // The action is the full STD trigger definition; when Definition is null, a
                    // SQL comment placeholder is used instead, so RecommendedAction is never null.
                    // Missing triggers are Medium risk and not preselected.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingTrigger,
                        RiskLevel = RiskLevel.Medium,
                        TableName = st.TriggerName,
                        SourceDefinition = st.ToString(),
                        TargetDefinition = "Does not exist",
                        RecommendedAction = st.Definition ?? $"-- Definition not available for trigger [{st.TriggerName}]",
                        SourceObjectDefinition = st.Definition,
                        IsSelected = false,
                        Notes = $"Trigger on table [{sourceTable.TableName}]. Review trigger logic before applying."
                    });
                }
                else if (!st.IsSameDefinition(tt))
                {
                    // A changed trigger is High risk. Its action is the raw STD definition text,
                    // whose statement form (CREATE or ALTER) depends on that stored text.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentTrigger,
                        RiskLevel = RiskLevel.High,
                        TableName = st.TriggerName,
                        SourceDefinition = $"STD definition of {st.TriggerName}",
                        TargetDefinition = "Customer definition differs",
                        RecommendedAction = st.Definition ?? $"-- Definition not available for trigger [{st.TriggerName}]",
                        SourceObjectDefinition = st.Definition,
                        IsSelected = false,
                        Notes = $"Trigger on table [{sourceTable.TableName}]. Carefully review trigger differences before applying."
                    });
                }
            }

            // Customer triggers not in STD
            foreach (var tt in targetTable.Triggers)
            {
                // Reverse check by name with Any; triggers found only in Customer are Low risk and
                // never preselected.
                if (!sourceTable.Triggers.Any(t => t.TriggerName.Equals(tt.TriggerName, StringComparison.OrdinalIgnoreCase)))
                {
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraTrigger,
                        RiskLevel = RiskLevel.Low,
                        TableName = tt.TriggerName,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = tt.ToString(),
                        RecommendedAction = "Review manually - customer-specific trigger",
                        IsSelected = false,
                        Notes = $"Trigger on table [{targetTable.TableName}]. Customer has a trigger not in STD."
                    });
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        //  VIEWS
        // ─────────────────────────────────────────────────────────────

        private void CompareViews(DatabaseSchema sourceDb, DatabaseSchema targetDb, CompareResult result)
        {
            // STD views not in Customer
            foreach (var sv in sourceDb.Views)
            {
                // Views are matched by ViewName through GetView on the target schema.
                var tv = targetDb.GetView(sv.ViewName);
                if (tv == null)
                {
                    // A missing view is Low risk and preselected; its action is the full STD
                    // definition, with a SQL comment placeholder when the definition is null.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingView,
                        RiskLevel = RiskLevel.Low,
                        TableName = sv.ViewName,
                        SourceDefinition = sv.GetFullName(),
                        TargetDefinition = "Does not exist",
                        RecommendedAction = sv.Definition ?? "-- STD definition not available",
                        SourceObjectDefinition = sv.Definition,
                        IsSelected = true,
                        Notes = $"Safe to add new view"
                    });
                }
                else if (!sv.IsSameDefinition(tv))
                {
                    // A view whose definition differs, as judged by IsSameDefinition, is Medium
                    // risk and not preselected, and SourceObjectDefinition carries the STD text.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentView,
                        RiskLevel = RiskLevel.Medium,
                        TableName = sv.ViewName,
                        SourceDefinition = $"STD definition",
                        TargetDefinition = $"Customer definition differs",
                        RecommendedAction = sv.Definition ?? $"-- STD definition for {sv.GetFullName()} not available",
                        SourceObjectDefinition = sv.Definition,
                        IsSelected = false,
                        Notes = "Review view differences before applying"
                    });
                }
            }

            // Customer views not in STD
            foreach (var tv in targetDb.Views)
            {
                // Reverse lookup by view name; views found only in Customer are reported without
                // Notes and are never preselected.
                if (sourceDb.GetView(tv.ViewName) == null)
                {
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraView,
                        RiskLevel = RiskLevel.Low,
                        TableName = tv.ViewName,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = tv.GetFullName(),
                        RecommendedAction = "Review manually — customer-specific view",
                        IsSelected = false
                    });
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        //  STORED PROCEDURES
        // ─────────────────────────────────────────────────────────────

        private void CompareStoredProcedures(DatabaseSchema sourceDb, DatabaseSchema targetDb, CompareResult result)
        {
            // Stored procedures are matched by Name through GetStoredProcedure, following the same
            // missing, different and extra pattern as views.
            foreach (var ssp in sourceDb.StoredProcedures)
            {
                var tsp = targetDb.GetStoredProcedure(ssp.Name);
                // A null match means the procedure exists only in STD.
                if (tsp == null)
                {
                    // Missing procedures are Low risk and preselected, with the STD definition, or
                    // a comment placeholder, as the action.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingStoredProcedure,
                        RiskLevel = RiskLevel.Low,
                        TableName = ssp.Name,
                        SourceDefinition = ssp.GetFullName(),
                        TargetDefinition = "Does not exist",
                        RecommendedAction = ssp.Definition ?? "-- STD definition not available",
                        SourceObjectDefinition = ssp.Definition,
                        IsSelected = true,
                        Notes = "Safe to add new stored procedure"
                    });
                }
                else if (!ssp.IsSameDefinition(tsp))
                {
                    // SourceDefinition shows the STD parameter count, but the decision that the
                    // procedure differs rests entirely on IsSameDefinition.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentStoredProcedure,
                        RiskLevel = RiskLevel.Medium,
                        TableName = ssp.Name,
                        SourceDefinition = $"{ssp.GetFullName()} — {ssp.Parameters.Count} params",
                        TargetDefinition = $"Customer definition differs",
                        RecommendedAction = ssp.Definition ?? $"-- STD definition for {ssp.GetFullName()} not available",
                        SourceObjectDefinition = ssp.Definition,
                        IsSelected = false,
                        Notes = "Review SP differences before applying"
                    });
                }
            }

            // Customer SPs not in STD
            foreach (var tsp in targetDb.StoredProcedures)
            {
                // Reverse lookup by name; procedures found only in Customer are Low risk, not
                // preselected, and carry no Notes.
                if (sourceDb.GetStoredProcedure(tsp.Name) == null)
                {
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraStoredProcedure,
                        RiskLevel = RiskLevel.Low,
                        TableName = tsp.Name,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = tsp.GetFullName(),
                        RecommendedAction = "Review manually — customer-specific stored procedure",
                        IsSelected = false
                    });
                }
            }
        }

        // ─────────────────────────────────────────────────────────────
        //  FUNCTIONS
        // ─────────────────────────────────────────────────────────────

        private void CompareFunctions(DatabaseSchema sourceDb, DatabaseSchema targetDb, CompareResult result)
        {
            // Functions are matched by Name through GetFunction; the FunctionType is shown only in
            // the labels and plays no part in the match.
            foreach (var sf in sourceDb.Functions)
            {
                var tf = targetDb.GetFunction(sf.Name);
                // A null match means the function exists only in STD.
                if (tf == null)
                {
                    // Missing functions are Low risk and preselected, and their action is the STD
                    // definition or a comment placeholder.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingFunction,
                        RiskLevel = RiskLevel.Low,
                        TableName = sf.Name,
                        SourceDefinition = $"{sf.GetFullName()} ({sf.FunctionType})",
                        TargetDefinition = "Does not exist",
                        RecommendedAction = sf.Definition ?? "-- STD definition not available",
                        SourceObjectDefinition = sf.Definition,
                        IsSelected = true,
                        Notes = "Safe to add new function"
                    });
                }
                else if (!sf.IsSameDefinition(tf))
                {
                    // A function whose definition differs is Medium risk and not preselected.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentFunction,
                        RiskLevel = RiskLevel.Medium,
                        TableName = sf.Name,
                        SourceDefinition = $"{sf.GetFullName()} ({sf.FunctionType})",
                        TargetDefinition = $"Customer definition differs",
                        RecommendedAction = sf.Definition ?? $"-- STD definition for {sf.GetFullName()} not available",
                        SourceObjectDefinition = sf.Definition,
                        IsSelected = false,
                        Notes = "Review function differences before applying"
                    });
                }
            }

            // Customer functions not in STD
            foreach (var tf in targetDb.Functions)
            {
                // Reverse lookup by name; functions found only in Customer are reported for manual
                // review and never preselected.
                if (sourceDb.GetFunction(tf.Name) == null)
                {
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraFunction,
                        RiskLevel = RiskLevel.Low,
                        TableName = tf.Name,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = $"{tf.GetFullName()} ({tf.FunctionType})",
                        RecommendedAction = "Review manually — customer-specific function",
                        IsSelected = false
                    });
                }
            }
        }
    }
}
