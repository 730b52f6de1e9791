/*
 * Repoints a Crystal Reports document and its subreports from their current data source to tables
 * in a SQL Server database, using the ODBC driver. A public entry point parses the SQL connection
 * string, reads the root element name of the XML file, relocates each subreport, relocates the
 * main report, and then verifies the database. Each relocated table gets a name made of TblGUID,
 * an underscore and a segment of its old name. Aliases longer than 120 characters are swapped for
 * generated keys; the swaps are written to an alias file and kept in two shared dictionaries for
 * the link rebuild. Links come either from custom XML definitions or from matching _Id fields,
 * while the Sql-suffixed variants move tables without rebuilding links.
 */
using System;
using System.IO;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.DataDefModel;
using System.Data.SqlClient;
using System.Xml;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Table = CrystalDecisions.ReportAppServer.DataDefModel.Table;
using TableLink = CrystalDecisions.ReportAppServer.DataDefModel.TableLink;
using TableLinks = CrystalDecisions.ReportAppServer.DataDefModel.TableLinks;

namespace ZENVIVIK
{
    /// <summary>
    /// Each instance keeps its report document, parsed connection settings, alias maps and link XML
    /// in fields, and the setup methods read and overwrite them in sequence. The order in which the
    /// public entry points call those methods therefore matters.
    /// </summary>
    public class SRS_Setup_ODBC_DataSource
    {
        /// <summary>
        /// Report client document of the main report. Both constructors set it, and the main-report
        /// setup methods read it again from the report document if it is null.
        /// </summary>
        private ISCDReportClientDocument RCD;

        /// <summary>
        /// Maps each generated short key to the over-long alias it replaced. It is cleared at the
        /// start of the main-report pass and of each subreport iteration, then passed to
        /// SRS_New_TableAlias, which writes the alias file for that report or subreport.
        /// </summary>
        private Dictionary<string, string> NewTableAliases = new Dictionary<string,string>();
        /// <summary>
        /// Inverse of NewTableAliases, from over-long alias to generated key. GetUpdatedTableAlias
        /// reads it so that custom XML link definitions, which name the old aliases, point at the
        /// renamed tables. It only holds the entries for the report or subreport processed most
        /// recently.
        /// </summary>
        private Dictionary<string, string> AliasForTableLinks = new Dictionary<string, string>();
        /// <summary>
        /// Category passed with every Trace.WriteLine timing message.
        /// </summary>
        private string traceSource = "ZENVIVIK";
        /// <summary>
        /// Set only by the first constructor, where it is handed to the system information options.
        /// </summary>
        private sysproreportingservices.sysproreportingservices CCIObject;
        /// <summary>
        /// Scratch fields shared by all timing blocks: the message built from the last reading, and
        /// that reading in milliseconds.
        /// </summary>
        private string Message;
        private long elapsedMs;
        private ReportDocument _ReportDocument { set; get; }
        /// <summary>
        /// Null until GetConnStringBuilder runs; every setup method reads server, catalog,
        /// credentials and the integrated-security flag from it.
        /// </summary>
        private SqlConnectionStringBuilder _SqlConnectionStringBuilder { set; get; }
        private string SRSSQLConnString { set; get; }
        private string XMLFilename { set; get; }
        /// <summary>
        /// Filled by GetRootTableName from the first element of XMLFilename and compared with table
        /// names to find the root table.
        /// </summary>
        private string RootElementName { set; get; }
        /// <summary>
        /// Prefix for every relocated table name. With TblGUID abc, a report table named
        /// Header/Line becomes abc_Line in the database, qualified as the catalog name followed by
        /// .dbo.abc_Line.
        /// </summary>
        public string TblGUID { set; get; }
        /// <summary>
        /// Read only in the branches taken when UseConnectionString is false, where it becomes the
        /// DSN logon property and the server description.
        /// </summary>
        public string DSNName { set; get; }
        /// <summary>
        /// Both constructors set this to true, so the connection-string form of the ODBC settings
        /// is the one they lead to. The other form names the DSN held in DSNName.
        /// </summary>
        private bool UseConnectionString { set; get; }
        /// <summary>
        /// Static, so every instance shares it and each construction overwrites it. The root-table
        /// check passes it to SRS_DB_Manager.CheckIfTableexist.
        /// </summary>
        public static string ConnectionString { set; get; }
        /// <summary>
        /// Custom link XML. MainReport/TableLinks/TableLink nodes serve the main report, and
        /// SubReports/SubReport nodes with a Name attribute hold TableLinks for single subreports.
        /// Each TableLink has TargetTableAlias, SourceTableAlias, SourceFields/SourceField,
        /// TargetFields/TargetField and JoinType children.
        /// </summary>
        public XmlNode xnTableLinks { set; get; }
        /// <summary>
        /// Table names whose links are removed after automatic link rebuilding:
        /// MainReport/TableName entries for the main report and SubReport/TableName entries for
        /// subreports. SetupTableLinks sets this to null once it has used the main entries.
        /// </summary>
        public XmlNode xnRemoveTableLinks { set; get; }
        /// <summary>
        /// Directory of the XML file followed by a backslash; the alias files are written there.
        /// </summary>
        private string Reportdirectory { set; get; }
        /// <summary>
        /// Turns on the Stopwatch timing messages. The stopwatch is created only when this is true
        /// at the start of a call, and every later use sits behind the same check, so the flag has
        /// to keep its value for the whole call.
        /// </summary>
        public bool WriteTraceTimes { set; get; }
        
        /// <summary>
        /// Stores the inputs, applies system information options to the report, then captures the
        /// report client document and the XML file's directory. The options get the caller's
        /// object, the cover-sheet flag, the theme document and the paper size, and are applied
        /// using the XML file name before ReportClientDocument is read, so their changes are
        /// already on the report when the document is taken. No data source is touched until a
        /// public setup method is called.
        /// </summary>
        public SRS_Setup_ODBC_DataSource(string SQLConnString,
                                            ref ReportDocument reportdocument
                                            , string xmlfilename
                                            , string tblguid
                                            , string dsnname
                                            , string ConnectionType
                                            , string RPTConnectionString
                                            , sysproreportingservices.sysproreportingservices _CCIObject
                                            , bool ShowCoverSheet
                                            , XmlDocument XmlThemeFile
                                            , int PaperSize)

