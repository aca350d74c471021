/*
 * Builds the schema objects that the compare and form tests share. Col, Table and Db fill the
 * model objects with only the values a test names. Std and Customer return a new pair of gold shop
 * databases on every call, and CountByType tallies a result's differences. Because every call
 * builds new objects, a test may change what it gets without affecting any other test.
 */
using System.Collections.Generic;
using DatabaseStructureCompare.Models;

namespace DatabaseStructureCompare.Tests
{
    /// <summary>Small STD and customer schemas of a gold shop, built in code.</summary>
    internal static class Schemas
    {
        /// <summary>
        /// Every argument but name and type has a default: nullable, no length, precision, scale or
        /// default value, not identity, and ordinal 0. A len of -1 stands for MAX, as the compare
        /// tests use it.
        /// </summary>
        public static ColumnSchema Col(string name, string type, bool nullable = true, int? len = null,
            int? precision = null, int? scale = null, bool identity = false, string def = null, int ordinal = 0)
        {
            return new ColumnSchema
            {
                ColumnName = name, DataType = type, IsNullable = nullable, MaxLength = len, Precision = precision,
                Scale = scale, IsIdentity = identity, DefaultValue = def, OrdinalPosition = ordinal
            };
        }

        /// <summary>
        /// Stamps the table's name on each column as it adds it, so the passed columns are changed
        /// in place and belong to this table.
        /// </summary>
        public static TableSchema Table(string name, params ColumnSchema[] columns)
        {
            var t = new TableSchema { TableName = name };
            foreach (var c in columns)
            {
                c.TableName = name;
                t.Columns.Add(c);
            }
            return t;
        }

        public static DatabaseSchema Db(string name, params TableSchema[] tables)
        {
            // Every database reports the same server name, so only DatabaseName tells the two
            // sides apart.
            var db = new DatabaseSchema { DatabaseName = name, ServerName = "TESTSRV" };
            db.Tables.AddRange(tables);
            return db;
        }

        /// <summary>
        /// STD GoldSystem2020: Customer, GoldItem (with an index, a check and a view over it);
        /// the customer copy lacks a column, has a shorter name, an extra table and no view.
        /// </summary>
        public static DatabaseSchema Std()
        {
            // STD has Name at 100 and has Phone, which the customer copy lacks.
            var customer = Table("Customer",
                Col("CustomerId", "int", false, identity: true, ordinal: 1),
                Col("Name", "nvarchar", false, len: 100, ordinal: 2),
                Col("Phone", "varchar", true, len: 20, ordinal: 3));
            customer.PrimaryKey = new PrimaryKeySchema { ConstraintName = "PK_Customer", ColumnNames = { "CustomerId" } };
            var item = Table("GoldItem",
                Col("ItemId", "int", false, ordinal: 1),
                Col("Weight", "decimal", false, precision: 18, scale: 4, ordinal: 2),
                Col("Price", "decimal", false, precision: 18, scale: 2, def: "((0))", ordinal: 3));
            item.PrimaryKey = new PrimaryKeySchema { ConstraintName = "PK_GoldItem", ColumnNames = { "ItemId" } };
            // Only STD has this index, and only STD has the view below.
            item.Indexes.Add(new IndexSchema
            {
                IndexName = "IX_GoldItem_Weight", TableName = "GoldItem",
                KeyColumns = { new IndexColumnSchema { ColumnName = "Weight", KeyOrdinal = 1 } },
                IncludeColumns = { "Price" }
            });
            item.CheckConstraints.Add(new CheckConstraintSchema
            {
                ConstraintName = "CK_GoldItem_Weight", TableName = "GoldItem", ColumnName = "Weight", Definition = "([Weight]>(0))"
            });
            var db = Db("GoldSystem2020", customer, item);
            db.Views.Add(new ViewSchema { ViewName = "vGoldStock", Definition = "CREATE VIEW dbo.vGoldStock AS SELECT ItemId, Weight FROM dbo.GoldItem" });
            return db;
        }

        /// <summary>
        /// Matches Std except for the shorter Name, the missing Phone, index and view, and the
        /// extra ShopNote table.
        /// </summary>
        public static DatabaseSchema Customer()
        {
            var customer = Table("Customer",
                Col("CustomerId", "int", false, identity: true, ordinal: 1),
                Col("Name", "nvarchar", false, len: 50, ordinal: 2));
            customer.PrimaryKey = new PrimaryKeySchema { ConstraintName = "PK_Customer", ColumnNames = { "CustomerId" } };
            var item = Table("GoldItem",
                Col("ItemId", "int", false, ordinal: 1),
                Col("Weight", "decimal", false, precision: 18, scale: 4, ordinal: 2),
                Col("Price", "decimal", false, precision: 18, scale: 2, def: "((0))", ordinal: 3));
            item.PrimaryKey = new PrimaryKeySchema { ConstraintName = "PK_GoldItem", ColumnNames = { "ItemId" } };
            item.CheckConstraints.Add(new CheckConstraintSchema
            {
                ConstraintName = "CK_GoldItem_Weight", TableName = "GoldItem", ColumnName = "Weight", Definition = "([Weight]>(0))"
            });
            // ShopNote exists only here, the one extra table.
            var note = Table("ShopNote", Col("NoteId", "int", false, ordinal: 1));
            return Db("GoldShop_Branch1", customer, item, note);
        }

        /// <summary>
        /// Counts entries per DifferenceType; a type absent from the result has no key rather than
        /// a zero. Example: two MissingColumn entries and one ExtraTable give MissingColumn 2 and
        /// ExtraTable 1.
        /// </summary>
        public static Dictionary<DifferenceType, int> CountByType(CompareResult result)
        {
            var counts = new Dictionary<DifferenceType, int>();
            foreach (var d in result.Differences)
                counts[d.DifferenceType] = counts.TryGetValue(d.DifferenceType, out int n) ? n + 1 : 1;
            return counts;
        }
    }
}
