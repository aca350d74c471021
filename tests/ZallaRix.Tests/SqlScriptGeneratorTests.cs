/*
 * Checks the SQL update script that SqlScriptGenerator builds from CompareDifference lists, which
 * are either written by hand or produced by DatabaseCompareService.Compare on schemas from the
 * Schemas helpers. Each test renders differences through Script and asserts on the result: the
 * order of sections, the guarded DDL text, which actions are only printed or left as comments, and
 * the batch count from MigrationExecutor.SplitBatches. Some tests set IsSelected to show that a
 * high-risk change runs only when it has been chosen.
 */
using System.Collections.Generic;
using System.Linq;
using DatabaseStructureCompare.Models;
using DatabaseStructureCompare.Services;
using Xunit;
using static DatabaseStructureCompare.Tests.Schemas;

namespace DatabaseStructureCompare.Tests
{
    /// <summary>The update script built from the differences the compare service reports.</summary>
    public class SqlScriptGeneratorTests
    {
        /// <summary>
        /// Turning CRLF into LF lets every assertion below write its expected multi-line text with
        /// \n, whatever line endings the generator produces.
        /// </summary>
        private static string Script(params CompareDifference[] diffs)
            => new SqlScriptGenerator().GenerateScript(diffs.ToList()).Replace("\r\n", "\n");

        /// <summary>
        /// Returns every difference the compare service finds between the standard and the customer
        /// schema, unfiltered and unselected, so a test can take one with Single or [0].
        /// </summary>
        private static List<CompareDifference> Diffs(DatabaseSchema std, DatabaseSchema customer)
            => new DatabaseCompareService().Compare(std, customer).Differences;

        [Fact]
        public void No_selection_gives_a_comment_only()
        {
            // An empty list gives exactly this one comment. The raw generator output is compared
            // here, not the line-normalised Script form.
            Assert.Equal("-- No differences selected for script generation", new SqlScriptGenerator().GenerateScript(new List<CompareDifference>()));
        }

        [Fact]
        public void Sections_run_tables_first_and_programmable_objects_last_each_in_its_own_batch()
        {
            var std = Std();
            std.Tables.Add(Table("Branch", Col("BranchId", "int", false, identity: true, ordinal: 1), Col("Name", "nvarchar", false, len: 50, def: "(N'')", ordinal: 2)));
            // Tables[2] is the Branch table just added, so Std() must already hold two tables.
            // Giving Branch a primary key makes its CREATE TABLE end with the CONSTRAINT line
            // checked below.
            std.Tables[2].PrimaryKey = new PrimaryKeySchema { ConstraintName = "PK_Branch", ColumnNames = { "BranchId" } };
            string script = Script(Diffs(std, Customer()).ToArray());

            int table = script.IndexOf("CREATE MISSING TABLES"), column = script.IndexOf("ADD MISSING COLUMNS"),
                index = script.IndexOf("CREATE MISSING INDEXES"), view = script.IndexOf("CREATE MISSING VIEWS");
            // The section headers must appear in this order: tables, then columns, then indexes,
            // then views.
            Assert.True(table < column && column < index && index < view);
            Assert.Contains("        [BranchId] int IDENTITY(1,1) NOT NULL,\n        [Name] nvarchar(50) NOT NULL DEFAULT (N''),\n        CONSTRAINT [PK_Branch] PRIMARY KEY ([BranchId])", script);
            // The extra table is reported, never scripted.
            Assert.DoesNotContain("ShopNote", script);
            // CREATE VIEW must start its own batch, after the guarded drop.
            Assert.Contains("IF OBJECT_ID(N'[dbo].[vGoldStock]', N'V') IS NOT NULL\n    DROP VIEW      [dbo].[vGoldStock]\nGO\n\nCREATE VIEW dbo.vGoldStock", script);
            // SplitBatches splits the whole script on its GO lines, which gives eight batches
            // here. Adding or removing a section or a guarded drop changes this count.
            Assert.Equal(8, MigrationExecutor.SplitBatches(script).Count);
        }

