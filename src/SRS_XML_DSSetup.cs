using System;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.DataDefModel;
using Table = CrystalDecisions.ReportAppServer.DataDefModel.Table;

namespace ZENVIVIK
{
    /// <summary>
    /// Points a report and its subreports at an XML file and its schema through the report
    /// engine's XML driver.
    /// </summary>
    public class SRS_XML_DSSetup
    {
        private string _XMLFileName;
        private string _XSDFileName;
        private ReportDocument _ReportDocument;

        public SRS_XML_DSSetup(string XMLFileName, string XSDFileName, ref ReportDocument RPTDocument)
        {
            _XMLFileName = XMLFileName;
            _XSDFileName = XSDFileName;
            _ReportDocument = RPTDocument;
        }

        /// <summary>
        /// Moves every table of the main report and of each subreport to the XML driver, naming the
        /// XML file and its schema in the logon properties. Table names and aliases are kept. The
        /// report is verified afterwards.
        /// </summary>
        public void SetupReportXmlAndWebServiceDataSource()
        {
            try
            {
                ISCDReportClientDocument RCD = _ReportDocument.ReportClientDocument;

                // Main Report
                SetupTablesLocation(RCD.DatabaseController);

                // Subreports
                for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                {
                    SubreportClientDocument SubreportDoc = RCD.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);
                    SetupTablesLocation(SubreportDoc.DatabaseController);
                }

                _ReportDocument.VerifyDatabase();
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Sets the XML location on every table that the database controller holds.
        /// </summary>
        private void SetupTablesLocation(DatabaseController DBController)
        {
            PropertyBag LogonProperties = new PropertyBagClass();
            LogonProperties.Add("File Path", _XMLFileName);
            LogonProperties.Add("Schema File Path", _XSDFileName);

            PropertyBag Attributes = new PropertyBagClass();
            Attributes.Add("Database DLL", "crdb_xml.dll");
            Attributes.Add("QE_DatabaseName", "");
            Attributes.Add("QE_DatabaseType", "XML");
            Attributes.Add("QE_LogonProperties", LogonProperties);
            Attributes.Add("QE_ServerDescription", _XMLFileName);
            Attributes.Add("QE_SQLDB", "False");
            Attributes.Add("SSO Enabled", "False");

            ConnectionInfo Conn = new ConnectionInfoClass();
            Conn.Attributes = Attributes;
            Conn.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;

            foreach (Table dbTable in DBController.Database.Tables)
            {
                Table crTable = new TableClass();
                crTable.Name = dbTable.Name;
                crTable.Alias = dbTable.Alias;
                crTable.QualifiedName = dbTable.QualifiedName;
                crTable.ConnectionInfo = Conn;
                DBController.SetTableLocation(dbTable, crTable);
            }
        }
    }
}
