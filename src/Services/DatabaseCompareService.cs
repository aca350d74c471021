/*
 * Walks two schema snapshots, the STD reference and the customer database, and turns each mismatch
 * into a CompareDifference with a risk level, a suggested SQL statement or review text, and a flag
 * saying whether it starts out selected. Compare fills one CompareResult by running the table,
 * view, stored procedure and function passes in that order, and every pass appends to the shared
 * Differences list. Each pass first looks up STD objects by name in the customer schema to find
 * missing or changed ones, then looks up customer objects in STD to find customer-only extras. A
 * table found on both sides is drilled into columns, primary key, foreign keys, default and check
 * constraints, indexes and triggers. Only some additions (tables, columns, indexes, views,
 * procedures, functions), widenings, and relaxing NOT NULL to NULL start preselected.
 */
using System;
using System.Linq;
using DatabaseStructureCompare.Models;

namespace DatabaseStructureCompare.Services
{
    /// <summary>
    /// Compares STD database schema against customer database schema.
    /// Source = STD (reference), Target = Customer (being modified).
    /// </summary>
    public class DatabaseCompareService
    {
        /// <summary>
        /// Source is read as the reference and target as the database to be changed, so swapping
        /// the arguments turns every Missing entry into an Extra one and back. Nothing returns
        /// early: each pass always runs and appends to the same result.
        /// </summary>
        public CompareResult Compare(DatabaseSchema sourceDb, DatabaseSchema targetDb)
        {
            // ComparisonDate comes from DateTime.Now, so it is local machine time, not UTC. Both
            // schema objects are stored on the result next to the differences.
            var result = new CompareResult
            {
                SourceDatabase = sourceDb,
                TargetDatabase = targetDb,
                ComparisonDate = DateTime.Now
            };

            // The pass order fixes the order of entries in Differences: all table-level entries
            // first, then views, stored procedures and functions. Anything that reads the list by
            // position depends on this sequence.
            CompareTables(sourceDb, targetDb, result);
            CompareViews(sourceDb, targetDb, result);
            CompareStoredProcedures(sourceDb, targetDb, result);
            CompareFunctions(sourceDb, targetDb, result);

            return result;
        }

        #region Table Comparison

        /// <summary>
        /// Two sweeps over the table lists: the first walks STD tables and either reports the whole
        /// table missing or drills into it, the second walks customer tables only to report ones
        /// STD lacks. A table present on both sides therefore gets detail entries from the first
        /// sweep and nothing from the second.
        /// </summary>
        private void CompareTables(DatabaseSchema sourceDb, DatabaseSchema targetDb, CompareResult result)
        {
            foreach (var sourceTable in sourceDb.Tables)
            {
                // Only TableName is passed to the lookup, so the schema name plays no part in
                // pairing; two tables with the same name in different schemas cannot be told apart
                // here.
                var targetTable = targetDb.GetTable(sourceTable.TableName);

                if (targetTable == null)
                {
                    // A missing table is Low and preselected. RecommendedAction is only a short
                    // CREATE TABLE line with the full name, not column DDL; the STD TableSchema
                    // itself is attached through SourceTableSchema, and no other entry kind in
                    // this class sets that field.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingTable,
                        RiskLevel = RiskLevel.Low,
                        TableName = sourceTable.TableName,
                        SourceDefinition = $"Table with {sourceTable.Columns.Count} columns",
                        TargetDefinition = "Does not exist",
                        RecommendedAction = $"CREATE TABLE {sourceTable.GetFullName()}",
                        IsSelected = true,
                        Notes = "Safe to add new table",
                        SourceTableSchema = sourceTable
                    });

                    // Compare indexes and triggers against an empty table so they are reported as missing.
                    var emptyTarget = new TableSchema { TableName = sourceTable.TableName, SchemaName = sourceTable.SchemaName };
                    // Columns, keys and check or default constraints of a missing table get no
                    // entries of their own, since only these two comparisons run. Indexes come out
                    // as preselected CREATE INDEX entries built against the STD table's full name,
                    // while triggers come out unselected at Medium risk.
                    CompareIndexes(sourceTable, emptyTarget, result);
                    CompareTriggers(sourceTable, emptyTarget, result);
                }
                else
                {
                    // Within a matched table the checks run in this fixed order and each one
                    // appends on its own; none reads the output of another, so reordering them
                    // only changes the order of entries.
                    CompareColumns(sourceTable, targetTable, result);
                    ComparePrimaryKeys(sourceTable, targetTable, result);
                    CompareForeignKeys(sourceTable, targetTable, result);
                    CompareDefaultConstraints(sourceTable, targetTable, result);
                    CompareCheckConstraints(sourceTable, targetTable, result);
                    CompareIndexes(sourceTable, targetTable, result);
                    CompareTriggers(sourceTable, targetTable, result);
                }
            }

