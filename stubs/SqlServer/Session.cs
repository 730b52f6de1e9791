// Stand-in for SQL Server: one client session's state and the execution of its statements
// (SELECT results, catalog views, built-in functions, comparisons as the database's collation has them).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>
/// Holds one client's current database, FMTONLY flag, TDS output and pending bulk target, and runs
/// parsed batches against the store. Result sets and done tokens are written back through the
/// writer.
/// </summary>
sealed class Session
{
    public const string ServerName = "STANDIN";
    public Database Db; public bool FmtOnly; public TdsWriter Out; public byte DoneToken = 0xFD; public string[] PendingBulk;

    /// <summary>Parses a whole batch, then runs its statements; vars null = a new scope.</summary>
    public void Run(string sql, Dictionary<string, (SqlType, object)> vars)
    {
        if (string.IsNullOrWhiteSpace(sql)) return;
        var stmts = new Parser(sql).Batch();
        var c = new Ctx { S = this, Vars = vars ?? new(StringComparer.OrdinalIgnoreCase) };
        foreach (var s in stmts) s(c);
    }

    public void Done(long? count, int cmd = 0xC1) => Out.Done(DoneToken, 0x01, count, cmd);

    /// <summary>The database a [db].[dbo].[table] name lives in.</summary>
    public Database Target(string[] name, out Database db)
    {
        if (name.Length > 3 || name[^1] == "") throw new SqlError(117, $"The object name '{string.Join(".", name)}' contains more than the maximum number of prefixes. The maximum is 2.");
        string schema = name.Length >= 2 ? name[^2] : "";
        // Only dbo is accepted as a schema here, while SQL Server resolves any schema that exists.
        if (schema != "" && !schema.Equals("dbo", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(2760, $"The specified schema name \"{schema}\" either does not exist or you do not have permission to use it.");
        db = name.Length == 3 && name[0] != "" ? Store.Require(name[0]) : Db;
        return db;
    }

    /// <summary>Rows of a stored table or of a catalog view (sys.sysdatabases, sys.databases, INFORMATION_SCHEMA.TABLES/COLUMNS).</summary>
    public Rowset Load(string[] name, out Database db)
    {
        db = Db;
        if (name == null) { var one = new Rowset(); one.Rows.Add(Array.Empty<object>()); return one; }
        string schema = name.Length >= 2 ? name[^2].ToUpperInvariant() : "", view = name[^1].ToUpperInvariant();
        Col C(string n, SqlType t) => new(n, t);
        var nv = SqlType.NVarChar(128);
        // The catalog views hold only the columns the project reads.
        if (schema == "SYS" && view is "SYSDATABASES" or "DATABASES")
        {
            var rs = new Rowset(C("name", nv));
            foreach (var d in Store.Databases()) rs.Rows.Add(new object[] { d });
            return rs;
        }
        if (schema == "INFORMATION_SCHEMA" && view == "TABLES")
        {
            var rs = new Rowset(C("TABLE_NAME", nv));
            foreach (var t in Db.Tables()) rs.Rows.Add(new object[] { t });
            return rs;
        }
        if (schema == "INFORMATION_SCHEMA" && view == "COLUMNS")
        {
            var rs = new Rowset(C("TABLE_NAME", nv), C("COLUMN_NAME", nv), C("ORDINAL_POSITION", SqlType.Int), C("DATA_TYPE", nv), C("CHARACTER_MAXIMUM_LENGTH", SqlType.Int));
            foreach (var t in Db.Tables())
            {
                var cols = Db.Columns(t);
                for (int i = 0; i < cols.Count; i++)
                    rs.Rows.Add(new object[] { t, cols[i].Name, (long)i + 1, cols[i].Type.Name, cols[i].Type.CharMaxLength });
            }
            return rs;
        }
        Target(name, out db);
        if (db.FindTable(name[^1]) == null) throw new SqlError(208, $"Invalid object name '{string.Join(".", name)}'.");
        return db.Scan(name[^1]);
    }

    public void RunSelect(Ctx c, SelectQ q)
    {
        var rs = Load(q.From, out _);
        var pick = q.Pick(c, rs);
        if (q.Items.Any(i => i.Var != null))
        {
            if (q.Items.Any(i => i.Var == null))
                throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
            foreach (int i in pick) foreach (var it in q.Items) Assign(c, it.Var, c.At(rs, rs.Rows[i], it.E)());
            return;
        }
        var cols = new List<Col>();
        var rows = new List<object[]>();
        if (q.Items.Any(i => i.E?.IsCount == true))
        {
            if (q.Items.Any(i => i.E?.IsCount != true))
                throw new SqlError(8120, $"Column '{q.Items.First(i => i.E?.IsCount != true).E?.Column ?? "*"}' is invalid in the select list because it is not contained in either an aggregate function or the GROUP BY clause.");
            cols.AddRange(q.Items.Select(i => new Col("", SqlType.Int)));
            rows.Add(q.Items.Select(_ => (object)(long)pick.Count).ToArray());
        }
        else
        {
            foreach (int i in pick)
                rows.Add(q.Items.SelectMany(it => it.Star ? rs.Rows[i] : new[] { c.At(rs, rs.Rows[i], it.E)() }).ToArray());
            foreach (var it in q.Items)
            {
                if (it.Star) { cols.AddRange(rs.Cols); continue; }
                if (it.E.Column != null)
                {
                    var src = rs.Cols.FirstOrDefault(x => x.Name.Equals(it.E.Column, StringComparison.OrdinalIgnoreCase))
                        ?? throw new SqlError(207, $"Invalid column name '{it.E.Column}'.");
                    cols.Add(new Col(src.Name, src.Type) { Nullable = src.Nullable, Identity = src.Identity });
                    continue;
                }
                // Untyped expressions (variables, concatenations) are strings in all the project sends.
                cols.Add(new Col("", it.E.Type ?? SqlType.NVarChar(-1)));
            }
        }
        var w = new TdsWriter();
        w.ColMetadata(cols);
        if (!FmtOnly) foreach (var r in rows) w.Row(cols, r);
        Out.Bytes(w.S.ToArray());
        Done(FmtOnly ? 0 : rows.Count);
    }

    public void Assign(Ctx c, string name, object v)
    {
        if (!c.Vars.TryGetValue(name, out var x)) throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
        c.Vars[name] = (x.T, x.T.Coerce(v, true));
    }

    /// <summary>EXEC of a stored procedure: only sp_tablecollations_100/_90, which SqlBulkCopy calls.</summary>
    public void Exec(Ctx c, string[] proc, List<Expr> args)
    {
        if (!proc[^1].StartsWith("sp_tablecollations", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(2812, $"Could not find stored procedure '{string.Join(".", proc)}'.");
        var name = Parser.SplitName(args.Count == 1 ? Str(args[0].Eval(c)) ?? "" : "") ?? throw new SqlError(15009, "The object does not exist in the database.");
        var db = Target(name, out _);
        var cols = db.Columns(db.RequireTable(name[^1]));
        var rs = new Rowset(new Col("colid", SqlType.Int), new Col("name", SqlType.NVarChar(128)),
            new Col("tds_collation", new SqlType("binary", 5)), new Col("collation_name", SqlType.NVarChar(128)));
        for (int i = 0; i < cols.Count; i++)
            rs.Rows.Add(new object[] { (long)i + 1, cols[i].Name, cols[i].Type.IsChar ? new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 } : null, cols[i].Type.IsChar ? db.Collation : null });
        Out.ColMetadata(rs.Cols);
        foreach (var r in rs.Rows) Out.Row(rs.Cols, r);
        Done(rs.Rows.Count);
    }

    public long? ObjectId(string name)
    {
        var parts = name == null ? null : Parser.SplitName(name);
        if (parts == null || parts.Length > 3 || parts.Length >= 2 && parts[^2] != "" && !parts[^2].Equals("dbo", StringComparison.OrdinalIgnoreCase)) return null;
        var db = parts.Length == 3 && parts[0] != "" ? Store.Find(parts[0]) : Db;
        return db?.ObjectId(parts[^1]);
    }

    public static object DatabaseProperty(string db, string prop)
    {
        var d = db == null ? null : Store.Find(db);
        if (d == null) return null;
        if ("USERACCESS".Equals(prop, StringComparison.OrdinalIgnoreCase)) return d.UserAccess;
        return "COLLATION".Equals(prop, StringComparison.OrdinalIgnoreCase) ? d.Collation : null;
    }

    public static bool True(object v) => v is true;

    public static string Str(object v) => v == null ? null : v as string ?? (string)SqlType.NVarChar(-1).Coerce(v);

    static readonly SqlType Dec = new("decimal", 0, 38, 10);

    /// <summary>T-SQL comparison of strings (as the current database's collation) or numbers: null when either side is NULL.</summary>
    public static int? Compare(Session s, object a, object b)
    {
        if (a == null || b == null) return null;
        if (a is string x && b is string y)
            return Math.Sign(string.Compare(x.TrimEnd(' '), y.TrimEnd(' '), s.Db.CaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        return ((decimal)Dec.Coerce(a)).CompareTo((decimal)Dec.Coerce(b));
    }

    public static bool Like(Session s, string v, string pat)
    {
        var sb = new StringBuilder("^");
        for (int i = 0; i < pat.Length; i++)
        {
            char ch = pat[i];
            if (ch == '%') sb.Append(".*");
            else if (ch == '_') sb.Append('.');
            else sb.Append(Regex.Escape(ch.ToString()));
        }
        var opts = RegexOptions.Singleline | (s.Db.CaseInsensitive ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant : 0);
        return Regex.IsMatch(v, sb.Append('$').ToString(), opts);
    }

    /// <summary>The + of two strings; NULL when either is NULL.</summary>
    public static object Concat(object a, object b)
    {
        if (a == null || b == null) return null;
        if (a is string x && b is string y) return x + y;
        // Numbers are refused here, although SQL Server's + adds numeric values.
        throw new SqlError(402, "The stand-in adds strings only.");
    }

    /// <summary>CONVERT's date style 112 (yyyyMMdd) for datetime to character.</summary>
    public static object Convert(object v, SqlType to, object style)
    {
        if (v is not DateTime t || !to.IsChar || style == null) return v;
        long n = (long)SqlType.Int.Coerce(style);
        // Only style 112 is accepted, while SQL Server takes many other date styles.
        if (n != 112) throw new SqlError(281, $"{n} is not a valid style number when converting from datetime to a character string.");
        return t.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
    }
}