        { 
            try
            {
                _ReportDocument = reportdocument;
                SRSSQLConnString = SQLConnString;
                XMLFilename = xmlfilename;
                TblGUID = tblguid;
                DSNName = dsnname;
                UseConnectionString = true;
                ConnectionString = RPTConnectionString;
                CCIObject = _CCIObject;

                   SystemInfoQueryOptions SysInfoQueryOptions = new SystemInfoQueryOptions(CCIObject, ShowCoverSheet, XmlThemeFile, PaperSize);
                   SysInfoQueryOptions.SetupSystemInformation(xmlfilename, _ReportDocument);


                    RCD = _ReportDocument.ReportClientDocument;
                    FileInfo xmlfile_info = new FileInfo(xmlfilename);
                    // Keeps the directory path plus a trailing backslash so the alias files land
                    // beside the XML file.
                    Reportdirectory = xmlfile_info.Directory.ToString() + @"\";


            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same setup as the first constructor, but without the system-information step. CCIObject
        /// stays null on instances built this way.
        /// </summary>
        public SRS_Setup_ODBC_DataSource(string SQLConnString,
                                            ref ReportDocument reportdocument
                                            , string xmlfilename
                                            , string tblguid
                                            , string dsnname
                , string ConnectionType
                , string RPTConnectionString)
        {
            try
            {
                _ReportDocument = reportdocument;
                SRSSQLConnString = SQLConnString;
                XMLFilename = xmlfilename;
                TblGUID = tblguid;
                DSNName = dsnname;
                UseConnectionString = true;
                ConnectionString = RPTConnectionString;

                RCD = _ReportDocument.ReportClientDocument;
                FileInfo xmlfile_info = new FileInfo(xmlfilename);
                Reportdirectory = xmlfile_info.Directory.ToString() + @"\";


            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Full relocation for ordinary reports. Subreports are processed before the main report
        /// because SetupTableLinks clears xnRemoveTableLinks after applying it, and the subreport
        /// link rebuild reads the same list. The final VerifyDatabase checks the whole document
        /// after both passes.
        /// </summary>
        public void SetupReportODBCDataSource()
        {
            try
            {
                // Must run first: every later step reads _SqlConnectionStringBuilder, and this
                // call throws on a null or empty connection string.
                GetConnStringBuilder();
                // RootElementName is compared with every table name during relocation, so it has
                // to be read before either pass starts.
                GetRootTableName();
                // Only the server name among these arguments is read by the pass, where it becomes
                // QE_ServerDescription in connection-string mode. Credentials and security mode
                // come from the builder field itself.
                SetupSubreportDataSource(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
                SetupMainReportDB(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
                RCD.VerifyDatabase();

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Same sequence as SetupReportODBCDataSource, but the subreport pass takes its custom
        /// links from the MainReport section of xnTableLinks instead of per-subreport sections.
        /// When WriteTraceTimes is set, the time of each step is also logged. The main report still
        /// comes after the subreports, so the removal list is read by the subreport pass before
        /// SetupTableLinks clears it.
        /// </summary>
        public void SetupDocumentODBCDataSource()
        {
            Stopwatch _Stopwatch = null;
            try
            {
                // Each timed step follows the same pattern: read the elapsed milliseconds, stop,
                // write the step name and the reading to the trace under traceSource, then reset
                // and restart so the next reading covers only the next step. If
                // GetConnStringBuilder took 3 ms, the first message ends in 3.
                if (WriteTraceTimes)
                {
                    _Stopwatch = Stopwatch.StartNew();
                }

                GetConnStringBuilder();

                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "GetConnStringBuilder elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }

                GetRootTableName();
                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "GetRootTableName elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }

                SetupSubreportDataSourceDocuments(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "SetupSubreportDataSourceDocuments elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }

                SetupMainReportDB(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "SetupMainReportDB elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }

                RCD.VerifyDatabase();

                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "VerifyDatabase elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Relocation for the SQL variant: subreports go through
        /// SetupSubreportDataSourceDocumentsSql and the main report through SetupMainReportDBSql.
        /// Neither step checks the root table against the database or rebuilds links. They only
        /// move tables, shorten long aliases and write alias files, after which the document is
        /// verified once.
        /// </summary>
        public void SetupDocumentODBCDataSourceSql()
        {
            Stopwatch _Stopwatch = null;
            try
            {
                if (WriteTraceTimes)
                {
                    _Stopwatch = Stopwatch.StartNew();
                }

                GetConnStringBuilder();

                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "GetConnStringBuilder elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }

                GetRootTableName();
                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "GetRootTableName elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }

                SetupSubreportDataSourceDocumentsSql(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "SetupSubreportDataSourceDocuments elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }

                SetupMainReportDBSql(_SqlConnectionStringBuilder.DataSource, _SqlConnectionStringBuilder.InitialCatalog, _SqlConnectionStringBuilder.UserID, _SqlConnectionStringBuilder.Password, false);
                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "SetupMainReportDB elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }

                RCD.VerifyDatabase();

                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "VerifyDatabase elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Points every table of the main report at TblGUID-prefixed tables in the SQL database,
        /// drops the root table when it has no database table, shortens aliases over 120
        /// characters, then rebuilds the links. Aliases are shortened after VerifyDatabase so that
        /// FindTableByAlias searches the relocated tables. AliasForTableLinks must be filled before
        /// AddCustomTableLinks maps XML aliases through GetUpdatedTableAlias. The server
        /// description comes from strServerName, while the database, credentials and security mode
        /// come from _SqlConnectionStringBuilder.
        /// </summary>
        private void SetupMainReportDB(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                
                // Clears any mapping left by a subreport pass, so link aliases are mapped only
                // with this report's own keys.
                NewTableAliases.Clear();
                AliasForTableLinks.Clear();


                clsDebug.CreateDebug();
                List<String> TableAliasesGreater120 = new List<String>();

                // Both constructors capture the client document, so this normally keeps the
                // existing one.
                if (RCD == null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }
                CrystalDecisions.ReportAppServer.DataDefModel.Database crDatabase = RCD.DatabaseController.Database;
                CrystalDecisions.ReportAppServer.Controllers.DatabaseController DBController = RCD.DatabaseController;
                // One table object serves as the template for every relocation. Its connection
                // info is set once, and its name, qualified name and alias are overwritten for
                // each table before SetTableLocation.
                Table crTable = new TableClass();
                PropertyBag crDatabaseAttributes = new PropertyBagClass();
                PropertyBag crDatabaseLogonValueProperties = new PropertyBagClass();
                // With integrated security the ODBC connection string holds only the driver and
                // Trusted_Connection=yes. Otherwise it names server and database from the parsed
                // string: Data Source=srv;Initial Catalog=db gives Driver={SQL
                // Server};Server=srv;Database=db. Database, Server, a Trusted_Connection flag of 1
                // or 0, and UseDSNProperties False are also added as separate logon properties.
                if (UseConnectionString)
                {
                    if (_SqlConnectionStringBuilder.IntegratedSecurity)
                    {
                        crDatabaseLogonValueProperties.Add("Connection String", "Driver={SQL Server};Trusted_Connection=yes");
                        clsDebug.WriteDebug("Connection String Value: ", "Driver={SQL Server};Trusted_Connection=yes");
                    }
                    else
                    {
                        crDatabaseLogonValueProperties.Add("Connection String", @"Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
                        clsDebug.WriteDebug("Connection String Value: ", "Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
                    }
                    clsDebug.WriteDebug("Using Connection String", "DB: " + _SqlConnectionStringBuilder.InitialCatalog + " Server: " + _SqlConnectionStringBuilder.DataSource);

                    crDatabaseLogonValueProperties.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
                    crDatabaseLogonValueProperties.Add("Server", _SqlConnectionStringBuilder.DataSource);
                    if (_SqlConnectionStringBuilder.IntegratedSecurity)
                    {
                        crDatabaseLogonValueProperties.Add("Trusted_Connection", "1");
                    }
                    else
                    {
                        crDatabaseLogonValueProperties.Add("Trusted_Connection", "0");
                    }
                    crDatabaseLogonValueProperties.Add("UseDSNProperties", "False");


                    // The attribute bag selects crdb_odbc.dll with QE_DatabaseType ODBC (RDO) and
                    // embeds the logon properties. In this mode QE_DatabaseName is left empty and
                    // QE_ServerDescription is strServerName.
                    crDatabaseAttributes.Add("Database DLL", "crdb_odbc.dll");
                    crDatabaseAttributes.Add("QE_DatabaseName", "");
                    crDatabaseAttributes.Add("QE_DatabaseType", "ODBC (RDO)");
                    crDatabaseAttributes.Add("QE_LogonProperties", crDatabaseLogonValueProperties);
                    crDatabaseAttributes.Add("QE_ServerDescription", strServerName);
                    crDatabaseAttributes.Add("QE_SQLDB", "True");
                    crDatabaseAttributes.Add("SSO Enabled", "False");
                }
                else
                {
                    // DSN mode: the logon properties name DSNName instead of a connection string,
                    // QE_DatabaseName is the initial catalog, and QE_ServerDescription is DSNName.
                    clsDebug.WriteDebug("Using ODBC ", "Connection");
                    crDatabaseLogonValueProperties.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
                    crDatabaseLogonValueProperties.Add("DSN", DSNName);
                    if (_SqlConnectionStringBuilder.IntegratedSecurity)
                    {
                        crDatabaseLogonValueProperties.Add("Trusted_Connection", "1");
                    }
                    else
                    {
                        crDatabaseLogonValueProperties.Add("Trusted_Connection", "0");
                    }
                    crDatabaseLogonValueProperties.Add("UseDSNProperties", "False");

                    crDatabaseAttributes.Add("Database DLL", "crdb_odbc.dll");
                    crDatabaseAttributes.Add("QE_DatabaseName", _SqlConnectionStringBuilder.InitialCatalog);
                    crDatabaseAttributes.Add("QE_DatabaseType", "ODBC (RDO)");
                    crDatabaseAttributes.Add("QE_LogonProperties", crDatabaseLogonValueProperties);
                    crDatabaseAttributes.Add("QE_ServerDescription", DSNName);
                    crDatabaseAttributes.Add("QE_SQLDB", "True");
                    crDatabaseAttributes.Add("SSO Enabled", "False");
                }

                




                // The connection info is of the CRQE kind and carries the user ID and password
                // parsed from the SQL connection string. Every table relocated below shares it
                // through crTable.
                ConnectionInfo Conn = new ConnectionInfoClass();
                Conn.Attributes = crDatabaseAttributes;
                Conn.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                Conn.UserName = _SqlConnectionStringBuilder.UserID;
                Conn.Password = _SqlConnectionStringBuilder.Password;
                crTable.ConnectionInfo = Conn;
                foreach (Table dbTable in crDatabase.Tables)
                {
                    // Only the segment after the last slash is kept. With TblGUID abc and table
                    // name Header/Line, the new name is abc_Line and the alias is Header_Line. A
                    // name with no slash is used whole, because LastIndexOf returns -1 and
                    // Substring(0) keeps every character.
                    crTable.Name = TblGUID + "_" + dbTable.Name.Substring(dbTable.Name.LastIndexOf("/") + 1);
                    crTable.QualifiedName = _SqlConnectionStringBuilder.InitialCatalog + ".dbo." + crTable.Name;
                    crTable.Alias = dbTable.Name.Replace("/", "_");
                    // Only the table whose name matches the XML root element, compared in lower
                    // case, is checked against the database. If CheckIfTableexist reports it
                    // missing, the table is removed from the report and skipped. An exception from
                    // the check is swallowed, and the table is then relocated like the others.
                    if (dbTable.Name.ToLower() == RootElementName.ToLower())
                    {
                        try
                        {
                            if (!SRS_DB_Manager.CheckIfTableexist(crTable.Name, ConnectionString))
                            {
                                DBController.RemoveTable(dbTable.Alias);
                                clsDebug.WriteDebug("Removed table", crTable.Name);
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // A table that cannot be relocated is removed from the report instead of
                    // stopping the pass.
                    try
                    {
                        RCD.DatabaseController.SetTableLocation(dbTable, crTable);
                        // Aliases longer than 120 characters are collected for shortening. The new
                        // alias and the table's current alias with slashes replaced are both
                        // recorded when they differ, because the lookup after VerifyDatabase tries
                        // each with FindTableByAlias and shortens whichever it finds.
                        if (crTable.Alias.Length > 120)
                        {
                            TableAliasesGreater120.Add(crTable.Alias);
                            if ((dbTable.Alias.Replace("/", "_")) != crTable.Alias)
                            {
                                TableAliasesGreater120.Add(dbTable.Alias.Replace("/", "_"));
                            }
                        }

                    }
                    catch (Exception er)
                    {
                        clsDebug.WriteDebug("Error: on set table location", crTable.Name);
                        RCD.DatabaseController.RemoveTable(dbTable.Alias);
                    }
                }

                clsDebug.WriteDebug("Switch all Database", " tables to point to sql server \n\r");
                // All existing links are dropped before VerifyDatabase. The database object is
                // then read again so the later lookups and the link clone work on the verified
                // state, not the object taken before relocation.
                crDatabase.TableLinks.RemoveAll();
                clsDebug.WriteDebug("Removed all table links", " now performaing verify database");
                _ReportDocument.VerifyDatabase();
                crDatabase = RCD.DatabaseController.Database;


                clsDebug.WriteDebug("After verify database", " Table links count: " + crDatabase.TableLinks.Count.ToString());

                foreach (string Alias in TableAliasesGreater120)
                {
                    // An alias that is not found in the verified database is skipped without
                    // error.
                    CrystalDecisions.ReportAppServer.DataDefModel.Table LongAliasTable = crDatabase.Tables.FindTableByAlias(Alias);
                    if (LongAliasTable != null)
                    {
                        // The key is characters 1 to 30 of a new GUID string with the hyphens
                        // removed. A GUID string is 36 characters with hyphens at positions 8, 13,
                        // 18 and 23, all inside that range, so every key is 26 hex digits.
                        string Key = Guid.NewGuid().ToString().Substring(1,30).Replace("-", "");

                        // The key is recorded both ways: key to alias for the alias file, and
                        // alias to key for GetUpdatedTableAlias.
                        NewTableAliases.Add(Key, Alias);

                        AliasForTableLinks.Add(Alias, Key);

                        RCD.DatabaseController.ModifyTableAlias(LongAliasTable, Key);
                    }
                }

                // The alias file is written only when at least one alias was shortened. It
                // receives the report's summary title, the key map and Reportdirectory.
                if (NewTableAliases.Count > 0)
                {
                    SRS_New_TableAlias CreateAliasFile = new SRS_New_TableAlias(RCD.SummaryInfo.Title, NewTableAliases, Reportdirectory);
                    CreateAliasFile.CreateAliasFile();
                }


                // Custom links replace the automatic ones only when xnTableLinks has at least one
                // MainReport/TableLinks/TableLink node. With no such node, or no XML at all, links
                // are derived from _Id fields. The clone is taken here because SetupTableLinks
                // removes every live link before rebuilding from its argument.
                if (xnTableLinks != null)
                {
                    if (xnTableLinks.SelectNodes("MainReport/TableLinks/TableLink").Count > 0)
                    {
                        XmlNodeList TableLinks = xnTableLinks.SelectNodes("MainReport/TableLinks/TableLink");
                        AddCustomTableLinks(TableLinks);
                    }
                    else
                    {
                        SetupTableLinks(crDatabase.TableLinks.Clone(true));
                    }
                }
                else
                {
                    SetupTableLinks(crDatabase.TableLinks.Clone(true));
                }

                clsDebug.WriteDebug("Done adding table links", "\n\r");
                RCD.VerifyDatabase();
                crDatabase = null;
                DBController = null;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Relocates each subreport's tables the way SetupMainReportDB does for the main report,
        /// one subreport at a time, then writes a separate alias file for each subreport and
        /// rebuilds its links. Clearing the alias dictionaries at the top of each iteration means
        /// GetUpdatedTableAlias only maps aliases of the subreport being processed.
        /// </summary>
        private void SetupSubreportDataSource(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                for (int subreportCount = 0; subreportCount < _ReportDocument.Subreports.Count; subreportCount++)
                {
                    NewTableAliases.Clear();
                    AliasForTableLinks.Clear();

                    // A subreport is processed only if its database has at least one table and the
                    // Database DLL attribute of its first table, in lower case, is not
                    // crdb_xml.dll. Any other subreport is left exactly as it is.
                    if ((_ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subreportCount].Name)).Tables.Count > 0 && !(_ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subreportCount].Name)).Tables[0].ConnectionInfo.Attributes.get_StringValue("Database DLL").ToLower().Equals("crdb_xml.dll"))
                    {
                        CrystalDecisions.ReportAppServer.Controllers.SubreportClientDocument SRCD = null;
                        // The subreport's own client document provides the database controller
                        // used for removals and alias changes. Table relocation itself goes
                        // through the main document's SubreportController.
                        SRCD = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[subreportCount].Name);

                        CrystalDecisions.ReportAppServer.DataDefModel.Database crDatabase = SRCD.DatabaseController.Database;
                        CrystalDecisions.ReportAppServer.Controllers.DatabaseController DBController = SRCD.DatabaseController;
                        Table crTable = new TableClass();
                        PropertyBag crDatabaseAttributes = new PropertyBagClass();
                        PropertyBag crDatabaseLogonValueProperties = new PropertyBagClass();
                        // The property bags are built exactly as in SetupMainReportDB, so each
                        // subreport ends up with the same ODBC settings as the main report.
                        if (UseConnectionString)
                        {
                            if (_SqlConnectionStringBuilder.IntegratedSecurity)
                            {
                                crDatabaseLogonValueProperties.Add("Connection String", "Driver={SQL Server};Trusted_Connection=yes");
                                clsDebug.WriteDebug("Connection String Value: ", "Driver={SQL Server};Trusted_Connection=yes");
                            }
                            else
                            {
                                crDatabaseLogonValueProperties.Add("Connection String", @"Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
                                clsDebug.WriteDebug("Connection String Value: ", "Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
                            }
                            clsDebug.WriteDebug("Using Connection String", "DB: " + _SqlConnectionStringBuilder.InitialCatalog + " Server: " + _SqlConnectionStringBuilder.DataSource);
                            crDatabaseLogonValueProperties.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
                            crDatabaseLogonValueProperties.Add("Server", _SqlConnectionStringBuilder.DataSource);
                            if (_SqlConnectionStringBuilder.IntegratedSecurity)
                            {
                                crDatabaseLogonValueProperties.Add("Trusted_Connection", "1");
                            }
                            else
                            {
                                crDatabaseLogonValueProperties.Add("Trusted_Connection", "0");
                            }
                            crDatabaseLogonValueProperties.Add("UseDSNProperties", "False");


                            crDatabaseAttributes.Add("Database DLL", "crdb_odbc.dll");
                            crDatabaseAttributes.Add("QE_DatabaseName", "");
                            crDatabaseAttributes.Add("QE_DatabaseType", "ODBC (RDO)");
                            crDatabaseAttributes.Add("QE_LogonProperties", crDatabaseLogonValueProperties);
                            crDatabaseAttributes.Add("QE_ServerDescription", strServerName);
                            crDatabaseAttributes.Add("QE_SQLDB", "True");
                            crDatabaseAttributes.Add("SSO Enabled", "False");
                        }
                        else
                        {
                            crDatabaseLogonValueProperties.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
                            crDatabaseLogonValueProperties.Add("DSN", DSNName);
                            if (_SqlConnectionStringBuilder.IntegratedSecurity)
                            {
                                crDatabaseLogonValueProperties.Add("Trusted_Connection", "1");
                            }
                            else
                            {
                                crDatabaseLogonValueProperties.Add("Trusted_Connection", "0");
                            }
                            crDatabaseLogonValueProperties.Add("UseDSNProperties", "False");

                            crDatabaseAttributes.Add("Database DLL", "crdb_odbc.dll");
                            crDatabaseAttributes.Add("QE_DatabaseName", _SqlConnectionStringBuilder.InitialCatalog);
                            crDatabaseAttributes.Add("QE_DatabaseType", "ODBC (RDO)");
                            crDatabaseAttributes.Add("QE_LogonProperties", crDatabaseLogonValueProperties);
                            crDatabaseAttributes.Add("QE_ServerDescription", DSNName);
                            crDatabaseAttributes.Add("QE_SQLDB", "True");
                            crDatabaseAttributes.Add("SSO Enabled", "False");
                        }

                        



                        // One template table carrying this connection info is reused for every
                        // table of the subreport.
                        ConnectionInfo Conn = new ConnectionInfoClass();
                        Conn.Attributes = crDatabaseAttributes;
                        Conn.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                        Conn.UserName = _SqlConnectionStringBuilder.UserID;
                        Conn.Password = _SqlConnectionStringBuilder.Password;
                        crTable.ConnectionInfo = Conn;
                        int index = 0;
                        List<String> TableAliasesGreater120 = new List<String>();
                        foreach (Table dbTable in (_ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subreportCount].Name)).Tables)
                        {
                            crTable.Name = TblGUID + "_" + dbTable.Name.Substring(dbTable.Name.LastIndexOf("/") + 1);
                            crTable.QualifiedName = _SqlConnectionStringBuilder.InitialCatalog + ".dbo." + crTable.Name;
                            // Unlike the main report, the alias here comes from the table's
                            // existing alias rather than its name, with slashes replaced by
                            // underscores.
                            crTable.Alias = dbTable.Alias.Replace("/", "_");
                            try
                            {
                                // Same root-table check as the main report, except that an
                                // exception from the check is written to the debug output; the
                                // table is then relocated anyway.
                                if (dbTable.Name.ToLower() == RootElementName.ToLower())
                                {
                                    try
                                    {
                                        if (!SRS_DB_Manager.CheckIfTableexist(crTable.Name, ConnectionString))
                                        {
                                            DBController.RemoveTable(dbTable.Alias);
                                            clsDebug.WriteDebug("Removed table", crTable.Name);
                                            continue;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        clsDebug.WriteDebug("Failed to set table location: ", crTable.Name + " " + ex.ToString());
                                    }
                                }
                                _ReportDocument.ReportClientDocument.SubreportController.SetTableLocation(_ReportDocument.Subreports[subreportCount].Name, dbTable, crTable);
                                // After relocation the alias at position index is rewritten with
                                // slashes replaced by underscores. index is not advanced for a
                                // removed root table, so it counts only the tables kept in the
                                // subreport.
                                SRCD.DatabaseController.Database.Tables[index].Alias = (SRCD.DataDefController.Database.Tables[index].Alias).Replace("/", "_");

                                if (crTable.Alias.Length > 120)
                                {
                                    TableAliasesGreater120.Add(crTable.Alias);
                                    if ((dbTable.Alias.Replace("/", "_")) != crTable.Alias)
                                    {
                                        TableAliasesGreater120.Add(dbTable.Alias.Replace("/", "_"));
                                    }
                                }
                                index++;

                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }

                        }

                      
                        // All links of the subreport are removed once every table has been
                        // relocated.
                        SRCD.DatabaseController.Database.TableLinks.RemoveAll();
                        

                        foreach (string Alias in TableAliasesGreater120)
                        {
                            CrystalDecisions.ReportAppServer.DataDefModel.Table LongAliasTable = _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subreportCount].Name).Tables.FindTableByAlias(Alias);
                            if (LongAliasTable != null)
                            {

                                // Subreport keys add the tail of the table name to the 26 hex
                                // digits. For a table named abc_Line the tail from the last
                                // underscore is _Line, so the key is the 26 digits followed by
                                // _Line_. The trailing underscore is what SetupSubreportTableLinks
                                // looks for when it uses such an alias whole as its lookup key.
                                String Key = Guid.NewGuid().ToString().Substring(1, 30).Replace("-", "") +
                                             LongAliasTable.Name.Substring(LongAliasTable.Name.LastIndexOf("_")) + "_";
                                // A failure while recording or applying one key is written to the
                                // debug output, and the loop moves on to the next alias.
                                try
                                {
                                    NewTableAliases.Add(Key, Alias);
                                    AliasForTableLinks.Add(Alias, Key);
                                    SRCD.DatabaseController.ModifyTableAlias(LongAliasTable, Key);
                                }
                                catch (Exception exc)
                                {
                                    clsDebug.WriteDebug("Error:", exc.Message);
                                }
                            }
                        }

                        if (NewTableAliases.Count > 0)
                        {
                            // The alias file for a subreport receives the subreport name instead
                            // of the report title.
                            SRS_New_TableAlias CreateAliasFile = new SRS_New_TableAlias(_ReportDocument.Subreports[subreportCount].Name, NewTableAliases, Reportdirectory);
                            CreateAliasFile.CreateAliasFile();
                        }

                        // The whole document is refreshed and the subreport's database read again,
                        // so the link rebuild sees the relocated, renamed tables.
                        RCD.RefreshReportDocument();
                        crDatabase = SRCD.DatabaseController.Database;

                        XmlNode xnSRTableLinksNodeList = null;


                        // With XML present, the SubReports/SubReport node whose Name attribute
                        // equals this subreport's name decides. Its TableLinks child with no
                        // children gives automatic links, one with children gives custom links,
                        // and no matching node gives automatic links. If the XML has no SubReports
                        // node, neither routine runs for this subreport. With no XML at all, links
                        // are automatic.
                        if (xnTableLinks != null)
                        {
                            if (xnTableLinks.SelectNodes("SubReports/SubReport") != null)
                            {
                                xnSRTableLinksNodeList = xnTableLinks.SelectSingleNode("SubReports");
                            }
                            if (xnSRTableLinksNodeList != null)
                            {
                                if (xnSRTableLinksNodeList.SelectSingleNode("SubReport [@Name = '" + _ReportDocument.Subreports[subreportCount].Name + "']") != null)
                                {
                                    XmlNode xnSRTableLinks = xnSRTableLinksNodeList.SelectSingleNode("SubReport [@Name = '" + _ReportDocument.Subreports[subreportCount].Name + "']").SelectSingleNode("TableLinks");
                                    if (xnSRTableLinks.ChildNodes.Count == 0)
                                    {
                                        SetupSubreportTableLinks(SRCD, crDatabase);
                                    }
                                    else
                                    {
                                        AddSubreportCustomTableLinks(xnSRTableLinks.ChildNodes, SRCD);
                                    }
                                }
                                else
                                {
                                    SetupSubreportTableLinks(SRCD, crDatabase);
                                }
                            }
                        }
                        else
                        {
                            SetupSubreportTableLinks(SRCD, crDatabase);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Same relocation as SetupSubreportDataSource, with timing messages. Custom links for
        /// every subreport come from the MainReport/TableLinks section of xnTableLinks. Unlike
        /// SetupSubreportDataSource, a failure while shortening a long alias is not caught and ends
        /// the whole pass.
        /// </summary>
        private void SetupSubreportDataSourceDocuments(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            Stopwatch _Stopwatch = null;
           
            try
            {
                if (WriteTraceTimes)
                {
                    _Stopwatch = Stopwatch.StartNew();
                }
                for (int subreportCount = 0; subreportCount < _ReportDocument.Subreports.Count; subreportCount++)
                {
                    NewTableAliases.Clear();
                    AliasForTableLinks.Clear();

                    if ((_ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subreportCount].Name)).Tables.Count > 0 && !(_ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subreportCount].Name)).Tables[0].ConnectionInfo.Attributes.get_StringValue("Database DLL").ToLower().Equals("crdb_xml.dll"))
                    {
                        if (WriteTraceTimes)
                        {
                            elapsedMs = _Stopwatch.ElapsedMilliseconds;
                            _Stopwatch.Stop();
                            Message = "Native XML driver check done elapsed time in ms:" + elapsedMs;
                            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                            _Stopwatch.Reset();
                            _Stopwatch.Start();
                        }

                        CrystalDecisions.ReportAppServer.Controllers.SubreportClientDocument SRCD = null;
                        SRCD = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[subreportCount].Name);

                        CrystalDecisions.ReportAppServer.DataDefModel.Database crDatabase = SRCD.DatabaseController.Database;
                        CrystalDecisions.ReportAppServer.Controllers.DatabaseController DBController = SRCD.DatabaseController;

                        if (WriteTraceTimes)
                        {
                            elapsedMs = _Stopwatch.ElapsedMilliseconds;
                            _Stopwatch.Stop();
                            Message = "Get database controller done elapsed time in ms:" + elapsedMs;
                            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                            _Stopwatch.Reset();
                            _Stopwatch.Start();
                        }

                        Table crTable = new TableClass();
                        PropertyBag crDatabaseAttributes = new PropertyBagClass();
                        PropertyBag crDatabaseLogonValueProperties = new PropertyBagClass();
                        if (UseConnectionString)
                        {
                            if (_SqlConnectionStringBuilder.IntegratedSecurity)
                            {
                                crDatabaseLogonValueProperties.Add("Connection String", "Driver={SQL Server};Trusted_Connection=yes");
                                clsDebug.WriteDebug("Connection String Value: ", "Driver={SQL Server};Trusted_Connection=yes");
                            }
                            else
                            {
                                crDatabaseLogonValueProperties.Add("Connection String", @"Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
                                clsDebug.WriteDebug("Connection String Value: ", "Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
                            }
                            clsDebug.WriteDebug("Using Connection String", "DB: " + _SqlConnectionStringBuilder.InitialCatalog + " Server: " + _SqlConnectionStringBuilder.DataSource);
                            crDatabaseLogonValueProperties.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
                            crDatabaseLogonValueProperties.Add("Server", _SqlConnectionStringBuilder.DataSource);
                            if (_SqlConnectionStringBuilder.IntegratedSecurity)
                            {
                                crDatabaseLogonValueProperties.Add("Trusted_Connection", "1");
                            }
                            else
                            {
                                crDatabaseLogonValueProperties.Add("Trusted_Connection", "0");
                            }
                            crDatabaseLogonValueProperties.Add("UseDSNProperties", "False");


                            crDatabaseAttributes.Add("Database DLL", "crdb_odbc.dll");
                            crDatabaseAttributes.Add("QE_DatabaseName", "");
                            crDatabaseAttributes.Add("QE_DatabaseType", "ODBC (RDO)");
                            crDatabaseAttributes.Add("QE_LogonProperties", crDatabaseLogonValueProperties);
                            crDatabaseAttributes.Add("QE_ServerDescription", strServerName);
                            crDatabaseAttributes.Add("QE_SQLDB", "True");
                            crDatabaseAttributes.Add("SSO Enabled", "False");
                        }
                        else
                        {
                            crDatabaseLogonValueProperties.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
                            crDatabaseLogonValueProperties.Add("DSN", DSNName);
                            if (_SqlConnectionStringBuilder.IntegratedSecurity)
                            {
                                crDatabaseLogonValueProperties.Add("Trusted_Connection", "1");
                            }
                            else
                            {
                                crDatabaseLogonValueProperties.Add("Trusted_Connection", "0");
                            }
                            crDatabaseLogonValueProperties.Add("UseDSNProperties", "False");

                            crDatabaseAttributes.Add("Database DLL", "crdb_odbc.dll");
                            crDatabaseAttributes.Add("QE_DatabaseName", _SqlConnectionStringBuilder.InitialCatalog);
                            crDatabaseAttributes.Add("QE_DatabaseType", "ODBC (RDO)");
                            crDatabaseAttributes.Add("QE_LogonProperties", crDatabaseLogonValueProperties);
                            crDatabaseAttributes.Add("QE_ServerDescription", DSNName);
                            crDatabaseAttributes.Add("QE_SQLDB", "True");
                            crDatabaseAttributes.Add("SSO Enabled", "False");
                        }

                        if (WriteTraceTimes)
                        {
                            elapsedMs = _Stopwatch.ElapsedMilliseconds;
                            _Stopwatch.Stop();
                            Message = "Set connection string done elapsed time in ms:" + elapsedMs;
                            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                            _Stopwatch.Reset();
                            _Stopwatch.Start();
                        }


                        ConnectionInfo Conn = new ConnectionInfoClass();
                        Conn.Attributes = crDatabaseAttributes;
                        Conn.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                        Conn.UserName = _SqlConnectionStringBuilder.UserID;
                        Conn.Password = _SqlConnectionStringBuilder.Password;
                        crTable.ConnectionInfo = Conn;

                        if (WriteTraceTimes)
                        {
                            elapsedMs = _Stopwatch.ElapsedMilliseconds;
                            _Stopwatch.Stop();
                            Message = "Create connection info object done elapsed time in ms:" + elapsedMs;
                            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                            _Stopwatch.Reset();
                            _Stopwatch.Start();
                        }
                        int index = 0;
                        List<String> TableAliasesGreater120 = new List<String>();
                        foreach (Table dbTable in (_ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subreportCount].Name)).Tables)
                        {
                            crTable.Name = TblGUID + "_" + dbTable.Name.Substring(dbTable.Name.LastIndexOf("/") + 1);
                            crTable.QualifiedName = _SqlConnectionStringBuilder.InitialCatalog + ".dbo." + crTable.Name;
                            crTable.Alias = dbTable.Alias.Replace("/", "_");
                            try
                            {
                                if (dbTable.Name.ToLower() == RootElementName.ToLower())
                                {
                                    try
                                    {
                                        if (!SRS_DB_Manager.CheckIfTableexist(crTable.Name, ConnectionString))
                                        {
                                            DBController.RemoveTable(dbTable.Alias);
                                            clsDebug.WriteDebug("Removed table", crTable.Name);
                                            continue;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        clsDebug.WriteDebug("Failed to set table location: ", crTable.Name + " " + ex.ToString());
                                    }
                                }
                                _ReportDocument.ReportClientDocument.SubreportController.SetTableLocation(_ReportDocument.Subreports[subreportCount].Name, dbTable, crTable);
                                SRCD.DatabaseController.Database.Tables[index].Alias = (SRCD.DataDefController.Database.Tables[index].Alias).Replace("/", "_");

                                if (crTable.Alias.Length > 120)
                                {
                                    TableAliasesGreater120.Add(crTable.Alias);
                                    if ((dbTable.Alias.Replace("/", "_")) != crTable.Alias)
                                    {
                                        TableAliasesGreater120.Add(dbTable.Alias.Replace("/", "_"));
                                    }
                                }
                                index++;

                                if (WriteTraceTimes)
                                {
                                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                                    _Stopwatch.Stop();
                                    Message = "Set Table location for table " + crTable.Alias + " done elapsed time in ms:" + elapsedMs;
                                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                                    _Stopwatch.Reset();
                                    _Stopwatch.Start();
                                }

                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }

                        }

                        foreach(string Alias in TableAliasesGreater120)
                        {
                            CrystalDecisions.ReportAppServer.DataDefModel.Table LongAliasTable = _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subreportCount].Name).Tables.FindTableByAlias(Alias);
                            if (LongAliasTable != null)
                            {
                                string Key = Guid.NewGuid().ToString().Substring(1, 30).Replace("-", "") +
                                             LongAliasTable.Name.Substring(LongAliasTable.Name.LastIndexOf("_")) + "_";
                                NewTableAliases.Add(Key, Alias);
                                AliasForTableLinks.Add(Alias, Key);
                                SRCD.DatabaseController.ModifyTableAlias(LongAliasTable, Key);
                            }
                        }

                        if (WriteTraceTimes)
                        {
                            elapsedMs = _Stopwatch.ElapsedMilliseconds;
                            _Stopwatch.Stop();
                            Message = "Set table alias location done elapsed time in ms:" + elapsedMs;
                            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                            _Stopwatch.Reset();
                            _Stopwatch.Start();
                        }

                        if (NewTableAliases.Count > 0)
                        {
                            SRS_New_TableAlias CreateAliasFile = new SRS_New_TableAlias(_ReportDocument.Subreports[subreportCount].Name, NewTableAliases, Reportdirectory);
                            CreateAliasFile.CreateAliasFile();
                        }
                        if (WriteTraceTimes)
                        {
                            elapsedMs = _Stopwatch.ElapsedMilliseconds;
                            _Stopwatch.Stop();
                            Message = "New alias table check done elapsed time in ms:" + elapsedMs;
                            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                            _Stopwatch.Reset();
                            _Stopwatch.Start();
                        }

                        RCD.RefreshReportDocument();
                        crDatabase = SRCD.DatabaseController.Database;

                        if (WriteTraceTimes)
                        {
                            elapsedMs = _Stopwatch.ElapsedMilliseconds;
                            _Stopwatch.Stop();
                            Message = "Refresh report document done elapsed time in ms:" + elapsedMs;
                            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                            _Stopwatch.Reset();
                            _Stopwatch.Start();
                        }

                        // Every subreport reuses the MainReport link definitions. When at least
                        // one MainReport/TableLinks/TableLink node exists, its children are added
                        // through AddSubreportCustomTableLinksDocuments, which maps aliases
                        // through this subreport's AliasForTableLinks. Otherwise links are derived
                        // from _Id fields.
                        if (xnTableLinks != null)
                        {
                            if (xnTableLinks.SelectNodes("MainReport/TableLinks/TableLink").Count > 0)
                            {
                                XmlNode xnTableLinksNode = xnTableLinks.SelectSingleNode("MainReport/TableLinks");
                                if (xnTableLinksNode.ChildNodes.Count == 0)
                                {
                                    SetupSubreportTableLinks(SRCD, crDatabase);
                                }
                                else
                                {
                                    AddSubreportCustomTableLinksDocuments(xnTableLinksNode.ChildNodes, SRCD);
                                }
                            }
                            else
                            {
                                SetupSubreportTableLinks(SRCD, crDatabase);
                            }
                        }
                        else
                        {
                            SetupSubreportTableLinks(SRCD, crDatabase);
                        }

                        if (WriteTraceTimes)
                        {
                            elapsedMs = _Stopwatch.ElapsedMilliseconds;
                            _Stopwatch.Stop();
                            Message = "Set table links done elapsed time in ms:" + elapsedMs;
                            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                            _Stopwatch.Reset();
                            _Stopwatch.Start();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Relocates the main report's tables for the SQL variant and shortens long aliases,
        /// writing an alias file when any were shortened. It always uses the connection-string form
        /// of the ODBC settings, skips the root-table existence check, and leaves link rebuilding
        /// and verification to the caller.
        /// </summary>
        private void SetupMainReportDBSql(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            Stopwatch _Stopwatch = null;
            try
            {
                if (WriteTraceTimes)
                {
                    _Stopwatch = Stopwatch.StartNew();
                }

                NewTableAliases.Clear();
                AliasForTableLinks.Clear();

                List<String> TableAliasesGreater120 = new List<String>();


                if (RCD == null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }
                CrystalDecisions.ReportAppServer.DataDefModel.Database crDatabase = RCD.DatabaseController.Database;
                CrystalDecisions.ReportAppServer.Controllers.DatabaseController DBController = RCD.DatabaseController;

                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "Get database controller done elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }
                Table crTable = new TableClass();
                PropertyBag crDatabaseAttributes = new PropertyBagClass();
                PropertyBag crDatabaseLogonValueProperties = new PropertyBagClass();
                // Unlike SetupMainReportDB, this builds the connection-string form whatever
                // UseConnectionString holds, and writes no debug output of the string.
                if (_SqlConnectionStringBuilder.IntegratedSecurity)
                {
                    crDatabaseLogonValueProperties.Add("Connection String", "Driver={SQL Server};Trusted_Connection=yes");
                }
                else
                {
                    crDatabaseLogonValueProperties.Add("Connection String", @"Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
                }
                crDatabaseLogonValueProperties.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
                crDatabaseLogonValueProperties.Add("Server", _SqlConnectionStringBuilder.DataSource);
                if (_SqlConnectionStringBuilder.IntegratedSecurity)
                {
                    crDatabaseLogonValueProperties.Add("Trusted_Connection", "1");
                }
                else
                {
                    crDatabaseLogonValueProperties.Add("Trusted_Connection", "0");
                }
                crDatabaseLogonValueProperties.Add("UseDSNProperties", "False");


                crDatabaseAttributes.Add("Database DLL", "crdb_odbc.dll");
                crDatabaseAttributes.Add("QE_DatabaseName", "");
                crDatabaseAttributes.Add("QE_DatabaseType", "ODBC (RDO)");
                crDatabaseAttributes.Add("QE_LogonProperties", crDatabaseLogonValueProperties);
                crDatabaseAttributes.Add("QE_ServerDescription", strServerName);
                crDatabaseAttributes.Add("QE_SQLDB", "True");
                crDatabaseAttributes.Add("SSO Enabled", "False");
                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "Set connection string done elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }

                ConnectionInfo Conn = new ConnectionInfoClass();
                Conn.Attributes = crDatabaseAttributes;
                Conn.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                Conn.UserName = _SqlConnectionStringBuilder.UserID;
                Conn.Password = _SqlConnectionStringBuilder.Password;
                crTable.ConnectionInfo = Conn;

                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "Create connection info object done elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }

                foreach (Table dbTable in crDatabase.Tables)
                {
                    // The table name is expected to start with a prefix as long as TblGUID plus
                    // one character, and that prefix is swapped for TblGUID and an underscore.
                    // With TblGUID abc and table name xyz_Order, the new name is abc_Order. A
                    // shorter name makes Substring throw, and since this line is outside the
                    // per-table try, the whole call fails.
                    crTable.Name = TblGUID + "_" + dbTable.Name.Substring(TblGUID.Length + 1);
                    crTable.QualifiedName = _SqlConnectionStringBuilder.InitialCatalog + ".dbo." + crTable.Name;
                    crTable.Alias = dbTable.Name.Replace("/", "_");
                    try
                    {
                        RCD.DatabaseController.SetTableLocation(dbTable, crTable);

                        if (crTable.Alias.Length > 120)
                        {
                            TableAliasesGreater120.Add(crTable.Alias);
                            if ((dbTable.Alias.Replace("/", "_")) != crTable.Alias)
                            {
                                TableAliasesGreater120.Add(dbTable.Alias.Replace("/", "_"));
                            }
                        }

                    }
                    catch
                    {
                        // A table that cannot be relocated is removed from the report, and the
                        // loop continues with the next table.
                        RCD.DatabaseController.RemoveTable(dbTable.Alias);
                    }
                    if (WriteTraceTimes)
                    {
                        elapsedMs = _Stopwatch.ElapsedMilliseconds;
                        _Stopwatch.Stop();
                        Message = "Set Table location for table " + crTable.Alias + " done elapsed time in ms:" + elapsedMs;
                        Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                        _Stopwatch.Reset();
                        _Stopwatch.Start();
                    }
                }

                // Read again so FindTableByAlias searches the relocated tables.
                crDatabase = RCD.DatabaseController.Database;


                foreach (string Alias in TableAliasesGreater120)
                {
                    CrystalDecisions.ReportAppServer.DataDefModel.Table LongAliasTable = crDatabase.Tables.FindTableByAlias(Alias);
                    if (LongAliasTable != null)
                    {

                        // Same 26-hex-digit key as SetupMainReportDB, with no table-name tail.
                        string Key = Guid.NewGuid().ToString().Substring(1, 30).Replace("-", "");
                        NewTableAliases.Add(Key, Alias);
                        AliasForTableLinks.Add(Alias, Key);
                        RCD.DatabaseController.ModifyTableAlias(LongAliasTable, Key);
                    }
                }

                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "Set table alias location done elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }
                if (NewTableAliases.Count > 0)
                {
                    SRS_New_TableAlias CreateAliasFile = new SRS_New_TableAlias(RCD.SummaryInfo.Title, NewTableAliases, Reportdirectory);
                    CreateAliasFile.CreateAliasFile();
                }
                if (WriteTraceTimes)
                {
                    elapsedMs = _Stopwatch.ElapsedMilliseconds;
                    _Stopwatch.Stop();
                    Message = "New alias table check done elapsed time in ms:" + elapsedMs;
                    Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                    _Stopwatch.Reset();
                    _Stopwatch.Start();
                }
                

                crDatabase = null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Relocates only subreports whose first table alias begins with documents_document,
        /// compared in lower case, keeping every alias as it is. Subreports that fail the check, or
        /// have no tables, are left untouched. For qualifying ones, long aliases are shortened, an
        /// alias file is written and the document refreshed. No links are rebuilt here.
        /// </summary>
        private void SetupSubreportDataSourceDocumentsSql(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            Stopwatch _Stopwatch = null;
            
            try
            {
                if (WriteTraceTimes)
                {
                    _Stopwatch = Stopwatch.StartNew();
                }
                for (int subreportCount = 0; subreportCount < _ReportDocument.Subreports.Count; subreportCount++)
                {
                    NewTableAliases.Clear();
                    AliasForTableLinks.Clear();

                    string SubreportName = _ReportDocument.Subreports[subreportCount].Name;
                    if (WriteTraceTimes)
                    {
                        Message = "Checking datasource for sub report: " + SubreportName;
                        Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);
                    }
                    CrystalDecisions.ReportAppServer.Controllers.SubreportClientDocument SRCD = null;



                    Table crTable = null;
                    // index counts the tables relocated so far and selects the matching entry in
                    // DataDefController's table list for the alias rewrite.
                    int index = 0;
                    List<String> TableAliasesGreater120 = new List<String>();

                    //Checking if the report is documents report or not:
                    bool isDocumentsReport = false;
                    bool UserTable = false;

                    foreach (Table dbTable in (_ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(SubreportName)).Tables)
                    {
                        // The first table decides. UserTable becomes true once the first alias
                        // passes, so later tables are not tested, while a first alias that fails
                        // breaks out before anything is relocated and leaves isDocumentsReport
                        // false.
                        isDocumentsReport = true;

                        if (!UserTable)
                        {
                            if (!dbTable.Alias.ToLower().StartsWith("documents_document"))
                            {
                                isDocumentsReport = false;
                                break;
                            }

                            UserTable = true;
                        }


                        // The subreport document and the connection template are created once, on
                        // the first qualifying table, and reused for the remaining tables.
                        if (SRCD == null)
                        {
                            SRCD = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[subreportCount].Name);
                            CrystalDecisions.ReportAppServer.DataDefModel.Database crDatabase = SRCD.DatabaseController.Database;
                            CrystalDecisions.ReportAppServer.Controllers.DatabaseController DBController = SRCD.DatabaseController;

                            if (WriteTraceTimes)
                            {
                                elapsedMs = _Stopwatch.ElapsedMilliseconds;
                                _Stopwatch.Stop();
                                Message = "Get database controller done elapsed time in ms:" + elapsedMs;
                                Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                                _Stopwatch.Reset();
                                _Stopwatch.Start();
                            }

                            crTable = new TableClass();

                            PropertyBag crDatabaseAttributes = new PropertyBagClass();
                            PropertyBag crDatabaseLogonValueProperties = new PropertyBagClass();
                            // Same settings as SetupMainReportDBSql: always the connection-string
                            // form, with credentials from the parsed builder.
                            if (_SqlConnectionStringBuilder.IntegratedSecurity)
                            {
                                crDatabaseLogonValueProperties.Add("Connection String", "Driver={SQL Server};Trusted_Connection=yes");
                            }
                            else
                            {
                                crDatabaseLogonValueProperties.Add("Connection String", @"Driver={SQL Server};Server=" + _SqlConnectionStringBuilder.DataSource + ";Database=" + _SqlConnectionStringBuilder.InitialCatalog);
                            }
                            crDatabaseLogonValueProperties.Add("Database", _SqlConnectionStringBuilder.InitialCatalog);
                            crDatabaseLogonValueProperties.Add("Server", _SqlConnectionStringBuilder.DataSource);
                            if (_SqlConnectionStringBuilder.IntegratedSecurity)
                            {
                                crDatabaseLogonValueProperties.Add("Trusted_Connection", "1");
                            }
                            else
                            {
                                crDatabaseLogonValueProperties.Add("Trusted_Connection", "0");
                            }
                            crDatabaseLogonValueProperties.Add("UseDSNProperties", "False");


                            crDatabaseAttributes.Add("Database DLL", "crdb_odbc.dll");
                            crDatabaseAttributes.Add("QE_DatabaseName", "");
                            crDatabaseAttributes.Add("QE_DatabaseType", "ODBC (RDO)");
                            crDatabaseAttributes.Add("QE_LogonProperties", crDatabaseLogonValueProperties);
                            crDatabaseAttributes.Add("QE_ServerDescription", strServerName);
                            crDatabaseAttributes.Add("QE_SQLDB", "True");
                            crDatabaseAttributes.Add("SSO Enabled", "False");
                            if (WriteTraceTimes)
                            {
                                elapsedMs = _Stopwatch.ElapsedMilliseconds;
                                _Stopwatch.Stop();
                                Message = "Set connection string done elapsed time in ms:" + elapsedMs;
                                Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                                _Stopwatch.Reset();
                                _Stopwatch.Start();
                            }


                            ConnectionInfo conn = new ConnectionInfoClass();
                            conn.Attributes = crDatabaseAttributes;
                            conn.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                            conn.UserName = _SqlConnectionStringBuilder.UserID;
                            conn.Password = _SqlConnectionStringBuilder.Password;
                            crTable.ConnectionInfo = conn;


                            if (WriteTraceTimes)
                            {
                                elapsedMs = _Stopwatch.ElapsedMilliseconds;
                                _Stopwatch.Stop();
                                Message = "Create connection info object done elapsed time in ms:" + elapsedMs;
                                Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                                _Stopwatch.Reset();
                                _Stopwatch.Start();
                            }
                        }


                        // Same prefix swap as SetupMainReportDBSql. The alias is copied unchanged,
                        // so the 120-character test below applies to the table's existing alias.
                        crTable.Name = TblGUID + "_" + dbTable.Name.Substring(TblGUID.Length + 1);
                        crTable.QualifiedName = _SqlConnectionStringBuilder.InitialCatalog + ".dbo." + crTable.Name;
                        crTable.Alias = dbTable.Alias;
                        try
                        {
                            _ReportDocument.ReportClientDocument.SubreportController.SetTableLocation(_ReportDocument.Subreports[subreportCount].Name, dbTable, crTable);
                            // Unlike the other subreport passes, both sides of this alias rewrite
                            // go through DataDefController.
                            SRCD.DataDefController.Database.Tables[index].Alias = (SRCD.DataDefController.Database.Tables[index].Alias).Replace("/", "_");
                            if (WriteTraceTimes)
                            {
                                elapsedMs = _Stopwatch.ElapsedMilliseconds;
                                _Stopwatch.Stop();
                                Message = "Set Table location for table " + crTable.Alias + " done elapsed time in ms:" + elapsedMs;
                                Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                                _Stopwatch.Reset();
                                _Stopwatch.Start();
                            }

                            if (crTable.Alias.Length > 120)
                            {
                                TableAliasesGreater120.Add(crTable.Alias);
                                if ((dbTable.Alias.Replace("/", "_")) != crTable.Alias)
                                {
                                    TableAliasesGreater120.Add(dbTable.Alias.Replace("/", "_"));
                                }
                            }

                            if (WriteTraceTimes)
                            {
                                elapsedMs = _Stopwatch.ElapsedMilliseconds;
                                _Stopwatch.Stop();
                                Message = "Table alias length check done for table " + crTable.Alias + " done elapsed time in ms:" + elapsedMs;
                                Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                                _Stopwatch.Reset();
                                _Stopwatch.Start();
                            }

                            index++;

                        }
                        catch
                        {
                            throw;
                        }

                    }


                    // For a subreport that failed the check, TableAliasesGreater120 is empty and
                    // nothing was changed, so shortening, the alias file and the refresh are
                    // skipped.
                    if (isDocumentsReport)
                    {
                        foreach (string Alias in TableAliasesGreater120)
                        {
                            CrystalDecisions.ReportAppServer.DataDefModel.Table LongAliasTable = _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[subreportCount].Name).Tables.FindTableByAlias(Alias);
                            if (LongAliasTable != null)
                            {
                                string Key = Guid.NewGuid().ToString().Substring(1, 30).Replace("-", "") +
                                            LongAliasTable.Name.Substring(LongAliasTable.Name.LastIndexOf("_")) + "_";
                                NewTableAliases.Add(Key, Alias);
                                AliasForTableLinks.Add(Alias, Key);
                                SRCD.DatabaseController.ModifyTableAlias(LongAliasTable, Key);
                            }
                        }

                        if (WriteTraceTimes)
                        {
                            elapsedMs = _Stopwatch.ElapsedMilliseconds;
                            _Stopwatch.Stop();
                            Message = "Set table alias location done elapsed time in ms:" + elapsedMs;
                            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                            _Stopwatch.Reset();
                            _Stopwatch.Start();
                        }

                        if (NewTableAliases.Count > 0)
                        {
                            SRS_New_TableAlias CreateAliasFile = new SRS_New_TableAlias(_ReportDocument.Subreports[subreportCount].Name, NewTableAliases, Reportdirectory);
                            CreateAliasFile.CreateAliasFile();
                        }
                        if (WriteTraceTimes)
                        {
                            elapsedMs = _Stopwatch.ElapsedMilliseconds;
                            _Stopwatch.Stop();
                            Message = "New alias table check done elapsed time in ms:" + elapsedMs;
                            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                            _Stopwatch.Reset();
                            _Stopwatch.Start();
                        }

                        RCD.RefreshReportDocument();

                        if (WriteTraceTimes)
                        {
                            elapsedMs = _Stopwatch.ElapsedMilliseconds;
                            _Stopwatch.Stop();
                            Message = "Refresh report document done elapsed time in ms:" + elapsedMs;
                            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, Message), traceSource);

                            _Stopwatch.Reset();
                            _Stopwatch.Start();
                        }
                    }


                }
            }
            catch
            {
                throw;
            }

        }
        /// <summary>
        /// Fills NewTableLink's field names and join type from TblLink, using TablesInReport, which
        /// maps a table key to that table's semicolon-separated _Id fields. Each alias is reduced
        /// to the segment after its last underscore before lookup. TblLink's aliases may be
        /// rewritten here, which is why SetupSubreportTableLinks copies them into the new link only
        /// after this call.
        /// </summary>
        private void GetSrcNTrgFieldsFromLookUpTableSubreport(TableLink TblLink
           , TableLink NewTableLink,
           Dictionary<string, string> TablesInReport)
        {
            try
            {


                string trgttbl = TblLink.TargetTableAlias.Substring(TblLink.TargetTableAlias.LastIndexOf("_") + 1);
                string srctbl = TblLink.SourceTableAlias.Substring(TblLink.SourceTableAlias.LastIndexOf("_") + 1);
                string SourceFields = null;
                string TargetFields = null;

                // Fallback when the segment is not a key: the first key that contains the segment
                // plus an underscore, in lower case, is used, and the link's alias is overwritten
                // with that key. With segment Line and a key of 26 hex digits followed by _Line_,
                // the key contains line_, so its fields are used.
                TablesInReport.TryGetValue(srctbl, out SourceFields);
                if (SourceFields == null)
                {
                    foreach (KeyValuePair<string, string> pair in TablesInReport)
                    {
                        if (pair.Key.ToLower().Contains(srctbl.ToLower() + "_"))
                        {
                            SourceFields = pair.Value;
                            TblLink.SourceTableAlias = pair.Key;
                            break;
                        }
                    }
                }
                TablesInReport.TryGetValue(trgttbl, out TargetFields);
                if (TargetFields == null)
                {
                    foreach (KeyValuePair<string, string> pair in TablesInReport)
                    {
                        if (pair.Key.ToLower().Contains(trgttbl.ToLower() + "_"))
                        {
                            TargetFields = pair.Value;
                            TblLink.TargetTableAlias = pair.Key;
                            break;
                        }
                    }
                }

                // The segments are recomputed from the possibly rewritten aliases before the
                // fields are matched.
                trgttbl = TblLink.TargetTableAlias.Substring(TblLink.TargetTableAlias.LastIndexOf("_") + 1);
                srctbl = TblLink.SourceTableAlias.Substring(TblLink.SourceTableAlias.LastIndexOf("_") + 1);

                // If no key matched, the field string is still null here and Split throws;
                // SetupSubreportTableLinks catches that and skips the link.
                List<string> SourceTableFields = new List<string>(SourceFields.Split(';'));
                List<string> TargetTableFields = new List<string>(TargetFields.Split(';'));

                Strings TargetFieldNames = new StringsClass();
                Strings SourceFieldNames = new StringsClass();

                List<string> CommonFields = new List<string>();

                // One field is chosen for both sides, tested in this order: the target's name plus
                // _Id if the source has it, else the source's name plus _Id if the target has it,
                // else Internal_ID. With Order fields Customer_Id;Order_Id and Customer fields
                // Customer_Id, a link from Doc_Order to Doc_Customer joins on Customer_Id.
                if (SourceTableFields.Contains(trgttbl + "_Id"))
                {
                    SourceFieldNames.Add(trgttbl + "_Id");
                    TargetFieldNames.Add(trgttbl + "_Id");
                }
                else
                    if (TargetTableFields.Contains(srctbl + "_Id"))
                {
                    SourceFieldNames.Add(srctbl + "_Id");
                    TargetFieldNames.Add(srctbl + "_Id");
                }
                else
                {
                    SourceFieldNames.Add("Internal_ID");
                    TargetFieldNames.Add("Internal_ID");
                }
                NewTableLink.SourceFieldNames = SourceFieldNames;
                NewTableLink.TargetFieldNames = TargetFieldNames;
                // The original join type is copied; any value outside the listed cases becomes an
                // outer join.
                switch (TblLink.JoinType)
                {
                    case CrTableJoinTypeEnum.crTableJoinTypeEqualJoin:
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeEqualJoin;
                        break;
                    case CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin:
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin;
                        break;
                    case CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin:
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin;
                        break;
                    case CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin:
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                        break;
                    case CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin:
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin;
                        break;
                    case CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin:
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin;
                        break;
                    case CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin:
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin;
                        break;
                    case CrTableJoinTypeEnum.crTableJoinTypeOuterJoin:
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                        break;
                    case CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin:
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin;
                        break;
                    default:
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                        break;
                }



            }
            catch (Exception ex)
            {

                throw ex;

            }
        }
        /// <summary>
        /// Main-report counterpart of the subreport lookup. It finds both table segments by exact
        /// key only, picks the source and target fields independently, and always sets an outer
        /// join whatever the original link used. A segment missing from TablesInReport leaves the
        /// field string null, so Split throws, and SetupTableLinks logs and rethrows the exception.
        /// </summary>
        private void GetSrcNTrgFieldsFromLookUpTable(TableLink TblLink
            , TableLink NewTableLink,
            Dictionary<string, string> TablesInReport)
        {
            try
            {

               

                string srctbl = TblLink.SourceTableAlias.Substring(TblLink.SourceTableAlias.LastIndexOf("_") + 1);
                string trgttbl = TblLink.TargetTableAlias.Substring(TblLink.TargetTableAlias.LastIndexOf("_") + 1);
                string SourceFields = string.Empty;
                TablesInReport.TryGetValue(srctbl, out SourceFields);
                List<string> SourceTableFields = new List<string>(SourceFields.Split(';'));

                Strings SourceFieldNames = new StringsClass();
                Strings TargetFieldNames = new StringsClass();


                // The source field is the target's name plus _Id when the source table has it,
                // else Internal_ID. The target field is the same name when the target table has
                // it, else Internal_ID. With source fields Customer_Id;Order_Id, a link from
                // X_Order to X_Customer joins Customer_Id to Customer_Id, or Customer_Id to
                // Internal_ID if Customer lacks Customer_Id.
                if (SourceTableFields.Contains(trgttbl + "_Id"))
                {
                    SourceFieldNames.Add(trgttbl + "_Id");
                }
                else
                {
                    SourceFieldNames.Add("Internal_ID");
                }

                SourceFields = string.Empty;
                TablesInReport.TryGetValue(trgttbl, out SourceFields);
                List<string> TargetTableFields = new List<string>(SourceFields.Split(';'));

                if (TargetTableFields.Contains(trgttbl + "_Id"))
                {
                    TargetFieldNames.Add(trgttbl + "_Id");
                }
                else
                {
                    TargetFieldNames.Add("Internal_ID");
                }

                NewTableLink.SourceFieldNames = SourceFieldNames;
                NewTableLink.TargetFieldNames = TargetFieldNames;
                NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;



            }
            catch (Exception ex)
            {

                throw ex;

            }
        }

        /// <summary>
        /// Rebuilds the main report's links from TblLinks, a clone taken by the caller, because the
        /// live links are removed first. It maps each table to its _Id fields, derives the join
        /// fields for every old link from that map, and adds the new link. It then removes any link
        /// that touches a table named in xnRemoveTableLinks.
        /// </summary>
        private void SetupTableLinks(TableLinks TblLinks)
        {
            try
            {
                RCD.VerifyDatabase();

                RCD.DatabaseController.Database.TableLinks.RemoveAll();
                // One link object is filled and added on every pass of the link loop, each pass
                // overwriting its aliases, fields and join type.
                TableLink crTableLink = new TableLinkClass();
                Dictionary<string, string> TablesinReport = new Dictionary<string, string>();
                string Key = null;
                string KeyValue = null;
                foreach (Table tbl in RCD.DatabaseController.Database.Tables)
                {
                    try
                    {
                        // The key is the alias segment after the last underscore, and the value
                        // joins the field names ending in _id, ignoring case. Alias abc_Order with
                        // fields Order_Id, Customer_Id and Name gives key Order and value
                        // Order_Id;Customer_Id once the trailing semicolon is cut. A table with no
                        // such field leaves KeyValue null, so Substring throws and the pass stops.
                        Key = tbl.Alias.Substring(tbl.Alias.LastIndexOf("_") + 1);

                        for (int i = 0; i < tbl.DataFields.Count; i++)
                        {
                            if (tbl.DataFields[i].Name.ToLower().EndsWith("_id"))
                            {
                                KeyValue = KeyValue + tbl.DataFields[i].Name + ";";
                            }
                        }
                        KeyValue = KeyValue.Substring(0, KeyValue.Length - 1);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    try
                    {
                        // When two tables share a key, such as A_Order and B_Order, only the first
                        // is kept; the duplicate Add throws and the later table is skipped.
                        TablesinReport.Add(Key, KeyValue);
                    }
                    catch (Exception ex)
                    { KeyValue = null; continue; }


                    Key = null;
                    KeyValue = null;
                }

                clsDebug.WriteDebug("Start add table ", @"links" + "\n");

                foreach (TableLink tbllink in TblLinks)
                {
                    try
                    {
                        GetSrcNTrgFieldsFromLookUpTable(tbllink, crTableLink, TablesinReport);
                        // The aliases are copied after the field lookup, with slashes replaced by
                        // underscores.
                        crTableLink.TargetTableAlias = tbllink.TargetTableAlias.Replace("/", "_");
                        crTableLink.SourceTableAlias = tbllink.SourceTableAlias.Replace("/", "_");

                        RCD.DatabaseController.AddTableLink(crTableLink);
                        // Link details are formatted for output only when debug printing is on.
                        if (clsDebug.PrintDebug)
                        {
                            clsDebug.WriteDebug("SourceTableAlias: ", crTableLink.SourceTableAlias);
                            string strFields = null;
                            foreach (string s in crTableLink.SourceFieldNames)
                            {
                                strFields = strFields + s + " ";
                            }
                            clsDebug.WriteDebug("SourceFieldNames: ", strFields);
                            clsDebug.WriteDebug("TargetTableAlias: ", crTableLink.TargetTableAlias);
                            strFields = null;
                            foreach (string s in crTableLink.TargetFieldNames)
                            {
                                strFields = strFields + s + " ";
                            }
                            clsDebug.WriteDebug("TargetFieldNames: ", strFields + "\n");
                        }
                    }
                    catch (Exception ex)
                    {
                        clsDebug.WriteDebug("Failed to add table link: ", ex.Message);
                        throw ex;
                    }
                }


                // Removal compares the MainReport/TableName entries with both link aliases in
                // lower case. The list is then set to null, so it is applied once; in the public
                // entry points the subreports have already used their SubReport/TableName entries
                // by this time.
                if (xnRemoveTableLinks != null)
                {
                    List<string> TablesToRemove = new List<string>();
                    foreach(XmlNode xn in xnRemoveTableLinks.SelectNodes("MainReport/TableName"))
                    {
                        TablesToRemove.Add(xn.InnerText.ToLower());
                    }
                    foreach(TableLink tbllink in RCD.DatabaseController.Database.TableLinks) 
                    {
                        if (TablesToRemove.Contains(tbllink.SourceTableAlias.ToLower()) || TablesToRemove.Contains(tbllink.TargetTableAlias.ToLower()))
                        {
                            RCD.DatabaseController.RemoveTableLink(tbllink);
                        }
                    }

                    xnRemoveTableLinks = null;
                    TablesToRemove = null;
                }


                TablesinReport = null;
                clsDebug.WriteDebug("", "" + "\n");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        /// <summary>
        /// Subreport counterpart of SetupTableLinks. It clones the subreport's links before
        /// removing them, maps the tables of crDatabase, and adds one new link object for each old
        /// link. Links whose fields cannot be derived are skipped instead of failing the subreport.
        /// </summary>
        private void SetupSubreportTableLinks(CrystalDecisions.ReportAppServer.Controllers.SubreportClientDocument SRCD, CrystalDecisions.ReportAppServer.DataDefModel.Database crDatabase)
        {

            try
            {


                // The clone is taken before the links are removed, so the old link definitions
                // survive as the template for the rebuild.
                TableLinks TblLinks = SRCD.DataDefController.Database.TableLinks.Clone(true);
                Dictionary<string, string> TablesinReport = new Dictionary<string, string>();
                SRCD.DataDefController.Database.TableLinks.RemoveAll();
                string Key = null;
                string KeyValue = null;
                foreach (Table tbl in crDatabase.Tables)
                {
                    // Aliases ending in an underscore, as the generated subreport keys do, are
                    // used whole as the key; other aliases use the segment after the last
                    // underscore. For example, a generated key ending in _Line_ stays whole, and
                    // Header_Line gives Line.
                    if (tbl.Alias.EndsWith("_"))
                    {
                        Key = tbl.Alias;
                    }
                    else
                    {
                        Key = tbl.Alias.Substring(tbl.Alias.LastIndexOf("_") + 1);
                    }

                    for (int i = 0; i < tbl.DataFields.Count; i++)
                    {
                        if (tbl.DataFields[i].Name.ToLower().EndsWith("_id"))
                        {
                            KeyValue = KeyValue + tbl.DataFields[i].Name + ";";
                        }
                    }
                    // Unlike SetupTableLinks, nothing catches this step, so a table without _id
                    // fields makes the method throw.
                    KeyValue = KeyValue.Substring(0, KeyValue.Length - 1);
                    try
                    {
                        TablesinReport.Add(Key, KeyValue);
                    }
                    catch (Exception ex)
                    { KeyValue = null; continue; }
                    Key = null;
                    KeyValue = null;

                }


                foreach (TableLink tbllink in TblLinks)
                {
                    try
                    {
                        // A new link object is made for every old link here, unlike
                        // SetupTableLinks.
                        TableLink crTableLink = new TableLinkClass();
                        try
                        {
                            // If the lookup throws, for example because a table segment is not in
                            // the map, this link is skipped and the rest are still processed.
                            GetSrcNTrgFieldsFromLookUpTableSubreport(tbllink, crTableLink, TablesinReport);
                        }
                        catch (Exception Exc)
                        {
                            continue;
                        }
                        crTableLink.TargetTableAlias = tbllink.TargetTableAlias.Replace("/", "_");
                        crTableLink.SourceTableAlias = tbllink.SourceTableAlias.Replace("/", "_");

                        SRCD.DatabaseController.AddTableLink(crTableLink);






                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }

                // Removal here reads the SubReport/TableName entries and leaves xnRemoveTableLinks
                // set, so every subreport applies the same list.
                if (xnRemoveTableLinks != null)
                {
                    List<string> TablesToRemove = new List<string>();
                    foreach (XmlNode xn in xnRemoveTableLinks.SelectNodes("SubReport/TableName"))
                    {
                        TablesToRemove.Add(xn.InnerText.ToLower());
                    }
                    foreach (TableLink tbllink in SRCD.DatabaseController.Database.TableLinks)
                    {
                        if (TablesToRemove.Contains(tbllink.SourceTableAlias.ToLower()) || TablesToRemove.Contains(tbllink.TargetTableAlias.ToLower()))
                        {
                            SRCD.DatabaseController.RemoveTableLink(tbllink);
                        }
                    }

                    TablesToRemove = null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Replaces a subreport's links with those defined in XML. The two aliases of each
        /// TableLink node are trimmed and mapped through GetUpdatedTableAlias to this subreport's
        /// shortened keys. The node's source and target fields are added, and its join type, given
        /// by enum member name, is applied, with unknown names becoming an outer join. Nodes
        /// without TargetTableAlias are skipped.
        /// </summary>
        private void AddSubreportCustomTableLinks(XmlNodeList xnSubRPTTableLinks, CrystalDecisions.ReportAppServer.Controllers.SubreportClientDocument SRCD)
        {
            try
            {
                if (xnSubRPTTableLinks != null)
                {
                    TableLinks TblLinks = SRCD.DataDefController.Database.TableLinks.Clone(true);
                    SRCD.DataDefController.Database.TableLinks.RemoveAll();
                    foreach (XmlNode xnTableLink in xnSubRPTTableLinks)
                    {
                        try
                        {
                            TableLink crTableLink = new TableLinkClass();

                            if (xnTableLink.SelectSingleNode("TargetTableAlias") == null)
                            {
                                continue;
                            }

                            // Trailing CR and LF characters are stripped here, and
                            // GetUpdatedTableAlias also removes CRLF pairs and trims spaces, so an
                            // alias written on its own line in the XML still matches.
                            crTableLink.TargetTableAlias = GetUpdatedTableAlias(xnTableLink.SelectSingleNode("TargetTableAlias").InnerText.TrimEnd(new char[] { '\r', '\n' }));
                            crTableLink.SourceTableAlias = GetUpdatedTableAlias(xnTableLink.SelectSingleNode("SourceTableAlias").InnerText.TrimEnd(new char[] { '\r', '\n' }));
                            foreach (XmlNode xnSourceField in xnTableLink.SelectNodes("SourceFields/SourceField"))
                            {
                                crTableLink.SourceFieldNames.Add(xnSourceField.InnerText);
                            }
                            foreach (XmlNode xnTargetField in xnTableLink.SelectNodes("TargetFields/TargetField"))
                            {
                                crTableLink.TargetFieldNames.Add(xnTargetField.InnerText);
                            }
                            switch (xnTableLink.SelectSingleNode("JoinType").InnerText)
                            {
                                case "crTableJoinTypeEqualJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeEqualJoin;
                                    break;
                                case "crTableJoinTypeGreaterOrEqualJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin;
                                    break;
                                case "crTableJoinTypeGreaterThanJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin;
                                    break;
                                case "crTableJoinTypeLeftOuterJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                                    break;
                                case "crTableJoinTypeLessOrEqualJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin;
                                    break;
                                case "crTableJoinTypeLessThanJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin;
                                    break;
                                case "crTableJoinTypeNotEqualJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin;
                                    break;
                                case "crTableJoinTypeOuterJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                                    break;
                                case "crTableJoinTypeRightOuterJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin;
                                    break;
                                default:
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                                    break;
                            }



                            // A link the subreport controller rejects is dropped, and the next
                            // node is processed.
                            try
                            {
                                SRCD.DatabaseController.AddTableLink(crTableLink);
                            }
                            catch (Exception Exc)
                            { continue; }


                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        /// <summary>
        /// Same as AddSubreportCustomTableLinks, except that a node without TargetTableAlias is not
        /// skipped. SelectSingleNode then returns null, the resulting exception is rethrown, and
        /// the subreport pass stops.
        /// </summary>
        private void AddSubreportCustomTableLinksDocuments(XmlNodeList xnSubRPTTableLinks, CrystalDecisions.ReportAppServer.Controllers.SubreportClientDocument SRCD)
        {
            try
            {
                if (xnSubRPTTableLinks != null)
                {
                    TableLinks TblLinks = SRCD.DataDefController.Database.TableLinks.Clone(true);
                    SRCD.DataDefController.Database.TableLinks.RemoveAll();
                    foreach (XmlNode xnTableLink in xnSubRPTTableLinks)
                    {
                        try
                        {
                            TableLink crTableLink = new TableLinkClass();
                            crTableLink.TargetTableAlias = GetUpdatedTableAlias(xnTableLink.SelectSingleNode("TargetTableAlias").InnerText.TrimEnd(new char[] { '\r', '\n' }));
                            crTableLink.SourceTableAlias = GetUpdatedTableAlias(xnTableLink.SelectSingleNode("SourceTableAlias").InnerText.TrimEnd(new char[] { '\r', '\n' }));
                            foreach (XmlNode xnSourceField in xnTableLink.SelectNodes("SourceFields/SourceField"))
                            {
                                crTableLink.SourceFieldNames.Add(xnSourceField.InnerText);
                            }
                            foreach (XmlNode xnTargetField in xnTableLink.SelectNodes("TargetFields/TargetField"))
                            {
                                crTableLink.TargetFieldNames.Add(xnTargetField.InnerText);
                            }
                            switch (xnTableLink.SelectSingleNode("JoinType").InnerText)
                            {
                                case "crTableJoinTypeEqualJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeEqualJoin;
                                    break;
                                case "crTableJoinTypeGreaterOrEqualJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin;
                                    break;
                                case "crTableJoinTypeGreaterThanJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin;
                                    break;
                                case "crTableJoinTypeLeftOuterJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                                    break;
                                case "crTableJoinTypeLessOrEqualJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin;
                                    break;
                                case "crTableJoinTypeLessThanJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin;
                                    break;
                                case "crTableJoinTypeNotEqualJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin;
                                    break;
                                case "crTableJoinTypeOuterJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                                    break;
                                case "crTableJoinTypeRightOuterJoin":
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin;
                                    break;
                                default:
                                    crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                                    break;
                            }



                            try
                            {
                                SRCD.DatabaseController.AddTableLink(crTableLink);
                            }
                            catch (Exception Exc)
                            { 
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }



        /// <summary>
        /// Main-report version of the custom link routine. It verifies the database, removes every
        /// link, then adds one link per XML TableLink node, mapping aliases through
        /// AliasForTableLinks as filled by SetupMainReportDB. Unlike the automatic rebuild, no
        /// removal list is applied on this path.
        /// </summary>
        private void AddCustomTableLinks(XmlNodeList xnMainRPTTableLinks)
        {
            try
            {
                RCD.VerifyDatabase();
                RCD.DatabaseController.Database.TableLinks.RemoveAll();
                if (xnMainRPTTableLinks != null)
                {
                    foreach (XmlNode xnTableLink in xnMainRPTTableLinks)
                    {
                        TableLink crTableLink = new TableLinkClass();
                        
                        crTableLink.TargetTableAlias = GetUpdatedTableAlias(xnTableLink.SelectSingleNode("TargetTableAlias").InnerText.TrimEnd(new char[] { '\r', '\n' }));
                        crTableLink.SourceTableAlias = GetUpdatedTableAlias(xnTableLink.SelectSingleNode("SourceTableAlias").InnerText.TrimEnd(new char[] { '\r', '\n' }));
                        foreach (XmlNode xnSourceField in xnTableLink.SelectNodes("SourceFields/SourceField"))
                        {
                            crTableLink.SourceFieldNames.Add(xnSourceField.InnerText);
                        }
                        foreach (XmlNode xnTargetField in xnTableLink.SelectNodes("TargetFields/TargetField"))
                        {
                            crTableLink.TargetFieldNames.Add(xnTargetField.InnerText);
                        }
                        switch (xnTableLink.SelectSingleNode("JoinType").InnerText)
                        {
                            case "crTableJoinTypeEqualJoin":
                                crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeEqualJoin;
                                break;
                            case "crTableJoinTypeGreaterOrEqualJoin":
                                crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin;
                                break;
                            case "crTableJoinTypeGreaterThanJoin":
                                crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin;
                                break;
                            case "crTableJoinTypeLeftOuterJoin":
                                crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                                break;
                            case "crTableJoinTypeLessOrEqualJoin":
                                crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin;
                                break;
                            case "crTableJoinTypeLessThanJoin":
                                crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin;
                                break;
                            case "crTableJoinTypeNotEqualJoin":
                                crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin;
                                break;
                            case "crTableJoinTypeOuterJoin":
                                crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                                break;
                            case "crTableJoinTypeRightOuterJoin":
                                crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin;
                                break;
                            default:
                                crTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                                break;
                        }



                        try
                        {
                            // A link the controller rejects is dropped without any debug output.
                            RCD.DatabaseController.AddTableLink(crTableLink);
                        }
                        catch (Exception Exc)
                        {
                            
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Turns an alias from the XML into the one the report now uses. CRLF pairs are removed and
        /// spaces trimmed, then the generated key is returned if that alias was shortened,
        /// otherwise the cleaned alias. For example, Header_Line followed by a line break becomes
        /// Header_Line, or its key if that alias had more than 120 characters.
        /// </summary>
        private string GetUpdatedTableAlias(string Alias)
        {
            try {
                string NewAlias = null;
                Alias = Alias.Replace("\r\n", "");
                Alias = Alias.Trim();
                if (AliasForTableLinks.ContainsKey(Alias))
                    {
                        AliasForTableLinks.TryGetValue(Alias, out NewAlias);
                        return NewAlias;
                    }
                return Alias;
            }
            catch (Exception ex) { throw ex; }
        }

        /// <summary>
        /// Parses SRSSQLConnString into _SqlConnectionStringBuilder, which supplies server,
        /// catalog, credentials and the integrated-security flag to every setup method. A null or
        /// empty string throws InvalidProgramException, and a malformed one is rejected by the
        /// SqlConnectionStringBuilder constructor.
        /// </summary>
        private void GetConnStringBuilder()
        {
            try
            {
                if (string.IsNullOrEmpty(SRSSQLConnString))
                {
                    throw new InvalidProgramException("The SQL connection string is invalid - YOU ARE PASSING NULL OR AN EMPTY STRING");
                }
                else
                {
                    _SqlConnectionStringBuilder = new SqlConnectionStringBuilder(SRSSQLConnString);
                }
            }
            catch (Exception ex)
            { 
                throw ex;
            }

        }

        /// <summary>
        /// Reads only as far as the first content node of the XML file: MoveToContent skips the
        /// declaration, comments and whitespace. If that node is an element, its name becomes
        /// RootElementName; for a file whose root element is Invoice, the passes then treat the
        /// table named Invoice, in any case, as the root table. If the first content node is not an
        /// element, RootElementName keeps its previous value.
        /// </summary>
        private void GetRootTableName()
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(XMLFilename))
                {
                    if (reader.MoveToContent() == XmlNodeType.Element)
                    {
                        RootElementName = reader.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
    }
}
