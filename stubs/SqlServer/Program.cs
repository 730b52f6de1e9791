// Stand-in for SQL Server: the server program. Listens on 127.0.0.1 (port from --port or the
// SRS_SQL_PORT variable), one thread per client connection, and answers the TDS messages that
// System.Data.SqlClient sends: pre-login (encryption not supported), LOGIN7 with a SQL login,
// SQL batches, RPC sp_executesql, bulk load, attention.
// Usage: dotnet SqlServer.dll --port N --data FOLDER   (login: SRS_SQL_USER / SRS_SQL_PASSWORD,
// default sa / StandIn#1).
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace SqlServerStandIn;

static class Program
{
    public static readonly string User = Environment.GetEnvironmentVariable("SRS_SQL_USER") ?? "sa";
    public static readonly string Password = Environment.GetEnvironmentVariable("SRS_SQL_PASSWORD") ?? "StandIn#1";

    static int Main(string[] args)
    {
        string port = Environment.GetEnvironmentVariable("SRS_SQL_PORT"), data = "data";
        for (int i = 0; i < args.Length; i += 2)
        {
            if (i + 1 < args.Length && args[i] == "--port") port = args[i + 1];
            else if (i + 1 < args.Length && args[i] == "--data") data = args[i + 1];
            else port = null;
        }
        if (!int.TryParse(port, out int p))
        {
            Console.Error.WriteLine("usage: SqlServer --port N [--data FOLDER]   (or the port in SRS_SQL_PORT)");
            return 2;
        }
        Store.Open(data);
        // Stopping the server (SIGTERM, Ctrl+C) is its normal end: exit 0.
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; Environment.Exit(0); });
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; Environment.Exit(0); });
        var listener = new TcpListener(IPAddress.Loopback, p);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{p}, data in {Path.GetFullPath(data)}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Connection(client).Run()) { IsBackground = true }.Start();
        }
    }
}

sealed class Connection
{
    readonly TcpClient client; readonly NetworkStream ns;
    readonly Session s = new();
    int packetSize = 4096; string loginDb;

    public Connection(TcpClient c) { client = c; ns = c.GetStream(); }

    public void Run()
    {
        try
        {
            using (client)
                while (Read(out byte type, out byte status, out byte[] msg) && Handle(type, status, msg)) { }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
    }

    bool Read(out byte type, out byte status, out byte[] msg)
    {
        var ms = new MemoryStream();
        type = status = 0; msg = null;
        var h = new byte[8];
        for (bool first = true; ; first = false)
        {
            if (!Fill(h)) return false;
            if (first) { type = h[0]; status = h[1]; }
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(body)) return false;
            ms.Write(body);
            if ((h[1] & 1) != 0) break;
        }
        msg = ms.ToArray();
        return true;
    }

