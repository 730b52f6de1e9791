using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data;
using System.IO;
using System.Xml;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using CrystalDecisions.Shared;
using ConnectionInfo = CrystalDecisions.ReportAppServer.DataDefModel.ConnectionInfo;
using Table = CrystalDecisions.ReportAppServer.DataDefModel.Table;
using Database = CrystalDecisions.ReportAppServer.DataDefModel.Database;
using TableLinks = CrystalDecisions.ReportAppServer.DataDefModel.TableLinks;
using TableLink = CrystalDecisions.ReportAppServer.DataDefModel.TableLink;
using SubreportLinks = CrystalDecisions.ReportAppServer.ReportDefModel.SubreportLinks;


namespace ZENVIVIK
{
    public class SRS_SQL_Utilities
    {
        private ISCDReportClientDocument RCD;

        private string _XMLFileName;
        private string _SQLConnectionString { get; set; }
        private ReportDocument _ReportDocument { get; set; }
        private SqlConnectionStringBuilder _SqlConnectionStringBuilder { get; set; }
        private bool IsXmlLoaded { get; set; }
        public string TableGUID { get; set; }

        private List<string> SubreportsWithLinks = new List<string>();

        public SRS_SQL_Utilities(string SRSSQLConnString)
        {
            _SQLConnectionString = SRSSQLConnString;
        }

        public SRS_SQL_Utilities(ref ReportDocument RPTDocument, string SQLConnString, string xmlfilename, string tblguid, string SYSPROOperator)
        {
            try
            {
                _ReportDocument = RPTDocument;
                // Store off convenient variables to the client doc and program ID.
                if (_ReportDocument != null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }
                else { throw new System.InvalidProgramException("The Report Document is null or not created."); }

                _SQLConnectionString = SQLConnString;
                _XMLFileName = xmlfilename;
                TableGUID = tblguid;

                // Insert a new record into the Log table with the Operator, Date and TableGUID..
                AddReportToLogTable(SYSPROOperator, TableGUID);
            }
            catch (Exception Ex) { throw Ex; }
        }