            // Check for extra tables in target that don't exist in source
            foreach (var targetTable in targetDb.Tables)
            {
                // Reverse lookup, again by bare table name; a customer table with an STD match was
                // already handled in the first sweep and gets no second entry here.
                var sourceTable = sourceDb.GetTable(targetTable.TableName);
                if (sourceTable == null)
                {
                    // Customer-only tables are Medium, unselected and get review text instead of
                    // SQL. Their indexes and triggers are not walked, so no ExtraIndex or
                    // ExtraTrigger entries come from them.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraTable,
                        RiskLevel = RiskLevel.Medium,
                        TableName = targetTable.TableName,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = $"Table with {targetTable.Columns.Count} columns",
                        RecommendedAction = "Review manually — may be customer-specific table",
                        IsSelected = false,
                        Notes = "Do not drop customer tables automatically"
                    });
                }
            }
        }

        #endregion

        #region Column Comparison

        /// <summary>
        /// Same two-sweep shape as the table pass, per column: STD columns missing from the
        /// customer table get an ADD statement, matched columns go to CompareColumnProperties, and
        /// customer-only columns get an unselected review entry.
        /// </summary>
        private void CompareColumns(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            // Check for missing columns in target
            foreach (var sourceColumn in sourceTable.Columns)
            {
                // Columns are paired by ColumnName only; ordinal position and column order are
                // never compared anywhere in this class.
                var targetColumn = targetTable.GetColumn(sourceColumn.ColumnName);
                if (targetColumn == null)
                {
                    // Risk depends on nullability alone: a nullable column is Low, a NOT NULL one
                    // Medium even when it has a default or is an identity. The statement and the
                    // note come from the two helpers below, which test the same cases in the same
                    // order.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingColumn,
                        RiskLevel = sourceColumn.IsNullable ? RiskLevel.Low : RiskLevel.Medium,
                        TableName = sourceTable.TableName,
                        ColumnName = sourceColumn.ColumnName,
                        SourceDefinition = sourceColumn.ToString(),
                        TargetDefinition = "Does not exist",
                        RecommendedAction = BuildAddColumnAction(sourceTable, sourceColumn),
                        IsSelected = true,
                        Notes = BuildAddColumnNotes(sourceColumn)
                    });
                }
                else
                {
                    // Column exists - compare properties
                    CompareColumnProperties(sourceTable, sourceColumn, targetColumn, result);
                }
            }

            // Check for extra columns in target not in source
            foreach (var targetColumn in targetTable.Columns)
            {
                var sourceColumn = sourceTable.GetColumn(targetColumn.ColumnName);
                if (sourceColumn == null)
                {
                    // Customer-only columns are Medium, unselected and carry no SQL, mirroring the
                    // handling of customer-only tables.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraColumn,
                        RiskLevel = RiskLevel.Medium,
                        TableName = targetTable.TableName,
                        ColumnName = targetColumn.ColumnName,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = targetColumn.ToString(),
                        RecommendedAction = "Review manually — may be customer-specific column",
                        IsSelected = false,
                        Notes = "Do not drop customer columns automatically"
                    });
                }
            }
        }

        /// <summary>
        /// Builds a safe ALTER TABLE ADD statement for a missing column.
        /// NOT NULL columns are added as NULL to avoid failure on populated tables —
        /// the user must review and fix the NOT NULL constraint manually.
        /// </summary>
        private static string BuildAddColumnAction(TableSchema table, ColumnSchema sc)
        {
            // Every branch returns this prefix plus a suffix; the type text comes from
            // GetFullTypeDefinition, and the column name is wrapped in brackets here while the
            // table name comes from GetFullName.
            string typeDef = sc.GetFullTypeDefinition();
            string addStatement = $"ALTER TABLE {table.GetFullName()} ADD [{sc.ColumnName}] {typeDef}";

            // Identity is tested first and wins over everything else: IsNullable and any
            // DefaultValue are ignored, and seed and increment are fixed at 1,1 rather than read
            // from the STD column.
            if (sc.IsIdentity)
                return addStatement + " IDENTITY(1,1) NOT NULL";

            // A whitespace-only default counts as no default here and in BuildAddColumnNotes, so
            // the two helpers agree; a real default is inserted as-is, without trimming or
            // quoting.
            bool hasDefault = !string.IsNullOrWhiteSpace(sc.DefaultValue);
            string defaultClause = hasDefault ? $" DEFAULT {sc.DefaultValue}" : "";

            // Example with DefaultValue "(0)": a nullable column ends in " NULL DEFAULT (0)", the
            // same column declared NOT NULL ends in " NOT NULL DEFAULT (0)", and a NOT NULL column
            // with no default falls through to a plain " NULL".
            if (sc.IsNullable)
                return addStatement + " NULL" + defaultClause;

            // NOT NULL with DEFAULT is safe — existing rows get the default value
            if (hasDefault)
                return addStatement + " NOT NULL" + defaultClause;

            // NOT NULL without DEFAULT would fail on any populated table.
            // Add as NULL; user must populate data then ALTER to NOT NULL.
            return addStatement + " NULL";
        }

        /// <summary>
        /// Returns the note for whichever branch BuildAddColumnAction took; the checks run in the
        /// same order (identity, nullable, default, fallback), so a change to one method's
        /// branching needs the same change in the other or the note and statement disagree.
        /// </summary>
        private static string BuildAddColumnNotes(ColumnSchema sc)
        {
            if (sc.IsIdentity)
                return "Identity column - added as IDENTITY(1,1) NOT NULL; SQL Server auto-populates existing rows";
            if (sc.IsNullable)
                return "Safe to add nullable column";
            if (!string.IsNullOrWhiteSpace(sc.DefaultValue))
                return "NOT NULL with DEFAULT - safe on populated tables (existing rows get the default value)";
            return "STD column is NOT NULL without a default. " +
                   "Added as NULL to avoid failure on populated tables; populate the data, then ALTER the column to NOT NULL manually.";
        }

        /// <summary>
        /// Compares one matched column pair. A type mismatch is reported alone and ends the method;
        /// otherwise length, precision and scale are checked independently, then nullability and
        /// the default text, so a single column can yield several entries.
        /// </summary>
        private void CompareColumnProperties(TableSchema table, ColumnSchema sc, ColumnSchema tc, CompareResult result)
        {
            // ALTER COLUMN without NULL or NOT NULL makes the column nullable, so every statement
            // below restates the customer column's nullability; a change of it has its own entry.
            // Data type comparison
            if (!sc.DataType.Equals(tc.DataType, StringComparison.OrdinalIgnoreCase))
            {
                // The type test is a case-insensitive match on the DataType string alone, so "INT"
                // and "int" are equal. The entry is High and unselected but still carries a full
                // ALTER COLUMN to the STD type that restates the customer's nullability.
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
                // Returning here skips the length, precision, scale, nullability and default
                // checks for this column, so a type change appears as one entry even when the
                // column also differs in those ways.
                return;
            }
            else
            {
                // Max length comparison
                if (sc.MaxLength.HasValue && tc.MaxLength.HasValue && sc.MaxLength != tc.MaxLength)
                {
                    // -1 marks MAX, shown as "MAX" below; it cannot be compared numerically
                    // because it is smaller than any real length. The whole check only runs when
                    // both sides have a length, so a length present on one side alone is not
                    // reported.
                    bool sourceIsMax = sc.MaxLength.Value == -1;
                    bool targetIsMax = tc.MaxLength.Value == -1;
                    bool isExpansion;
                    // Worked cases: STD MAX (-1) against customer 4000 is an expansion; STD 50
                    // against customer MAX is not; STD 100 against 50 is, STD 50 against 100 is
                    // not. Two MAX values cannot reach here because the lengths differ.
                    if (sourceIsMax && !targetIsMax) isExpansion = true;
                    else if (!sourceIsMax && targetIsMax) isExpansion = false;
                    else isExpansion = sc.MaxLength.Value > tc.MaxLength.Value;

                    // Expansions are Low and preselected; a shorter STD length is High and
                    // unselected yet still carries the same ALTER COLUMN text rather than a review
                    // note, unlike the precision and scale entries.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentColumnLength,
                        RiskLevel = isExpansion ? RiskLevel.Low : RiskLevel.High,
                        TableName = table.TableName,
                        ColumnName = sc.ColumnName,
                        SourceDefinition = $"{sc.DataType}({(sourceIsMax ? "MAX" : sc.MaxLength.Value.ToString())})",
                        TargetDefinition = $"{tc.DataType}({(targetIsMax ? "MAX" : tc.MaxLength.Value.ToString())})",
                        RecommendedAction = $"ALTER TABLE {table.GetFullName()} ALTER COLUMN [{sc.ColumnName}] {sc.GetFullTypeDefinition()} {(tc.IsNullable ? "NULL" : "NOT NULL")}",
                        IsSelected = isExpansion,
                        Notes = isExpansion ? "Safe to expand to MAX or increase length" : "Decreasing length may truncate data - verify no data exceeds new limit first"
                    });
                }

                // Precision comparison
                if (sc.Precision.HasValue && tc.Precision.HasValue && sc.Precision != tc.Precision)
                {
                    // A larger STD precision is a widening. For example, STD 18 against customer
                    // 10 is Low, preselected and gets an ALTER. STD 10 against customer 18 is High
                    // and gets no statement at all. When precision and scale both grow, two
                    // entries are added and both carry the same ALTER COLUMN statement. A widening
                    // must also keep the digits before the decimal point, or existing values overflow.
                    bool isExpansion = sc.Precision.Value > tc.Precision.Value &&
                                       sc.Precision.Value - (sc.Scale ?? 0) >= tc.Precision.Value - (tc.Scale ?? 0);
                    // Worked case for the integer-digit rule: STD (12,6) against customer (10,2)
                    // grows precision, but 12-6=6 integer digits is fewer than 10-2=8, so it is
                    // High with review text instead of SQL. A missing Scale counts as 0 both in
                    // the test and in the displayed (p,s) text.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentPrecision,
                        RiskLevel = isExpansion ? RiskLevel.Low : RiskLevel.High,
                        TableName = table.TableName,
                        ColumnName = sc.ColumnName,
                        SourceDefinition = $"{sc.DataType}({sc.Precision.Value},{sc.Scale ?? 0})",
                        TargetDefinition = $"{tc.DataType}({tc.Precision.Value},{tc.Scale ?? 0})",
                        RecommendedAction = isExpansion
                            ? $"ALTER TABLE {table.GetFullName()} ALTER COLUMN [{sc.ColumnName}] {sc.GetFullTypeDefinition()} {(tc.IsNullable ? "NULL" : "NOT NULL")}"
                            : "Review manually — decreasing precision or integer digits may cause data loss",
                        IsSelected = isExpansion,
                        Notes = isExpansion ? "Safe to increase precision" : "Decreasing precision or integer digits requires data validation"
                    });
                }

                // Scale comparison
                if (sc.Scale.HasValue && tc.Scale.HasValue && sc.Scale != tc.Scale)
                {
                    // Decreasing scale is rated Medium, unlike decreasing precision which is High.
                    // Neither case is preselected and both get no SQL. A larger scale is a widening
                    // only when precision grows with it, keeping the digits before the decimal point.
                    bool isExpansion = sc.Scale.Value > tc.Scale.Value &&
                                       (sc.Precision ?? 0) - sc.Scale.Value >= (tc.Precision ?? 0) - tc.Scale.Value;
                    // Worked cases: STD (12,4) against customer (10,2) keeps 8 integer digits and
                    // is Low with an ALTER; STD (10,4) against (10,2) drops to 6 and is Medium.
                    // With no Precision on either side both count as 0, so a growing scale never
                    // passes, since -4 >= -2 is false.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentScale,
                        RiskLevel = isExpansion ? RiskLevel.Low : RiskLevel.Medium,
                        TableName = table.TableName,
                        ColumnName = sc.ColumnName,
                        SourceDefinition = $"Scale: {sc.Scale.Value}",
                        TargetDefinition = $"Scale: {tc.Scale.Value}",
                        RecommendedAction = isExpansion
                            ? $"ALTER TABLE {table.GetFullName()} ALTER COLUMN [{sc.ColumnName}] {sc.GetFullTypeDefinition()} {(tc.IsNullable ? "NULL" : "NOT NULL")}"
                            : "Review manually - decreasing scale or integer digits may cause data loss",
                        IsSelected = isExpansion,
                        Notes = isExpansion ? "Safe to increase decimal scale (adds precision)" : "Decreasing scale may truncate decimal values, fewer integer digits may overflow - review data first"
                    });
                }
            }

            // Nullable comparison
            if (sc.IsNullable != tc.IsNullable)
            {
                // Changing NULL to NOT NULL is risky if data exists
                bool toNotNull = !sc.IsNullable && tc.IsNullable; // Source is NOT NULL, target is NULL → risky
                // toNotNull means STD forbids NULL while the customer allows it: High and
                // unselected. The reverse is Medium and preselected. Unlike the type and size
                // statements, this ALTER writes the STD nullability with the STD type, because
                // changing nullability is what this entry is for.
                result.Differences.Add(new CompareDifference
                {
                    DifferenceType = DifferenceType.DifferentNullable,
                    RiskLevel = toNotNull ? RiskLevel.High : RiskLevel.Medium,
                    TableName = table.TableName,
                    ColumnName = sc.ColumnName,
                    SourceDefinition = sc.IsNullable ? "NULL" : "NOT NULL",
                    TargetDefinition = tc.IsNullable ? "NULL" : "NOT NULL",
                    RecommendedAction = $"ALTER TABLE {table.GetFullName()} ALTER COLUMN [{sc.ColumnName}] {sc.GetFullTypeDefinition()} {(sc.IsNullable ? "NULL" : "NOT NULL")}",
                    IsSelected = !toNotNull, // Only auto-select if changing to NULL (safe)
                    Notes = toNotNull ? "Check for NULL values before changing to NOT NULL" : "Changing to NULL is usually safe"
                });
            }

            // Default value comparison — only skip generating an action when both
            // STD and customer have no default. If exactly one side has a default,
            // that's still a difference worth surfacing for manual review.
            var sDefault = sc.DefaultValue?.Trim() ?? "";
            // Both defaults are trimmed and null becomes empty, so an absent default and an empty
            // one compare equal; the match ignores case, so "(GETDATE())" and "(getdate())" are
            // equal while "(0)" and "((0))" are not.
            var tDefault = tc.DefaultValue?.Trim() ?? "";
            if (!sDefault.Equals(tDefault, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(sDefault) || !string.IsNullOrEmpty(tDefault))
                {
                    // Always Low, unselected and without SQL; "(none)" stands in for the side that
                    // has no default so the entry shows which side lacks it.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentDefaultValue,
                        RiskLevel = RiskLevel.Low,
                        TableName = table.TableName,
                        ColumnName = sc.ColumnName,
                        SourceDefinition = string.IsNullOrEmpty(sDefault) ? "(none)" : sDefault,
                        TargetDefinition = string.IsNullOrEmpty(tDefault) ? "(none)" : tDefault,
                        RecommendedAction =
                            "Review manually — default value changes need constraint management",
                        IsSelected = false,
                        Notes = "Changing default value requires dropping and recreating default constraint"
                    });
                }
            }
        }

        #endregion

        #region Primary Key Comparison

        /// <summary>
        /// Sorts the pair into four cases by presence: STD only, both with different columns,
        /// customer only, or nothing to report when neither side has a key or both have the same
        /// columns. Only HasSameColumns decides a match, so constraint names are not compared; a
        /// customer-only key reuses the DifferentPrimaryKey kind at Low risk.
        /// </summary>
        private void ComparePrimaryKeys(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            var sPK = sourceTable.PrimaryKey;
            var tPK = targetTable.PrimaryKey;
            // Presence comes from HasPrimaryKey, and sPK or tPK is only dereferenced inside a
            // branch whose matching flag is true.
            bool sourceHasPK = sourceTable.HasPrimaryKey();
            bool targetHasPK = targetTable.HasPrimaryKey();

            if (sourceHasPK && !targetHasPK)
            {
                // A missing key is Medium and unselected but gets an ADD CONSTRAINT; when the STD
                // key has no ConstraintName the name falls back to PK_ plus the table name, e.g.
                // PK_Orders for table Orders.
                result.Differences.Add(new CompareDifference
                {
                    DifferenceType = DifferenceType.MissingPrimaryKey,
                    RiskLevel = RiskLevel.Medium,
                    TableName = sourceTable.TableName,
                    SourceDefinition = sPK.ToString(),
                    TargetDefinition = "No primary key",
                    RecommendedAction = $"ALTER TABLE {sourceTable.GetFullName()} ADD CONSTRAINT [{(sPK.ConstraintName ?? "PK_" + sourceTable.TableName)}] PRIMARY KEY ({sPK.GetColumnList()})",
                    IsSelected = false,
                    Notes = "Adding primary key requires all values to be unique and non-null"
                });
            }
            else if (sourceHasPK && targetHasPK && !sPK.HasSameColumns(tPK))
            {
                // Keys on both sides with different column lists are High, unselected and carry
                // only review text; the two display fields hold the column lists.
                result.Differences.Add(new CompareDifference
                {
                    DifferenceType = DifferenceType.DifferentPrimaryKey,
                    RiskLevel = RiskLevel.High,
                    TableName = sourceTable.TableName,
                    SourceDefinition = sPK.GetColumnList(),
                    TargetDefinition = tPK.GetColumnList(),
                    RecommendedAction = "Review manually — changing primary key is a complex operation",
                    IsSelected = false,
                    Notes = "Changing primary key requires dropping and recreating, which may affect foreign keys"
                });
            }
            else if (!sourceHasPK && targetHasPK)
            {
                // Target has extra PK - log it
                result.Differences.Add(new CompareDifference
                {
                    DifferenceType = DifferenceType.DifferentPrimaryKey,
                    RiskLevel = RiskLevel.Low,
                    TableName = sourceTable.TableName,
                    SourceDefinition = "No primary key",
                    TargetDefinition = tPK.ToString(),
                    RecommendedAction = "Review manually — customer has additional primary key",
                    IsSelected = false,
                    Notes = "Customer database has primary key not in STD"
                });
            }
        }

        #endregion

        #region Foreign Key Comparison

        /// <summary>
        /// Foreign keys are paired by ConstraintName, case-insensitively, so a key renamed on the
        /// customer side with an identical definition is reported twice, once missing and once
        /// extra. Pairs that match by name are checked with IsSameDefinition.
        /// </summary>
        private void CompareForeignKeys(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            // Check source FKs against target
            foreach (var sfk in sourceTable.ForeignKeys)
            {
                var tfk = targetTable.ForeignKeys.FirstOrDefault(f =>
                    f.ConstraintName.Equals(sfk.ConstraintName, StringComparison.OrdinalIgnoreCase));

                if (tfk == null)
                {
                    // A missing FK is Medium and unselected, with a full ADD CONSTRAINT built from
                    // the STD columns, the referenced schema, table and columns, and both
                    // referential actions; DeleteAction and UpdateAction are inserted as text, so
                    // they must hold valid clause words.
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
                    // A changed FK is High, unselected, and gets review text rather than a
                    // statement.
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

            // Check for extra FKs in target
            foreach (var tfk in targetTable.ForeignKeys)
            {
                // The reverse sweep uses the same case-insensitive name rule, so both sweeps agree
                // on what counts as a match; customer-only FKs are Low.
                bool exists = sourceTable.ForeignKeys.Any(f =>
                    f.ConstraintName.Equals(tfk.ConstraintName, StringComparison.OrdinalIgnoreCase));
                if (!exists)
                {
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

        #endregion

        #region Default Constraint Comparison

        /// <summary>
        /// Default constraints are paired by ColumnName, not by constraint name, so a default
        /// renamed on the customer side still matches its column. Only STD defaults are walked; a
        /// default present only on the customer table adds no entry in this method.
        /// </summary>
        private void CompareDefaultConstraints(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            foreach (var sd in sourceTable.DefaultConstraints)
            {
                var td = targetTable.DefaultConstraints.FirstOrDefault(d =>
                    d.ColumnName.Equals(sd.ColumnName, StringComparison.OrdinalIgnoreCase));

                if (td == null)
                {
                    // A missing default is Low and unselected, yet carries a ready ADD CONSTRAINT
                    // ... DEFAULT ... FOR statement using the STD constraint name and definition
                    // text.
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
                    // Two commands joined by "; ": the customer constraint is dropped by its own
                    // name, then the STD one is added under the STD name. The drop has to come
                    // first because a column can hold only one default constraint.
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

        #endregion

        #region Check Constraint Comparison

        /// <summary>
        /// Check constraints are paired by ConstraintName, case-insensitively, in the usual two
        /// sweeps; unlike default constraints, customer-only ones are reported.
        /// </summary>
        private void CompareCheckConstraints(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            foreach (var sc in sourceTable.CheckConstraints)
            {
                var tc = targetTable.CheckConstraints.FirstOrDefault(c =>
                    c.ConstraintName.Equals(sc.ConstraintName, StringComparison.OrdinalIgnoreCase));

                if (tc == null)
                {
                    // Definition is appended right after CHECK, so the stored definition text has
                    // to carry its own parentheses for the statement to be valid T-SQL.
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
                    // Like a changed default, the statement drops the customer constraint by its
                    // name and adds the STD one, but it is High and unselected; adding a CHECK
                    // without NOCHECK validates existing rows and fails if any break the STD rule.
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

            // Customer-only checks are Low and get no SQL.
            foreach (var tc in targetTable.CheckConstraints)
            {
                bool exists = sourceTable.CheckConstraints.Any(c =>
                    c.ConstraintName.Equals(tc.ConstraintName, StringComparison.OrdinalIgnoreCase));
                if (!exists)
                {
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

        #endregion

        #region Index Comparison

        /// <summary>
        /// Indexes are looked up by IndexName through GetIndex in both sweeps, so a renamed index
        /// appears as one missing and one extra entry. Missing indexes are preselected, unlike
        /// missing keys, constraints and triggers.
        /// </summary>
        private void CompareIndexes(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            foreach (var si in sourceTable.Indexes)
            {
                var ti = targetTable.GetIndex(si.IndexName);

                if (ti == null)
                {
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingIndex,
                        RiskLevel = RiskLevel.Low,
                        TableName = sourceTable.TableName,
                        SourceDefinition = si.ToString(),
                        TargetDefinition = "Does not exist",
                        RecommendedAction = BuildCreateIndexStatement(sourceTable, si, dropExisting: false),
                        IsSelected = true,
                        Notes = "Adding an index is safe but may take time on large tables"
                    });
                }
                else if (!si.IsSameDefinition(ti))
                {
                    // A differing index is rebuilt from the STD definition with WITH
                    // (DROP_EXISTING = ON), which replaces the same-named index in one statement;
                    // that option is only used here, where the customer index is known to exist,
                    // because DROP_EXISTING fails when no index of that name exists.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentIndex,
                        RiskLevel = RiskLevel.Medium,
                        TableName = sourceTable.TableName,
                        SourceDefinition = si.ToString(),
                        TargetDefinition = ti.ToString(),
                        RecommendedAction = BuildCreateIndexStatement(sourceTable, si, dropExisting: true),
                        IsSelected = false,
                        // Auto-select false — customer indexes may be intentionally different
                        Notes = "Rebuild index to STD definition (DROP_EXISTING - atomic, no window without the index)"
                    });
                }
            }

            // Check for extra indexes in target
            foreach (var ti in targetTable.Indexes)
            {
                // Same GetIndex lookup as the first sweep, so the matching rule is identical in
                // both directions; customer-only indexes are Low with no SQL.
                bool exists = sourceTable.GetIndex(ti.IndexName) != null;
                if (!exists)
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

        /// <summary>
        /// Builds a CREATE INDEX statement (optionally WITH DROP_EXISTING) using STD definition.
        /// </summary>
        private static string BuildCreateIndexStatement(TableSchema table, IndexSchema si, bool dropExisting)
        {
            // Clauses are joined in the order T-SQL requires: CREATE [UNIQUE] CLUSTERED or
            // NONCLUSTERED INDEX name ON table (keys), then INCLUDE, then WHERE, then WITH. A
            // unique filtered rebuild reads CREATE UNIQUE NONCLUSTERED INDEX [IX_A] ON table
            // (keys) INCLUDE (cols) WHERE filter WITH (DROP_EXISTING = ON).
            var includeClause = si.IncludeColumns.Count > 0
                ? $" INCLUDE ({si.GetIncludeColumnList()})"
                : "";
            var uniqueClause = si.IsUnique ? "UNIQUE " : "";
            var clusterClause = si.IsClustered ? "CLUSTERED " : "NONCLUSTERED ";
            // Each clause carries its own leading or trailing space so the pieces concatenate
            // without separators, and an empty clause adds nothing.
            var dropClause = dropExisting ? " WITH (DROP_EXISTING = ON)" : "";
            // FilterDefinition is trimmed and placed after WHERE unchanged; a whitespace-only
            // filter counts as none.
            var filterClause = string.IsNullOrWhiteSpace(si.FilterDefinition)
                ? ""
                : $" WHERE {si.FilterDefinition.Trim()}";

            return
                $"CREATE {uniqueClause}{clusterClause}INDEX [{si.IndexName}] " +
                $"ON {table.GetFullName()} ({si.GetKeyColumnList()})" +
                includeClause +
                filterClause +
                dropClause;
        }

        #endregion

        #region Trigger Comparison

        /// <summary>
        /// Triggers are paired by TriggerName, case-insensitively, within one table. Unlike other
        /// table-level entries, TableName on these entries holds the trigger name and the owning
        /// table appears only in Notes.
        /// </summary>
        private void CompareTriggers(TableSchema sourceTable, TableSchema targetTable, CompareResult result)
        {
            foreach (var st in sourceTable.Triggers)
            {
                var tt = targetTable.Triggers.FirstOrDefault(t =>
                    t.TriggerName.Equals(st.TriggerName, StringComparison.OrdinalIgnoreCase));

                if (tt == null)
                {
                    // The action is the STD trigger's full Definition text, also copied to
                    // SourceObjectDefinition; when Definition is null the action is a SQL comment
                    // naming the trigger, which runs no command.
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
                    // A differing trigger is High and unselected; the display fields show only
                    // names, while SourceObjectDefinition carries the STD text.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentTrigger,
                        RiskLevel = RiskLevel.High,
                        TableName = st.TriggerName,
                        SourceDefinition = "STD definition of " + st.TriggerName,
                        TargetDefinition = "Customer definition differs",
                        RecommendedAction = st.Definition ?? $"-- Definition not available for trigger [{st.TriggerName}]",
                        SourceObjectDefinition = st.Definition,
                        IsSelected = false,
                        Notes = $"Trigger on table [{sourceTable.TableName}]. Carefully review trigger differences before applying."
                    });
                }
            }

            // Check for extra triggers in target
            foreach (var tt in targetTable.Triggers)
            {
                // Customer-only triggers are Low with no SQL.
                bool exists = sourceTable.Triggers.Any(t =>
                    t.TriggerName.Equals(tt.TriggerName, StringComparison.OrdinalIgnoreCase));
                if (!exists)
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

        #endregion

        #region View Comparison

        /// <summary>
        /// Views, stored procedures and functions share one pattern at database level: look up each
        /// STD object by name, report it missing or, when IsSameDefinition says they differ,
        /// changed, then report customer-only objects. The STD definition text itself serves as the
        /// recommended action.
        /// </summary>
        private void CompareViews(DatabaseSchema sourceDb, DatabaseSchema targetDb, CompareResult result)
        {
            foreach (var sv in sourceDb.Views)
            {
                var tv = targetDb.GetView(sv.ViewName);
                if (tv == null)
                {
                    // A missing view is Low and preselected, with the STD definition as the action
                    // and a SQL comment as fallback when no text was loaded; TableName holds the
                    // view name.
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
                        Notes = "Safe to add new view"
                    });
                }
                else if (!sv.IsSameDefinition(tv))
                {
                    // A changed view is Medium and unselected; the display fields only label the
                    // sides, and the STD text goes into RecommendedAction and
                    // SourceObjectDefinition.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentView,
                        RiskLevel = RiskLevel.Medium,
                        TableName = sv.ViewName,
                        SourceDefinition = "STD definition",
                        TargetDefinition = "Customer definition differs",
                        RecommendedAction = sv.Definition ?? $"-- STD definition for {sv.GetFullName()} not available",
                        SourceObjectDefinition = sv.Definition,
                        IsSelected = false,
                        Notes = "Review view differences before applying"
                    });
                }
            }

            // Customer-only views are Low, unselected, carry no SQL and set no Notes.
            foreach (var tv in targetDb.Views)
            {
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

        #endregion

        #region Stored Procedure Comparison

        /// <summary>
        /// Same three outcomes as views, keyed by Name through GetStoredProcedure; missing
        /// procedures are Low and preselected, changed ones Medium.
        /// </summary>
        private void CompareStoredProcedures(DatabaseSchema sourceDb, DatabaseSchema targetDb, CompareResult result)
        {
            foreach (var ss in sourceDb.StoredProcedures)
            {
                var ts = targetDb.GetStoredProcedure(ss.Name);
                if (ts == null)
                {
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingStoredProcedure,
                        RiskLevel = RiskLevel.Low,
                        TableName = ss.Name,
                        SourceDefinition = ss.GetFullName(),
                        TargetDefinition = "Does not exist",
                        RecommendedAction = ss.Definition ?? "-- STD definition not available",
                        SourceObjectDefinition = ss.Definition,
                        IsSelected = true,
                        Notes = "Safe to add new stored procedure"
                    });
                }
                else if (!ss.IsSameDefinition(ts))
                {
                    // SourceDefinition is the full name followed by the STD Parameters.Count; the
                    // customer's parameter count is not shown.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentStoredProcedure,
                        RiskLevel = RiskLevel.Medium,
                        TableName = ss.Name,
                        SourceDefinition = $"{ss.GetFullName()} — {ss.Parameters.Count} params",
                        TargetDefinition = "Customer definition differs",
                        RecommendedAction = ss.Definition ?? $"-- STD definition for {ss.GetFullName()} not available",
                        SourceObjectDefinition = ss.Definition,
                        IsSelected = false,
                        Notes = "Review SP differences before applying"
                    });
                }
            }

            // Customer-only procedures are Low, unselected, carry no SQL and set no Notes.
            foreach (var ts in targetDb.StoredProcedures)
            {
                if (sourceDb.GetStoredProcedure(ts.Name) == null)
                {
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraStoredProcedure,
                        RiskLevel = RiskLevel.Low,
                        TableName = ts.Name,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = ts.GetFullName(),
                        RecommendedAction = "Review manually — customer-specific stored procedure",
                        IsSelected = false
                    });
                }
            }
        }

        #endregion

        #region Function Comparison

        /// <summary>
        /// Functions follow the same pattern keyed by Name through GetFunction; the display text
        /// appends FunctionType in parentheses for each side that has the function.
        /// </summary>
        private void CompareFunctions(DatabaseSchema sourceDb, DatabaseSchema targetDb, CompareResult result)
        {
            foreach (var sf in sourceDb.Functions)
            {
                var tf = targetDb.GetFunction(sf.Name);
                if (tf == null)
                {
                    // A missing function is Low and preselected with the STD definition as the
                    // action. FunctionType is shown but never compared in this method.
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.MissingFunction,
                        RiskLevel = RiskLevel.Low,
                        TableName = sf.Name,
                        SourceDefinition = sf.GetFullName() + " (" + sf.FunctionType + ")",
                        TargetDefinition = "Does not exist",
                        RecommendedAction = sf.Definition ?? "-- STD definition not available",
                        SourceObjectDefinition = sf.Definition,
                        IsSelected = true,
                        Notes = "Safe to add new function"
                    });
                }
                else if (!sf.IsSameDefinition(tf))
                {
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.DifferentFunction,
                        RiskLevel = RiskLevel.Medium,
                        TableName = sf.Name,
                        SourceDefinition = sf.GetFullName() + " (" + sf.FunctionType + ")",
                        TargetDefinition = "Customer definition differs",
                        RecommendedAction = sf.Definition ?? $"-- STD definition for {sf.GetFullName()} not available",
                        SourceObjectDefinition = sf.Definition,
                        IsSelected = false,
                        Notes = "Review function differences before applying"
                    });
                }
            }

            // Customer-only functions are Low, unselected and carry no SQL.
            foreach (var tf in targetDb.Functions)
            {
                if (sourceDb.GetFunction(tf.Name) == null)
                {
                    result.Differences.Add(new CompareDifference
                    {
                        DifferenceType = DifferenceType.ExtraFunction,
                        RiskLevel = RiskLevel.Low,
                        TableName = tf.Name,
                        SourceDefinition = "Does not exist",
                        TargetDefinition = tf.GetFullName() + " (" + tf.FunctionType + ")",
                        RecommendedAction = "Review manually — customer-specific function",
                        IsSelected = false
                    });
                }
            }
        }

        #endregion
    }
}
