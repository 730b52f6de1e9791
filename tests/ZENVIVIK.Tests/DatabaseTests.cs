using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using CrystalDecisions.CrystalReports.Engine;
using Xunit;
using ZENVIVIK;
using Db = SqlServerStandIn;

// The report database, its log and the report tables, against the SQL Server stand-in.
public class DatabaseTests
{
    /// <summary>
    /// Computed once, when the class is first used. It matches the library's own date only while
    /// both run on the same local day.
    /// </summary>
    private static readonly string Today = DateTime.Now.ToString("yyyyMMdd");

    // A report database prepared by the library for a new host database; returns its name.
    private static string NewReportDatabase(out string connection)
    {
        string host = Db.CreateHostDatabase("SQL_Latin1_General_CP1_CI_AS");
        string reports = Db.NewName("Reports");
        // No collation argument is passed here. The connection string returned is expected to be
        // non-empty and to open the report database.
        connection = SRS_DB_Manager.CheckIfTheDBExist(Db.Server, host, Db.User, Db.Password, false, reports);
        return reports;
    }

    private static void Log(string database, string op, string guid, string date, string debug)
    {
        // Values travel as parameters, so an operator such as O'Neil reaches the table with its
        // apostrophe unchanged.
        Db.Execute(database, "INSERT INTO [dbo].[SRS_ReportLog] ([Operator], [TableGUID], [ReportDate], [Debug]) VALUES (@o, @g, @d, @f)",
            "@o", op, "@g", guid, "@d", date, "@f", debug);
    }

    private static void CreateTables(string database, params string[] names)
    {
        foreach (string name in names)
        {
            // The name sits inside one pair of brackets, so a name such as "Sales.2024" stays a
            // single identifier rather than a schema and a table.
            Db.Execute(database, "CREATE TABLE [dbo].[" + name + "] ([Value] nvarchar(10) NULL)");
        }
    }

    private static List<string> LoggedGuids(string database)
    {
        List<string> guids = new List<string>();
        // ORDER BY TableGUID gives a fixed order, which the expected arrays in the cleanup test
        // rely on.
        foreach (object[] row in Db.Rows(database, "SELECT [TableGUID] FROM [dbo].[SRS_ReportLog] ORDER BY [TableGUID]"))
        {
            guids.Add((string)row[0]);
        }
        return guids;
    }

    [Fact]
    public void CheckIfTheDBExist_CreatesTheReportDatabaseOnceWithTheLogTableAndTheHostCollation()
    {
        string host = Db.CreateHostDatabase("Latin1_General_CS_AS");
        Db.Execute(host, "CREATE TABLE [dbo].[SRSReportLog] ([Operator] nvarchar(20) NULL)");
        string reports = Db.NewName("Reports");

        string connection = SRS_DB_Manager.CheckIfTheDBExist(Db.Server, host, Db.User, Db.Password, false, reports, "Latin1_General_CI_AS");

        using (SqlConnection opened = new SqlConnection(connection))
        {
            opened.Open();
            Assert.Equal(reports, new SqlCommand("SELECT DB_NAME()", opened).ExecuteScalar());
        }
        Assert.True(SRS_DB_Manager.CheckIfTableexist("SRS_ReportLog", connection));
        Assert.False(SRS_DB_Manager.CheckIfTableexist("SRSReportLog", Db.ConnectionString(host)));
        Assert.Equal("Latin1_General_CS_AS", Db.Scalar("master", "SELECT DATABASEPROPERTYEX(@n, 'Collation')", "@n", reports));
        // A second call with the same arguments must return the same connection string, so the
        // database is only made once.
        Assert.Equal(connection, SRS_DB_Manager.CheckIfTheDBExist(Db.Server, host, Db.User, Db.Password, false, reports, "Latin1_General_CI_AS"));
    }

    [Fact]
    public void CheckIfTheDBExist_RefusesABadCollationAndANameReadBackDifferently()
    {
        string host = Db.CreateHostDatabase("SQL_Latin1_General_CP1_CI_AS");
        string refused = Db.NewName("Refused");
        // A collation with a space is refused before anything is created, as the zero count on the
        // next line checks.
        Assert.Throws<ArgumentException>(() => SRS_DB_Manager.CheckIfTheDBExist(Db.Server, host, Db.User, Db.Password, false, refused, "a b"));
        Assert.Equal(0, Db.Scalar("master", "SELECT COUNT(*) FROM sys.databases WHERE name = @n", "@n", refused));

        // The server matches names case-insensitively; the library compares them exactly.
        string reports = NewReportDatabase(out string connection);
        Assert.NotEqual("", connection);
        Assert.Equal("", SRS_DB_Manager.CheckIfTheDBExist(Db.Server, host, Db.User, Db.Password, false, reports.ToUpperInvariant()));

        // An unknown host database has no collation to give: the change fails, and the report
        // database is open to every session again.
        Assert.Throws<Exception>(() => SRS_DB_Manager.CheckSqlCollations(Db.NewName("Missing"), reports, Db.ConnectionString("master")));
        Assert.Equal("MULTI_USER", Db.Scalar("master", "SELECT DATABASEPROPERTYEX(@n, 'UserAccess')", "@n", reports));
    }

