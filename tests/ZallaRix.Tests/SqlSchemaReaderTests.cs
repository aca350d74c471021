/*
 * Checks how SqlSchemaReader maps the catalog of a live database into the model objects. The
 * constructor runs a T-SQL script on an Engine, exposes it on a free port through a TdsListener
 * and reads the schema once. Each test then asserts on one part of that DatabaseSchema. xUnit
 * builds a new instance, and so a new server and a new read, for every test.
 */
using System;
using System.Linq;
using DatabaseStructureCompare.Models;
using DatabaseStructureCompare.Services;
using SqlServerStandIn;
using Xunit;

namespace DatabaseStructureCompare.Tests
{
    /// <summary>What SqlSchemaReader makes of the catalog, read from a stand-in holding one of each kind.</summary>
    public sealed class SqlSchemaReaderTests : IDisposable
    {
        /// <summary>
        /// Creates two tables linked by a two-column foreign key, with one default, two checks, a
        /// filtered index, a trigger, a table function, a procedure and a view. Each trigger,
        /// function, procedure and view gets its own GO batch, because T-SQL requires such a CREATE
        /// to be the only statement in its batch.
        /// </summary>
        private const string Script = @"
CREATE LOGIN sa WITH PASSWORD = N'pw';
CREATE DATABASE Shop;
GO
USE Shop;
CREATE TABLE dbo.Parent (A int NOT NULL, B nvarchar(10) NOT NULL, CONSTRAINT PK_Parent PRIMARY KEY (B, A));
CREATE TABLE dbo.Child (
    Id bigint IDENTITY(1,1) NOT NULL,
    PA int NULL,
    PB nvarchar(10) NULL,
    Note nvarchar(max) NULL,
    Code char(4) NULL,
    Blob varbinary(16) NULL,
    Amount decimal(12,3) NOT NULL CONSTRAINT DF_Child_Amount DEFAULT 0,
    Rate float NULL,
    Qty int NULL CONSTRAINT CK_Child_Qty CHECK (Qty > 0),
    CONSTRAINT FK_Child_Parent FOREIGN KEY (PB, PA) REFERENCES dbo.Parent (B, A) ON DELETE SET NULL ON UPDATE CASCADE,
    CONSTRAINT CK_Child_Table CHECK (Amount >= 0 OR Rate IS NULL)
);
CREATE INDEX IX_Child_Code ON dbo.Child (Code DESC, PA) INCLUDE (Rate) WHERE Code IS NOT NULL;
GO
CREATE TRIGGER dbo.trChild ON dbo.Child INSTEAD OF INSERT, DELETE AS SELECT 1
GO
CREATE FUNCTION dbo.fnRows (@x int) RETURNS @t TABLE (v int) AS BEGIN INSERT @t VALUES (@x) RETURN END
GO
CREATE PROCEDURE dbo.spPost @a nvarchar(20), @b int OUTPUT AS SELECT 1
GO
CREATE VIEW dbo.vChild AS SELECT Id FROM dbo.Child
GO";

        private readonly TdsListener _server;
        private readonly DatabaseSchema _schema;

        public SqlSchemaReaderTests()
        {
            var engine = new Engine();
            // Set before the script runs so the reader finds this server name.
            engine.State.ServerName = "SHOPSRV";
            engine.RunScript(Script);
            _server = StandIns.Listen(engine, 0);
            // Reads the Shop database through the listener's port with the login the script
            // creates.
            _schema = new SqlSchemaReader().ReadSchema($"Data Source=127.0.0.1,{_server.Port};Initial Catalog=Shop;User ID=sa;Password=pw");
        }

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Looked up again on each use from the shared schema.
        /// </summary>
        private TableSchema Child => _schema.GetTable("Child");

        [Fact]
        public void Reads_the_database_and_its_objects()
        {
            Assert.Equal(("Shop", "SHOPSRV"), (_schema.DatabaseName, _schema.ServerName));
            Assert.Contains("SQL Server", _schema.SqlServerVersion);
            // Tables come back as Child before Parent, the reverse of the order they were created
            // in.
            Assert.Equal(new[] { "Child", "Parent" }, _schema.Tables.Select(t => t.TableName));
            Assert.StartsWith("CREATE VIEW dbo.vChild", _schema.GetView("vChild").Definition);
        }