        [Fact]
        public void Unselected_high_risk_column_change_is_skipped_but_a_selected_one_runs()
        {
            // STD has length 10 and the customer has 20, so scripting the change would shrink the
            // column. Single also asserts that this is the only difference.
            var d = Diffs(Db("S", Table("T", Col("C", "varchar", len: 10))), Db("C", Table("T", Col("C", "varchar", len: 20)))).Single();
            Assert.Contains("PRINT 'SKIPPED: High-risk modification of [C] in table [T]", Script(d));
            // The executor runs the unselected script with default SyncOptions and reports exactly
            // one detail whose message mentions skipping, which comes from the PRINT line.
            Assert.Equal(1, new MigrationExecutor().Execute(Script(d), new SyncOptions()).Details.Count(x => x.Message.Contains("skipped")));

            // Once selected, the same difference becomes a warned ALTER COLUMN back to the STD
            // length of 10 instead of a PRINT.
            d.IsSelected = true;
            string script = Script(d);
            Assert.Contains("-- WARNING: HIGH RISK change - User explicitly selected to apply", script);
            Assert.Contains("    ALTER TABLE [dbo].[T] ALTER COLUMN [C] varchar(10) NULL;", script);

            // A "Review manually" note is never run as SQL, even when selected.
            var note = Diffs(Db("S", Table("T", Col("D", "decimal", precision: 8, scale: 2))), Db("C", Table("T", Col("D", "decimal", precision: 10, scale: 2)))).Single();
            // A decimal going from (10,2) to (8,2) yields a review note rather than SQL. Even when
            // selected, it is only printed as skipped.
            note.IsSelected = true;
            Assert.DoesNotContain("\n    Review manually", Script(note));
            Assert.Contains("PRINT 'SKIPPED: High-risk modification of [D] in table [T]", Script(note));
        }

        [Fact]
        public void Missing_clustered_index_falls_back_to_nonclustered_when_the_target_has_one()
        {
            var std = Table("Gold", Col("Id", "int"));
            std.Indexes.Add(new IndexSchema { IndexName = "CIX_Gold", IsClustered = true, KeyColumns = { new IndexColumnSchema { ColumnName = "Id", KeyOrdinal = 1 } } });
            // Only STD has the clustered index, so the single difference is the missing CIX_Gold.
            // The expected script holds both a clustered and a nonclustered CREATE under one
            // existence guard.
            string script = Script(Diffs(Db("S", std), Db("C", Table("Gold", Col("Id", "int")))).Single());
            Assert.Contains("IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.Gold') AND name = 'CIX_Gold')", script);
            Assert.Contains("        CREATE CLUSTERED INDEX [CIX_Gold] ON [dbo].[Gold] ([Id]);", script);
            Assert.Contains("        CREATE NONCLUSTERED INDEX [CIX_Gold] ON [dbo].[Gold] ([Id]);", script);
        }