    [Fact]
    public void CheckIfTableexist_LooksTheWholeNameUp()
    {
        string reports = NewReportDatabase(out string connection);
        // The dot is there so that a lookup splitting at it would wrongly find "Sales"; only the
        // whole name may match.
        CreateTables(reports, "Sales.2024");

        Assert.True(SRS_DB_Manager.CheckIfTableexist("Sales.2024", connection));
        Assert.False(SRS_DB_Manager.CheckIfTableexist("Sales", connection));
    }

    [Fact]
    public void DropReportTables_DropsOnlyThatGuidsTablesAndLogRow()
    {
        string reports = NewReportDatabase(out string connection);
        string g1 = Guid.NewGuid().ToString(), g2 = Guid.NewGuid().ToString();
        // g1 owns two tables and g2 one. After the drop, only g2's table and log row may remain.
        CreateTables(reports, g1 + "_Orders", g1 + "_Lines", g2 + "_Orders");
        Log(reports, "ADMIN", g1, Today, "N");
        Log(reports, "ADMIN", g2, Today, "N");

        SRS_DB_Manager.DropReportTables(g1, Db.Server, reports, Db.User, Db.Password, false);

        Assert.Empty(Db.Tables(reports, g1));
        Assert.Equal(new[] { g2 + "_Orders" }, Db.Tables(reports, g2));
        Assert.Equal(new[] { g2 }, LoggedGuids(reports));
    }

    [Fact]
    public void CleanUpTables_DropsTheOperatorsExpiredRunsOnly()
    {
        string reports = NewReportDatabase(out string connection);
        // The one-letter prefixes b to e fix the GUID order under ORDER BY, which the expected
        // arrays below depend on.
        string expired = "b" + Guid.NewGuid(), today = "c" + Guid.NewGuid(),
            debug = "d" + Guid.NewGuid(), other = "e" + Guid.NewGuid();
        CreateTables(reports, expired + "_T", today + "_T", debug + "_T", other + "_T");
        // Of the four runs, only O'Neil's from yesterday with debug "N" is expected to go. Today's
        // run, the old debug "Y" run and another operator's old run all stay.
        Log(reports, "O'Neil", expired, DateTime.Now.AddDays(-1).ToString("yyyyMMdd"), "N");
        Log(reports, "O'Neil", today, Today, "N");
        Log(reports, "O'Neil", debug, "20200131", "Y");
        Log(reports, "OTHER", other, "20200131", "N");

        SRS_DB_Manager.CleanUpTables("O'Neil", Db.Server, reports, Db.User, Db.Password, false);

        // Cleanup may finish after CleanUpTables returns, so the log is polled for up to 20
        // seconds until at most three rows are left.
        Stopwatch waited = Stopwatch.StartNew();
        while (LoggedGuids(reports).Count > 3 && waited.Elapsed < TimeSpan.FromSeconds(20))
        {
            Thread.Sleep(100);
        }
        Assert.Equal(new[] { today, debug, other }, LoggedGuids(reports));
        Assert.Empty(Db.Tables(reports, expired));
        Assert.Equal(new[] { today + "_T", debug + "_T", other + "_T", "SRS_ReportLog" }, Db.Tables(reports, ""));
    }

    [Fact]
    public void LoggingConstructor_LogsOperatorGuidDateAndDebugFlag()
    {
        string reports = NewReportDatabase(out string connection);
        ReportDocument doc = new ReportDocument();
        // The path is resolved from the current directory, so the Data folder must be copied
        // beside the test output.
        doc.Load(Path.GetFullPath(Path.Combine("Data", "Database", "empty.rpt")));
        string run = Guid.NewGuid().ToString(), debugRun = Guid.NewGuid().ToString();

        new SRS_SQL_Utilities(ref doc, connection, "report.xml", run, "O'Brien");
        // PrintDebug is static and shared. It is set only around the second run, which should log
        // "Y", and reset in finally so later tests see false.
        clsDebug.PrintDebug = true;
        try
        {
            new SRS_SQL_Utilities(ref doc, connection, "report.xml", debugRun, "ADMIN");
        }
        finally
        {
            clsDebug.PrintDebug = false;
        }
        // A log that cannot be written (no log table there) does not fail the report.
        new SRS_SQL_Utilities(ref doc, Db.ConnectionString(Db.CreateHostDatabase("Latin1_General_CI_AS")), "report.xml", run, "ADMIN");

        // Assert.Single also shows that the third constructor call, which reuses the same GUID
        // against another database, added no row here.
        List<object[]> rows = Db.Rows(reports, "SELECT [Operator], [ReportDate], [Debug] FROM [dbo].[SRS_ReportLog] WHERE [TableGUID] = @g", "@g", run);
        Assert.Equal(new object[] { "O'Brien", Today, "N" }, Assert.Single(rows));
        Assert.Equal("Y", Db.Scalar(reports, "SELECT [Debug] FROM [dbo].[SRS_ReportLog] WHERE [TableGUID] = @g", "@g", debugRun));
    }

