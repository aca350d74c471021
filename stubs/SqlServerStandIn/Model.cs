// Stand-in for SQL Server (see README): what the server holds, kept in memory. Databases hold
// tables with their rows, constraints and indexes, and the text of views, procedures, functions
// and triggers; the catalog views are computed from these (Catalog.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    /// <summary>A column or value type: name as T-SQL spells it, length in characters or bytes (-1 for MAX).</summary>
    [Serializable]
    public sealed class SqlType
    {
        public string Name;
        public int Length;
        public int Precision;
        public int Scale;

        public SqlType(string name, int length = 0, int precision = 0, int scale = 0)
        {
            Name = name.ToLowerInvariant();
            Length = length;
            Precision = precision;
            Scale = scale;
        }

        public static readonly SqlType Int = new SqlType("int");
        public static readonly SqlType BigInt = new SqlType("bigint");
        public static readonly SqlType Bit = new SqlType("bit");
        public static readonly SqlType Float = new SqlType("float");
        public static readonly SqlType DateTime = new SqlType("datetime");
        public static readonly SqlType NVarChar = new SqlType("nvarchar", 4000);
        public static readonly SqlType NVarCharMax = new SqlType("nvarchar", -1);
        public static readonly SqlType VarBinaryMax = new SqlType("varbinary", -1);

        public bool IsString => Name.EndsWith("char") || Name == "sysname" || Name == "text" || Name == "ntext";
        public bool IsUnicode => Name.StartsWith("n") || Name == "sysname";
        public bool IsBinary => Name == "binary" || Name == "varbinary" || Name == "image";

        /// <summary>Type id as sys.types gives it.</summary>
        public int TypeId => TypeIds.TryGetValue(Name, out int id) ? id : 231;

        private static readonly Dictionary<string, int> TypeIds = new Dictionary<string, int>
        {
            { "image", 34 }, { "text", 35 }, { "uniqueidentifier", 36 }, { "date", 40 }, { "time", 41 },
            { "datetime2", 42 }, { "tinyint", 48 }, { "smallint", 52 }, { "int", 56 }, { "smalldatetime", 58 },
            { "real", 59 }, { "money", 60 }, { "datetime", 61 }, { "float", 62 }, { "ntext", 99 }, { "bit", 104 },
            { "decimal", 106 }, { "numeric", 108 }, { "smallmoney", 122 }, { "bigint", 127 }, { "varbinary", 165 },
            { "varchar", 167 }, { "binary", 173 }, { "char", 175 }, { "nvarchar", 231 }, { "nchar", 239 }, { "sysname", 256 }
        };

        public static IEnumerable<string> Names => TypeIds.Keys;

        /// <summary>max_length of sys.columns: bytes, -1 for MAX.</summary>
        public int MaxLengthBytes
        {
            get
            {
                if (IsString || IsBinary)
                    return Length == -1 ? -1 : IsUnicode ? Length * 2 : Length;
                switch (Name)
                {
                    case "tinyint": case "bit": return 1;
                    case "smallint": return 2;
                    case "int": case "real": case "smalldatetime": case "smallmoney": return 4;
                    case "date": return 3;
                    case "decimal": case "numeric": return Precision <= 9 ? 5 : Precision <= 19 ? 9 : Precision <= 28 ? 13 : 17;
                    case "uniqueidentifier": return 16;
                    // time falls to this default of 8 here, while sys.columns in SQL Server gives
                    // max_length 5 for time(7).
                    default: return 8;
                }
            }
        }

        public int SysPrecision
        {
            get
            {
                switch (Name)
                {
                    case "tinyint": return 3;
                    case "smallint": return 5;
                    case "int": return 10;
                    case "bigint": case "money": return 19;
                    case "bit": return 1;
                    case "float": return 53;
                    case "real": return 24;
                    case "datetime": return 23;
                    case "decimal": case "numeric": return Precision;
                    // date, datetime2, smalldatetime, smallmoney and time get precision 0 here,
                    // while sys.columns in SQL Server gives them nonzero precision, for example 10
                    // for date and 16 for smalldatetime.
                    default: return 0;
                }
            }
        }

        /// <summary>
        /// datetime2, time and smallmoney get scale 0 here, while SQL Server reports scale 7 for
        /// datetime2(7) and time(7) and scale 4 for smallmoney.
        /// </summary>
        public int SysScale => Name == "decimal" || Name == "numeric" ? Scale : Name == "money" ? 4 : Name == "datetime" ? 3 : 0;

        public override string ToString()
        {
            if (IsString || IsBinary)
                return Length == -1 ? Name + "(max)" : Name + "(" + Length + ")";
            if (Name == "decimal" || Name == "numeric")
                return Name + "(" + Precision + "," + Scale + ")";
            return Name;
        }
    }

    [Serializable]
    public sealed class Column
    {
        public string Name;
        public SqlType Type;
        public bool Nullable = true;
        public bool Identity;
        public long IdentitySeed = 1;
        public long IdentityIncrement = 1;
        /// <summary>The default constraint on this column, if any.</summary>
        public DefaultConstraint Default;
    }

    [Serializable]
    public abstract class SchemaObject
    {
        public int ObjectId;
        public string Schema = "dbo";
        public string Name;
        /// <summary>sys.objects type code: U, V, P, FN, IF, TF, TR, PK, UQ, F, C, D.</summary>
        public abstract string TypeCode { get; }
        public DateTime Created = DateTime.Now;
    }

    [Serializable]
    public sealed class DefaultConstraint : SchemaObject
    {
        public override string TypeCode => "D";
        public Table Table;
        public string Column;
        /// <summary>As sys.default_constraints gives it, e.g. ((0)).</summary>
        public string Definition;
        /// <summary>The expression text to evaluate on INSERT.</summary>
        public string Expression;
    }

    [Serializable]
    public sealed class CheckConstraint : SchemaObject
    {
        public override string TypeCode => "C";
        public Table Table;
        /// <summary>The column of a column-level check; null at table level.</summary>
        public string Column;
        public string Definition;
        public bool Disabled;
    }

    [Serializable]
    public sealed class ForeignKey : SchemaObject
    {
        public override string TypeCode => "F";
        public Table Table;
        public List<string> Columns = new List<string>();
        public Table Referenced;
        public List<string> ReferencedColumns = new List<string>();
        /// <summary>NO_ACTION, CASCADE, SET_NULL or SET_DEFAULT, as the catalog spells them.</summary>
        public string DeleteAction = "NO_ACTION";
        public string UpdateAction = "NO_ACTION";
        public bool Disabled;
    }

    [Serializable]
    public sealed class IndexColumn
    {
        public string Name;
        public bool Descending;
    }

    [Serializable]
    public sealed class Index
    {
        public int IndexId;
        public string Name;
        public bool Unique;
        public bool Clustered;
        public bool PrimaryKey;
        public bool UniqueConstraint;
        public bool Disabled;
        public string Filter;
        public List<IndexColumn> Keys = new List<IndexColumn>();
        public List<string> Includes = new List<string>();
        /// <summary>The PK or UQ constraint object behind this index, for sys.objects and its object_id.</summary>
        public KeyConstraint Constraint;
    }

    [Serializable]
    public sealed class KeyConstraint : SchemaObject
    {
        public bool IsPrimary;
        public override string TypeCode => IsPrimary ? "PK" : "UQ";
        public Table Table;
    }

    [Serializable]
    public sealed class Table : SchemaObject
    {
        public override string TypeCode => "U";
        public List<Column> Columns = new List<Column>();
        public List<object[]> Rows = new List<object[]>();
        public List<Index> Indexes = new List<Index>();
        public List<ForeignKey> ForeignKeys = new List<ForeignKey>();
        public List<CheckConstraint> Checks = new List<CheckConstraint>();
        public List<Module> Triggers = new List<Module>();
        public long NextIdentity = 1;

        public int ColumnIndex(string name) => Columns.FindIndex(c => Names.Equal(c.Name, name));
        public Column GetColumn(string name) => Columns.FirstOrDefault(c => Names.Equal(c.Name, name));
        public Index PrimaryKey => Indexes.FirstOrDefault(i => i.PrimaryKey);
    }

    /// <summary>A view, procedure, function or trigger: its CREATE text as written, and its parameters.</summary>
    [Serializable]
    public sealed class Module : SchemaObject
    {
        public string Code;
        public override string TypeCode => Code;
        public string Definition;
        public List<Parameter> Parameters = new List<Parameter>();
        /// <summary>Trigger only: its table, events (INSERT, UPDATE, DELETE) and timing.</summary>
        public Table Parent;
        public List<string> Events = new List<string>();
        public bool InsteadOf;
        public bool Disabled;
    }

    [Serializable]
    public sealed class Parameter
    {
        public string Name;
        public SqlType Type;
        public bool Output;
    }

    [Serializable]
    public sealed class Database
    {
        public int Id;
        public string Name;
        public int NextObjectId = 245575913;
        public List<SchemaObject> Objects = new List<SchemaObject>();

        public IEnumerable<Table> Tables => Objects.OfType<Table>();
        public IEnumerable<Module> Modules => Objects.OfType<Module>();

        public T Find<T>(string schema, string name) where T : SchemaObject
        {
            return Objects.OfType<T>().FirstOrDefault(o => Names.Equal(o.Name, name) && (schema == null || Names.Equal(o.Schema, schema)));
        }

        public SchemaObject FindAny(string schema, string name)
        {
            return AllObjects().FirstOrDefault(o => Names.Equal(o.Name, name) && (schema == null || Names.Equal(o.Schema, schema)));
        }

        /// <summary>Every object sys.objects lists: tables, modules, and the constraints of tables.</summary>
        public IEnumerable<SchemaObject> AllObjects()
        {
            foreach (SchemaObject o in Objects)
            {
                yield return o;
                if (o is Table t)
                {
                    foreach (Index i in t.Indexes)
                        if (i.Constraint != null) yield return i.Constraint;
                    foreach (ForeignKey f in t.ForeignKeys) yield return f;
                    foreach (CheckConstraint c in t.Checks) yield return c;
                    foreach (Column c in t.Columns)
                        if (c.Default != null) yield return c.Default;
                    foreach (Module tr in t.Triggers) yield return tr;
                }
            }
        }

        public int NewObjectId() => NextObjectId += 16;
    }

    public sealed class Login
    {
        public string Name;
        public string Password;
        public string DefaultDatabase = "master";
    }

    /// <summary>All the server holds; transactions roll back to a deep copy of the databases.</summary>
    public sealed class ServerState
    {
        public string ServerName = "STANDIN";
        public List<Login> Logins = new List<Login>();
        public List<Database> Databases = new List<Database>();
        /// <summary>Where BACKUP writes when the registry's BackupDirectory is asked for.</summary>
        public string BackupDirectory;
        public readonly object Lock = new object();

        public ServerState()
        {
            foreach (string name in new[] { "master", "tempdb", "model", "msdb" })
                Databases.Add(new Database { Id = Databases.Count + 1, Name = name });
        }

        public Database GetDatabase(string name) => Databases.FirstOrDefault(d => Names.Equal(d.Name, name));

        public List<Database> Snapshot()
        {
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (var stream = new System.IO.MemoryStream())
            {
                formatter.Serialize(stream, Databases);
                stream.Position = 0;
                return (List<Database>)formatter.Deserialize(stream);
            }
        }
    }

    public static class Names
    {
        /// <summary>Identifiers compare as a case-insensitive collation compares them.</summary>
        public static bool Equal(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>An error SQL Server would raise: number, state, class (severity) and message.</summary>
    public sealed class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte State;
        public readonly byte Class;

        public SqlError(int number, string message, byte cls = 16, byte state = 1) : base(message)
        {
            Number = number;
            Class = cls;
            State = state;
        }
    }
}