        [Fact]
        public void Column_lengths_are_characters_and_precision_only_for_decimals()
        {
            // Lengths are in characters, so nvarchar(10) gives 10 and max gives -1; char(4) and
            // varbinary(16) give 4 and 16, and types without a length give null.
            Assert.Equal(new int?[] { null, null, 10, -1, 4, 16, null, null, null }, Child.Columns.Select(c => c.MaxLength));
            var amount = Child.GetColumn("Amount");
            // The default written as DEFAULT 0 comes back as the catalog stores it, ((0)).
            Assert.Equal((12, 3, "((0))", false), (amount.Precision.Value, amount.Scale.Value, amount.DefaultValue, amount.IsNullable));
            // Precision is set only for decimal columns; float has none.
            Assert.Null(Child.GetColumn("Rate").Precision);
            Assert.True(Child.GetColumn("Id").IsIdentity);
            Assert.Equal(Enumerable.Range(1, 9), Child.Columns.Select(c => c.OrdinalPosition));
        }

        [Fact]
        public void Keys_keep_their_column_order_and_actions()
        {
            var parent = _schema.GetTable("Parent");
            // Key columns keep the constraint's order B, A, not the table's A, B.
            Assert.Equal(("PK_Parent", "B,A"), (parent.PrimaryKey.ConstraintName, string.Join(",", parent.PrimaryKey.ColumnNames)));
            // Both key columns are marked as primary key columns.
            Assert.All(parent.Columns, c => Assert.True(c.IsPrimaryKey));
            Assert.Null(Child.PrimaryKey);

            var fk = Child.ForeignKeys.Single();
            // The foreign key lists its columns in constraint order, pairing PB with B and PA with
            // A, and names the referenced schema.
            Assert.Equal(("PB,PA", "dbo", "Parent", "B,A"), (string.Join(",", fk.Columns), fk.ReferencedSchemaName, fk.ReferencedTableName, string.Join(",", fk.ReferencedColumns)));
            Assert.Equal(("SET NULL", "CASCADE"), (fk.DeleteAction, fk.UpdateAction));
        }

        [Fact]
        public void Constraints_indexes_and_triggers_are_read_with_their_parts()
        {
            // The default is tied to its column.
            Assert.Equal("DF_Child_Amount:Amount", string.Join(";", Child.DefaultConstraints.Select(d => d.ConstraintName + ":" + d.ColumnName)));
            // A column-level check carries its column; a table-level check has an empty column
            // name.
            Assert.Equal("CK_Child_Qty:Qty;CK_Child_Table:", string.Join(";", Child.CheckConstraints.Select(c => c.ConstraintName + ":" + c.ColumnName)));

            // The heap itself is no index; the PK index of Parent is.
            var index = Child.Indexes.Single();
            // Keys keep their order and direction: Code descending, PA ascending.
            Assert.Equal("Code D,PA A", string.Join(",", index.KeyColumns.Select(k => k.ColumnName + (k.IsDescending ? " D" : " A"))));
            // The filter comes back wrapped in parentheses.
            Assert.Equal(("Rate", "(Code IS NOT NULL)", false, false), (index.IncludeColumns.Single(), index.FilterDefinition, index.IsClustered, index.IsUnique));
            Assert.True(_schema.GetTable("Parent").Indexes.Single().IsPrimaryKey);

            var trigger = Child.Triggers.Single();
            // Timing and events come from the trigger, with several events joined by a comma and a
            // space.
            Assert.Equal(("INSTEAD OF", "INSERT, DELETE"), (trigger.Timing, trigger.Events));
        }

        [Fact]
        public void Routines_carry_their_type_and_parameters_without_the_return_value()
        {
            var function = _schema.GetFunction("fnRows");
            // A table-valued function reports TABLE, and its only parameter is @x.
            Assert.Equal(("TABLE", "@x"), (function.FunctionType, string.Join(",", function.Parameters.Select(p => p.ParameterName))));
            var proc = _schema.GetStoredProcedure("spPost");
            // An output parameter ends in OUTPUT, and no entry stands for the return value.
            Assert.Equal("@a nvarchar(40),@b int OUTPUT", string.Join(",", proc.Parameters.Select(p => p.ToString())));
        }
    }
}
