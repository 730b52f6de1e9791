using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing.Printing;
using System.IO;
using CrystalDecisions.CrystalReports.Engine;
using ZENVIVIK;

/// <summary>
/// The library's one short example: it does the host program's part of one report run, through
/// the library's public classes, and prints one line per step. The SQL Server address is a
/// setting: 127.0.0.1 at the port in SRS_SQL_PORT, with the login in SRS_SQL_USER and
/// SRS_SQL_PASSWORD.
/// </summary>
internal static class Program
{
    private static int Main()
    {
        string server = "127.0.0.1," + (Environment.GetEnvironmentVariable("SRS_SQL_PORT") ?? "14339");
        string user = Environment.GetEnvironmentVariable("SRS_SQL_USER") ?? "sa";
        string password = Environment.GetEnvironmentVariable("SRS_SQL_PASSWORD") ?? "StandIn#1";
        string hostDatabase = "Company";
        string reportDatabase = "SRS_GeneratedReports";
        // The library writes the row counts to the XML file's path lowercased, so the run works
        // in a lowercase folder, as on a case-insensitive file system.
        string folder = Path.Combine(Path.GetTempPath(), "srsexample" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }
        // The host passes Windows paths; the report's job title is cut from such a path.
        string reportFile = Path.Combine(folder, "sales.rpt").Replace('/', '\\');
        string xmlFile = Path.Combine(folder, "sales.xml");
        string xsdFile = Path.Combine(folder, "sales.xsd");
        string guid = Guid.NewGuid().ToString("N");

        // The host program's own database, as the host has it.
        using (SqlConnection connection = new SqlConnection(new SqlConnectionStringBuilder { DataSource = server, UserID = user, Password = password }.ConnectionString))
        using (SqlCommand command = new SqlCommand("CREATE DATABASE [" + hostDatabase + "] COLLATE Latin1_General_CI_AS", connection))
        {
            connection.Open();
            command.ExecuteNonQuery();
        }
        Console.WriteLine("host database:        " + hostDatabase);

        string connectionString = SRS_DB_Manager.CheckIfTheDBExist(server, hostDatabase, user, password, false, reportDatabase);
        Console.WriteLine("report database:      " + connectionString);

        ReportDocument report = new ReportDocument();
        report.Load(reportFile);
        SRS_SQL_Utilities utilities = new SRS_SQL_Utilities(ref report, connectionString, xmlFile, guid, "ADMIN");
        Console.WriteLine("run logged:           " + guid);

        utilities.CreateSQLTablesFromXSD(xsdFile, new List<string>());
        Console.WriteLine("tables created:       " + SRS_DB_Manager.CheckIfTableexist(guid + "_Orders", connectionString));

        utilities.PeformSQLBulkCopy(xmlFile, xsdFile);
        Console.WriteLine("data loaded:          " + File.ReadAllText(xmlFile.ToLower().Replace(".xml", ".txt")).Replace(Environment.NewLine, "; ").Trim());

        SRS_Setup_ODBC_DataSource odbc = new SRS_Setup_ODBC_DataSource(connectionString, ref report, xmlFile, guid, "", "", connectionString,
            new sysproreportingservices.sysproreportingservices(), false, null, 2);
        odbc.SetupReportODBCDataSource();
        Console.WriteLine("system information:   " + report.ReportDefinition.ReportObjects["CompanyField"].GetType().Name + " CompanyField, paper " + report.PrintOptions.PaperSize);
        foreach (CrystalDecisions.ReportAppServer.DataDefModel.Table table in report.ReportClientDocument.DatabaseController.Database.Tables)
        {
            Console.WriteLine("repointed:            " + table.Alias + " -> " + table.QualifiedName);
        }

        Console.WriteLine("joins:                " + new SRS_Serialize_Table_Links_To_XML(report) { ReportDirectory = folder + @"\" }.SerializeTableLinksToXML());

        Console.Write("printed:              ");
        new SRS_Print_Library().PrintToPDFprinter(new PrinterSettings { Copies = 1 }, report, report.ReportClientDocument);

        SRS_DB_Manager.DropReportTables(guid, server, reportDatabase, user, password, false);
        Console.WriteLine("tables dropped:       " + !SRS_DB_Manager.CheckIfTableexist(guid + "_Orders", connectionString));
        Directory.Delete(folder, true);
        return 0;
    }
}