        /// <summary>
        ///  Method to insert the report data into the log table in the SRS SQL database schema
        /// </summary>
        /// <param name="SYSPROOperator">
        ///  The SYSPRO Operator associted with the request from SYSPRO
        ///  </param>
        /// <param name="TableGUID">
        ///  A GUID representing the new unique set of tables genereated with this report request.
        ///  </param>
        private void AddReportToLogTable(string SYSPROOperator, string TableGUID)
        {
            try
            {
                string Debug = "N";
                if (clsDebug.PrintDebug)
                {
                    Debug = "Y";
                }
                else { Debug = "N"; }

                // Both values are doubled on single quotes because they are placed into the SQL
                // text by string.Format rather than as parameters. The date is written as
                // yyyyMMdd, for example 20240131.
                string strSQLInsertItem = string.Format(ZENVIVIK.Properties.Resources.InsertReportLogItem, EscapeSqlLiteral(SYSPROOperator), EscapeSqlLiteral(TableGUID),
                    DateTime.Now.ToString("yyyyMMdd"), Debug);

                using (SqlConnection SQLConn = new SqlConnection(_SQLConnectionString))
                {
                    SQLConn.Open();
                    using (SqlCommand SQLCmd = new SqlCommand(strSQLInsertItem, SQLConn))
                    {
                        SQLCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
                // Failure in this method DOES NOT require failing the report.
            }
        }

        /// <summary>
        /// This doubles each single quote, so O'Brien becomes O''Brien. A null input returns null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public void CreateSQLTablesFromXSD(string XSDFileName, List<string> ColumnExceptionList)
        {

            try
            {

                // Each entry holds the physical SQL name "<TableGUID>_<XSD table name>", so that
                // later steps can address the same tables.
                List<string> TempTableList = new List<string>();
                string IndexSQLStatement = null;

                if (File.Exists(XSDFileName))
                {
                    // The xsd file is a database with tables that is generated by reading the xsd file.

                    using (DataSet XSDDataSet = new DataSet())
                    {
                        // Populate an empty DataSet with the schema from RDL file (xsd file)
                        XSDDataSet.ReadXmlSchema(XSDFileName);

                        using (SqlConnection SQLConn = new SqlConnection(_SQLConnectionString))
                        {
                            SQLConn.Open();

                            SRS_SQL_TableCreator SQLTableCreator = new SRS_SQL_TableCreator(SQLConn);

                            // Pass reference to column exceptions list.
                            SRS_SQL_TableCreator.ColumnExceptionList = ColumnExceptionList;

                            // For each table is the XSD database create them in the SQL database.
                            for (int i = 0; i < XSDDataSet.Tables.Count; i++)
                            {
                                SQLTableCreator.DestinationTableName = XSDDataSet.Tables[i].TableName;
                                SQLTableCreator.CreateFromDataTable(XSDDataSet.Tables[i], TableGUID);

                                // The name built here must match the one CreateFromDataTable
                                // produces from the TableGUID prefix, since the ALTER statements
                                // below target it.
                                TempTableList.Add(TableGUID + "_" + XSDDataSet.Tables[i].TableName);
                            }

                            // Now for each new table, add the index.
                            foreach (string TableName in TempTableList)
                            {
                                // Every table gets the same Internal_ID identity column, which
                                // starts at 1 and steps by 1. Rows loaded in order get the numbers
                                // 1, 2, 3 and so on in each table. The report links join tables on
                                // this column.
                                IndexSQLStatement = IndexSQLStatement + "ALTER TABLE [dbo].[" + TableName + "] ADD [Internal_ID] [int] IDENTITY(1, 1) NOT NULL " + "\n";
                            }

                            // Add the new idnex to the current new table.
                            if (!string.IsNullOrEmpty(IndexSQLStatement))
                            {
                                using (SqlCommand SQLCmd = new SqlCommand(IndexSQLStatement, SQLConn))
                                {
                                    SQLCmd.ExecuteNonQuery();
                                }
                            }


                            SQLTableCreator = null;
                        }
                    }
                }

                TempTableList = null;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        public void PeformSQLBulkCopy(string XMLFileName, string XSDFileName)
        {
            try
            {
                if (File.Exists(XMLFileName))
                {
                    // The run summary goes to a .txt file beside the XML, named by lowercasing the
                    // path and swapping ".xml" for ".txt". For example, "C:\Out\Rep.XML" becomes
                    // "c:\out\rep.txt".
                    string debugfilename = XMLFileName.ToLower().Replace(".xml", ".txt");

                    string DecimalCharacter = ".";

                    string tempStringValue = string.Empty;

                    // Fin the decimal character the xml document was created in
                    XmlDocument XMLFile = new XmlDocument();
                    // With no resolver, loading the file never fetches external DTDs or entities.
                    XMLFile.XmlResolver = null;
                    XMLFile.Load(XMLFileName);

                    // DecimalCharacter stays "." unless the document has
                    // SystemInformation/DecCharToUse under its root element.
                    if (XMLFile.DocumentElement.SelectSingleNode("SystemInformation") != null && XMLFile.DocumentElement.SelectSingleNode("SystemInformation/DecCharToUse") != null)
                    {
                        DecimalCharacter = XMLFile.DocumentElement.SelectSingleNode("SystemInformation/DecCharToUse").InnerText;
                    }
                    XMLFile = null;


                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(debugfilename))
                    // XML Bulk Data Source - Not typed XML data source.
                    using (DataSet XMLDataSet = new DataSet())
                    {
                        // Load the XML data
                        XMLDataSet.ReadXml(XMLFileName);

                        // XSD Schema Destination - Typed database with table and columns.
                        using (DataSet XSDSchemaDataSet = new DataSet())
                        {
                            // Load the XSD schema into a typed dataset.
                            XSDSchemaDataSet.ReadXmlSchema(XSDFileName);

                            using (SqlConnection sqlConnection = new SqlConnection(_SQLConnectionString))
                            {
                                using (SqlBulkCopy BulkCopy = new SqlBulkCopy(sqlConnection))
                                {

                                    // Open SQL Connection
                                    sqlConnection.Open();

                                    for (int i = 0; i < XMLDataSet.Tables.Count; i++)
                                    {
                                        // Performing a SQL Bulk insert of the data per each TableGUID.
                                        try
                                        {
                                            // Destination names must match the
                                            // "<TableGUID>_<table>" tables that
                                            // CreateSQLTablesFromXSD builds for this same
                                            // TableGUID, so the schema step has to run first.
                                            BulkCopy.DestinationTableName = "[dbo].[" + TableGUID + "_" + XMLDataSet.Tables[i].TableName + "]";

                                            // XML tables with no same-named table in the XSD
                                            // schema are skipped entirely, and none of their rows
                                            // are loaded.
                                            DataTable XSDSchemaDT = XSDSchemaDataSet.Tables[XMLDataSet.Tables[i].TableName];

                                            if (XSDSchemaDT != null)
                                            {
                                                sw.WriteLine(XSDSchemaDT.TableName + " records in table: " + XMLDataSet.Tables[i].Rows.Count);

                                                // Iterate through columns in XML Typed Dataset
                                                foreach (System.Data.DataColumn col in XMLDataSet.Tables[i].Columns)
                                                {

                                                    // Check for the existence of the column in the XSD database schema
                                                    if (XSDSchemaDT != null && XSDSchemaDT.Columns.Contains(col.Caption))
                                                    {

                                                        // Map the column names if they exist.
                                                        BulkCopy.ColumnMappings.Add(col.Caption, col.Caption);

                                                        // Double columns are rewritten in place before the
                                                        // copy. An empty value becomes "0.00" with its point
                                                        // swapped for DecimalCharacter, so with "," it
                                                        // becomes "0,00".
                                                        if (XSDSchemaDT.Columns[col.Caption].DataType.FullName == "System.Double")
                                                        {

                                                            try
                                                            {
                                                                // Select() returns a snapshot array, so assigning
                                                                // cells inside this loop does not disturb the
                                                                // enumeration.
                                                                foreach (DataRow row1 in XMLDataSet.Tables[i].Select())
                                                                {
                                                                    if (row1[col.Caption].ToString() == "")
                                                                    {
                                                                        row1[col.Caption] = FixDecimal("0.00", DecimalCharacter);
                                                                    }
                                                                    else
                                                                    {
                                                                        tempStringValue = row1[col.Caption].ToString();
                                                                        row1[col.Caption] = FixDecimal(tempStringValue.ToString(), DecimalCharacter);
                                                                    }

                                                                }
                                                            }
                                                            catch (Exception Ex)
                                                            {
                                                                throw Ex;
                                                            }



                                                        }
                                                    }
                                                }

                                                // Perform the bulk data insert.
                                                BulkCopy.WriteToServer(XMLDataSet.Tables[i]);

                                                BulkCopy.ColumnMappings.Clear();


                                                // Clear the datatable object.
                                                XSDSchemaDT.Dispose();
                                                XSDSchemaDT = null;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            // Cleanup the bulk copy object 
                                            BulkCopy.ColumnMappings.Clear();
                                            throw;
                                        }
                                    }
                                }
                            }


                            // Close file
                            sw.Close();
                            sw.Dispose();
                        }
                    }
                }
            }
            catch (Exception EX)
            {
                throw EX;
            }
        }

        /// <summary>
        /// This replaces every "." with the given separator. For "1234.56" and "," the result is
        /// "1234,56". With an empty separator the point is removed, so "1.5" becomes "15".
        /// </summary>
        private string FixDecimal(string strValue, string decimalSeperator)
        {
            return strValue.Replace(".", decimalSeperator);
        }

        /// <summary>
        /// Mappings cover only the columns the XSD table also has. If mapped writing fails, it
        /// retries with no mappings, which matches columns by ordinal position. Errors from the
        /// retry are passed on.
        /// </summary>
        private void PerformBulkLoadData(DataTable XMLDT, DataTable XSDDT)
        {
            try
            {
                using (SqlConnection sqlConnection = new SqlConnection(_SQLConnectionString))
                {
                    using (SqlBulkCopy BulkCopy = new SqlBulkCopy(sqlConnection))
                    {

                        // Open SQL Connection
                        sqlConnection.Open();


                        try
                        {
                            // Performing a SQL Bulk insert of the data per each TableGUID.
                            BulkCopy.DestinationTableName = XMLDT.TableName;

                            // Iterate through columns in XML Typed Dataset
                            foreach (System.Data.DataColumn col in XMLDT.Columns)
                            {
                                if (XSDDT != null && XSDDT.Columns.Contains(col.Caption))
                                {
                                    BulkCopy.ColumnMappings.Add(col.Caption, col.Caption);
                                }
                            }

                            // Perform the bulk data insert.
                            BulkCopy.WriteToServer(XMLDT);

                            // Cleanup the bulk copy object 
                            BulkCopy.ColumnMappings.Clear();

                            // Clear the datatable object.
                            XSDDT.Dispose();
                            XSDDT = null;
                        }
                        catch (Exception)
                        {
                            BulkCopy.ColumnMappings.Clear();

                            try
                            {
                                BulkCopy.WriteToServer(XMLDT);
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception EX)
            {
                throw EX;
            }
        }
        /// <summary>
        /// Verifies the crystal report has propipelated the fields correctly else recreates the fields.
        /// </summary>
        /// <param name="strServerName">Connection string server </param>
        /// <param name="strDatabaseName">Connection string database</param>
        /// <param name="strUserName">Connection string username</param>
        /// <param name="strPassword">Connection string password</param>
        private void SetupSQLReport(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                // Store Subreport Links BEFORE changing data source.
                List<SubreportLinks> subreportLinks = new List<SubreportLinks>();
                List<string> subreports = new List<string>();

                try
                {
                    for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                    {
                        SubreportLinks links = _ReportDocument.ReportClientDocument.SubreportController.GetSubreportLinks(_ReportDocument.Subreports[i].Name);
                        subreportLinks.Add(links);
                        subreports.Add(_ReportDocument.Subreports[i].Name);
                        _ReportDocument.ReportClientDocument.SubreportController.GetSubreportLinks(_ReportDocument.Subreports[i].Name).RemoveAll();
                    }
                }
                catch (Exception Error)
                {
                    throw Error;
                }

                ConnectionInfo objConnectionInfo = new ConnectionInfo();
                Table objTable = null;

                if (RCD == null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }

                Database objDatabase;
                // Main Report

                objDatabase = RCD.DatabaseController.Database;

                // Get pointer to data controller for report
                DatabaseController objDBCntrl;
                objDBCntrl = RCD.DatabaseController;

                // Clone main Report
                SubreportController objSubRprt;
                objSubRprt = RCD.SubreportController;
                // Links are deep-cloned before relocation, because relocation and VerifyDatabase
                // change the live collection.
                TableLinks objTableLinks = objDatabase.TableLinks.Clone(true);


                // Iterate through the all tables in the Main Report
                foreach (Table objclsTable in objDatabase.Tables)
                {
                    // Copy the connection info to the table of the main report
                    objclsTable.ConnectionInfo.Clone(true);

                    // Copy the main report table to a new table
                    objTable = (Table)objclsTable.Clone(false);

                    PropertyBag objPropertyBag = new PropertyBag();

                    objPropertyBag.Add("Connect Timeout", "10000");
                    objPropertyBag.Add("Data Source", strServerName);
                    objPropertyBag.Add("General Timeout", "10000");
                    objPropertyBag.Add("Initial Catalog", strDatabaseName);

                    if (UseIntegratedSecurity)
                    {
                        objPropertyBag.Add("Integrated Security", true);
                    }
                    else
                    {
                        objPropertyBag.Add("Integrated Security", false);
                    }

                    objPropertyBag.Add("Locale Identifier", "1033");
                    objPropertyBag.Add("OLE DB Services", "-5");
                    objPropertyBag.Add("Provider", "SQLOLEDB");
                    objPropertyBag.Add("Tag with column collation when possible", "0");
                    objPropertyBag.Add("Use DSN Default Properties", false);
                    objPropertyBag.Add("Use Encryption for Data", "0");


                    PropertyBag objOLEDBPropertyBagTable = new PropertyBag();

                    objOLEDBPropertyBagTable.Add("Database DLL", "crdb_ado.dll");
                    objOLEDBPropertyBagTable.Add("QE_DatabaseName", strDatabaseName);
                    objOLEDBPropertyBagTable.Add("QE_DatabaseType", "OLE DB (ADO)");
                    objOLEDBPropertyBagTable.Add("QE_LogonProperties", objPropertyBag);
                    objOLEDBPropertyBagTable.Add("QE_ServerDescription", strServerName);
                    objOLEDBPropertyBagTable.Add("SSO Enabled", false);

                    objConnectionInfo.Attributes = objOLEDBPropertyBagTable;

                    // Add the connection info of the main report table to the main report.
                    // Set the users name and password.
                    objConnectionInfo.UserName = strUserName;
                    objConnectionInfo.Password = strPassword;
                    objConnectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                    objTable.ConnectionInfo = objConnectionInfo;

                    // The clone configured above is replaced by SRS_GetNewTable's result, so only
                    // that result reaches SetTableLocation.
                    objTable = SRS_GetNewTable(objclsTable, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);


                    // Execute the SetTableLocation method from the DatabaseController class for the table.
                    try
                    {
                        objDBCntrl.SetTableLocation(objclsTable, objTable);
                    }
                    catch (Exception Ex)
                    {
                        throw Ex;
                    }

                    objTable = null;
                }

                // Setup the parent table links
                SetupTableLinks(objTableLinks);

                //Reload SubReport Links Collection
                try
                {
                    // The saved links are re-applied by index, paired with the subreport names.
                    for (int i = 0; i < subreports.Count; i++)
                    {
                        RCD.SubreportController.SetSubreportLinks(subreports[i], subreportLinks[i]);
                    }
                }
                catch (Exception Error)
                {
                    throw Error;
                }


                objDBCntrl = null;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }


        /// <summary>
        /// Verifies the crystal report has propipelated the fields correctly else recreates the fields. Will fix subreports also.
        /// </summary>
        /// <param name="strServerName">Connection string server </param>
        /// <param name="strDatabaseName">Connection string database</param>
        /// <param name="strUserName">Connection string username</param>
        /// <param name="strPassword">Connection string password</param>
        private void SetupSubreportDataSource(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {

            try
            {
                // Get connection Info
                ConnectionInfo objConnectionInfo = new ConnectionInfo();



                // Go through every Subreport defined in the Main report
                for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                {
                    ReportDocument objRS = _ReportDocument.Subreports[i];
                    SubreportClientDocument objSubDoc = RCD.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);

                    ISCRDatabase objRsTemp = RCD.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name);

                    int iSourceFieldCtr;

                    // Each table of the subreport is moved to the new server and database through
                    // the subreport's own DatabaseController.
                    foreach (Table objclsTable in _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).Tables)
                    {
                        try
                        {
                            Table objTable = null;

                            object oo = objclsTable.ConnectionInfo.Clone(true);

                            // Copy the subreport table to a new table
                            objTable = (Table)objclsTable.Clone(false);

                            PropertyBag objPropertyBag = new PropertyBag();

                            objPropertyBag.Add("Connect Timeout", "10000");
                            objPropertyBag.Add("Data Source", strServerName);
                            objPropertyBag.Add("General Timeout", "10000");
                            objPropertyBag.Add("Initial Catalog", strDatabaseName);

                            if (UseIntegratedSecurity)
                            {
                                objPropertyBag.Add("Integrated Security", true);
                            }
                            else { objPropertyBag.Add("Integrated Security", false); }

                            objPropertyBag.Add("Locale Identifier", "1033");
                            objPropertyBag.Add("OLE DB Services", "-5");
                            objPropertyBag.Add("Provider", "SQLOLEDB");
                            objPropertyBag.Add("Tag with column collation when possible", "0");
                            objPropertyBag.Add("Use DSN Default Properties", false);
                            objPropertyBag.Add("Use Encryption for Data", "0");


                            PropertyBag objOLEDBPropertyBagTable = new PropertyBag();

                            objOLEDBPropertyBagTable.Add("Database DLL", "crdb_ado.dll");
                            objOLEDBPropertyBagTable.Add("QE_DatabaseName", strDatabaseName);
                            objOLEDBPropertyBagTable.Add("QE_DatabaseType", "OLE DB (ADO)");
                            objOLEDBPropertyBagTable.Add("QE_LogonProperties", objPropertyBag);
                            objOLEDBPropertyBagTable.Add("QE_ServerDescription", strServerName);
                            objOLEDBPropertyBagTable.Add("SSO Enabled", false);


                            objConnectionInfo.Attributes = objOLEDBPropertyBagTable;

                            // Add the connection info of the Subreport table to the main report.
                            // Set the users name and password.
                            objConnectionInfo.UserName = strUserName;
                            objConnectionInfo.Password = strPassword;
                            objConnectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                            objTable.ConnectionInfo = objConnectionInfo;



                            objTable = SRS_GetNewTable(objclsTable, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);


                            // Execute the SetTableLocation method from the DatabaseController class of the Subreport
                            try
                            {
                                objSubDoc.DatabaseController.SetTableLocation(objclsTable, objTable);
                            }
                            catch (Exception Error)
                            {
                                throw Error;
                            }

                            objTable = null;
                        }
                        catch (Exception Ex)
                        {
                            throw Ex;
                        }

                    }


                    // Get the table link collection for the Subreport.
                    // A deep clone, so the walk is not disturbed by the removes and adds below.
                    TableLinks objTableLinks = _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).TableLinks.Clone(true);

                    // The first link is removed and a rebuilt copy is appended, so the link being
                    // rebuilt is always first. Field names are kept, the join becomes a left outer
                    // join, and "/" in aliases becomes "_".
                    iSourceFieldCtr = 0;

                    foreach (TableLink objTableLink in objTableLinks)
                    {
                        try
                        {
                            TableLink crTableLinkTemp = new TableLink();

                            Strings crSourceFieldNames = new Strings();
                            Strings crDestinationFieldNames = new Strings();

                            foreach (string SourceFieldName in objTableLink.SourceFieldNames)
                            {
                                crSourceFieldNames.Add(SourceFieldName);
                            }

                            foreach (string TargetFieldName in objTableLink.TargetFieldNames)
                            {
                                crDestinationFieldNames.Add(TargetFieldName);
                            }

                            crTableLinkTemp.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                            crTableLinkTemp.SourceFieldNames = crSourceFieldNames;
                            crTableLinkTemp.TargetFieldNames = crDestinationFieldNames;

                            crTableLinkTemp.TargetTableAlias = objTableLink.TargetTableAlias.Replace("/", "_");
                            crTableLinkTemp.SourceTableAlias = objTableLink.SourceTableAlias.Replace("/", "_");

                            // Remove table link.
                            _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).TableLinks.Remove(0);

                            // Add table link.
                            _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).TableLinks.Add(crTableLinkTemp);

                            // Add the link back.
                            iSourceFieldCtr++;

                        }
                        catch (Exception Ex)
                        {
                            throw Ex;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Replace the report table objects with new objects configured with the ETL connection credentials.
        /// </summary>
        /// <param name="crTableOld"></param>
        /// <param name="Server"></param>
        /// <param name="DB"></param>
        /// <param name="User"></param>
        /// <param name="Password"></param>
        /// <returns>A table object with configured connection credentials.</returns>
        private Table SRS_GetNewTable(Table crTableOld, string Server, string DB, string User, string Password, bool UseIntegratedSecurity)
        {
            try
            {
                Table crTableNew = new Table();
                ConnectionInfo crConnInfo = new ConnectionInfo();

                // Set the user name and password
                crTableNew.ConnectionInfo.UserName = User;
                crTableNew.ConnectionInfo.Password = Password;

                // Ensure the connection is still OLEDB.
                crTableNew.ConnectionInfo.Kind = crTableOld.ConnectionInfo.Kind;


                crTableNew.Name = crTableOld.Name;

                crTableNew.Alias = crTableOld.Alias;

                // This logs the whole report on with the new credentials before the table's
                // connection is built.
                RCD.DatabaseController.LogonEx(Server, DB, User, Password);

                // The OLEDB property bag referenced in the original XML report file. This property bag is located in:
                // <Report><DataDefinition><Catalog>. 
                PropertyBag originalPropertyBag = crTableNew.ConnectionInfo.Attributes;

                // Need to pass the server, db, user name and password to the table to be able to connect ot the database.
                if (crTableNew.ConnectionInfo.Kind == CrConnectionInfoKindEnum.crConnectionInfoKindCRQE)
                {
                    // Create property bags.
                    PropertyBag objPropertyBag = new PropertyBag();

                    objPropertyBag.Add("Connect Timeout", "15");
                    objPropertyBag.Add("Data Source", Server);
                    objPropertyBag.Add("General Timeout", "0");
                    objPropertyBag.Add("Initial Catalog", DB);

                    if (UseIntegratedSecurity)
                    {
                        objPropertyBag.Add("Integrated Security", true);
                    }
                    else
                    {
                        objPropertyBag.Add("Integrated Security", false);
                    }

                    objPropertyBag.Add("Locale Identifier", "1033");
                    objPropertyBag.Add("OLE DB Services", "-5");
                    objPropertyBag.Add("Provider", "SQLOLEDB");
                    objPropertyBag.Add("Tag with column collation when possible", "0");
                    objPropertyBag.Add("Use DSN Default Properties", false);
                    objPropertyBag.Add("Use Encryption for Data", "0");


                    PropertyBag objOLEDBPropertyBagTable = new PropertyBag();

                    objOLEDBPropertyBagTable.Add("Database DLL", "crdb_ado.dll");
                    objOLEDBPropertyBagTable.Add("QE_DatabaseName", DB);
                    objOLEDBPropertyBagTable.Add("QE_DatabaseType", "OLE DB (ADO)");
                    objOLEDBPropertyBagTable.Add("QE_LogonProperties", objPropertyBag);
                    objOLEDBPropertyBagTable.Add("QE_ServerDescription", Server);
                    objOLEDBPropertyBagTable.Add("SSO Enabled", false);

                    originalPropertyBag["QE_LogonProperties"] = objPropertyBag;

                    // Set the connection info property bag.
                    crConnInfo.Attributes = objOLEDBPropertyBagTable;

                    // Configure the ConnectionInfo object to authenticate using SQL Server authentication (username and password).
                    crConnInfo.UserName = User;
                    crConnInfo.Password = Password;
                    crConnInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;


                    // Set the properties back in the table.
                    crTableNew.ConnectionInfo = crConnInfo;
                }

                // Example 3C7315AF_A735_474C_AE18_951684D73AF4_Page_Content_Db.dbo.APINVOIC or dbo.APINVOIC
                crTableNew.QualifiedName = DB + ".dbo." + crTableNew.Name.Substring(crTableNew.Name.LastIndexOf("/") + 1);

                // "/" becomes "_" in the alias and name so that they agree with the aliases the
                // rebuilt links use.
                crTableNew.Alias = crTableOld.Alias.Replace("/", "_");
                crTableNew.Name = crTableOld.Name.Replace("/", "_");


                return crTableNew;


            }
            catch (Exception EX)
            {
                throw EX;
            }
        }

        private CrystalDecisions.Shared.ConnectionInfo SRS_GetConnectionInfo(string serverName, string databaseName, string userID, string password)
        {
            return new CrystalDecisions.Shared.ConnectionInfo
            {
                ServerName = serverName,
                DatabaseName = databaseName,
                UserID = userID,
                Password = password
            };
        }

        private void GetConnStringBuilder()
        {
            try
            {
                // An empty or null connection string is rejected before parsing.
                if (string.IsNullOrEmpty(_SQLConnectionString))
                {
                    throw new System.InvalidProgramException("The SQL connection string is invalid");
                }

                _SqlConnectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(_SQLConnectionString);
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        private void SubreportDB(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                ConnectionInfo objConnectionInfo = new ConnectionInfo();
                Table NewTable = null;

                // Go through every Subreport defined in the Main report
                for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                {
                    // Get the subreport for the current subreport index.
                    SubreportClientDocument objSubDoc = null;
                    objSubDoc = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);

                    // Go through all the tables in the subreport.
                    int TableIndex = 0;

                    foreach (Table TempTable in _ReportDocument.ReportClientDocument.SubreportController.GetSubreportDatabase(_ReportDocument.Subreports[i].Name).Tables)
                    {
                        try
                        {
                            object oo = TempTable.ConnectionInfo.Clone(true);

                            // Copy the main report table to a new table
                            NewTable = (Table)TempTable.Clone(false);

                            PropertyBag objPropertyBag = new PropertyBag();

                            objPropertyBag.Add("Connect Timeout", "10000");
                            objPropertyBag.Add("Data Source", strServerName);
                            objPropertyBag.Add("General Timeout", "10000");
                            objPropertyBag.Add("Initial Catalog", strDatabaseName);

                            if (UseIntegratedSecurity)
                            {
                                objPropertyBag.Add("Integrated Security", true);
                            }
                            else
                            {
                                objPropertyBag.Add("Integrated Security", false);
                            }

                            objPropertyBag.Add("Locale Identifier", "1033");
                            objPropertyBag.Add("OLE DB Services", "-5");
                            objPropertyBag.Add("Provider", "SQLOLEDB");
                            objPropertyBag.Add("Tag with column collation when possible", "0");
                            objPropertyBag.Add("Use DSN Default Properties", false);
                            objPropertyBag.Add("Use Encryption for Data", "0");


                            PropertyBag objOLEDBPropertyBagTable = new PropertyBag();

                            objOLEDBPropertyBagTable.Add("Database DLL", "crdb_ado.dll");
                            objOLEDBPropertyBagTable.Add("QE_DatabaseName", strDatabaseName);
                            objOLEDBPropertyBagTable.Add("QE_DatabaseType", "OLE DB (ADO)");
                            objOLEDBPropertyBagTable.Add("QE_LogonProperties", objPropertyBag);
                            objOLEDBPropertyBagTable.Add("QE_ServerDescription", strServerName);
                            objOLEDBPropertyBagTable.Add("SSO Enabled", false);


                            objConnectionInfo.Attributes = objOLEDBPropertyBagTable;

                            // Add the connection info of the main report table to the main report.
                            // Set the users name and password.
                            objConnectionInfo.UserName = strUserName;
                            objConnectionInfo.Password = strPassword;
                            objConnectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                            NewTable.ConnectionInfo = objConnectionInfo;

                            NewTable = SRS_GetNewTable(TempTable, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);


                            // Execute the SetTableLocation method from the DatabaseController class for the main table
                            _ReportDocument.ReportClientDocument.SubreportController.SetTableLocation(_ReportDocument.Subreports[i].Name, TempTable, NewTable);

                            // Aliases are normalised by position, so TableIndex must advance in
                            // step with the table enumeration. A failure for one table is passed
                            // on.
                            objSubDoc.DataDefController.Database.Tables[TableIndex].Alias = objSubDoc.DataDefController.Database.Tables[TableIndex].Alias.Replace("/", "_");

                            TableIndex++;
                        }
                        catch (Exception)
                        {

                            throw;
                        }

                        NewTable = null;
                    }



                    // Get the table link collection for the Subreport.
                    TableLinks TableLinks = objSubDoc.DataDefController.Database.TableLinks;


                    objSubDoc = _ReportDocument.ReportClientDocument.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);

                    // Second Iteration through SRS subreports to fix table links.
                    foreach (TableLink TempTableLink in TableLinks)
                    {
                        try
                        {

                            TableLink crTableLinkTemp = new TableLink();

                            Strings crSourceFieldNames = new Strings();
                            Strings crDestinationFieldNames = new Strings();

                            crSourceFieldNames.Add("Internal_ID");
                            crDestinationFieldNames.Add("Internal_ID");
                            crTableLinkTemp.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                            crTableLinkTemp.SourceFieldNames = crSourceFieldNames;
                            crTableLinkTemp.TargetFieldNames = crDestinationFieldNames;

                            crTableLinkTemp.TargetTableAlias = TempTableLink.TargetTableAlias.Replace("/", "_");
                            crTableLinkTemp.SourceTableAlias = TempTableLink.SourceTableAlias.Replace("/", "_");

                            // Remove table link.
                            objSubDoc.DatabaseController.RemoveTableLink(TempTableLink);

                            // Add table link.
                            objSubDoc.DatabaseController.AddTableLink(crTableLinkTemp);

                        }
                        catch (Exception)
                        {
                            throw;
                        }

                    }
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        private void SetupMainReportDB(string strServerName, string strDatabaseName, string strUserName, string strPassword, bool UseIntegratedSecurity)
        {
            try
            {
                DatabaseController objDBController;
                ConnectionInfo objConnectionInfo = new ConnectionInfo();
                Table NewTable = null;

                if (RCD == null)
                {
                    RCD = _ReportDocument.ReportClientDocument;
                }

                // Main Report
                Database objDatabase = RCD.DatabaseController.Database;

                // Get pointer to data controller for report
                // Used for -->  objDBController.SetTableLocation(CTable, NewTable);
                objDBController = RCD.DatabaseController;

                // Clone The Tables Links of the subreports next because after setting the tablekinks and tables, the ontrol is lost over
                // the subreports.
                SubreportController objSubRprt = RCD.SubreportController;

                // Clone main Report
                TableLinks TableLinks = objDatabase.TableLinks.Clone(true);


                // Iterate through the all tables in the Main Report
                foreach (Table CTable in objDatabase.Tables)
                {
                    // Clone the connection info to the table of the main report
                    CTable.ConnectionInfo.Clone(true);

                    // Clone the main report table to a new table
                    NewTable = (Table)CTable.Clone(false);

                    PropertyBag objPropertyBag = new PropertyBag();

                    objPropertyBag.Add("Connect Timeout", "10000");
                    objPropertyBag.Add("Data Source", strServerName);
                    objPropertyBag.Add("General Timeout", "10000");
                    objPropertyBag.Add("Initial Catalog", strDatabaseName);

                    if (UseIntegratedSecurity)
                    {
                        objPropertyBag.Add("Integrated Security", true);
                    }
                    else
                    {
                        objPropertyBag.Add("Integrated Security", false);
                    }

                    objPropertyBag.Add("Locale Identifier", "1033");
                    objPropertyBag.Add("OLE DB Services", "-5");
                    objPropertyBag.Add("Provider", "SQLOLEDB");
                    objPropertyBag.Add("Tag with column collation when possible", "0");
                    objPropertyBag.Add("Use DSN Default Properties", false);
                    objPropertyBag.Add("Use Encryption for Data", "0");


                    PropertyBag objOLEDBPropertyBagTable = new PropertyBag();

                    objOLEDBPropertyBagTable.Add("Database DLL", "crdb_ado.dll");
                    objOLEDBPropertyBagTable.Add("QE_DatabaseName", strDatabaseName);
                    objOLEDBPropertyBagTable.Add("QE_DatabaseType", "OLE DB (ADO)");
                    objOLEDBPropertyBagTable.Add("QE_LogonProperties", objPropertyBag);
                    objOLEDBPropertyBagTable.Add("QE_ServerDescription", strServerName);
                    objOLEDBPropertyBagTable.Add("SSO Enabled", false);

                    objConnectionInfo.Attributes = objOLEDBPropertyBagTable;

                    // Add the connection info of the main report table to the main report.
                    // Set the users name and password.
                    objConnectionInfo.UserName = strUserName;
                    objConnectionInfo.Password = strPassword;
                    objConnectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;
                    NewTable.ConnectionInfo = objConnectionInfo;

                    NewTable = SRS_GetNewTable(CTable, strServerName, strDatabaseName, strUserName, strPassword, UseIntegratedSecurity);


                    // Execute the SetTableLocation method from the DatabaseController class for the main table
                    try
                    {
                        // A failed relocation of a main-report table is passed on.
                        objDBController.SetTableLocation(CTable, NewTable);
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                    NewTable = null;

                }

                // Setup the parent table links
                SetupTableLinks(TableLinks);


                objDBController = null;

                // Performs a verification of the data source and if any tables or fields are missing it will update the 
                //  formula with those details
                RCD.VerifyDatabase();
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// This verifies the database, then drops the links that verification generated. It then
        /// re-adds one Internal_ID left outer join for each saved link, with "/" turned into "_" in
        /// its aliases, and verifies again.
        /// </summary>
        private void SetupTableLinks(TableLinks TblLinks)
        {
            try
            {

                RCD.VerifyDatabase();

                // Remove the autogenerated table links.
                RCD.DatabaseController.Database.TableLinks.RemoveAll();

                // Now reinstate the new table links.
                foreach (TableLink TblLink in TblLinks)
                {
                    try
                    {
                        TableLink crTableLinkTemp = new TableLink();

                        Strings crSourceFieldNames = new Strings();
                        Strings crDestinationFieldNames = new Strings();

                        crSourceFieldNames.Add("Internal_ID");
                        crDestinationFieldNames.Add("Internal_ID");
                        crTableLinkTemp.JoinType = CrTableJoinTypeEnum.crTableJoinTypeLeftOuterJoin;
                        crTableLinkTemp.SourceFieldNames = crSourceFieldNames;
                        crTableLinkTemp.TargetFieldNames = crDestinationFieldNames;

                        crTableLinkTemp.TargetTableAlias = TblLink.TargetTableAlias.Replace("/", "_");
                        crTableLinkTemp.SourceTableAlias = TblLink.SourceTableAlias.Replace("/", "_");

                        // A link that cannot be added is passed on.
                        RCD.DatabaseController.AddTableLink(crTableLinkTemp);

                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }

                RCD.VerifyDatabase();
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

    }


}
