/*
 * Checks how SRS_Setup_ODBC_DataSource and SRS_Setup_SQL_Datasource move a report and its
 * subreports from XML data onto SQL tables, by reading back each database's tables, logon
 * properties and table links. Each Run copies the XML and XSD into its own temp folder and loads
 * the report. It then has SRS_SQL_Utilities create and fill tables prefixed with the run's Guid in
 * one shared database, so runs never meet on table names. That database is made once, on the first
 * use of Connection. The helpers flatten tables and links into short strings, so each assertion
 * compares one readable list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using Xunit;
using ZENVIVIK;
using Db = SqlServerStandIn;
using Table = CrystalDecisions.ReportAppServer.DataDefModel.Table;

// sales.rpt (root table, *_Id fields, subreports Lines and Totals, one alias over 120 characters)
// repointed from its XML data to the SQL tables that SRS_SQL_Utilities makes and loads first,
// as the host does.
public class RepointingTests
{
    /// <summary>
    /// Over 120 characters, like the report's long alias. The ODBC setup replaces such an alias
    /// with a short key; the OLE DB setup keeps it.
    /// </summary>
    private const string LongAlias = "NotesThatTheCustomerServiceDeskWroteDownAboutThisOrderLineWhenTheCustomerCalledBackAfterTheGoodsHadBeenDeliveredToTheirWarehouse";
    /// <summary>
    /// Resolved against the current directory, so the Data\Repointing files must sit beside the
    /// test output.
    /// </summary>
    private static readonly string Data = Path.GetFullPath(Path.Combine("Data", "Repointing"));
    /// <summary>
    /// Lazy creates the database once per test process, and only when a test first needs it. The
    /// returned string is used everywhere as the connection string, and its InitialCatalog gives
    /// Catalog.
    /// </summary>
    private static readonly Lazy<string> Connection = new Lazy<string>(() => SRS_DB_Manager.CheckIfTheDBExist(
        Db.Server, Db.CreateHostDatabase("SQL_Latin1_General_CP1_CI_AS"), Db.User, Db.Password, false, Db.NewName("Reports")));
    private static string Catalog { get { return new SqlConnectionStringBuilder(Connection.Value).InitialCatalog; } }
    /// <summary>
    /// The logon every ODBC-repointed table should carry: the driver DLL, the ODBC connection
    /// string, user and password, joined by | in the order Logon produces them.
    /// </summary>
    private static string Odbc { get { return "crdb_odbc.dll|Driver={SQL Server};Server=" + Db.Server + ";Database=" + Catalog + "|" + Db.User + "|" + Db.Password; } }

    /// <summary>One report run: the XML and XSD in a folder of their own, the run logged and its SQL tables made and filled.</summary>
    private sealed class Run : IDisposable
    {
        /// <summary>
        /// Doc is a field rather than a property because the setup classes take the document by
        /// ref, and the reassigned document must be visible to the test.
        /// </summary>
        public ReportDocument Doc = new ReportDocument();
        /// <summary>
        /// Every SQL table of the run is named with this prefix, e.g. Orders becomes
        /// &lt;Guid&gt;_Orders. Folder uses a second, separate GUID.
        /// </summary>
        public readonly string Guid = System.Guid.NewGuid().ToString();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "srsrepoint" + System.Guid.NewGuid().ToString("N"));

        public Run(string report, bool rootTable = false)
        {
            Directory.CreateDirectory(Folder);
            // Xml points at the copy inside Folder, so files the setup writes beside the data,
            // such as Lines.txt, land in the run's own folder.
            File.Copy(Path.Combine(Data, "sales.xml"), Xml);
            File.Copy(Path.Combine(Data, "sales.xsd"), Path.Combine(Folder, "sales.xsd"));
            Doc.Load(Path.Combine(Data, report));
            // Tables are created from the XSD before the bulk copy, which loads rows into them.
            SRS_SQL_Utilities sql = new SRS_SQL_Utilities(ref Doc, Connection.Value, Xml, Guid, "ADMIN");
            sql.CreateSQLTablesFromXSD(Path.Combine(Folder, "sales.xsd"), new List<string>());
            sql.PeformSQLBulkCopy(Xml, Path.Combine(Folder, "sales.xsd"));
            if (rootTable)
            {
                // The XSD makes the root element the data set, not a table; this run has one.
                Db.Execute(Catalog, "CREATE TABLE [dbo].[" + Guid + "_SalesReport] ([SalesReport_Id] int NULL)");
            }
        }

        public string Xml { get { return Path.Combine(Folder, "sales.xml"); } }

        /// <summary>
        /// e.g. Sql("Orders") gives &lt;catalog&gt;.dbo.&lt;Guid&gt;_Orders, the qualified name a
        /// repointed Orders table should show.
        /// </summary>
        public string Sql(string table) { return Catalog + ".dbo." + Guid + "_" + table; }

        public SRS_Setup_ODBC_DataSource Odbc(string connection)
        {
            // This is the short constructor; the connection argument comes first, so a test can
            // pass an empty string to make the setup fail.
            return new SRS_Setup_ODBC_DataSource(connection, ref Doc, Xml, Guid, "", "", Connection.Value);
        }

        /// <summary>
        /// Only the folder is deleted; the run's SQL tables stay in the shared database.
        /// </summary>
        public void Dispose() { Directory.Delete(Folder, true); }
    }

    private static Database Main(ReportDocument doc) { return doc.ReportClientDocument.DatabaseController.Database; }

    private static Database Sub(ReportDocument doc, string name) { return doc.ReportClientDocument.SubreportController.GetSubreportDatabase(name); }

    private static IEnumerable<Table> AllTables(ReportDocument doc)
    {
        // Main report first, then each subreport in document order; the assertions on
        // QualifiedName order depend on this.
        return Main(doc).Tables.Concat(doc.Subreports.SelectMany(s => Sub(doc, s.Name).Tables));
    }

    // "alias=qualified name" of each table; "Source.fields>Target.fields join" of each link.
    private static IEnumerable<string> Tables(Database db) { return db.Tables.Select(t => t.Alias + "=" + t.QualifiedName); }

    private static IEnumerable<string> Links(Database db)
    {
        // The join type is the enum name without its crTableJoinType prefix, e.g.
        // crTableJoinTypeLeftOuterJoin gives LeftOuterJoin. A link over several fields joins their
        // names with +.
        return db.TableLinks.Select(l => l.SourceTableAlias + "." + string.Join("+", l.SourceFieldNames) + ">" +
            l.TargetTableAlias + "." + string.Join("+", l.TargetFieldNames) + " " + l.JoinType.ToString().Substring("crTableJoinType".Length));
    }

    private static string Dump(Database db)
    {
        // Besides alias and qualified name, this also takes the table name, the driver DLL and
        // every link, so comparing two dumps shows whether a database changed at all.
        return string.Join(";", db.Tables.Select(t => t.Alias + "=" + t.Name + "@" + t.QualifiedName + "/" +
            t.ConnectionInfo.Attributes.get_StringValue("Database DLL")).Concat(Links(db)));
    }

    private static string Dump(ReportDocument doc)
    {
        // The main database comes first, then each subreport's database, separated by |.
        return string.Join("|", new[] { Main(doc) }.Concat(doc.Subreports.Select(s => Sub(doc, s.Name))).Select(Dump));
    }

    // Driver, logon properties and login of a table.
    private static string Logon(Table t, params string[] properties)
    {
        PropertyBag logon = (PropertyBag)t.ConnectionInfo.Attributes["QE_LogonProperties"];
        // e.g. Logon(t, "Connection String") yields driver|connection string|user|password, the
        // same shape as Odbc.
        return string.Join("|", new[] { t.ConnectionInfo.Attributes.get_StringValue("Database DLL") }
            .Concat(properties.Select(logon.get_StringValue)).Concat(new[] { t.ConnectionInfo.UserName, t.ConnectionInfo.Password }));
    }

    private static XmlNode Xml(string text)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(text);
        // The root element is returned because the xn properties of the setup class are assigned a
        // node.
        return doc.DocumentElement;
    }

    // A link as SRS_Serialize_Table_Links_To_XML writes it.
    private static string Link(string source, string sourceField, string target, string targetField, string join)
    {
        // Field order follows the serializer's output; the join value keeps its crTableJoinType
        // prefix, as the enum name has it.
        return "<TableLink><TargetTableAlias>" + target + "</TargetTableAlias><TargetFields><TargetField>" + targetField +
            "</TargetField></TargetFields><SourceTableAlias>" + source + "</SourceTableAlias><SourceFields><SourceField>" + sourceField +
            "</SourceField></SourceFields><JoinType>crTableJoinType" + join + "</JoinType></TableLink>";
    }

    [Fact]
    public void SetupReportODBCDataSource_ShortThenLongConstructor()
    {
        using (Run run = new Run("sales.rpt"))
        {
            string before = Dump(run.Doc);
            // With an empty connection string the setup throws InvalidProgramException, and the
            // report must be left exactly as it was loaded.
            Assert.Throws<InvalidProgramException>(() => run.Odbc("").SetupReportODBCDataSource());
            Assert.Equal(before, Dump(run.Doc));

            run.Odbc(Connection.Value).SetupReportODBCDataSource();

            // No SQL table for the root element: the root table leaves the report and Totals.
            Assert.Equal(new[] { "Orders=" + run.Sql("Orders"), "Customer=" + run.Sql("Customer") }, Tables(Main(run.Doc)));
            // Totals ends up with the same two tables as the main report.
            Assert.Equal(Tables(Main(run.Doc)), Tables(Sub(run.Doc, "Totals")));
            // In the report, the second table of Lines carries the long alias. Afterwards it
            // carries a key of 26 lowercase hex digits followed by _Note_, and Lines.txt holds one
            // line mapping that key back to the long alias.
            string key = Sub(run.Doc, "Lines").Tables[1].Alias;
            Assert.Matches("^[0-9a-f]{26}_Note_$", key);
            Assert.Equal(new[] { "Line=" + run.Sql("Line"), key + "=" + run.Sql("Note") }, Tables(Sub(run.Doc, "Lines")));
            Assert.Equal(key + ":" + LongAlias, File.ReadAllText(Path.Combine(run.Folder, "Lines.txt")).Trim());
            // Every table in the main report and the subreports uses the ODBC driver and the same
            // login.
            Assert.All(AllTables(run.Doc), t => Assert.Equal(Odbc, Logon(t, "Connection String")));
            // Links rebuilt on *_Id fields, else on Internal_ID.
            Assert.Equal(new[] { "Orders.Customer_Id>Customer.Customer_Id OuterJoin" }, Links(Main(run.Doc)));
            Assert.Equal(new[] { "Line.Line_Id>" + key + ".Line_Id EqualJoin" }, Links(Sub(run.Doc, "Lines")));
            // Totals keeps its LeftOuterJoin, now on Internal_ID, while the main report's link
            // becomes an OuterJoin on Customer_Id.
            Assert.Equal(new[] { "Orders.Internal_ID>Customer.Internal_ID LeftOuterJoin" }, Links(Sub(run.Doc, "Totals")));
        }

        // The root element's SQL table exists this time; the remove list names Customer.
        using (Run run = new Run("sales.rpt", rootTable: true))
        {
            // The long constructor; the last three arguments ask for the cover sheet, no theme and
            // paper size 2.
            SRS_Setup_ODBC_DataSource odbc = new SRS_Setup_ODBC_DataSource(Connection.Value, ref run.Doc, run.Xml, run.Guid, "", "",
                Connection.Value, new sysproreportingservices.sysproreportingservices(), true, null, 2);
            // Main report and subreports each get their own remove list; here the subreport entry
            // is in lower case.
            odbc.xnRemoveTableLinks = Xml("<Remove><MainReport><TableName>Customer</TableName></MainReport><SubReport><TableName>customer</TableName></SubReport></Remove>");
            odbc.SetupReportODBCDataSource();

            // The root table now exists in SQL, so it stays and comes first in both the main
            // report and Totals.
            Assert.Equal("SalesReport=" + run.Sql("SalesReport"), Tables(Main(run.Doc)).First());
            Assert.Equal("SalesReport=" + run.Sql("SalesReport"), Tables(Sub(run.Doc, "Totals")).First());
            // Its link to Orders joins Internal_ID to Orders_Id in the main report but
            // SalesReport_Id to SalesReport_Id in Totals.
            Assert.Equal(new[] { "SalesReport.Internal_ID>Orders.Orders_Id OuterJoin" }, Links(Main(run.Doc)));
            Assert.Equal(new[] { "SalesReport.SalesReport_Id>Orders.SalesReport_Id EqualJoin" }, Links(Sub(run.Doc, "Totals")));
        }
    }

    [Fact]
    public void SetupReportODBCDataSource_ConfiguredLinksReplaceTheRebuiltOnes()
    {
        using (Run run = new Run("sales.rpt"))
        {
            SRS_Setup_ODBC_DataSource odbc = run.Odbc(Connection.Value);
            // A configured link may name the long alias as the user knows it.
            odbc.xnTableLinks = Xml("<TableJoins><MainReport><TableLinks>" + Link("Orders", "OrderNo", "Customer", "Name", "LeftOuterJoin") +
                "</TableLinks></MainReport><SubReports><SubReport Name='Lines'><TableLinks>" + Link("Line", "Item", LongAlias, "Item", "RightOuterJoin") +
                "</TableLinks></SubReport></SubReports></TableJoins>");
            // A subreport's configured links are found by its Name attribute. Lines names the long
            // alias, and the link comes out on the short key that the table carries after the
            // repoint.
            odbc.SetupReportODBCDataSource();

            string key = Sub(run.Doc, "Lines").Tables[1].Alias;
            Assert.Equal(new[] { "Orders.OrderNo>Customer.Name LeftOuterJoin" }, Links(Main(run.Doc)));
            Assert.Equal(new[] { "Line.Item>" + key + ".Item RightOuterJoin" }, Links(Sub(run.Doc, "Lines")));
            // A subreport that the configuration does not name gets rebuilt links.
            Assert.Equal(new[] { "Orders.Internal_ID>Customer.Internal_ID LeftOuterJoin" }, Links(Sub(run.Doc, "Totals")));
        }

        // A configuration with no main-report links leaves the main report its rebuilt ones.
        using (Run run = new Run("sales.rpt"))
        {
            SRS_Setup_ODBC_DataSource odbc = run.Odbc(Connection.Value);
            // With no MainReport element, the main report keeps the links rebuilt on its *_Id
            // fields.
            odbc.xnTableLinks = Xml("<TableJoins><SubReports /></TableJoins>");
            odbc.SetupReportODBCDataSource();

            Assert.Equal(new[] { "Orders.Customer_Id>Customer.Customer_Id OuterJoin" }, Links(Main(run.Doc)));
        }
    }

    [Fact]
    public void SetupDocumentODBCDataSource_TracesEachStep()
    {
        using (Run run = new Run("sales.rpt"))
        using (StringWriter trace = new StringWriter())
        {
            SRS_Setup_ODBC_DataSource odbc = run.Odbc(Connection.Value);
            // With this flag set, each step writes a "ZENVIVIK: <step> elapsed time in ms:<n>"
            // line to Trace, which the regex below collects.
            odbc.WriteTraceTimes = true;
            // Links configured for no table: every link is rebuilt.
            odbc.xnTableLinks = Xml("<TableJoins />");
            TextWriterTraceListener listener = new TextWriterTraceListener(trace);
            // Trace.Listeners is process-wide; removing the listener in finally stops it from
            // capturing later output or keeping the disposed writer.
            Trace.Listeners.Add(listener);
            try
            {
                odbc.SetupDocumentODBCDataSource();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            // Order: the main report's Orders and Customer, Lines' Line and Note, then Totals'
            // Orders and Customer.
            Assert.Equal(new[] { run.Sql("Orders"), run.Sql("Customer"), run.Sql("Line"), run.Sql("Note"), run.Sql("Orders"), run.Sql("Customer") },
                AllTables(run.Doc).Select(t => t.QualifiedName));
            Assert.Equal(new[] { "Line.Line_Id>" + Sub(run.Doc, "Lines").Tables[1].Alias + ".Line_Id EqualJoin" }, Links(Sub(run.Doc, "Lines")));
            // The step names must appear in this order. e.g. "ZENVIVIK: VerifyDatabase elapsed
            // time in ms:12" contributes VerifyDatabase.
            Assert.Equal(new[] { "GetConnStringBuilder", "GetRootTableName", "SetupSubreportDataSourceDocuments", "SetupMainReportDB", "VerifyDatabase" },
                Regex.Matches(trace.ToString(), @"ZENVIVIK: (\w+) elapsed time in ms:\d+").Cast<Match>().Select(m => m.Groups[1].Value));
        }
    }

    [Fact]
    public void SetupDocumentODBCDataSourceSql_MovesOnlyDocumentSubreports()
    {
        using (Run run = new Run("documents.rpt"))
        {
            // Other is dumped before the setup so the test can show that this subreport is left
            // untouched.
            string other = Dump(Sub(run.Doc, "Other"));

            // The main report and the Document subreport both move to the documents_document table
            // with the ODBC logon.
            run.Odbc(Connection.Value).SetupDocumentODBCDataSourceSql();

            Assert.Equal(new[] { "documents_document=" + run.Sql("documents_document") }, Tables(Main(run.Doc)));
            Assert.Equal(Tables(Main(run.Doc)), Tables(Sub(run.Doc, "Document")));
            Assert.Equal(Odbc, Logon(Sub(run.Doc, "Document").Tables[0], "Connection String"));
            Assert.Equal(other, Dump(Sub(run.Doc, "Other")));
        }
    }

    [Fact]
    public void SetupReportSQLDataSource_RepointsOverOleDbAndRestoresSubreportLinks()
    {
        using (Run run = new Run("sales.rpt"))
        {
            // This OLE DB path keeps the long alias as it is, unlike the ODBC path, and writes no
            // key mapping.
            new SRS_Setup_SQL_Datasource(Connection.Value, ref run.Doc, run.Xml, run.Guid).SetupReportSQLDataSource();

            Assert.Equal(new[] { "Orders=" + run.Sql("Orders"), "Customer=" + run.Sql("Customer") }, Tables(Main(run.Doc)));
            Assert.Equal(Tables(Main(run.Doc)), Tables(Sub(run.Doc, "Totals")));
            Assert.Equal(new[] { "Line=" + run.Sql("Line"), LongAlias + "=" + run.Sql("Note") }, Tables(Sub(run.Doc, "Lines")));
            // The logon here is the OLE DB driver with Data Source and Initial Catalog, not an
            // ODBC connection string.
            Assert.All(AllTables(run.Doc), t => Assert.Equal("crdb_ado.dll|" + Db.Server + "|" + Catalog + "|" + Db.User + "|" + Db.Password,
                Logon(t, "Data Source", "Initial Catalog")));
            // The main report's rebuilt link is an EqualJoin here, where the ODBC path gives an
            // OuterJoin.
            Assert.Equal(new[] { "Orders.Customer_Id>Customer.Customer_Id EqualJoin" }, Links(Main(run.Doc)));
            Assert.Equal(new[] { "Line.Line_Id>" + LongAlias + ".Line_Id EqualJoin" }, Links(Sub(run.Doc, "Lines")));
            Assert.Equal(new[] { "Orders.Internal_ID>Customer.Internal_ID LeftOuterJoin" }, Links(Sub(run.Doc, "Totals")));
            // The single link between the main report and Lines passes Orders.Orders_Id into
            // Line.Orders_Id.
            SubreportLink link = Assert.Single(run.Doc.ReportClientDocument.SubreportController.GetSubreportLinks("Lines"));
            Assert.Equal("{Orders.Orders_Id}>{Line.Orders_Id}", link.MainReportField + ">" + link.SubreportField);
        }
    }

    [Fact]
    public void LogonReport_LogsMainReportAndSubreportsOn()
    {
        // No Run is made and no SQL table exists; only logon details are set.
        ReportDocument doc = new ReportDocument();
        doc.Load(Path.Combine(Data, "sales.rpt"));

        new SRS_Setup_SQL_Datasource(Db.ConnectionString("Reports"), ref doc, Path.Combine(Data, "sales.xml"), "G").LogonReport();

        // Server, database name, user and password must all come from the connection string given
        // above, for every table in the main report and its subreports.
        Assert.All(AllTables(doc), t => Assert.Equal(Db.Server + "|Reports|" + Db.User + "|" + Db.Password, string.Join("|",
            t.ConnectionInfo.Attributes["QE_ServerDescription"], t.ConnectionInfo.Attributes["QE_DatabaseName"], t.ConnectionInfo.UserName, t.ConnectionInfo.Password)));
    }

    [Fact]
    public void SerializeTableLinksToXML_AfterSetupReportODBCDataSource_NamesTheUsersAliases()
    {
        using (Run run = new Run("sales.rpt"))
        {
            run.Odbc(Connection.Value).SetupReportODBCDataSource();

            // ReportDirectory is the run's folder, where the ODBC setup wrote Lines.txt, and it
            // must end with a separator.
            XElement joins = XElement.Parse(new SRS_Serialize_Table_Links_To_XML(run.Doc) { ReportDirectory = run.Folder + Path.DirectorySeparatorChar }.SerializeTableLinksToXML());

            XElement link = joins.Element("SubReports").Elements("SubReport").Single(s => (string)s.Attribute("Name") == "Lines").Element("TableLinks").Element("TableLink");
            // The serialized link names the long alias the user knows, not the short key the
            // report now holds.
            Assert.Equal("Line>" + LongAlias, (string)link.Element("SourceTableAlias") + ">" + (string)link.Element("TargetTableAlias"));
        }
    }
}
