// Stand-in for SQL Server: the T-SQL it runs. A translator of exactly the statement forms the
// project sends (see the README), executed against the SQLite-backed store; anything else is
// answered with a SQL Server error.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>
/// Turns a T-SQL batch into tokens and parses them by recursive descent into closures. Each
/// statement becomes an Action&lt;Ctx&gt; and each expression an Expr, whose Eval reads the batch's
/// variables and the row bound through At.
/// </summary>
enum K { Ident, QIdent, Str, NStr, Num, Var, Op, End }

record struct Tok(K Kind, string Text);

static class Lexer
{
    public static List<Tok> Lex(string s)
    {
        var list = new List<Tok>();
        int i = 0;
        while (true)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i >= s.Length) { list.Add(new Tok(K.End, "")); return list; }
            char c = s[i];
            int st = i;
            if ((c == 'N' || c == 'n') && At(s, i + 1) == '\'') list.Add(new Tok(K.NStr, Quoted(s, ref i, i + 1, '\'')));
            else if (c == '\'') list.Add(new Tok(K.Str, Quoted(s, ref i, i, '\'')));
            else if (c == '[') list.Add(new Tok(K.QIdent, Quoted(s, ref i, i, ']')));
            else if (char.IsDigit(c))
            {
                while (i < s.Length && char.IsDigit(s[i])) i++;
                list.Add(new Tok(K.Num, s[st..i]));
            }
            else if (char.IsLetter(c) || c is '_' or '@' or '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '#' or '$')) i++;
                list.Add(new Tok(c == '@' ? K.Var : K.Ident, s[st..i]));
            }
            else list.Add(new Tok(K.Op, s[i++].ToString()));
        }
    }

    static char At(string s, int i) => i < s.Length ? s[i] : '\0';

    static string Quoted(string s, ref int i, int open, char close)
    {
        var sb = new StringBuilder();
        for (int j = open + 1; j < s.Length; j++)
        {
            if (s[j] != close) { sb.Append(s[j]); continue; }
            if (At(s, j + 1) == close) { sb.Append(close); j++; continue; }
            i = j + 1;
            return sb.ToString();
        }
        throw close == '\'' ? new SqlError(105, $"Unclosed quotation mark after the character string '{sb}'.")
            : new SqlError(1038, "An object or column name is missing or empty.");
    }
}

/// <summary>An expression: how to evaluate it, its type when known, the column it names.</summary>
sealed class Expr
{
    public Func<Ctx, object> Eval; public SqlType Type; public string Column; public bool IsCount;
}

/// <summary>Evaluation context: session, variables of the batch, current row.</summary>
sealed class Ctx
{
    public Session S; public Dictionary<string, (SqlType T, object V)> Vars; public Rowset Rs; public object[] Row;
    public object Col(string name)
    {
        int i = Rs?.Cols.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? -1;
        if (i < 0 || Row == null) throw new SqlError(207, $"Invalid column name '{name}'.");
        return Row[i];
    }
}

sealed class SelectQ
{
    public List<(Expr E, string Var, bool Star)> Items = new();
    public string[] From; public Expr Where; public List<Expr> Order = new();

    /// <summary>Indexes of the source rows that pass WHERE, in ORDER BY order.</summary>
    public List<int> Pick(Ctx c, Rowset rs)
    {
        var keep = new List<int>();
        for (int i = 0; i < rs.Rows.Count; i++) if (Where == null || Session.True(c.At(rs, rs.Rows[i], Where)())) keep.Add(i);
        if (Order.Count > 0)
        {
            var keys = keep.ToDictionary(i => i, i => Order.Select(o => c.At(rs, rs.Rows[i], o)()).ToArray());
            keep.Sort((a, b) =>
            {
                for (int k = 0; k < Order.Count; k++)
                {
                    object x = keys[a][k], y = keys[b][k];
                    int r = x == null ? (y == null ? 0 : -1) : y == null ? 1 : Session.Compare(c.S, x, y) ?? 0;
                    if (r != 0) return r;
                }
                return a.CompareTo(b);
            });
        }
        return keep;
    }
}

