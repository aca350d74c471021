/*
 * Exercises DatabaseCompareService.Compare on small schemas built with the Schemas helpers, with
 * STD as the source and the customer copy as the target. Each test builds the two sides, compares
 * them and checks the ordered list of CompareDifference entries: their DifferenceType, RiskLevel,
 * IsSelected preselection, source and target text, and RecommendedAction SQL. Order matters
 * throughout, because assertions index into the list and Kinds joins the types in sequence. The
 * helpers hold no state, so every comparison starts from a new service.
 */
using System.Linq;
using DatabaseStructureCompare.Models;
using DatabaseStructureCompare.Services;
using Xunit;
using static DatabaseStructureCompare.Tests.Schemas;

namespace DatabaseStructureCompare.Tests
{
    /// <summary>The rules Compare applies, STD (source) against customer (target).</summary>
    public class DatabaseCompareServiceTests
    {
        /// <summary>
        /// A new service for each call keeps one comparison from affecting the next.
        /// </summary>
        private static CompareResult Compare(DatabaseSchema std, DatabaseSchema customer)
            => new DatabaseCompareService().Compare(std, customer);

        /// <summary>
        /// Joins the types in result order, e.g. "MissingTable,MissingIndex", so one string checks
        /// both which kinds appear and their sequence.
        /// </summary>
        private static string Kinds(System.Collections.Generic.IEnumerable<CompareDifference> d)
            => string.Join(",", d.Select(x => x.DifferenceType));

        /// <summary>
        /// Wraps each table in a one-table database, so only the differences inside that table are
        /// reported.
        /// </summary>
        private static CompareResult CompareTables(TableSchema std, TableSchema customer)
            => Compare(Db("STD", std), Db("CUS", customer));

        [Fact]
        public void Gold_shop_pair_gives_one_entry_per_difference_with_its_risk_and_preselection()
        {
            // Std and Customer differ in five places. Customer.Name is 100 long in STD and 50 at
            // the customer. Customer.Phone and the GoldItem index are missing. ShopNote exists
            // only at the customer, and vGoldStock is missing.
            var result = Compare(Std(), Customer());
            Assert.Equal("DifferentColumnLength,MissingColumn,MissingIndex,ExtraTable,MissingView", Kinds(result.Differences));
            // Only the extra table is left unselected; objects the customer has beyond STD are not
            // preselected for the script.
            Assert.Equal(new[] { true, true, true, false, true }, result.Differences.Select(d => d.IsSelected).ToArray());
            // The one Medium entry is the extra table ShopNote, as the main form's risk filter
            // also shows.
            Assert.Equal(1, result.GetCountByRiskLevel(RiskLevel.Medium));
        }

        [Fact]
        public void Missing_columns_are_added_so_that_populated_tables_accept_them()
        {
            // Each column exercises one rule for adding a column to a table that may already hold
            // rows.
            var std = Table("Pawn", Col("A", "int", false), Col("B", "int", false, def: "((0))"),
                            Col("C", "int", false, identity: true), Col("D", "nvarchar", true, len: -1));
            var actions = CompareTables(std, Table("Pawn")).Differences.Select(d => d.RecommendedAction).ToList();
            // A NOT NULL column with no default is added as NULL, because existing rows would have
            // no value for it.
            Assert.Equal("ALTER TABLE [dbo].[Pawn] ADD [A] int NULL", actions[0]);
            // With a default, existing rows get ((0)), so NOT NULL is kept.
            Assert.Equal("ALTER TABLE [dbo].[Pawn] ADD [B] int NOT NULL DEFAULT ((0))", actions[1]);
            // An identity column fills existing rows itself, so it is added NOT NULL with seed and
            // increment 1.
            Assert.Equal("ALTER TABLE [dbo].[Pawn] ADD [C] int IDENTITY(1,1) NOT NULL", actions[2]);
            // A MaxLength of -1 is written as MAX.
            Assert.Equal("ALTER TABLE [dbo].[Pawn] ADD [D] nvarchar(MAX) NULL", actions[3]);
        }