        [Fact]
        public void Different_index_is_rebuilt_in_place_and_a_primary_key_index_only_dropped()
        {
            // Local helper that builds an Item table with one index on Id, so STD and customer
            // differ only in whether that index is unique.
            TableSchema WithIndex(string name, bool unique)
            {
                var t = Table("Item", Col("Id", "int"));
                t.Indexes.Add(new IndexSchema { IndexName = name, IsUnique = unique, KeyColumns = { new IndexColumnSchema { ColumnName = "Id", KeyOrdinal = 1 } } });
                return t;
            }
            string rebuilt = Script(Diffs(Db("S", WithIndex("IX_Item", true)), Db("C", WithIndex("IX_Item", false)))[0]);
            Assert.Contains("IF EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.Item') AND name = 'IX_Item')\nBEGIN\n    CREATE UNIQUE NONCLUSTERED INDEX [IX_Item] ON [dbo].[Item] ([Id]) WITH (DROP_EXISTING = ON);", rebuilt);

            // For PK_Item the script drops the constraint through dynamic SQL on @pkName and
            // leaves the CREATE only as a comment.
            string pk = Script(Diffs(Db("S", WithIndex("PK_Item", true)), Db("C", WithIndex("PK_Item", false)))[0]);
            Assert.Contains("    EXEC('ALTER TABLE [dbo].[Item] DROP CONSTRAINT [' + @pkName + ']');", pk);
            Assert.Contains("-- CREATE UNIQUE NONCLUSTERED INDEX [PK_Item]", pk);

            // A CREATE without DROP_EXISTING drops the old index first.
            string plain = Script(new CompareDifference { DifferenceType = DifferenceType.DifferentIndex, TableName = "Item", SourceDefinition = "IX_Item", RecommendedAction = "CREATE INDEX [IX_Item] ON [dbo].[Item] ([Id])" });
            Assert.Contains("BEGIN\n    DROP INDEX [IX_Item] ON [dbo].[Item];\n    CREATE INDEX [IX_Item] ON [dbo].[Item] ([Id]);", plain);
        }

        [Fact]
        public void Definitions_are_recreated_from_create_and_unreadable_ones_are_left_for_review()
        {
            // The STD text starts with a BOM, uses ALTER and contains an en dash. The expected
            // script drops the BOM, starts with CREATE and writes the dash as a hyphen.
            var changed = new CompareDifference
            {
                DifferenceType = DifferenceType.DifferentStoredProcedure, TableName = "spRate",
                SourceObjectDefinition = "\uFEFFALTER PROCEDURE dbo.spRate AS SELECT N'ราคา – ทอง'"
            };
            // The STD definition of this function cannot be read. It becomes a warning comment,
            // and no DROP FUNCTION is written for it.
            var encrypted = new CompareDifference { DifferenceType = DifferenceType.MissingFunction, TableName = "fnSecret", RecommendedAction = "-- STD definition not available" };
            string script = Script(changed, encrypted);
            // A lookup in INFORMATION_SCHEMA.ROUTINES guards the drop of the customer's procedure,
            // which comes before its CREATE batch.
            Assert.Contains("IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA = 'dbo' AND ROUTINE_NAME = 'spRate' AND ROUTINE_TYPE = 'PROCEDURE')", script);
            Assert.Contains("\nCREATE PROCEDURE dbo.spRate AS SELECT N'ราคา - ทอง'\nGO", script);
            Assert.Contains("-- WARNING: No definition available for [fnSecret].", script);
            Assert.DoesNotContain("DROP FUNCTION", script);
        }

        [Fact]
        public void Differing_foreign_keys_and_checks_are_written_as_comments_only()
        {
            var fk = new CompareDifference { DifferenceType = DifferenceType.DifferentForeignKey, TableName = "Loan", SourceDefinition = "FK_A: x → y", RecommendedAction = "Review manually — drop and recreate FK" };
            var ck = new CompareDifference { DifferenceType = DifferenceType.DifferentCheckConstraint, TableName = "Loan", RecommendedAction = "ALTER TABLE [dbo].[Loan] DROP CONSTRAINT [CK]" };
            string script = Script(fk, ck);
            // The em dash in the action comes out as a hyphen in the comment.
            Assert.Contains("-- Action: Review manually - drop and recreate FK", script);
            Assert.Contains("-- ALTER TABLE [dbo].[Loan] DROP CONSTRAINT [CK]", script);
            // Every batch after the first must hold only comment lines (blank lines are ignored),
            // so neither difference runs any SQL.
            Assert.All(MigrationExecutor.SplitBatches(script).Skip(1), b => Assert.All(b.Split('\n').Where(l => l.Trim().Length > 0), l => Assert.StartsWith("--", l.Trim())));
        }
    }
}
