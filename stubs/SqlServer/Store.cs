// Stand-in for SQL Server: its storage. Each database is one SQLite file in the data folder; a
// catalog file lists the databases with their collations. Column T-SQL types are kept in a
// metadata table of each database so that INFORMATION_SCHEMA and bulk copy see SQL Server types.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>Rows with their columns; RowIds set when read from a stored table.</summary>
sealed class Rowset
{
    public List<Col> Cols = new(); public List<object[]> Rows = new(); public List<long> RowIds;
    public Rowset(params Col[] cols) { Cols.AddRange(cols); }
}

static class Store
{
    public static readonly object Gate = new();
    public const string DefaultCollation = "SQL_Latin1_General_CP1_CI_AS";
    static string dir;
    static SqliteConnection catalog;
    static readonly Dictionary<long, Database> open = new();

    public static void Open(string folder)
    {
        dir = Path.GetFullPath(folder);
        Directory.CreateDirectory(dir);
        catalog = Connect("catalog.sqlite");
        Exec(catalog, "CREATE TABLE IF NOT EXISTS databases (id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE, collation TEXT NOT NULL)");
        if (Find("master") == null) CreateDatabase("master", DefaultCollation);
    }

    static SqliteConnection Connect(string file)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(dir, file), Pooling = false }.ToString());
        c.Open();
        return c;
    }

    public static int Exec(SqliteConnection c, string sql, params object[] args)
    {
        using var cmd = Cmd(c, sql, args);
        return cmd.ExecuteNonQuery();
    }

    public static SqliteCommand Cmd(SqliteConnection c, string sql, params object[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
        return cmd;
    }

    public static List<object[]> Query(SqliteConnection c, string sql, params object[] args)
    {
        using var cmd = Cmd(c, sql, args);
        using var r = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (r.Read())
        {
            var row = new object[r.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    public static Database Find(string name)
    {
        var row = Query(catalog, "SELECT id, name, collation FROM databases WHERE name = $0", name).FirstOrDefault();
        if (row == null) return null;
        long id = (long)row[0];
        if (!open.TryGetValue(id, out var db)) open[id] = db = new Database(id, Connect($"db{id}.sqlite"));
        db.Name = (string)row[1]; db.Collation = (string)row[2];
        return db;
    }

    public static List<string> Databases() => Query(catalog, "SELECT name FROM databases ORDER BY id").Select(r => (string)r[0]).ToList();

    public static void CreateDatabase(string name, string collation)
    {
        if (Find(name) != null) throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
        Exec(catalog, "INSERT INTO databases (name, collation) VALUES ($0, $1)", name, collation);
        Exec(Find(name).Conn, "CREATE TABLE IF NOT EXISTS __columns (tbl TEXT NOT NULL COLLATE NOCASE, ord INTEGER NOT NULL, " +
            "name TEXT NOT NULL, type TEXT NOT NULL, nullable INTEGER NOT NULL, ident INTEGER)");
    }

    public static Database Require(string name) => Find(name)
        ?? throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");

    public static void SetCollation(string name, string collation)
    {
        Exec(catalog, "UPDATE databases SET collation = $1 WHERE name = $0", Require(name).Name, collation);
        Find(name);
    }
}

/// <summary>One database: its SQLite connection and its tables.</summary>
sealed class Database
{
    public readonly long Id; public readonly SqliteConnection Conn;
    /// <summary>
    /// UserAccess lives only on this in-memory object and is never written to the catalog, unlike
    /// SQL Server, which keeps a database's user-access setting with the database.
    /// </summary>
    public string Name, Collation, UserAccess = "MULTI_USER";
    public Database(long id, SqliteConnection conn) { Id = id; Conn = conn; }

    public bool CaseInsensitive => !Collation.Contains("_CS");
    static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    public List<string> Tables() => Store.Query(Conn, "SELECT name FROM sqlite_master WHERE type = 'table' AND name <> '__columns' ORDER BY rowid")
        .Select(r => (string)r[0]).ToList();

    /// <summary>The stored name of a table (names match case-insensitively), or null.</summary>
    public string FindTable(string name) => Tables().FirstOrDefault(t => t.Equals(name, StringComparison.OrdinalIgnoreCase));

    public long? ObjectId(string name) => (long?)Store.Query(Conn, "SELECT rowid FROM sqlite_master WHERE type = 'table' AND name = $0 COLLATE NOCASE AND name <> '__columns'", name)
        .FirstOrDefault()?[0];

    /// <summary>
    /// Table names match here without regard to case in every database, even one whose collation
    /// contains _CS. In SQL Server, object names in such a database compare case-sensitively.
    /// </summary>
    public string RequireTable(string name) => FindTable(name) ?? throw new SqlError(208, $"Invalid object name '{name}'.");

    public List<Col> Columns(string table) => Store.Query(Conn, "SELECT name, type, nullable, ident FROM __columns WHERE tbl = $0 ORDER BY ord", table)
        .Select(r => new Col((string)r[0], SqlType.Parse((string)r[1])) { Nullable = (long)r[2] != 0, Identity = r[3] != null }).ToList();

    public void CreateTable(string name, List<Col> cols)
    {
        if (FindTable(name) != null) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        if (cols.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } dup)
            throw new SqlError(2705, $"Column names in each table must be unique. Column name '{dup.Key}' in table '{name}' is specified more than once.");
        Store.Exec(Conn, $"CREATE TABLE {Q(name)} ({string.Join(", ", cols.Select(c => Q(c.Name)))})");
        for (int i = 0; i < cols.Count; i++) AddMeta(name, i + 1, cols[i]);
    }

    void AddMeta(string table, int ord, Col c) =>
        Store.Exec(Conn, "INSERT INTO __columns VALUES ($0, $1, $2, $3, $4, $5)", table, ord, c.Name, c.Type.ToString(), c.Nullable ? 1 : 0, c.Identity ? 0 : null);

    public void DropTable(string name)
    {
        var t = FindTable(name) ?? throw new SqlError(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.");
        Store.Exec(Conn, $"DROP TABLE {Q(t)}");
        Store.Exec(Conn, "DELETE FROM __columns WHERE tbl = $0", t);
    }

    /// <summary>ALTER TABLE ADD; an identity column numbers the existing rows 1, 2, 3 in storage order.</summary>
    public void AddColumn(string name, Col c)
    {
        var t = RequireTable(name);
        var cols = Columns(t);
        if (cols.Any(x => x.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
            throw new SqlError(2705, $"Column names in each table must be unique. Column name '{c.Name}' in table '{t}' is specified more than once.");
        if (c.Identity && cols.Any(x => x.Identity))
            throw new SqlError(2744, $"Multiple identity columns specified for table '{t}'. Only one identity column per table is allowed.");
        long count = (long)Store.Query(Conn, $"SELECT COUNT(*) FROM {Q(t)}")[0][0];
        if (!c.Nullable && !c.Identity && count > 0)
            throw new SqlError(4901, $"ALTER TABLE only allows columns to be added that can contain nulls, or have a DEFAULT definition specified, or the column being added is an identity or timestamp column, or alternatively if none of the previous conditions are satisfied the table must be empty to allow addition of this column. Column '{c.Name}' cannot be added to non-empty table '{t}' because it does not satisfy these conditions.");
        Store.Exec(Conn, $"ALTER TABLE {Q(t)} ADD COLUMN {Q(c.Name)}");
        AddMeta(t, cols.Count + 1, c);
        if (c.Identity)
        {
            Store.Exec(Conn, $"UPDATE {Q(t)} SET {Q(c.Name)} = (SELECT COUNT(*) FROM {Q(t)} AS b WHERE b.rowid <= {Q(t)}.rowid)");
            Store.Exec(Conn, "UPDATE __columns SET ident = $1 WHERE tbl = $0 AND ident IS NOT NULL", t, count);
        }
    }

    public Rowset Scan(string name)
    {
        var t = RequireTable(name);
        var rs = new Rowset { Cols = Columns(t), RowIds = new() };
        foreach (var r in Store.Query(Conn, $"SELECT rowid, * FROM {Q(t)} ORDER BY rowid"))
        {
            rs.RowIds.Add((long)r[0]);
            rs.Rows.Add(rs.Cols.Select((c, i) => FromDb(c.Type, r[i + 1])).ToArray());
        }
        return rs;
    }

    /// <summary>INSERT of rows into the named columns.</summary>
    public int Insert(string name, List<string> names, List<object[]> rows)
    {
        var t = RequireTable(name);
        var cols = Columns(t);
        var targets = names.Select(n =>
            cols.FirstOrDefault(c => c.Name.Equals(n, StringComparison.OrdinalIgnoreCase)) ?? throw new SqlError(207, $"Invalid column name '{n}'.")).ToList();
        if (targets.FirstOrDefault(c => c.Identity) is { } id)
            throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{t}' when IDENTITY_INSERT is set to OFF.");
        var ident = cols.FirstOrDefault(c => c.Identity);
        long next = ident == null ? 0 : (long)Store.Query(Conn, "SELECT ident FROM __columns WHERE tbl = $0 AND ident IS NOT NULL", t)[0][0];
        foreach (var row in rows)
        {
            // Too few values and too many values both give error 110 in this stub. SQL Server
            // reports the case of more columns than values as error 109.
            if (row.Length != targets.Count)
                throw new SqlError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
            var values = new object[cols.Count];
            for (int i = 0; i < targets.Count; i++) values[cols.IndexOf(targets[i])] = targets[i].Type.Coerce(row[i]);
            if (ident != null) values[cols.IndexOf(ident)] = ++next;
            for (int i = 0; i < cols.Count; i++)
                if (values[i] == null && !cols[i].Nullable)
                    throw new SqlError(515, $"Cannot insert the value NULL into column '{cols[i].Name}', table '{Name}.dbo.{t}'; column does not allow nulls. INSERT fails.", 16);
            Store.Exec(Conn, $"INSERT INTO {Q(t)} VALUES ({string.Join(", ", values.Select((_, i) => "$" + i))})", values.Select(ToDb).ToArray());
        }
        if (ident != null) Store.Exec(Conn, "UPDATE __columns SET ident = $1 WHERE tbl = $0 AND ident IS NOT NULL", t, next);
        return rows.Count;
    }

    public void Delete(string name, IEnumerable<long> rowids)
    {
        var t = RequireTable(name);
        foreach (var id in rowids) Store.Exec(Conn, $"DELETE FROM {Q(t)} WHERE rowid = $0", id);
    }

    static object ToDb(object v) => v switch
    {
        decimal d => d.ToString(CultureInfo.InvariantCulture), DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        Guid g => g.ToString(), _ => v
    };

    static object FromDb(SqlType type, object v) => v == null ? null : type.Coerce(v is string s && type.Name == "uniqueidentifier" ? Guid.Parse(s) : v);
}