    [Fact]
    public void CreateSQLTablesFromXSD_ThenPeformSQLBulkCopy_LoadTheXmlTables()
    {
        string reports = NewReportDatabase(out string connection);
        string guid = Guid.NewGuid().ToString();
        // The folder is named from the GUID's first eight characters. It is deleted at the end
        // only when every assert before it passes.
        string folder = Path.Combine(Path.GetTempPath(), "srsdb" + guid.Substring(0, 8));
        Directory.CreateDirectory(folder);
        string xml = Path.Combine(folder, "report.xml"), xsd = Path.Combine(folder, "report.xsd");
        File.Copy(Path.Combine("Data", "Database", "report.xml"), xml);
        File.Copy(Path.Combine("Data", "Database", "report.xsd"), xsd);
        SRS_SQL_Utilities utilities = new SRS_SQL_Utilities(connection) { TableGUID = guid };

        // Naming "Notes" in the list is what makes that column nvarchar with length -1 (max),
        // while OrderNo stays nvarchar(4000).
        utilities.CreateSQLTablesFromXSD(xsd, new List<string> { "Notes" });

        Assert.Equal(new[] { guid + "_Lines", guid + "_Orders" }, Db.Tables(reports, guid));
        List<object[]> columns = Db.Rows(reports, "SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH FROM INFORMATION_SCHEMA.COLUMNS " +
            "WHERE TABLE_NAME = @t ORDER BY ORDINAL_POSITION", "@t", guid + "_Orders");
        Assert.Equal(new[] { "OrderNo|nvarchar|4000", "Amount|float|", "Qty|int|", "Notes|nvarchar|-1", "Internal_ID|int|" },
            columns.ConvertAll(c => string.Join("|", c)));

        // The document was written where the decimal character is ",", and is loaded there.
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // CurrentCulture is per thread, so it is restored in finally before xUnit reuses the
        // thread.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            utilities.PeformSQLBulkCopy(xml, xsd);
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }

        List<object[]> orders = Db.Rows(reports, "SELECT [OrderNo], [Amount], [Qty], [Notes], [Internal_ID] FROM [dbo].[" + guid + "_Orders] ORDER BY [Internal_ID]");
        // Replace(',', '.') keeps the check independent of culture: 1.5 joins as "1,5" under a
        // comma culture. The empty field is the second order's null Notes.
        Assert.Equal(new[] { "A1|1.5|2|first|1", "A2|0|3||2" }, orders.ConvertAll(r => string.Join("|", r).Replace(',', '.')));
        Assert.Equal(1, Db.Scalar(reports, "SELECT COUNT(*) FROM [dbo].[" + guid + "_Lines] WHERE [Item] = @i AND [Count] = @c", "@i", "x", "@c", 7L));
        // report.txt is expected beside the xml, with one line of record counts per table in load
        // order.
        Assert.Equal(new[] { "Orders records in table: 2", "Lines records in table: 1" }, File.ReadAllLines(Path.Combine(folder, "report.txt")));

        // A document without a decimal character keeps its points.
        XmlDocument document = new XmlDocument();
        document.Load(xml);
        XmlNode information = document.DocumentElement.SelectSingleNode("SystemInformation");
        information.ParentNode.RemoveChild(information);
        document.Save(xml);
        // A new TableGUID needs its tables created again before PeformSQLBulkCopy can load them.
        utilities.TableGUID = Guid.NewGuid().ToString();
        utilities.CreateSQLTablesFromXSD(xsd, new List<string> { "Notes" });
        utilities.PeformSQLBulkCopy(xml, xsd);
        Assert.Equal(1.5, Db.Scalar(reports, "SELECT [Amount] FROM [dbo].[" + utilities.TableGUID + "_Orders] WHERE [OrderNo] = @o", "@o", "A1"));

        // A table that cannot be loaded (here: never created) fails the load.
        utilities.TableGUID = Guid.NewGuid().ToString();
        // ThrowsAny accepts any exception type, since the failure may surface as any type.
        Assert.ThrowsAny<Exception>(() => utilities.PeformSQLBulkCopy(xml, xsd));
        Directory.Delete(folder, true);
    }
}
