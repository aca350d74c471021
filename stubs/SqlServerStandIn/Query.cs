// Stand-in for SQL Server (see README): SELECT over catalog views and user tables, with the
// joins, WHERE, ORDER BY, TOP and COUNT the program's queries use, and the scalar expressions
// and functions they call. Anything else is an error, never a silent success.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public sealed class ResultColumn
    {
        public string Name;
        public SqlType Type;
    }

    public sealed class ResultSet
    {
        public List<ResultColumn> Columns = new List<ResultColumn>();
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>A named row source: a catalog view, a user table or the values of one join side.</summary>
    public sealed class Relation
    {
        public string Name;
        public string[] Columns;
        public SqlType[] Types;
        public List<object[]> Rows = new List<object[]>();

        public Relation(string name, params string[] columns)
        {
            // "name:type" pairs; the type defaults to nvarchar.
            Name = name;
            Columns = columns.Select(c => c.Split(':')[0]).ToArray();
            Types = columns.Select(c => c.Contains(":") ? TypeOf(c.Split(':')[1]) : SqlType.NVarChar).ToArray();
        }

        private static SqlType TypeOf(string name)
        {
            switch (name)
            {
                case "int": return SqlType.Int;
                case "bit": return SqlType.Bit;
                case "datetime": return SqlType.DateTime;
                case "bigint": return SqlType.BigInt;
                default: return SqlType.NVarChar;
            }
        }

        public void Add(params object[] values) => Rows.Add(values);
    }

    /// <summary>One row of a FROM clause: the current row of each table alias, plus the outer query's.</summary>
    public sealed class Env
    {
        public readonly List<KeyValuePair<string, Relation>> Sources = new List<KeyValuePair<string, Relation>>();
        public readonly List<object[]> Values = new List<object[]>();
        public Env Outer;

        public Env With(string alias, Relation relation, object[] row)
        {
            var env = new Env { Outer = Outer };
            env.Sources.AddRange(Sources);
            env.Values.AddRange(Values);
            env.Sources.Add(new KeyValuePair<string, Relation>(alias, relation));
            env.Values.Add(row);
            return env;
        }

        public bool TryResolve(IList<Identifier> parts, out object value, out SqlType type)
        {
            string column = parts[parts.Count - 1].Value;
            string alias = parts.Count > 1 ? parts[parts.Count - 2].Value : null;
            for (int i = 0; i < Sources.Count; i++)
            {
                if (alias != null && !Names.Equal(Sources[i].Key, alias))
                    continue;
                int index = Array.FindIndex(Sources[i].Value.Columns, c => Names.Equal(c, column));
                if (index >= 0)
                {
                    value = Values[i] == null ? null : Values[i][index];
                    type = Sources[i].Value.Types[index];
                    return true;
                }
            }
            if (Outer != null)
                return Outer.TryResolve(parts, out value, out type);
            value = null;
            type = null;
            return false;
        }
    }

    public static class Values
    {
        public static bool IsNumber(object v) => v is int || v is long || v is double || v is decimal || v is bool || v is short || v is byte || v is float;

        public static string ToText(object v)
        {
            switch (v)
            {
                case null: return null;
                case string s: return s;
                case bool b: return b ? "1" : "0";
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case double f: return f.ToString("R", CultureInfo.InvariantCulture);
                case byte[] bytes: return "0x" + BitConverter.ToString(bytes).Replace("-", "");
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        public static bool ToBool(object v) => v is string s ? s.Trim() == "1" || Names.Equal(s.Trim(), "true") : Convert.ToDouble(v) != 0;

        public static double ToNumber(object v)
        {
            if (v is bool b) return b ? 1 : 0;
            if (v is string s)
            {
                if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
                throw new SqlError(245, "Conversion failed when converting the varchar value '" + s + "' to data type int.");
            }
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        /// <summary>SQL comparison: null when either side is NULL; strings ignore case and trailing spaces.</summary>
        public static int? Compare(object a, object b)
        {
            if (a == null || b == null) return null;
            if (IsNumber(a) || IsNumber(b))
                return ToNumber(a).CompareTo(ToNumber(b));
            if (a is DateTime || b is DateTime)
                return Convert.ToDateTime(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDateTime(b, CultureInfo.InvariantCulture));
            if (a is byte[] x && b is byte[] y)
                return BitConverter.ToString(x).CompareTo(BitConverter.ToString(y));
            return string.Compare(ToText(a).TrimEnd(), ToText(b).TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }

        public static SqlType TypeOfValue(object v)
        {
            switch (v)
            {
                case int _: case short _: case byte _: return SqlType.Int;
                case long _: return SqlType.BigInt;
                case bool _: return SqlType.Bit;
                case double _: case decimal _: case float _: return SqlType.Float;
                case DateTime _: return SqlType.DateTime;
                case byte[] _: return SqlType.VarBinaryMax;
                default: return SqlType.NVarChar;
            }
        }

        /// <summary>Converts a value to a column's or variable's type, as an INSERT or SET does.</summary>
        public static object ConvertTo(object v, SqlType t, string column = null)
        {
            if (v == null) return null;
            try
            {
                if (t.IsString)
                {
                    string s = ToText(v);
                    if (t.Length > 0 && s.Length > t.Length && column != null)
                        throw new SqlError(2628, "String or binary data would be truncated in table, column '" + column + "'. Truncated value: '" + s.Substring(0, t.Length) + "'.");
                    return s;
                }
                if (t.IsBinary) return v is byte[] ? v : throw new SqlError(257, "Implicit conversion from data type " + TypeOfValue(v).Name + " to varbinary is not allowed.");
                switch (t.Name)
                {
                    // Convert.ToInt32 rounds to the nearest even integer, so 2.7 becomes 3 and 2.5
                    // becomes 2, while SQL Server truncates 2.7 to 2; a string such as '2.5' also
                    // converts here, where SQL Server fails the conversion to int.
                    case "int": case "smallint": case "tinyint": return Convert.ToInt32(ToNumber(v));
                    case "bigint": return Convert.ToInt64(ToNumber(v));
                    case "bit": return ToBool(v);
                    case "datetime": case "datetime2": case "date": case "smalldatetime":
                        return v is DateTime ? v : DateTime.Parse(ToText(v), CultureInfo.InvariantCulture);
                    case "decimal": case "numeric": case "money": case "smallmoney":
                        // The result stays a double rather than a decimal, and Math.Round rounds
                        // halves to even, so 2.5 at scale 0 gives 2 here where SQL Server gives 3.
                        return Math.Round(ToNumber(v), t.Name == "decimal" || t.Name == "numeric" ? t.Scale : 4);
                    default: return IsNumber(v) || v is string ? (object)ToNumber(v) : v;
                }
            }
            catch (SqlError) { throw; }
            catch (Exception)
            {
                throw new SqlError(245, "Conversion failed when converting the value '" + ToText(v) + "' to data type " + t.Name + ".");
            }
        }
    }

    /// <summary>Evaluates expressions and queries for one session and batch.</summary>
    public sealed partial class Executor
    {
        // ── SELECT ──────────────────────────────────────────────────────────

        public ResultSet Select(QuerySpecification q, Env outer, List<KeyValuePair<string, ScalarExpression>> assignments = null)
        {
            if (q.GroupByClause != null || q.HavingClause != null)
                throw Unsupported(q.GroupByClause ?? (TSqlFragment)q.HavingClause);
            List<Env> rows = q.FromClause == null
                ? new List<Env> { new Env { Outer = outer } }
                : From(q.FromClause.TableReferences, outer);
            if (q.WhereClause != null)
                rows = rows.Where(r => Test(q.WhereClause.SearchCondition, r) == true).ToList();

            // Only COUNT is treated as an aggregate here; SUM, MIN, MAX and AVG reach Function and
            // raise error 195, though SQL Server knows them.
            bool aggregate = q.SelectElements.OfType<SelectScalarExpression>().Any(e => IsAggregate(e.Expression))
                          || q.SelectElements.OfType<SelectSetVariable>().Any(e => IsAggregate(e.Expression));
            var result = new ResultSet();
            var projected = new List<KeyValuePair<Env, object[]>>();
            if (aggregate)
            {
                _aggregateRows = rows;
                try { projected.Add(new KeyValuePair<Env, object[]>(new Env { Outer = outer }, Project(q, new Env { Outer = outer }, result, true))); }
                finally { _aggregateRows = null; }
            }
            else
            {
                foreach (Env r in rows)
                    projected.Add(new KeyValuePair<Env, object[]>(r, Project(q, r, result, projected.Count == 0)));
                if (rows.Count == 0)
                    Project(q, q.FromClause == null ? null : Describe(q.FromClause.TableReferences, outer), result, true);
            }

            if (q.OrderByClause != null)
            {
                var keys = q.OrderByClause.OrderByElements;
                projected.Sort((a, b) =>
                {
                    foreach (ExpressionWithSortOrder key in keys)
                    {
                        int c = Values.Compare(SortKey(key.Expression, a, result), SortKey(key.Expression, b, result))
                                ?? (SortKey(key.Expression, a, result) == null ? (SortKey(key.Expression, b, result) == null ? 0 : -1) : 1);
                        if (c != 0) return key.SortOrder == SortOrder.Descending ? -c : c;
                    }
                    return 0;
                });
            }
            if (q.TopRowFilter != null)
            {
                // PERCENT and WITH TIES are not looked at, so TOP 10 PERCENT keeps 10 rows here.
                int top = Convert.ToInt32(Values.ToNumber(Eval(q.TopRowFilter.Expression, outer)));
                projected = projected.Take(top).ToList();
            }

            foreach (var p in projected)
                result.Rows.Add(p.Value);
            for (int i = 0; i < result.Columns.Count; i++)
            {
                if (result.Columns[i].Type == null)
                {
                    object sample = result.Rows.Select(r => r[i]).FirstOrDefault(v => v != null);
                    // A computed column of an empty result has no value to sample and so is typed
                    // nvarchar here, while SQL Server types it from the expression.
                    result.Columns[i].Type = Values.TypeOfValue(sample);
                }
            }

            // SELECT @v = ... assigns from each row in turn; the last one stays.
            var sets = q.SelectElements.OfType<SelectSetVariable>().ToList();
            if (sets.Count > 0)
            {
                foreach (var p in projected)
                    for (int i = 0; i < sets.Count; i++)
                        SetVariable(sets[i].Variable.Name, p.Value[i]);
                return null;
            }
            return result;
        }

        private object SortKey(ScalarExpression e, KeyValuePair<Env, object[]> row, ResultSet result)
        {
            if (e is ColumnReferenceExpression c && c.MultiPartIdentifier.Count == 1)
            {
                int i = result.Columns.FindIndex(col => Names.Equal(col.Name, c.MultiPartIdentifier.Identifiers[0].Value));
                if (i >= 0 && (row.Key.Sources.Count == 0 || !row.Key.TryResolve(c.MultiPartIdentifier.Identifiers, out _, out _)))
                    return row.Value[i];
            }
            if (e is IntegerLiteral n)
                return row.Value[int.Parse(n.Value) - 1];
            return Eval(e, row.Key);
        }

        private object[] Project(QuerySpecification q, Env row, ResultSet result, bool describe)
        {
            var values = new List<object>();
            foreach (SelectElement element in q.SelectElements)
            {
                switch (element)
                {
                    case SelectStarExpression star:
                        var sources = row?.Sources ?? new List<KeyValuePair<string, Relation>>();
                        for (int s = 0; s < sources.Count; s++)
                        {
                            if (star.Qualifier != null && !Names.Equal(sources[s].Key, star.Qualifier.Identifiers.Last().Value))
                                continue;
                            for (int c = 0; c < sources[s].Value.Columns.Length; c++)
                            {
                                values.Add(row.Values[s]?[c]);
                                if (describe) result.Columns.Add(new ResultColumn { Name = sources[s].Value.Columns[c], Type = sources[s].Value.Types[c] });
                            }
                        }
                        break;
                    case SelectScalarExpression scalar:
                        SqlType type = null;
                        object value = null;
                        if (row != null)
                        {
                            if (scalar.Expression is ColumnReferenceExpression col && col.ColumnType == ColumnType.Regular)
                            {
                                if (!row.TryResolve(col.MultiPartIdentifier.Identifiers, out value, out type))
                                    throw InvalidColumn(col);
                            }
                            else
                            {
                                // The all-NULL row that describes an empty result may not evaluate.
                                try { value = Eval(scalar.Expression, row); }
                                catch (SqlError) when (row.Values.Count > 0 && row.Values.All(v => v == null)) { value = null; }
                            }
                        }
                        values.Add(value);
                        if (describe)
                            result.Columns.Add(new ResultColumn
                            {
                                Name = scalar.ColumnName?.Value ?? (scalar.Expression as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers.Last().Value ?? "",
                                Type = type ?? (row != null && value != null ? Values.TypeOfValue(value) : null)
                            });
                        break;
                    case SelectSetVariable set:
                        values.Add(row == null ? null : Eval(set.Expression, row));
                        break;
                    default:
                        throw Unsupported(element);
                }
            }
            return values.ToArray();
        }

        private List<Env> From(IList<TableReference> references, Env outer)
        {
            var rows = new List<Env> { new Env { Outer = outer } };
            foreach (TableReference reference in references)
                rows = rows.SelectMany(r => Join(reference, r)).ToList();
            return rows;
        }

        private IEnumerable<Env> Join(TableReference reference, Env left)
        {
            switch (reference)
            {
                case NamedTableReference named:
                {
                    Relation relation = Resolve(named.SchemaObject);
                    string alias = named.Alias?.Value ?? named.SchemaObject.BaseIdentifier.Value;
                    return relation.Rows.Select(r => left.With(alias, relation, r)).ToList();
                }
                case QualifiedJoin join:
                {
                    var result = new List<Env>();
                    foreach (Env l in Join(join.FirstTableReference, left))
                    {
                        bool matched = false;
                        foreach (Env candidate in Join(join.SecondTableReference, l))
                        {
                            if (Test(join.SearchCondition, candidate) == true)
                            {
                                matched = true;
                                result.Add(candidate);
                            }
                        }
                        if (!matched && join.QualifiedJoinType == QualifiedJoinType.LeftOuter)
                            result.Add(NullSide(join.SecondTableReference, l));
                        else if (join.QualifiedJoinType != QualifiedJoinType.Inner && join.QualifiedJoinType != QualifiedJoinType.LeftOuter)
                            throw Unsupported(join);
                    }
                    return result;
                }
                default:
                    throw Unsupported(reference);
            }
        }

        private Env NullSide(TableReference reference, Env left)
        {
            if (reference is NamedTableReference named)
                return left.With(named.Alias?.Value ?? named.SchemaObject.BaseIdentifier.Value, Resolve(named.SchemaObject), null);
            throw Unsupported(reference);
        }

        /// <summary>A row of NULLs from every source, so an empty result still names and types its columns.</summary>
        private Env Describe(IList<TableReference> references, Env outer)
        {
            var env = new Env { Outer = outer };
            void Add(TableReference t)
            {
                if (t is NamedTableReference named)
                    env = env.With(named.Alias?.Value ?? named.SchemaObject.BaseIdentifier.Value, Resolve(named.SchemaObject), null);
                else if (t is JoinTableReference join)
                {
                    Add(join.FirstTableReference);
                    Add(join.SecondTableReference);
                }
            }
            foreach (TableReference t in references)
                Add(t);
            return env;
        }

        private static bool IsAggregate(ScalarExpression e)
        {
            return e is FunctionCall f && Names.Equal(f.FunctionName.Value, "COUNT");
        }

        private List<Env> _aggregateRows;

        private object Aggregate(FunctionCall f)
        {
            var rows = _aggregateRows ?? throw new SqlError(147, "An aggregate may not appear here.");
            ScalarExpression arg = f.Parameters.FirstOrDefault();
            bool star = arg is ColumnReferenceExpression c && c.ColumnType == ColumnType.Wildcard;
            // The DISTINCT of COUNT(DISTINCT x) is not looked at, so every non-NULL value is
            // counted here, duplicates included.
            return rows.Count(r => star || Eval(arg, r) != null);
        }

        // ── Expressions ─────────────────────────────────────────────────────

        public bool? Test(BooleanExpression e, Env row)
        {
            switch (e)
            {
                case BooleanComparisonExpression cmp:
                {
                    int? c = Values.Compare(Eval(cmp.FirstExpression, row), Eval(cmp.SecondExpression, row));
                    if (c == null) return null;
                    switch (cmp.ComparisonType)
                    {
                        case BooleanComparisonType.Equals: return c == 0;
                        case BooleanComparisonType.NotEqualToBrackets:
                        case BooleanComparisonType.NotEqualToExclamation: return c != 0;
                        case BooleanComparisonType.GreaterThan: return c > 0;
                        case BooleanComparisonType.LessThan: return c < 0;
                        case BooleanComparisonType.GreaterThanOrEqualTo: return c >= 0;
                        case BooleanComparisonType.LessThanOrEqualTo: return c <= 0;
                        default: throw Unsupported(e);
                    }
                }
                case BooleanBinaryExpression bin:
                {
                    bool? a = Test(bin.FirstExpression, row), b = Test(bin.SecondExpression, row);
                    if (bin.BinaryExpressionType == BooleanBinaryExpressionType.And)
                        return a == false || b == false ? false : a == true && b == true ? true : (bool?)null;
                    return a == true || b == true ? true : a == false && b == false ? false : (bool?)null;
                }
                case BooleanNotExpression not:
                    return !Test(not.Expression, row);
                case BooleanParenthesisExpression p:
                    return Test(p.Expression, row);
                case BooleanIsNullExpression isNull:
                    return (Eval(isNull.Expression, row) == null) != isNull.IsNot;
                case ExistsPredicate exists:
                    return Subquery(exists.Subquery.QueryExpression, row).Rows.Count > 0;
                case InPredicate inPredicate:
                {
                    object v = Eval(inPredicate.Expression, row);
                    IEnumerable<object> candidates = inPredicate.Subquery != null
                        ? Subquery(inPredicate.Subquery.QueryExpression, row).Rows.Select(r => r[0])
                        : inPredicate.Values.Select(x => Eval(x, row));
                    // A NULL among the candidates is not taken into account, so x NOT IN (1, NULL)
                    // gives true here for x = 2, where SQL Server gives unknown and the row is
                    // filtered out.
                    bool found = candidates.Any(c => Values.Compare(v, c) == 0);
                    if (v == null) return null;
                    return found != inPredicate.NotDefined;
                }
                default:
                    throw Unsupported(e);
            }
        }

        private ResultSet Subquery(QueryExpression query, Env row)
        {
            if (query is QuerySpecification spec)
                return Select(spec, row);
            if (query is QueryParenthesisExpression paren)
                return Subquery(paren.QueryExpression, row);
            throw Unsupported(query);
        }

        public object Eval(ScalarExpression e, Env row)
        {
            switch (e)
            {
                case NullLiteral _: return null;
                case IntegerLiteral i:
                    long l = long.Parse(i.Value, CultureInfo.InvariantCulture);
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                // Decimal literals become doubles here rather than decimals, so 0.1 + 0.2 yields
                // 0.30000000000000004 instead of SQL Server's exact 0.3.
                case NumericLiteral n: return double.Parse(n.Value, CultureInfo.InvariantCulture);
                case RealLiteral r: return double.Parse(r.Value, CultureInfo.InvariantCulture);
                case MoneyLiteral m: return double.Parse(m.Value.TrimStart('$'), CultureInfo.InvariantCulture);
                case StringLiteral s: return s.Value;
                case BinaryLiteral b:
                {
                    string hex = b.Value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? b.Value.Substring(2) : b.Value;
                    return Enumerable.Range(0, hex.Length / 2).Select(x => Convert.ToByte(hex.Substring(x * 2, 2), 16)).ToArray();
                }
                case VariableReference v: return GetVariable(v.Name);
                case GlobalVariableExpression g: return GlobalVariable(g.Name);
                case ParenthesisExpression p: return Eval(p.Expression, row);
                case ColumnReferenceExpression c:
                    if (row != null && row.TryResolve(c.MultiPartIdentifier.Identifiers, out object value, out _))
                        return value;
                    throw InvalidColumn(c);
                case UnaryExpression u:
                {
                    object v = Eval(u.Expression, row);
                    if (v == null) return null;
                    if (u.UnaryExpressionType == UnaryExpressionType.Negative)
                        return v is int x ? -x : v is long y ? -y : (object)-Values.ToNumber(v);
                    return v;
                }
                case BinaryExpression bin: return Arithmetic(bin, row);
                case FunctionCall f: return Function(f, row);
                case ScalarSubquery sub:
                {
                    ResultSet rs = Subquery(sub.QueryExpression, row);
                    if (rs.Rows.Count > 1)
                        throw new SqlError(512, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.");
                    return rs.Rows.Count == 0 ? null : rs.Rows[0][0];
                }
                default:
                    throw Unsupported(e);
            }
        }

        private object Arithmetic(BinaryExpression bin, Env row)
        {
            object a = Eval(bin.FirstExpression, row), b = Eval(bin.SecondExpression, row);
            if (a == null || b == null) return null;
            if (bin.BinaryExpressionType == BinaryExpressionType.Add && (a is string || b is string) && !(Values.IsNumber(a) || Values.IsNumber(b)))
                return Values.ToText(a) + Values.ToText(b);
            if (bin.BinaryExpressionType == BinaryExpressionType.Add && a is string sa && b is string sb)
                return sa + sb;
            double x = Values.ToNumber(a), y = Values.ToNumber(b);
            bool integral = (a is int || a is long) && (b is int || b is long);
            double r;
            switch (bin.BinaryExpressionType)
            {
                case BinaryExpressionType.Add: r = x + y; break;
                case BinaryExpressionType.Subtract: r = x - y; break;
                case BinaryExpressionType.Multiply: r = x * y; break;
                case BinaryExpressionType.Divide:
                    if (y == 0) throw new SqlError(8134, "Divide by zero error encountered.");
                    r = integral ? Math.Truncate(x / y) : x / y;
                    break;
                // A zero divisor yields NaN here, while SQL Server raises the divide-by-zero error
                // 8134 for modulo as it does for division.
                case BinaryExpressionType.Modulo: r = x % y; break;
                default: throw Unsupported(bin);
            }
            if (integral)
                return r >= int.MinValue && r <= int.MaxValue && !(a is long || b is long) ? (object)(int)r : (long)r;
            return r;
        }

        private object Function(FunctionCall f, Env row)
        {
            if (IsAggregate(f))
                return Aggregate(f);
            object Arg(int i) => i < f.Parameters.Count ? Eval(f.Parameters[i], row) : null;
            switch (f.FunctionName.Value.ToUpperInvariant())
            {
                case "DB_NAME":
                    return f.Parameters.Count == 0 ? Database.Name : _engine.State.Databases.FirstOrDefault(d => d.Id == Convert.ToInt32(Arg(0)))?.Name;
                case "SCHEMA_ID":
                    return Catalog.SchemaId(Values.ToText(Arg(0)) ?? "dbo");
                case "OBJECT_ID":
                    return ObjectId(Values.ToText(Arg(0)), Values.ToText(Arg(1)));
                case "OBJECT_NAME":
                {
                    object id = Arg(0);
                    // Only the first argument is read, so OBJECT_NAME(id, database_id) always
                    // looks in the current database here, while SQL Server looks in the named one.
                    return id == null ? null : Database.AllObjects().FirstOrDefault(o => o.ObjectId == Convert.ToInt32(id))?.Name;
                }
                case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": return DateTime.Now;
                case "LEN": { string s = Values.ToText(Arg(0)); return s?.TrimEnd().Length; }
                default:
                    // Only the functions listed above are known here; any other built-in that SQL
                    // Server supports raises error 195.
                    throw new SqlError(195, "'" + f.FunctionName.Value + "' is not a recognized built-in function name.", 15);
            }
        }

        private object GlobalVariable(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "@@SERVERNAME": return _engine.State.ServerName;
                case "@@VERSION": return "Microsoft SQL Server 2022 (stand-in) - 16.0.1000.6 (X64)";
                default: throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);
            }
        }

        /// <summary>OBJECT_ID('[dbo].[Name]', 'V'): the id of an object of the current or named database.</summary>
        public object ObjectId(string name, string type)
        {
            if (name == null) return null;
            string[] parts = Catalog.SplitName(name);
            Database db = parts.Length >= 3 ? _engine.State.GetDatabase(parts[parts.Length - 3]) : Database;
            if (db == null) return null;
            string schema = parts.Length >= 2 ? parts[parts.Length - 2] : null;
            SchemaObject o = db.AllObjects().FirstOrDefault(x => Names.Equal(x.Name, parts[parts.Length - 1]) && (schema == null || Names.Equal(x.Schema, schema)));
            if (o == null || (type != null && !Names.Equal(o.TypeCode.Trim(), type.Trim())))
                return null;
            return o.ObjectId;
        }

        private SqlError InvalidColumn(ColumnReferenceExpression c)
        {
            return new SqlError(207, "Invalid column name '" + c.MultiPartIdentifier.Identifiers.Last().Value + "'.", 16);
        }

        public static SqlError Unsupported(TSqlFragment fragment)
        {
            return new SqlError(40000, "The SQL Server stand-in cannot run this statement: " + (fragment?.GetType().Name ?? "?") +
                " at line " + (fragment?.StartLine ?? 0) + ".", 16);
        }
    }
}