        [Fact]
        public void Column_changes_are_rated_by_whether_data_can_be_lost()
        {
            // Each column pairs one change with the rule it checks; the first entries follow
            // column order: Grow, ToMax, Shrink.
            var std = Table("T", Col("Grow", "varchar", len: 100), Col("ToMax", "varchar", len: -1), Col("Shrink", "varchar", len: 10),
                            Col("Prec", "decimal", precision: 10, scale: 2), Col("Type", "int", false),
                            Col("NotNull", "int", false), Col("Def", "int", def: "((1))"),
                            Col("Code", "varchar", false, len: 30), Col("Rate", "decimal", precision: 10, scale: 4));
            var cus = Table("T", Col("Grow", "varchar", len: 50), Col("ToMax", "varchar", len: 8000), Col("Shrink", "varchar", len: 20),
                            Col("Prec", "decimal", precision: 18, scale: 2), Col("Type", "bigint", true),
                            Col("NotNull", "int", true), Col("Def", "int"),
                            Col("Code", "varchar", false, len: 20), Col("Rate", "decimal", precision: 10, scale: 2));
            var d = CompareTables(std, cus).Differences;
            // Growing 50 to 100 and 8000 to MAX keeps all data, so both are Low; shrinking 20 to
            // 10 may cut values, so it is High.
            Assert.Equal("Low,Low,High", string.Join(",", d.Take(3).Select(x => x.RiskLevel)));
            // Applying STD would cut Prec from 18 to 10 digits at the same scale, so it is left
            // for manual review rather than scripted.
            Assert.Equal(DifferenceType.DifferentPrecision, d[3].DifferenceType);
            Assert.StartsWith("Review manually", d[3].RecommendedAction);
            // A type change is reported once; its nullability waits until the type matches.
            Assert.Single(d, x => x.ColumnName == "Type");
            Assert.Equal(DifferenceType.DifferentColumnType, d[4].DifferenceType);
            // Making a nullable customer column NOT NULL fails on rows holding NULL, so it is High
            // and left unselected.
            Assert.Equal((DifferenceType.DifferentNullable, RiskLevel.High, false), (d[5].DifferenceType, d[5].RiskLevel, d[5].IsSelected));
            // A missing default is shown as "(none)" on the target side.
            Assert.Equal((DifferenceType.DifferentDefaultValue, "((1))", "(none)"), (d[6].DifferenceType, d[6].SourceDefinition, d[6].TargetDefinition));
            // A widened NOT NULL column stays NOT NULL.
            Assert.Equal("ALTER TABLE [dbo].[T] ALTER COLUMN [Code] varchar(30) NOT NULL", d[7].RecommendedAction);
            // A larger scale at the same precision leaves fewer digits before the point.
            Assert.Equal((DifferenceType.DifferentScale, false), (d[8].DifferenceType, d[8].IsSelected));
            Assert.StartsWith("Review manually", d[8].RecommendedAction);
            // Nine entries, one per column, confirm that no column yields a second entry.
            Assert.Equal(9, d.Count);
        }