    bool Fill(byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = ns.Read(b, n, b.Length - n)) == 0) return false;
        return true;
    }

    void Send(TdsWriter w)
    {
        var d = w.S.ToArray();
        int max = packetSize - 8, id = 1;
        for (int o = 0; ; o += max)
        {
            int n = Math.Min(max, d.Length - o);
            bool last = o + n >= d.Length;
            ns.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x33, (byte)id++, 0 });
            ns.Write(d, o, n);
            if (last) return;
        }
    }

    bool Handle(byte type, byte status, byte[] msg)
    {
        // On the reset-connection flags SQL Server resets the whole session, but here only
        // FMTONLY, a pending bulk load and the current database are put back.
        if ((status & 0x18) != 0 && loginDb != null)
        {
            s.FmtOnly = false; s.PendingBulk = null;
            lock (Store.Gate) s.Db = Store.Find(loginDb) ?? s.Db;
        }
        switch (type)
        {
            case 0x12: Send(PreLogin()); return true;
            case 0x10: return Login(msg);
            case 0x01:
                int h = BitConverter.ToInt32(msg, 0);
                string sql = Encoding.Unicode.GetString(msg, h, msg.Length - h);
                Execute(() => s.Run(sql, null), false);
                return true;
            case 0x03: Rpc(msg); return true;
            case 0x07: Bulk(msg); return true;
            case 0x06: var w = new TdsWriter(); w.Done(0xFD, 0x20, null); Send(w); return true;
            default:
                Execute(() => throw new SqlError(40000, $"The stand-in does not support TDS message type 0x{type:X2}."), false);
                return true;
        }
    }

    static TdsWriter PreLogin()
    {
        // VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS (off).
        byte[][] opts = { new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        var w = new TdsWriter();
        int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++)
        {
            w.B((byte)i); w.B((byte)(off >> 8)); w.B((byte)off); w.B(0); w.B((byte)opts[i].Length);
            off += opts[i].Length;
        }
        w.B(0xFF);
        foreach (var o in opts) w.Bytes(o);
        return w;
    }

    bool Login(byte[] d)
    {
        int U(int at) => BitConverter.ToUInt16(d, at);
        string Str(int at) => Encoding.Unicode.GetString(d, U(at), U(at + 2) * 2);
        var pw = d.AsSpan(U(44), U(46) * 2).ToArray();
        for (int i = 0; i < pw.Length; i++) { int b = pw[i] ^ 0xA5; pw[i] = (byte)((b >> 4) | (b << 4)); }
        packetSize = Math.Clamp(BitConverter.ToInt32(d, 8), 512, 32767);
        string user = Str(40), dbName = Str(68);
        var w = new TdsWriter();
        Database db;
        lock (Store.Gate) db = Store.Find(dbName == "" ? "master" : dbName);
        // A login that asks for integrated (Windows) security always fails here, as does any login
        // other than the one SQL login in Program, whereas SQL Server can accept integrated
        // security.
        if ((d[25] & 0x80) != 0 || user != Program.User || Encoding.Unicode.GetString(pw) != Program.Password || db == null)
        {
            if (db == null && user == Program.User)
                w.Message(true, 4060, $"Cannot open database \"{dbName}\" requested by the login. The login failed.", 11, Session.ServerName);
            w.Message(true, 18456, $"Login failed for user '{user}'.", 14, Session.ServerName);
            w.Done(0xFD, 2, null);
            Send(w);
            return false;
        }
        s.Db = db; loginDb = db.Name;
        w.EnvChange(1, db.Name, "master");
        w.Message(false, 5701, $"Changed database context to '{db.Name}'.", 0, Session.ServerName);
        w.B(0xE3); w.U16(8); w.B(7); w.B(5); w.Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); w.B(0);
        w.EnvChange(2, "us_english", "");
        w.Message(false, 5703, "Changed language setting to us_english.", 0, Session.ServerName);
        var ack = new TdsWriter();
        ack.B(1); ack.Bytes(new[] { d[7], d[6], d[5], d[4] }); ack.BVarChar("SQL Server stand-in"); ack.Bytes(new byte[] { 11, 0, 0x0C, 0x38 });
        w.B(0xAD); w.U16((int)ack.S.Length); w.Bytes(ack.S.ToArray());
        w.EnvChange(4, packetSize.ToString(), packetSize.ToString());
        w.Done(0xFD, 0, null);
        Send(w);
        return true;
    }

    /// <summary>RPC: sp_executesql (proc id 10 or by name) with typed parameters.</summary>
    void Rpc(byte[] msg)
    {
        Execute(() =>
        {
            var r = new TdsReader(msg, BitConverter.ToInt32(msg, 0));
            int n = r.U16();
            string proc = n == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Chars(n);
            r.U16();
            var ps = new List<(string Name, SqlType T, object V)>();
            while (!r.End && r.D[r.P] is not (0x80 or 0xFF))
            {
                string name = r.BVarChar(); r.B();
                var t = SqlType.ReadInfo(r);
                ps.Add((name, t, t.ReadValue(r)));
            }
            // Only sp_executesql runs here; any other procedure, including the other special
            // procedure ids, gets error 2812, where SQL Server would run it.
            if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");
            var vars = new Dictionary<string, (SqlType, object)>(StringComparer.OrdinalIgnoreCase);
            // The second parameter, the declaration list, is skipped, so each variable takes its
            // type from the parameter's own TDS type info rather than from the declarations as in
            // SQL Server.
            foreach (var p in ps.Skip(2)) vars[p.Name] = (p.T, p.V);
            s.Run(ps.Count > 0 ? ps[0].V as string : null, vars);
        }, true);
    }

    /// <summary>Bulk load message after "insert bulk": COLMETADATA, ROW tokens, DONE.</summary>
    void Bulk(byte[] msg)
    {
        Execute(() =>
        {
            var table = s.PendingBulk ?? throw new SqlError(4804, "While reading current row from host, a premature end-of-message was encountered--an incoming data stream was interrupted when the server expected to see more data.");
            s.PendingBulk = null;
            var r = new TdsReader(msg);
            if (r.B() != 0x81) throw new SqlError(4804, "The bulk data stream does not start with column metadata.");
            var cols = new List<Col>();
            for (int n = r.U16(); n > 0; n--) { r.I32(); r.U16(); var t = SqlType.ReadInfo(r); cols.Add(new Col(r.BVarChar(), t)); }
            var rows = new List<object[]>();
            while (!r.End && r.B() == 0xD1) rows.Add(cols.Select(c => c.Type.ReadValue(r)).ToArray());
            s.Done(s.Target(table, out var db).Insert(table[^1], cols.Select(c => c.Name).ToList(), rows), 0xF0);
        }, false);
    }

    void Execute(Action body, bool rpc)
    {
        var w = new TdsWriter();
        s.Out = w; s.DoneToken = rpc ? (byte)0xFF : (byte)0xFD;
        int status = 0;
        // Every statement of every connection runs under the one Store.Gate lock, so unlike SQL
        // Server no two batches ever run at the same time.
        try { lock (Store.Gate) body(); }
        catch (SqlError e) { w.Message(true, e.Number, e.Message, e.Class, Session.ServerName); status = 2; }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            w.Message(true, 50000, "SQL Server stand-in: " + e.Message, 16, Session.ServerName); status = 2;
        }
        if (rpc) { w.B(0x79); w.I32(0); w.Done(0xFE, status, null); }
        else w.Done(0xFD, status, null);
        Send(w);
    }
}