static class CtxExt
{
    /// <summary>Binds an expression to a row; null when there is no expression.</summary>
    public static Func<object> At(this Ctx c, Rowset rs, object[] row, Expr e) =>
        e == null ? null : () => { var (r0, w0) = (c.Rs, c.Row); c.Rs = rs; c.Row = row; try { return e.Eval(c); } finally { (c.Rs, c.Row) = (r0, w0); } };
}

sealed class Parser
{
    readonly List<Tok> t; int p;
    static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "FROM", "WHERE", "ELSE", "END", "BEGIN", "PRINT", "SELECT", "IF", "EXEC", "EXECUTE", "ORDER", "INSERT", "DELETE", "CREATE",
        "DROP", "ALTER", "DECLARE", "SET", "AND", "NOT", "NULL", "IS", "LIKE"
    };

    public Parser(string sql) { t = Lexer.Lex(sql); }

    Tok Peek(int k = 0) => t[Math.Min(p + k, t.Count - 1)];
    bool Is(string kw, int k = 0) => Peek(k).Kind == K.Ident && Peek(k).Text.Equals(kw, StringComparison.OrdinalIgnoreCase);
    bool IsOp(string op, int k = 0) => Peek(k).Kind == K.Op && Peek(k).Text == op;
    bool Accept(string kw) { if (!Is(kw)) return false; p++; return true; }
    bool AcceptOp(string op) { if (!IsOp(op)) return false; p++; return true; }
    SqlError Syntax() => Peek().Kind == K.End ? new SqlError(102, "Incorrect syntax near the end of the batch.")
        : new SqlError(102, $"Incorrect syntax near '{Peek().Text}'.");
    void Expect(string kw) { if (!Accept(kw)) throw Syntax(); }
    void ExpectOp(string op) { if (!AcceptOp(op)) throw Syntax(); }
    Tok Next() => t[p++];

    string Name()
    {
        if (Peek().Kind is K.Ident or K.QIdent) return Next().Text;
        throw Syntax();
    }

    /// <summary>A dotted name; empty parts allowed ("..proc").</summary>
    string[] Multi()
    {
        var parts = new List<string>();
        while (true)
        {
            parts.Add(IsOp(".") ? "" : Name());
            if (!AcceptOp(".")) return parts.ToArray();
        }
    }

    SqlType Type()
    {
        string n = Name();
        if (!AcceptOp("(")) return new SqlType(n);
        int a = Accept("max") ? -1 : Int(), b = AcceptOp(",") ? Int() : 0;
        ExpectOp(")");
        return n.Equals("decimal", StringComparison.OrdinalIgnoreCase) ? new SqlType(n, 0, a, b) : new SqlType(n, a);
    }

    int Int() => Peek().Kind == K.Num ? int.Parse(Next().Text, CultureInfo.InvariantCulture) : throw Syntax();

    string Collation()
    {
        string c = Name();
        if (!Regex.IsMatch(c, @"^[A-Za-z0-9]+(_[A-Za-z0-9]+)*_(CI|CS|BIN|BIN2)(_[A-Za-z0-9]+)*$"))
            throw new SqlError(448, $"Invalid collation '{c}'.");
        return c;
    }

    public List<Action<Ctx>> Batch()
    {
        var list = new List<Action<Ctx>>();
        while (Peek().Kind != K.End) { if (!AcceptOp(";")) list.Add(Statement()); }
        return list;
    }

    Action<Ctx> Statement()
    {
        var tok = Peek();
        if (tok.Kind != K.Ident) throw Syntax();
        p++;
        switch (tok.Text.ToUpperInvariant())
        {
            case "IF":
                var cond = Expression(); var then = Statement(); var els = Accept("ELSE") ? Statement() : null;
                return c => { if (Session.True(cond.Eval(c))) then(c); else els?.Invoke(c); };
            case "BEGIN":
                var block = new List<Action<Ctx>>();
                while (!Accept("END")) { if (Peek().Kind == K.End) throw Syntax(); if (!AcceptOp(";")) block.Add(Statement()); }
                return c => block.ForEach(s => s(c));
            case "DECLARE":
                var decls = new List<(string, SqlType)>();
                do { string v = Peek().Kind == K.Var ? Next().Text : throw Syntax(); decls.Add((v, Type())); } while (AcceptOp(","));
                return c => { foreach (var (v, ty) in decls) c.Vars[v] = (ty, null); };
            case "SET":
                Expect("FMTONLY");
                // SET accepts only FMTONLY ON or OFF. The many other SET options SQL Server takes
                // are syntax errors here.
                bool on = Accept("ON") || (Accept("OFF") ? false : throw Syntax());
                return c => c.S.FmtOnly = on;
            case "SELECT": var q = Select(); return c => c.S.RunSelect(c, q);
            case "PRINT": var pe = Expression(); return c => c.S.Out.Message(false, 0, Session.Str(pe.Eval(c)) ?? "", 0, Session.ServerName);
            case "EXEC": case "EXECUTE":
                if (AcceptOp("(")) { var de = Expression(); ExpectOp(")"); return c => c.S.Run(Session.Str(de.Eval(c)), null); }
                var proc = Multi(); var args = new List<Expr>();
                if (Peek().Kind is not (K.End or K.Ident) || Peek().Kind == K.Ident && !Reserved.Contains(Peek().Text))
                    do args.Add(Expression()); while (AcceptOp(","));
                return c => c.S.Exec(c, proc, args);
            case "CREATE":
                if (Accept("DATABASE"))
                {
                    string db = Name(); string coll = Accept("COLLATE") ? Collation() : Store.DefaultCollation;
                    return c => Store.CreateDatabase(db, coll);
                }
                Expect("TABLE");
                var table = Multi(); ExpectOp("(");
                var cols = new List<Col>();
                do cols.Add(ColumnDef()); while (AcceptOp(","));
                ExpectOp(")");
                return c => c.S.Target(table, out var db).CreateTable(table[^1], cols);
            case "ALTER":
                if (Accept("DATABASE"))
                {
                    string db = Name();
                    if (Accept("COLLATE")) { string coll = Collation(); return c => Store.SetCollation(db, coll); }
                    // SET SINGLE_USER / MULTI_USER WITH ROLLBACK IMMEDIATE: the mode is kept, read
                    // back as DATABASEPROPERTYEX(name, 'UserAccess').
                    Expect("SET");
                    string access = Accept("SINGLE_USER") ? "SINGLE_USER" : null;
                    if (access == null) { Expect("MULTI_USER"); access = "MULTI_USER"; }
                    Expect("WITH"); Expect("ROLLBACK"); Expect("IMMEDIATE");
                    return c => Store.Require(db).UserAccess = access;
                }
                Expect("TABLE");
                var at = Multi(); Expect("ADD"); var col = ColumnDef();
                return c => c.S.Target(at, out var db).AddColumn(at[^1], col);
            case "DROP":
                Expect("TABLE");
                var drop = Multi();
                return c => c.S.Target(drop, out _).DropTable(drop[^1]);
            case "INSERT":
                if (Accept("BULK"))
                {
                    var bt = Multi(); ExpectOp("(");
                    // The column list of INSERT BULK is parsed and discarded, and only the table
                    // is checked.
                    do { Name(); Type(); if (Accept("COLLATE")) Name(); } while (AcceptOp(","));
                    ExpectOp(")");
                    return c => { c.S.Target(bt, out var db).RequireTable(bt[^1]); c.S.PendingBulk = bt; };
                }
                Expect("INTO");
                var it = Multi(); var names = new List<string>();
                ExpectOp("("); do names.Add(Name()); while (AcceptOp(",")); ExpectOp(")");
                Expect("VALUES");
                var row = new List<Expr>();
                // Only one parenthesised row of VALUES is read, while SQL Server allows several
                // separated by commas.
                ExpectOp("("); do row.Add(Expression()); while (AcceptOp(",")); ExpectOp(")");
                return c =>
                {
                    int n = c.S.Target(it, out var db).Insert(it[^1], names, new List<object[]> { row.Select(e => e.Eval(c)).ToArray() });
                    c.S.Done(n, 0xC3);
                };
            case "DELETE":
                Expect("FROM");
                var dq = new SelectQ { From = Multi() };
                if (Accept("WHERE")) dq.Where = Expression();
                return c =>
                {
                    var rs = c.S.Load(dq.From, out var db);
                    var pick = dq.Pick(c, rs);
                    if (rs.RowIds == null) throw new SqlError(4406, "Update or insert of view or function failed because it contains a derived or constant field.");
                    db.Delete(dq.From[^1], pick.Select(i => rs.RowIds[i]));
                    c.S.Done(pick.Count, 0xC4);
                };
        }
        p--;
        throw Syntax();
    }

    Col ColumnDef()
    {
        var col = new Col(Name(), Type());
        while (true)
        {
            if (Accept("IDENTITY"))
            {
                // The seed and increment are read and dropped, whereas SQL Server starts and steps
                // the identity by them.
                ExpectOp("("); Int(); ExpectOp(","); Int(); ExpectOp(")");
                col.Identity = true; col.Nullable = false;
            }
            else if (Accept("NULL")) col.Nullable = !col.Identity;
            else if (Accept("NOT")) { Expect("NULL"); col.Nullable = false; }
            else return col;
        }
    }

    SelectQ Select()
    {
        var q = new SelectQ();
        do
        {
            if (AcceptOp("*")) { q.Items.Add((null, null, true)); continue; }
            if (Peek().Kind == K.Var && IsOp("=", 1)) { string v = Next().Text; p++; q.Items.Add((Expression(), v, false)); continue; }
            q.Items.Add((Expression(), null, false));
        } while (AcceptOp(","));
        if (Accept("FROM")) q.From = Multi();
        if (Accept("WHERE")) q.Where = Expression();
        if (Accept("ORDER"))
        {
            Expect("BY");
            // DESC and ASC are not parsed, so only ascending order is available.
            do q.Order.Add(Expression()); while (AcceptOp(","));
        }
        return q;
    }

    // Expressions: AND > NOT > predicate > + > primary.
    Expr Expression()
    {
        // There is no OR operator, which SQL Server supports alongside AND and NOT.
        var l = Not();
        while (Accept("AND")) { var (a, b) = (l, Not()); l = new Expr { Eval = c => { var x = a.Eval(c); if (x is false) return false; var y = b.Eval(c); return y is false ? false : x == null || y == null ? null : true; } }; }
        return l;
    }

    Expr Not()
    {
        if (!Accept("NOT")) return Predicate();
        var e = Not();
        return new Expr { Eval = c => e.Eval(c) is bool b ? !b : null };
    }

    Expr Predicate()
    {
        if (Accept("EXISTS"))
        {
            ExpectOp("("); Expect("SELECT"); var q = Select(); ExpectOp(")");
            return new Expr { Eval = c => { var rs = c.S.Load(q.From, out _); return q.Pick(c, rs).Count > 0; } };
        }
        var l = Sum();
        // Only = and < compare here. The <>, >, <= and >= that SQL Server accepts are not parsed.
        if (IsOp("=") || IsOp("<"))
        {
            bool less = Next().Text == "<"; var r = Sum();
            return new Expr { Eval = c => Session.Compare(c.S, l.Eval(c), r.Eval(c)) is int k ? (less ? k < 0 : k == 0) : null };
        }
        if (Accept("LIKE"))
        {
            var r = Sum();
            return new Expr { Eval = c => l.Eval(c) is { } v && r.Eval(c) is { } pat ? Session.Like(c.S, Session.Str(v), Session.Str(pat)) : null };
        }
        if (Accept("IS"))
        {
            bool isNot = Accept("NOT"); Expect("NULL");
            return new Expr { Eval = c => (l.Eval(c) == null) != isNot };
        }
        return l;
    }

    /// <summary>String concatenation with +, the only arithmetic the project sends.</summary>
    Expr Sum()
    {
        var l = Primary();
        while (AcceptOp("+")) { var (a, b) = (l, Primary()); l = new Expr { Eval = c => Session.Concat(a.Eval(c), b.Eval(c)) }; }
        return l;
    }

    Expr Primary()
    {
        var tok = Next();
        switch (tok.Kind)
        {
            case K.Num:
                object n = long.Parse(tok.Text, CultureInfo.InvariantCulture);
                return new Expr { Eval = _ => n };
            case K.Str: case K.NStr:
                var s = tok.Text;
                return new Expr { Eval = _ => s, Type = new SqlType(tok.Kind == K.Str ? "varchar" : "nvarchar", Math.Max(1, s.Length)) };
            case K.Var:
                string v = tok.Text;
                // @@TRANCOUNT is always 0 here, while SQL Server counts the open transactions.
                if (v.Equals("@@TRANCOUNT", StringComparison.OrdinalIgnoreCase)) return new Expr { Eval = _ => 0L, Type = SqlType.Int };
                return new Expr { Eval = c => c.Vars.TryGetValue(v, out var x) ? x.V : throw new SqlError(137, $"Must declare the scalar variable \"{v}\".") };
            case K.Ident when IsOp("("):
                return Function(tok.Text.ToUpperInvariant());
            case K.Ident when !Reserved.Contains(tok.Text): case K.QIdent:
                p--;
                var parts = Multi();
                return new Expr { Eval = c => c.Col(parts[^1]), Column = parts[^1] };
        }
        p--;
        throw Syntax();
    }

    Expr Function(string name)
    {
        ExpectOp("(");
        if (name == "CONVERT")
        {
            SqlType to = Type(); ExpectOp(","); Expr val = Expression(), style = AcceptOp(",") ? Expression() : null;
            ExpectOp(")");
            return new Expr { Type = to, Eval = c => to.Coerce(Session.Convert(val.Eval(c), to, style?.Eval(c)), true) };
        }
        if (name == "COUNT") { ExpectOp("*"); ExpectOp(")"); return new Expr { IsCount = true, Type = SqlType.Int, Eval = _ => throw new SqlError(147, "An aggregate may not appear in the WHERE clause.") }; }
        var args = new List<Expr>();
        if (!IsOp(")")) do args.Add(Expression()); while (AcceptOp(","));
        ExpectOp(")");
        // DB_NAME takes no arguments here, though SQL Server accepts an optional database id.
        int want = name switch { "GETDATE" => 0, "DB_NAME" => 0, "CHAR" => 1, "OBJECT_ID" => 1, "DATABASEPROPERTYEX" => 2, _ => -1 };
        if (want < 0) throw new SqlError(195, $"'{name}' is not a recognized built-in function name.");
        if (args.Count != want) throw new SqlError(174, $"The {name.ToLowerInvariant()} function requires {want} argument(s).");
        // CHAR casts the number straight to a UTF-16 character, where SQL Server returns NULL
        // outside 0 to 255. DATABASEPROPERTYEX answers only UserAccess and Collation, so
        // properties SQL Server does report, such as Status, give NULL.
        return name switch
        {
            "GETDATE" => new Expr { Type = SqlType.DateTime_, Eval = _ => DateTime.Now },
            "DB_NAME" => new Expr { Type = SqlType.NVarChar(128), Eval = c => c.S.Db.Name },
            "CHAR" => new Expr { Type = new SqlType("char", 1), Eval = c => args[0].Eval(c) is { } x ? ((char)(long)SqlType.Int.Coerce(x)).ToString() : null },
            "OBJECT_ID" => new Expr { Type = SqlType.Int, Eval = c => c.S.ObjectId(Session.Str(args[0].Eval(c))) },
            _ => new Expr { Type = SqlType.NVarChar(128), Eval = c => Session.DatabaseProperty(Session.Str(args[0].Eval(c)), Session.Str(args[1].Eval(c))) }
        };
    }

    /// <summary>Splits an object name given as a string ("[dbo].[x]", "x") into its parts.</summary>
    public static string[] SplitName(string name)
    {
        var ps = new Parser(name);
        try { var parts = ps.Multi(); return ps.Peek().Kind == K.End ? parts : null; } catch (SqlError) { return null; }
    }
}