        [Fact]
        public void Keys_and_constraints_are_matched_by_name_or_column()
        {
            // Builds a Loan table with one key and one of each constraint, so the two sides differ
            // only in the arguments passed.
            TableSchema Loan(string fkName, string deleteAction, string check, string def)
            {
                var t = Table("Loan", Col("LoanId", "int", false), Col("CustomerId", "int", false), Col("Rate", "decimal", precision: 5, scale: 2));
                t.PrimaryKey = new PrimaryKeySchema { ConstraintName = "PK_Loan", ColumnNames = { "LoanId" } };
                t.ForeignKeys.Add(new ForeignKeySchema
                {
                    ConstraintName = fkName, TableName = "Loan", Columns = { "CustomerId" }, ReferencedTableName = "Customer",
                    ReferencedColumns = { "CustomerId" }, DeleteAction = deleteAction, UpdateAction = "NO ACTION"
                });
                t.CheckConstraints.Add(new CheckConstraintSchema { ConstraintName = "CK_Loan_Rate", ColumnName = "Rate", Definition = check });
                t.DefaultConstraints.Add(new DefaultConstraintSchema { ConstraintName = "DF_Loan_Rate", ColumnName = "Rate", Definition = def });
                return t;
            }
            // The customer side differs in the foreign key's delete action, the check's spacing
            // and the default value, and it has no primary key.
            var customer = Loan("FK_Loan_Customer", "CASCADE", "([Rate] >= (0))", "((1.5))");
            customer.PrimaryKey = null;
            var d = CompareTables(Loan("FK_Loan_Customer", "NO ACTION", "([Rate]>=(0))", "(1.25)"), customer).Differences;

            // A missing primary key is added under its STD name with the STD column list.
            Assert.Equal("ALTER TABLE [dbo].[Loan] ADD CONSTRAINT [PK_Loan] PRIMARY KEY (LoanId)", d.Single(x => x.DifferenceType == DifferenceType.MissingPrimaryKey).RecommendedAction);
            // The same-named foreign key with another delete action is rated High.
            Assert.Equal(RiskLevel.High, d.Single(x => x.DifferenceType == DifferenceType.DifferentForeignKey).RiskLevel);
            // A changed default is replaced in one action: drop the customer's constraint, then
            // add it with the STD definition.
            Assert.Equal("ALTER TABLE [dbo].[Loan] DROP CONSTRAINT [DF_Loan_Rate]; ALTER TABLE [dbo].[Loan] ADD CONSTRAINT [DF_Loan_Rate] DEFAULT (1.25) FOR [Rate]",
                         d.Single(x => x.DifferenceType == DifferenceType.DifferentDefaultConstraint).RecommendedAction);
            // Check definitions that differ only in spacing are the same constraint.
            Assert.DoesNotContain(d, x => x.DifferenceType == DifferenceType.DifferentCheckConstraint);

            // Foreign keys with different names are not paired, even when columns, reference and
            // actions match, giving one missing and one extra key.
            var renamed = CompareTables(Loan("FK_A", "CASCADE", "(1=1)", "(0)"), Loan("FK_B", "CASCADE", "(1=1)", "(0)")).Differences;
            // The added key names the referenced table under dbo and carries both referential
            // actions from STD.
            Assert.Equal("ALTER TABLE [dbo].[Loan] ADD CONSTRAINT [FK_A] FOREIGN KEY ([CustomerId]) REFERENCES [dbo].[Customer] ([CustomerId]) ON DELETE CASCADE ON UPDATE NO ACTION",
                         renamed.Single(x => x.DifferenceType == DifferenceType.MissingForeignKey).RecommendedAction);
            Assert.Single(renamed, x => x.DifferenceType == DifferenceType.ExtraForeignKey);
        }

        [Fact]
        public void Index_statements_carry_include_filter_and_drop_existing()
        {
            // One index with a unique flag to toggle, a descending key, an included column and a
            // filter, so every clause of the CREATE statement is exercised.
            IndexSchema Ix(bool unique) => new IndexSchema
            {
                IndexName = "IX_Ticket_Status", IsUnique = unique, FilterDefinition = "([Status]=(1))",
                KeyColumns = { new IndexColumnSchema { ColumnName = "Status", KeyOrdinal = 1, IsDescending = true } }, IncludeColumns = { "Amount" }
            };
            var std = Table("Ticket", Col("Status", "int"), Col("Amount", "money"));
            std.Indexes.Add(Ix(true));
            std.Triggers.Add(new TriggerSchema { TriggerName = "trTicket", TableName = "Ticket", Definition = "CREATE TRIGGER trTicket ON Ticket AFTER INSERT AS SELECT 1" });

            // With the whole table missing, its index and trigger are still reported, after the
            // table, so a script can create them in that order.
            var missingTable = Compare(Db("STD", std), Db("CUS")).Differences;
            Assert.Equal("MissingTable,MissingIndex,MissingTrigger", Kinds(missingTable));
            // The statement is built as UNIQUE, then NONCLUSTERED because IsClustered is not set,
            // then the keys with their direction, then INCLUDE, then WHERE.
            Assert.Equal("CREATE UNIQUE NONCLUSTERED INDEX [IX_Ticket_Status] ON [dbo].[Ticket] ([Status] DESC) INCLUDE ([Amount]) WHERE ([Status]=(1))",
                         missingTable[1].RecommendedAction);

            var cus = Table("Ticket", Col("Status", "int"), Col("Amount", "money"));
            cus.Indexes.Add(Ix(false));
            cus.Indexes.Add(new IndexSchema { IndexName = "IX_Local" });
            // The customer index differs only in uniqueness; IX_Local exists only at the customer.
            var d = CompareTables(std, cus).Differences;
            // A changed index is rebuilt in place with DROP_EXISTING rather than dropped first.
            Assert.EndsWith("WHERE ([Status]=(1)) WITH (DROP_EXISTING = ON)", d.Single(x => x.DifferenceType == DifferenceType.DifferentIndex).RecommendedAction);
            Assert.Single(d, x => x.DifferenceType == DifferenceType.ExtraIndex);
        }

