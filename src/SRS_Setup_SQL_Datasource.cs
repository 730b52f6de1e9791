/*
 * Points a Crystal Reports document and each of its subreports at SQL Server tables instead of XML
 * tables, using the ReportAppServer object model. The constructor saves the links of each
 * subreport and clears them. SetupReportSQLDataSource then parses the connection string, reads the
 * root element name from the XML file, moves the subreport tables, and finally moves the main
 * report tables and puts the saved subreport links back by index. Each moved table gets a name and
 * alias built from its old name, with TblGUID put before the last path segment and slashes turned
 * into underscores. Table links are rebuilt on one shared field ending in _Id, or on Internal_ID
 * when no such field is found.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using CrystalDecisions.Shared;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.DataDefModel;
using System.Xml;
using System.Xml.Schema;
using Table = CrystalDecisions.ReportAppServer.DataDefModel.Table;
using Database = CrystalDecisions.ReportAppServer.DataDefModel.Database;
using TableLink = CrystalDecisions.ReportAppServer.DataDefModel.TableLink;
using TableLinks = CrystalDecisions.ReportAppServer.DataDefModel.TableLinks;
using ConnectionInfo = CrystalDecisions.ReportAppServer.DataDefModel.ConnectionInfo;

namespace ZENVIVIK
{
    /// <summary>
    /// This class Setup blank SQL report datasource. The XML filename is also supplied as a parameter so the blank XML template is setup as main report datasource. No runtime XML is involved.
    /// This SQL datasource allow to load much higher records count than XML datasource and also the report speed is faster.
    /// All the subreports are also setup with SQL datasource.
    /// </summary>
    public class SRS_Setup_SQL_Datasource
    {
        #region "Global variables"
        /// <summary>
        /// Client document of the main report, taken in the constructor. The setup methods take it
        /// again from _ReportDocument if it is null, and every relocation, link and verify call on
        /// the main report goes through it.
        /// </summary>
        private ISCDReportClientDocument RCD;
        /// <summary>
        /// Report passed to the constructor. Subreports are always looked up through it by name, so
        /// the names it reports must stay stable across the calls in this class.
        /// </summary>
        private ReportDocument _ReportDocument { get; set; }
        /// <summary>
        /// Parsed form of SRSSQLConnString, filled by GetConnStringBuilder. DataSource,
        /// InitialCatalog, UserID and Password are read from it, so it must be built before either
        /// setup pass or LogonReport reads those properties.
        /// </summary>
        private SqlConnectionStringBuilder _SqlConnectionStringBuilder{ get; set; }
        private string SRSSQLConnString { get; set; }
        /// <summary>
        /// Subreport links captured in the constructor, one entry per subreport. Entry i belongs to
        /// the subreport named at index i of SubreportsWithLinks and is handed back with that name
        /// when the links are restored.
        /// </summary>
        private List<SubreportLinks> _SubreportLinks = new List<SubreportLinks>();
        /// <summary>
        /// Subreport names in the same order as _SubreportLinks. Both lists are filled in the same
        /// loop, so their counts match and their indexes stay paired.
        /// </summary>
        private List<string> SubreportsWithLinks = new List<string>();
        /// <summary>
        /// Path of the XML file that GetRootTableName opens to find the root element name.
        /// </summary>
        private string XMLFilename { get; set; }
        /// <summary>
        /// Name of the first element in the XML file. Tables with this name, compared
        /// case-insensitively, are removed instead of relocated. It is null until GetRootTableName
        /// runs, and the comparisons call ToLower on it.
        /// </summary>
        private string RootElementName { get; set; }
        /// <summary>
        /// Prefix put before the last path segment of each table name in SRS_GetNewTable. For
        /// example, 'Root/Orders' with TblGUID 'ABC' ends up as 'Root_ABC_Orders'.
        /// </summary>
        public string TblGUID { get; set; }
        #endregion

        #region "Setup SQL datasource"
        /// <summary>
        /// Initialize the SQL datasource
        /// </summary>
        /// <param name="SQLConnString">SQL Connection string</param>
        /// <param name="reportdocument">Crystal Report object</param>
        /// <param name="xmlfilename">XML filename will be used an main report filename</param>
        /// <param name="tblguid">Prifix to be addded to all table name</param>
        public SRS_Setup_SQL_Datasource(string SQLConnString, ref ReportDocument reportdocument, string xmlfilename, string tblguid)
        {
            try
            {
                _ReportDocument = reportdocument;
                // A null report is rejected with InvalidProgramException, so the other methods can
                // read _ReportDocument without checking it.
                if (_ReportDocument != null)
                {
                    RCD = _ReportDocument.ReportClientDocument;

                    // For each subreport, its links are stored and its name is recorded at the
                    // same index. The links on the report are then cleared with RemoveAll.
                    // SetupMainReportDB pairs the two lists by index to put the links back after
                    // the tables have been moved.
                    for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                    {
                        _SubreportLinks.Add(_ReportDocument.ReportClientDocument.SubreportController.GetSubreportLinks(_ReportDocument.Subreports[i].Name));
                        SubreportsWithLinks.Add(_ReportDocument.Subreports[i].Name);
                        _ReportDocument.ReportClientDocument.SubreportController.GetSubreportLinks(_ReportDocument.Subreports[i].Name).RemoveAll();
                    }
                }
                else
                    throw new InvalidProgramException("The report document is null or not created.");

                // The connection string is only stored here and parsed later. An empty or
                // malformed string therefore fails only when GetConnStringBuilder runs, not at
                // construction.
                this.SRSSQLConnString = SQLConnString;
                this.XMLFilename = xmlfilename;
                this.TblGUID = tblguid;
            }
            catch (Exception exp)
            {
                // Any exception, including the null-report one above, goes on to the caller.
                throw exp;
            }

        }
        /// <summary>
        /// Setup the report SQL datasource.
        /// Setup the blank main report XML file as SQL datasource.
        /// Setup all the subreports are SQL datasource.
        /// </summary>
        public void SetupReportSQLDataSource()
        {
            try
            {
                // Order matters here. The builder must exist before its properties are read below,
                // and RootElementName must be set before either setup pass compares table names
                // against it.
                this.GetConnStringBuilder();
                this.GetRootTableName();
                // Subreports are relocated before the main report. Integrated security is always
                // passed as false here, so the user ID and password taken from the connection
                // string are used for every table.
                this.SetupSubreportDataSource(this._SqlConnectionStringBuilder.DataSource, 
                                                this._SqlConnectionStringBuilder.InitialCatalog, 
                                                this._SqlConnectionStringBuilder.UserID, 
                                                this._SqlConnectionStringBuilder.Password, 
                                                false);
                // The main report pass runs last because it puts back the subreport links saved by
                // the constructor and then verifies the whole database.
                this.SetupMainReportDB(this._SqlConnectionStringBuilder.DataSource, 
                                        this._SqlConnectionStringBuilder.InitialCatalog, 
                                        this._SqlConnectionStringBuilder.UserID, 
                                        this._SqlConnectionStringBuilder.Password, 
                                        false);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        
        /// <summary>
        /// Setup the main report SQL datasource
        /// </summary>
        /// <param name="strServerName">SQL server</param>
        /// <param name="strDatabaseName">SQL database name</param>
        /// <param name="strUserName">SQL login user name</param>
        /// <param name="strPassword">SQL login password</param>
        /// <param name="UseIntegratedSecurity">Flag to indicate the login challenge</param>
        private void SetupMainReportDB(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                DatabaseController rptDatabaseController;
                ConnectionInfo CrNewConnectionInfo = new ConnectionInfoClass();
                Table crNewTable = null;
                if (RCD == null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }
                Database crDatabase = RCD.DatabaseController.Database;
                rptDatabaseController = RCD.DatabaseController;
                SubreportController subreportController = RCD.SubreportController;
                // The current links are cloned before any table is changed, so the relationships
                // can be rebuilt after every table has been renamed.
                TableLinks SrcTblLinks = crDatabase.TableLinks.Clone(true);

                /// Replace all the tables with empty SQL datasource.
                /// As the XML framework data shold only shown in the main report, the rest of the table setup as SQL datasource.
                foreach (Table tbl in crDatabase.Tables)
                {
                    // The table named after the XML root element is dropped rather than relocated.
                    // After the removal the link snapshot is taken again, so it no longer refers
                    // to that table. If the removal throws, the exception is swallowed and the
                    // table falls through to be relocated like the others.
                    if (tbl.Name.ToLower() == this.RootElementName.ToLower())
                    {
                        try
                        {
                            rptDatabaseController.RemoveTable(tbl.Alias);
                            SrcTblLinks = rptDatabaseController.Database.TableLinks.Clone(true);
                            continue;
                        }
                        catch (Exception exp)
                        {

                        }
                    }

                    tbl.ConnectionInfo.Clone(true);
                    crNewTable = (Table)tbl.Clone(false);

                    PropertyBag connAttr = new PropertyBagClass();
                    PropertyBag propertyBag = new PropertyBagClass();
                    propertyBag.Add("Connect Timeout", "10000");
                    propertyBag.Add("Data Source", strServerName);
                    propertyBag.Add("General Timeout", "10000");
                    propertyBag.Add("Initial Catalog", strDatabaseName);
                    if (UseIntegratedSecurity)
                        propertyBag.Add("Integrated Security", true);
                    else
                        propertyBag.Add("Integrated Security", false);
                    propertyBag.Add("Locale Identifier", "1033");
                    propertyBag.Add("OLE DB Services", "-5");
                    propertyBag.Add("Provider", "SQLNCLI11");
                    propertyBag.Add("Tag with column collation when possible", "0");
                    propertyBag.Add("Use DSN Default Properties", false);
                    propertyBag.Add("Use Encryption for Data", "0");
                    connAttr.Add("Database DLL", "crdb_ado.dll");
                    connAttr.Add("QE_DatabaseName", strDatabaseName);
                    connAttr.Add("QE_DatabaseType", "OLE DB (ADO)");
                    connAttr.Add("QE_LogonProperties", propertyBag);
                    connAttr.Add("QE_ServerDescription", strServerName);
                    connAttr.Add("SSO Enabled", false);
                    CrNewConnectionInfo.Attributes = connAttr;
                    CrNewConnectionInfo.UserName = strUserName;
                    CrNewConnectionInfo.Password = strPassword;
                    CrNewConnectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                    crNewTable.ConnectionInfo = CrNewConnectionInfo;
                    // SRS_GetNewTable builds the replacement table. Its name and alias carry the
                    // TblGUID prefix, it is qualified as DB.dbo.name, and its slashes are turned
                    // into underscores.
                    crNewTable = SRS_GetNewTable(tbl, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);
                    try
                    {
                        // SetTableLocation swaps the old table for the new one. If that fails, the
                        // old table is removed instead and the link snapshot is taken again from
                        // the current database, so the loop goes on with the remaining tables.
                        rptDatabaseController.SetTableLocation(tbl, crNewTable);
                    }
                    catch (Exception exp)
                    {
                        rptDatabaseController.RemoveTable(tbl.Alias);
                        SrcTblLinks = crDatabase.TableLinks.Clone(true);
                    }
                    crNewTable = null;
                }

                // The live links are cleared and then rebuilt from the snapshot by
                // SetupTableLinks. That method matches tables by the text after the last
                // underscore in their aliases.
                crDatabase.TableLinks.RemoveAll();
                this.SetupTableLinks(SrcTblLinks);

                /// Restore the all the subreport links if available.
                try
                {
                    // Links are restored by index: SubreportsWithLinks[i] and _SubreportLinks[i]
                    // were added together in the constructor. The first failure is passed to the
                    // caller, and any later subreports keep no links.
                    for (int i = 0; i < SubreportsWithLinks.Count; i++)
                    {
                            RCD.SubreportController.SetSubreportLinks(SubreportsWithLinks[i], _SubreportLinks[i]);
                    }
                }
                catch (Exception exp)
                {
                    throw exp;
                }

                crDatabase = null;
                rptDatabaseController = null;
                // A final VerifyDatabase checks the report against the relocated tables and
                // rebuilt links. Any failure goes to the caller.
                RCD.VerifyDatabase();

            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        /// <summary>
        /// Setup the report
        /// </summary>
        /// <param name="strServerName"></param>
        /// <param name="strDatabaseName"></param>
        /// <param name="strUserName"></param>
        /// <param name="strPassword"></param>
        /// <param name="UseIntegratedSecurity"></param>
        private void SetupSQLReport(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                // Get all the subreport links if old report is used.
                #region "Get subreport links"
                List<SubreportLinks> _SubreportLinks = new List<SubreportLinks>();
                // Unlike the constructor, this method gathers and clears the subreport links into
                // local lists that shadow the fields. The restore near the end of the method uses
                // this local snapshot.
                List<string> SubreportsWithLinks = new List<string>();
                try
                {
                    for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                    {
                        _SubreportLinks.Add(_ReportDocument.ReportClientDocument.SubreportController.GetSubreportLinks(_ReportDocument.Subreports[i].Name));
                        SubreportsWithLinks.Add(_ReportDocument.Subreports[i].Name);
                        _ReportDocument.ReportClientDocument.SubreportController.GetSubreportLinks(_ReportDocument.Subreports[i].Name).RemoveAll();
                    }
                }
                catch (Exception exp)
                {
                    throw exp;
                }
                #endregion

                // Prepare the report datasource
                #region "Prepare SQL datasource"
                ConnectionInfo CrNewConnectionInfo = new ConnectionInfoClass();
                Table crNewTable = null;
                if (RCD == null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }
                Database crDatabase = RCD.DatabaseController.Database;
                DatabaseController rptDatabaseController = RCD.DatabaseController;
                SubreportController subreportController = RCD.SubreportController;
                TableLinks SrcTblLinks = crDatabase.TableLinks.Clone(true);

                // Every table is relocated here, including one named after the XML root. A failing
                // SetTableLocation is rethrown rather than removing the table as SetupMainReportDB
                // does.
                foreach (Table tbl in crDatabase.Tables)
                {
                    tbl.ConnectionInfo.Clone(true);
                    crNewTable = (Table)tbl.Clone(false);

                    PropertyBag connAttr = new PropertyBagClass();
                    PropertyBag propertyBag = new PropertyBagClass();
                    propertyBag.Add("Connect Timeout", "10000");
                    propertyBag.Add("Data Source", strServerName);
                    propertyBag.Add("General Timeout", "10000");
                    propertyBag.Add("Initial Catalog", strDatabaseName);
                    if (UseIntegratedSecurity)
                        propertyBag.Add("Integrated Security", true);
                    else
                        propertyBag.Add("Integrated Security", false);
                    propertyBag.Add("Locale Identifier", "1033");
                    propertyBag.Add("OLE DB Services", "-5");
                    propertyBag.Add("Provider", "SQLNCLI11");
                    propertyBag.Add("Tag with column collation when possible", "0");
                    propertyBag.Add("Use DSN Default Properties", false);
                    propertyBag.Add("Use Encryption for Data", "0");
                    connAttr.Add("Database DLL", "crdb_ado.dll");
                    connAttr.Add("QE_DatabaseName", strDatabaseName);
                    connAttr.Add("QE_DatabaseType", "OLE DB (ADO)");
                    connAttr.Add("QE_LogonProperties", propertyBag);
                    connAttr.Add("QE_ServerDescription", strServerName);
                    connAttr.Add("SSO Enabled", false);
                    CrNewConnectionInfo.Attributes = connAttr;
                    CrNewConnectionInfo.UserName = strUserName;
                    CrNewConnectionInfo.Password = strPassword;
                    CrNewConnectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                    crNewTable.ConnectionInfo = CrNewConnectionInfo;
                    // Same replacement table as in SetupMainReportDB: TblGUID prefix, DB.dbo
                    // qualification, and slashes turned into underscores.
                    crNewTable = SRS_GetNewTable(tbl, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);
                    try
                    {
                        rptDatabaseController.SetTableLocation(tbl, crNewTable);
                    }
                    catch (Exception exp)
                    {
                        throw exp;
                    }
                    crNewTable = null;
                }

                // Links are rebuilt from the snapshot taken before relocation. SetupTableLinks
                // clears the live links itself before adding the new ones.
                this.SetupTableLinks(SrcTblLinks);
                #endregion

                #region "Restore old subreport links"
                try
                {
                    // Puts the links back by index from the local lists filled at the start of
                    // this method.
                    for (int i = 0; i < SubreportsWithLinks.Count; i++)
                    {
                        this.RCD.SubreportController.SetSubreportLinks(SubreportsWithLinks[i], _SubreportLinks[i]);
                    }
                }
                catch (Exception exp)
                {
                    throw exp;
                }
                #endregion

                rptDatabaseController = null;

            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        /// <summary>
        /// This method get new SQL table properties
        /// </summary>
        /// <param name="crTableOld">Old SQL table definition</param>
        /// <param name="Server">new SQL server</param>
        /// <param name="DB">New Database</param>
        /// <param name="User">New login user</param>
        /// <param name="Password">New SQL password</param>
        /// <param name="UseIntegratedSecurity">New Flag to login</param>
        /// <returns>New SQL DB definition</returns>
        private Table SRS_GetNewTable(Table crTableOld, string Server, string DB, string User, string Password, bool UseIntegratedSecurity)
        {
            try
            {
                // A new table object is built, and the old one is only read. SetTableLocation then
                // receives both the old table and this new one.
                Table crTableNew = new TableClass();
                ConnectionInfo newConnectionInfo = new ConnectionInfoClass();

                crTableNew.ConnectionInfo.UserName = User;
                crTableNew.ConnectionInfo.Password = Password;
                // Kind is copied from the old table and decides below whether the SQL logon
                // properties are applied. A table whose kind is not CRQE keeps only the user,
                // password, names and qualified name set in this method.
                crTableNew.ConnectionInfo.Kind = crTableOld.ConnectionInfo.Kind;
                // The last path segment gets TblGUID and an underscore in front. For example,
                // 'Root/Orders' with TblGUID 'ABC' gives 'Root/ABC_Orders'. The name must contain
                // '/', because LastIndexOf then returns -1 and Substring(0, -1) throws
                // ArgumentOutOfRangeException.
                crTableNew.Name = crTableOld.Name.Substring(0, crTableOld.Name.LastIndexOf("/")) + "/" + TblGUID + "_" + crTableOld.Name.Substring(crTableOld.Name.LastIndexOf("/") + 1);
                /// Keep same table alias
                crTableNew.Alias = crTableOld.Name.Substring(0, crTableOld.Name.LastIndexOf("/")) + "/" + TblGUID + "_" + crTableOld.Name.Substring(crTableOld.Name.LastIndexOf("/") + 1);
                // Logs the main report's database controller on to the target server. This runs on
                // every call, so once per relocated table, in the subreport pass as well.
                RCD.DatabaseController.LogonEx(Server, DB, User, Password);

                PropertyBag connAttr;
                PropertyBag propertyBag;

                connAttr = crTableNew.ConnectionInfo.Attributes;
                // Only CRQE connections get the OLE DB logon bag here: SQLNCLI11 provider, connect
                // timeout 15 and general timeout 0. The bag is written into the table's existing
                // attributes and also into a new ConnectionInfo that then replaces the table's
                // connection.
                if (crTableNew.ConnectionInfo.Kind == CrConnectionInfoKindEnum.crConnectionInfoKindCRQE)
                {
                    propertyBag = new PropertyBagClass();
                    PropertyBag propertyBag1 = new PropertyBagClass();
                    propertyBag.Add("Connect Timeout", "15");
                    propertyBag.Add("Data Source", Server);
                    propertyBag.Add("General Timeout", "0");
                    propertyBag.Add("Initial Catalog", DB);
                    if (UseIntegratedSecurity)
                        propertyBag.Add("Integrated Security", true);
                    else
                        propertyBag.Add("Integrated Security", false);
                    propertyBag.Add("Locale Identifier", "1033");
                    propertyBag.Add("OLE DB Services", "-5");
                    propertyBag.Add("Provider", "SQLNCLI11");
                    propertyBag.Add("Tag with column collation when possible", "0");
                    propertyBag.Add("Use DSN Default Properties", false);
                    propertyBag.Add("Use Encryption for Data", "0");
                    propertyBag1.Add("Database DLL", "crdb_ado.dll");
                    propertyBag1.Add("QE_DatabaseName", DB);
                    propertyBag1.Add("QE_DatabaseType", "OLE DB (ADO)");
                    propertyBag1.Add("QE_LogonProperties", propertyBag);
                    propertyBag1.Add("QE_ServerDescription", Server);
                    propertyBag1.Add("SSO Enabled", false);
                    connAttr.set_Item("QE_LogonProperties", propertyBag);
                    newConnectionInfo.Attributes = propertyBag1;
                    newConnectionInfo.UserName = User;
                    newConnectionInfo.Password = Password;
                    newConnectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                    crTableNew.ConnectionInfo = newConnectionInfo;
                }

                // QualifiedName uses the dbo schema and the segment after the last '/'. For
                // example, database 'Sales' and name 'Root/ABC_Orders' give
                // 'Sales.dbo.ABC_Orders'. The '/' to '_' swap comes afterwards, so this line still
                // sees the slash.
                crTableNew.QualifiedName = DB + ".dbo." + crTableNew.Name.Substring(crTableNew.Name.LastIndexOf("/") + 1);
                // For example, 'Root/ABC_Orders' becomes 'Root_ABC_Orders'. Link matching later
                // keys this table by the text after the last '_' of the alias, here 'Orders'.
                crTableNew.Alias = crTableNew.Alias.Replace("/", "_");
                crTableNew.Name = crTableNew.Name.Replace("/", "_");
                return crTableNew;
            }
            catch (Exception exp)
            {
                throw exp;
            }

        }
        /// <summary>
        /// This method returns the connection info for new SQL database
        /// </summary>
        /// <param name="serverName">new SQL server</param>
        /// <param name="databaseName">New SQL database</param>
        /// <param name="userID">Denote the login user</param>
        /// <param name="password">New SQL password</param>
        /// <returns>New SQL login information, to be used for the subreport</returns>
        private CrystalDecisions.Shared.ConnectionInfo SRS_GetConnectionInfo(string serverName, string databaseName, string userID, string password)
        {
            // Builds the engine-side CrystalDecisions.Shared.ConnectionInfo from the four values,
            // not the ReportAppServer ConnectionInfo aliased at the top of the file.
            CrystalDecisions.Shared.ConnectionInfo connection = new CrystalDecisions.Shared.ConnectionInfo
            {
                ServerName = serverName,
                DatabaseName = databaseName,
                UserID = userID,
                Password = password
            };
            return connection;
        }
        /// <summary>
        /// Source and Target table query may be differnet, this method get the correct link fiedls for the SQL datasource.
        /// This is for the lookup table
        /// </summary>
        /// <param name="TblLink">Old table definition from the XML report</param>
        /// <param name="NewTableLink">New SQL table definition</param>
        /// <param name="TablesInReport">List of all the table in XML datasource.</param>
        private void GetSrcNTrgFieldsFromLookUpTableSubreport(TableLink TblLink, TableLink NewTableLink, Dictionary<String, String> TablesInReport)
        {
            try
            {
                // Table keys are the segment after the last '/' of each alias. An alias without
                // '/' yields the whole string, because LastIndexOf returns -1 and Substring(0)
                // follows.
                String SrcTblName = TblLink.SourceTableAlias.Substring(TblLink.SourceTableAlias.LastIndexOf("/") + 1);
                String TrgTblName = TblLink.TargetTableAlias.Substring(TblLink.TargetTableAlias.LastIndexOf("/") + 1);
                String TargetFields = null;
                String SourceFields = null;
                // Both names must be keys in TablesInReport. A missing key leaves its field string
                // null, and the Split below then throws NullReferenceException.
                TablesInReport.TryGetValue(TrgTblName, out TargetFields);
                TablesInReport.TryGetValue(SrcTblName, out SourceFields);
                List<String> TargetList = new List<string>(TargetFields.Split(';'));
                List<String> SourceList = new List<string>(SourceFields.Split(';'));
                Strings m_TargetFieldNames = new StringsClass();
                Strings m_SourceFieldNames = new StringsClass();
                // This variant checks the target first. If the target table has '<source>_Id',
                // that field joins both sides. Otherwise, if the source table has '<target>_Id',
                // that field is used. Otherwise Internal_ID is used on both sides. For example,
                // source Orders with 'Orders_Id;Customers_Id' and target Customers with
                // 'Customers_Id' gives Customers_Id, found by the second check.
                if (TargetList.Contains(SrcTblName + "_Id"))
                {
                    m_SourceFieldNames.Add(SrcTblName + "_Id");
                    m_TargetFieldNames.Add(SrcTblName + "_Id");
                }
                else if (SourceList.Contains(TrgTblName + "_Id"))
                {
                    m_SourceFieldNames.Add(TrgTblName + "_Id");
                    m_TargetFieldNames.Add(TrgTblName + "_Id");
                }
                else
                {
                    m_SourceFieldNames.Add("Internal_ID");
                    m_TargetFieldNames.Add("Internal_ID");
                }
                // Each side gets a single field, so every rebuilt link joins on one column that
                // has the same name on both tables.
                NewTableLink.SourceFieldNames = m_SourceFieldNames;
                NewTableLink.TargetFieldNames = m_TargetFieldNames;
                // The original join type is copied for the nine listed kinds. Any other kind, such
                // as an advanced join, becomes an outer join. The Internal_ID fallback keeps the
                // original join type here.
                switch (TblLink.JoinType)
                {
                    case (CrTableJoinTypeEnum.crTableJoinTypeEqualJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeEqualJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeOuterJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin;
                        break;
                    default:
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                        break;
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        /// <summary>
        ///  Source and Target table query may be differnet, this method get the correct link fiedls for the SQL datasource.
        /// </summary>
        /// <param name="TblLink">Old table definition from the XML report</param>
        /// <param name="NewTableLink">New SQL table definition</param>
        /// <param name="TablesInReport">List of all the table in XML datasource.</param>
        private void GetSrcNTrgFieldsFromLookUpTable(TableLink TblLink, TableLink NewTableLink, Dictionary<String, String> TablesInReport)
        {
            try
            {
                String SrcTblName = TblLink.SourceTableAlias.Substring(TblLink.SourceTableAlias.LastIndexOf("/") + 1);
                String TrgTblName = TblLink.TargetTableAlias.Substring(TblLink.TargetTableAlias.LastIndexOf("/") + 1);
                String TargetFields = null;
                String SourceFields = null;
                TablesInReport.TryGetValue(SrcTblName, out SourceFields);
                TablesInReport.TryGetValue(TrgTblName, out TargetFields);
                List<String> SourceList = new List<string>(SourceFields.Split(';'));
                List<String> TargetList = new List<string>(TargetFields.Split(';'));
                Strings m_TargetFieldNames = new StringsClass();
                Strings m_SourceFieldNames = new StringsClass();
                // This variant checks the source first, the reverse of the subreport variant:
                // '<target>_Id' in the source table wins over '<source>_Id' in the target table.
                // If Orders holds Customers_Id and Customers holds Orders_Id, this picks
                // Customers_Id, while the subreport variant picks Orders_Id.
                if (SourceList.Contains(TrgTblName + "_Id"))
                {
                    m_SourceFieldNames.Add(TrgTblName + "_Id");
                    m_TargetFieldNames.Add(TrgTblName + "_Id");
                }
                else if (TargetList.Contains(SrcTblName + "_Id"))
                {
                    m_SourceFieldNames.Add(SrcTblName + "_Id");
                    m_TargetFieldNames.Add(SrcTblName + "_Id");
                }
                else
                {
                    m_SourceFieldNames.Add("Internal_ID");
                    m_TargetFieldNames.Add("Internal_ID");
                    // On the Internal_ID fallback, the join type of the passed-in link is set to
                    // outer join before the switch. The new link is therefore always an outer join
                    // in this case, and the original link object is changed as well.
                    TblLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                }
                NewTableLink.SourceFieldNames = m_SourceFieldNames;
                NewTableLink.TargetFieldNames = m_TargetFieldNames;
                // Copies the join type as in the subreport variant: the nine listed kinds are
                // kept, and any other kind becomes an outer join.
                switch (TblLink.JoinType)
                {
                    case (CrTableJoinTypeEnum.crTableJoinTypeEqualJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeEqualJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeOuterJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin):
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin;
                        break;
                    default:
                        NewTableLink.JoinType = CrTableJoinTypeEnum.crTableJoinTypeOuterJoin;
                        break;
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        /// <summary>
        /// This method establish the relation ship between new SQL tables.
        /// </summary>
        /// <param name="TblLinks">Old table relation ship definiton</param>
        private void SetupTableLinks(TableLinks TblLinks)
        {
            try
            {
                // The database is verified before its tables are read to build the lookup map and
                // before any links are added.
                RCD.VerifyDatabase();
                // Remove all the existing table relationship so that it will regenerate new table relationship.
                RCD.DatabaseController.Database.TableLinks.RemoveAll();

                int ActTableCount = RCD.DataDefController.Database.Tables.Count;
                int ActTableLinkCount = RCD.DataDefController.Database.TableLinks.Count;
                int RptTableLinkCount = TblLinks.Count;
                Dictionary<String, String> TablesInReport = new Dictionary<String, String>();
                String TableName = null;
                String TableFields = null;

                // Builds a map from each table's key to its _Id fields. The key is the alias text
                // after the last '_'. The value joins with ';' every field whose name ends in
                // '_id', in any case. For example, alias 'Root_ABC_Orders' with fields Orders_Id
                // and Customers_Id gives 'Orders' -> 'Orders_Id;Customers_Id'.
                foreach (Table tbl in RCD.DatabaseController.Database.Tables)
                {
                    // A table name that itself holds an underscore is keyed on its last part only.
                    // For example, 'Root_ABC_Order_Line' gives 'Line', which is then the name used
                    // to find that table's link fields.
                    TableName = tbl.Alias.Substring(tbl.Alias.LastIndexOf("_") + 1);
                    for (int i = 0; i < tbl.DataFields.Count; i++)
                    {
                        if (tbl.DataFields[i].Name.ToLower().EndsWith("_id"))
                            TableFields = TableFields + tbl.DataFields[i].Name + ";";
                    }
                    // Drops the trailing ';'. Each table needs at least one field ending in '_id',
                    // since a null TableFields makes Substring throw. Two tables with the same key
                    // make Dictionary.Add throw ArgumentException.
                    TableFields = TableFields.Substring(0, TableFields.Length-1);
                    TablesInReport.Add(TableName, TableFields);
                    TableName = null;
                    TableFields = null;
                }

                // Each saved link is recreated as a new TableLink. Its fields are chosen by
                // GetSrcNTrgFieldsFromLookUpTable, and its aliases are the old ones with '/'
                // replaced by '_'. The first failure stops the rebuild and goes to the caller.
                foreach (TableLink CurrTableLink in TblLinks)
                {
                    try
                    {
                        TableLink NewTableLink = new TableLinkClass();
                        GetSrcNTrgFieldsFromLookUpTable(CurrTableLink, NewTableLink, TablesInReport);
                    
                        NewTableLink.TargetTableAlias = CurrTableLink.TargetTableAlias.Replace("/", "_");
                        NewTableLink.SourceTableAlias = CurrTableLink.SourceTableAlias.Replace("/", "_");
                        RCD.DatabaseController.AddTableLink(NewTableLink);
                    }
                    catch (Exception exp)
                    {
                        throw exp;
                    }
                }
                // Verifies again once all links are added. Errors go to the caller.
                RCD.VerifyDatabase();
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        /// <summary>
        /// This method returns the type of table join
        /// </summary>
        /// <param name="CurrTableLink"></param>
        /// <returns></returns>
        private String GetTableJoinType(TableLink CurrTableLink)
        {
            try
            {
                String TableJoinType = null;
                // Maps the join type to a short arrow label such as '-> LOJ ->' for a left outer
                // join. Kinds not listed return null.
                switch (CurrTableLink.JoinType)
                {
                    case (CrTableJoinTypeEnum.crTableJoinTypeAdvance):
                        TableJoinType = "-> Advanced ->";
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeEqualJoin):
                        TableJoinType = "-> = ->";
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeGreaterOrEqualJoin):
                        TableJoinType = "-> >= ->";
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeGreaterThanJoin):
                        TableJoinType = "-> > ->";
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin):
                        TableJoinType = "-> LOJ ->";
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeLessOrEqualJoin):
                        TableJoinType = "-> <= ->";
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeLessThanJoin):
                        TableJoinType = "-> < ->";
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeNotEqualJoin):
                        TableJoinType = "-> != ->";
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeOuterJoin):
                        TableJoinType = "-> OJ ->";
                        break;
                    case (CrTableJoinTypeEnum.crTableJoinTypeRightOuterJoin):
                        TableJoinType = "-> ROJ ->";
                        break;
                    default:
                        break;
                }
                return TableJoinType;
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        #endregion

        #region "Get SQL Connection strings"
        /// <summary>
        /// build a local SQL connection string, by parsing the SQL connection string supplied as a parameter.
        /// </summary>
        private void GetConnStringBuilder()
        {
            try
            {
                // Null or empty strings are rejected up front with InvalidProgramException. Any
                // other string is parsed by SqlConnectionStringBuilder, which throws
                // ArgumentException on keywords it does not recognize.
                if (String.IsNullOrEmpty(this.SRSSQLConnString))
                {
                    throw new InvalidProgramException("The SQL connection string is invalid");
                }
                this._SqlConnectionStringBuilder = new SqlConnectionStringBuilder(this.SRSSQLConnString);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        /// <summary>
        /// Setup the report datasource , by settint up the new SQL server and SQL database. It also login to the right server and SQL database
        /// </summary>
        public void LogonReport()
        {
            try
            {
                // Parses the connection string again on each call, so LogonReport does not depend
                // on SetupReportSQLDataSource having run first.
                this.GetConnStringBuilder();

                // Logs the main report on first, then each subreport, found by name through RCD,
                // with the same server, database, user and password.
                this._ReportDocument.ReportClientDocument.DatabaseController.LogonEx(this._SqlConnectionStringBuilder.DataSource,
                    this._SqlConnectionStringBuilder.InitialCatalog,
                    this._SqlConnectionStringBuilder.UserID,
                    this._SqlConnectionStringBuilder.Password);
                for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                {
                    this.RCD
                                        .SubreportController
                                        .GetSubreport(_ReportDocument.Subreports[i].Name)
                                        .DatabaseController.LogonEx(this._SqlConnectionStringBuilder.DataSource,
                                            this._SqlConnectionStringBuilder.InitialCatalog,
                                            this._SqlConnectionStringBuilder.UserID,
                                            this._SqlConnectionStringBuilder.Password);
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        /// <summary>
        /// Get the main report datasource XML root element name
        /// </summary>
        private void GetRootTableName()
        {
            try
            {
                // Reads forward only until the first element node, which is the document root, and
                // then stops. If the file holds no element, RootElementName keeps its previous
                // value. A missing or unreadable file throws and goes to the caller.
                using (XmlReader reader = XmlReader.Create(this.XMLFilename))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            RootElementName = reader.Name;
                            break;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        #endregion
        /// <summary>
        /// Setup the subreport datasource.
        /// </summary>
        /// <param name="strServerName">New SQL server</param>
        /// <param name="strDatabaseName">New SQL Database</param>
        /// <param name="strUserName">New Login</param>
        /// <param name="strPassword">New SQL login password</param>
        /// <param name="UseIntegratedSecurity">Flag to indicate new login method</param>
        private void SetupSubreportDataSource(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                //Variable Declaration Section
                ConnectionInfo newConnectionInfo = new ConnectionInfoClass();
                Table crNewTable = null;

                // Setup all the subreport datasource.
                for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                {
                    SubreportClientDocument subCliDoc = null;
                    // The subreport's client document is fetched by name. Its DatabaseController
                    // removes the root-named table, and its DataDefController is used to fix
                    // aliases after each relocation.
                    subCliDoc = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);
                    
                    // j counts relocated tables and indexes DataDefController.Database.Tables to
                    // fix the alias of the table just relocated. It does not advance when a
                    // root-named table is removed.
                    int j = 0;
                    foreach (Table tbl in this._ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).Tables)
                    {
                        try
                        {
                            // Avoid the main report XML datasource be copyrigth to sub report
                            // Remove the XML main report datasource shoulpicked up from the subreport
                            // Though this should not be there, there are some instance that the VS setup the main datasource as a sub report datasoure.
                            if (tbl.Name.ToLower() == this.RootElementName.ToLower())
                            {
                                try
                                {
                                    subCliDoc.DatabaseController.RemoveTable(tbl.Alias);
                                    continue;
                                }
                                catch (Exception exp)
                                {

                                }
                            }
                            tbl.ConnectionInfo.Clone(true);
                            crNewTable = (Table)tbl.Clone(false);

                            PropertyBag connAttr = new PropertyBagClass();
                            PropertyBag propertyBag = new PropertyBagClass();
                            propertyBag.Add("Connect Timeout", "10000");
                            propertyBag.Add("Data Source", strServerName);
                            propertyBag.Add("General Timeout", "10000");
                            propertyBag.Add("Initial Catalog", strDatabaseName);
                            if (UseIntegratedSecurity)
                                propertyBag.Add("Integrated Security", true);
                            else
                                propertyBag.Add("Integrated Security", false);
                            propertyBag.Add("Locale Identifier", "1033");
                            propertyBag.Add("OLE DB Services", "-5");
                            propertyBag.Add("Provider", "SQLNCLI11");
                            propertyBag.Add("Tag with column collation when possible", "0");
                            propertyBag.Add("Use DSN Default Properties", false);
                            propertyBag.Add("Use Encryption for Data", "0");
                            connAttr.Add("Database DLL", "crdb_ado.dll");
                            connAttr.Add("QE_DatabaseName", strDatabaseName);
                            connAttr.Add("QE_DatabaseType", "OLE DB (ADO)");
                            connAttr.Add("QE_LogonProperties", propertyBag);
                            connAttr.Add("QE_ServerDescription", strServerName);
                            connAttr.Add("SSO Enabled", false);
                            newConnectionInfo.Attributes = connAttr;
                            newConnectionInfo.UserName = strUserName;
                            newConnectionInfo.Password = strPassword;
                            newConnectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                            crNewTable.ConnectionInfo = newConnectionInfo;
                            crNewTable = SRS_GetNewTable(tbl, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);
                            // Relocation goes through the main report's SubreportController with
                            // the subreport name. Then the alias at index j has '/' replaced by
                            // '_', matching the alias form SRS_GetNewTable produces.
                            _ReportDocument.ReportClientDocument.SubreportController.SetTableLocation( _ReportDocument.Subreports[i].Name,tbl, crNewTable);
                            subCliDoc.DataDefController.Database.Tables[j].Alias = subCliDoc.DataDefController.Database.Tables[j].Alias.Replace("/", "_");
                            j++;
                        }
                        catch (Exception exp)
                        {
                            throw exp;
                        }
                        crNewTable = null;
                    }
                    // The subreport's links are captured after relocation and then cleared. They
                    // are rebuilt further down from this snapshot, using the key after the last
                    // '/' of each old alias.
                    TableLinks SrcTblLinks = subCliDoc.DataDefController.Database.TableLinks.Clone(true);
                    subCliDoc.DataDefController.Database.TableLinks.RemoveAll();

                    #region "Refresh subreport table link"
                    // Refresh the table in the subreport
                    try
                    {
                        // Verification errors here are swallowed, so the link rebuild below still
                        // runs for this subreport.
                        this.RCD.VerifyDatabase();
                    }
                    catch(Exception exp)
                    {
                        
                    }
                    subCliDoc = null;
                    // The subreport document is fetched again and the report is refreshed before
                    // the subreport's tables are read for link matching.
                    subCliDoc = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);
                    _ReportDocument.Refresh();

                    //At this point all the subreport tables should be setup with SQL datasource.
                    //Relationship is not setup for the tables.

                    Dictionary<String, String> TablesInReport = new Dictionary<String, String>();
                    // Links are cleared once more after the refresh, so only the rebuilt links
                    // remain.
                    subCliDoc.DataDefController.Database.TableLinks.RemoveAll();

                    String TableName = null;
                    String TableFields = null;

                    /// Get the table name and relevant fields in the report.
                    foreach (Table tbl in subCliDoc.DatabaseController.Database.Tables)
                    {
                        // Same key rule as in SetupTableLinks: the text after the last '_' of the
                        // alias. Each table needs at least one field ending in '_id', and keys
                        // must be unique within the subreport.
                        TableName = tbl.Alias.Substring(tbl.Alias.LastIndexOf("_") + 1);
                        for (int k = 0; k < tbl.DataFields.Count; k++)
                        {
                            if (tbl.DataFields[k].Name.ToLower().EndsWith("_id"))
                                TableFields = TableFields + tbl.DataFields[k].Name + ";";
                        }
                        TableFields = TableFields.Substring(0, TableFields.Length-1);
                        TablesInReport.Add(TableName, TableFields);
                        TableName = null;
                        TableFields = null;
                    }
                    /// Reestablish the table relatioinship
                    foreach (TableLink CurrTableLink in SrcTblLinks)
                    {
                        try
                        {
                            // Uses the subreport variant, which tries the target table's
                            // '<source>_Id' first. The link is added through the subreport's own
                            // DatabaseController, not the main report's.
                            TableLink NewTableLink = new TableLinkClass();
                            GetSrcNTrgFieldsFromLookUpTableSubreport(CurrTableLink, NewTableLink, TablesInReport);

                            NewTableLink.TargetTableAlias = CurrTableLink.TargetTableAlias.Replace("/", "_");
                            NewTableLink.SourceTableAlias = CurrTableLink.SourceTableAlias.Replace("/", "_");
                            subCliDoc.DatabaseController.AddTableLink(NewTableLink);
                        }
                        catch (Exception exp)
                        {
                            throw exp;
                        }

                    }
                    #endregion
                }

            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
    }
}