        [Fact]
        public void Programmable_objects_compare_by_normalised_definition()
        {
            var std = Db("STD");
            // The two procedure texts differ in CREATE against ALTER, letter case, line breaks and
            // a trailing line comment; normalising removes all of these, so no procedure entry
            // appears.
            std.StoredProcedures.Add(new StoredProcedureSchema { Name = "spPawn", Definition = "CREATE PROCEDURE spPawn AS\n  SELECT 1 -- note" });
            std.Functions.Add(new FunctionSchema { Name = "fnTax", FunctionType = "SCALAR", Definition = "CREATE FUNCTION fnTax() RETURNS int AS BEGIN RETURN 7 END" });
            std.Views.Add(new ViewSchema { ViewName = "vA", Definition = "CREATE VIEW vA AS SELECT 1 AS A" });
            var cus = Db("CUS");
            cus.StoredProcedures.Add(new StoredProcedureSchema { Name = "spPawn", Definition = "alter procedure spPawn as select 1" });
            // The function bodies differ in one returned value, so they still differ after
            // normalising.
            cus.Functions.Add(new FunctionSchema { Name = "fnTax", FunctionType = "SCALAR", Definition = "CREATE FUNCTION fnTax() RETURNS int AS BEGIN RETURN 8 END" });
            cus.Views.Add(new ViewSchema { ViewName = "vLocal", Definition = "CREATE VIEW vLocal AS SELECT 2 AS B" });
            // An unreadable (encrypted) STD view or trigger differs from readable customer text,
            // and a dashed header comment does not hide the body after it.
            std.Views.Add(new ViewSchema { ViewName = "vLock" });
            cus.Views.Add(new ViewSchema { ViewName = "vLock", Definition = "CREATE VIEW vLock AS SELECT 1 AS A" });
            TableSchema Audited(string body)
            {
                var t = Table("Ticket", Col("Id", "int"));
                // With a null body, trLock has no definition (the encrypted case), and trAudit
                // prints an empty string instead of the customer's text.
                t.Triggers.Add(new TriggerSchema { TriggerName = "trLock", TableName = "Ticket", Definition = body == null ? null : "CREATE TRIGGER trLock ON Ticket AFTER UPDATE AS SELECT 1" });
                t.Triggers.Add(new TriggerSchema { TriggerName = "trAudit", TableName = "Ticket", Definition = "CREATE TRIGGER trAudit ON Ticket AFTER INSERT AS\n/*----------\n  Audit\n----------*/\nPRINT '" + body + "' /* done */" });
                return t;
            }
            std.Tables.Add(Audited(null));
            cus.Tables.Add(Audited("customer"));

            var d = Compare(std, cus).Differences;
            // Table-level triggers come first, then views in the order missing, different, extra,
            // then functions: vA is missing, vLock differs and vLocal is extra.
            Assert.Equal("DifferentTrigger,DifferentTrigger,MissingView,DifferentView,ExtraView,DifferentFunction", Kinds(d));
            // The source definition is the STD text as read, not its normalised form.
            Assert.Equal("CREATE FUNCTION fnTax() RETURNS int AS BEGIN RETURN 7 END", d[5].SourceObjectDefinition);
        }
    }
}
