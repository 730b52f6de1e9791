/*
 * Builds an XML string describing the table joins of a loaded Crystal report and of each of its
 * subreports, replacing table aliases with user-chosen ones where an alias file supplies them.
 * SerializeTableLinksToXML appends the main report part and then the subreport part inside a
 * TableJoins root. Before each report's links are written, LoadNewTableAliasList clears the shared
 * NewTableAliases dictionary and refills it from ReportDirectory plus the report title or
 * subreport name plus .txt, and GetCorrectTableAlias reads that dictionary. Left null,
 * ReportDirectory adds nothing, so the bare file name is used as a relative path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using System.IO;
using CrystalDecisions.ReportAppServer.DataDefModel;


namespace ZENVIVIK
{
    public class SRS_Serialize_Table_Links_To_XML
    {
            #region Properties
        /// <summary>
        /// Report Document
        /// </summary>
        private ReportDocument _ReportDocument { get; set; }

        /// <summary>
        /// Reprot Client Document
        /// </summary>
        private ISCDReportClientDocument RCD { get; set; }

        /// <summary>
        /// Gets The Report Directory 
        /// </summary>
        public string ReportDirectory { get; set; }

        /// <summary>
        /// List of table names and their new aliases that were created by user.
        /// </summary>
        private Dictionary<string, string> NewTableAliases = new Dictionary<string, string>();

        #endregion

        #region Constructors

        /// <summary>
        /// Wraps an already loaded report; its client document supplies the main report's links and
        /// the subreport controller.
        /// </summary>
        public SRS_Serialize_Table_Links_To_XML(ReportDocument RD)
        {
            _ReportDocument = RD;
            RCD = _ReportDocument.ReportClientDocument;
        }

        /// <summary>
        /// Constructor that loads report from local hardware
        /// </summary>
        /// <param name="RDFilePath">Report File Path</param>
        public SRS_Serialize_Table_Links_To_XML(string RDFilePath)
        {
            // Loading errors propagate out of the constructor.
            _ReportDocument = new ReportDocument();
            _ReportDocument.Load(RDFilePath);
            RCD = _ReportDocument.ReportClientDocument;

            
        }


        #endregion

        #region Methods

        /// <summary>
        /// The root is always marked HasTableLinks='true' and the subreport wrapper is always
        /// present: a report with no main links and no subreports yields &lt;TableJoins
        /// HasTableLinks='true'&gt;&lt;SubReports&gt;&lt;/SubReports&gt;&lt;/TableJoins&gt;.
        /// </summary>
        public string SerializeTableLinksToXML()
        {
            string SerializeStatement = "<TableJoins HasTableLinks='true'>";

            SerializeStatement = SerializeStatement + GenerateTableLinksForMainReport();

            
            SerializeStatement = SerializeStatement + GenerateTableLinksForSubReports();




            SerializeStatement = SerializeStatement + @"</TableJoins>";

            return SerializeStatement;
        }



        private string GenerateTableLinksForMainReport()
        {

            try
            {
                StringBuilder linksXml = new StringBuilder();


                // With no links the MainReport element is omitted entirely and no alias file is
                // read; the alias file is named after the report's summary title.
                if (RCD.Database.TableLinks.Count > 0)
                {
                    LoadNewTableAliasList(ReportDirectory + RCD.SummaryInfo.Title + ".txt");
                    linksXml.Append(@"<MainReport>");
                    linksXml.Append(@"<TableLinks>");

                    foreach (TableLink _tb_link in RCD.Database.TableLinks)
                    {

                        linksXml.Append(@"<TableLink>");



                        #region All Related Fields
                        // Only table aliases are remapped; field names and the join type are
                        // written as the report holds them.
                        linksXml.Append(@"<TargetTableAlias>" + GetCorrectTableAlias(_tb_link.TargetTableAlias) + @"</TargetTableAlias>");

                        


                        
                        linksXml.Append(@"<TargetFields>");

                        foreach (string _targetFields in _tb_link.TargetFieldNames)
                        {
                            linksXml.Append(@"<TargetField>" + _targetFields + @"</TargetField>");
                        }

                        linksXml.Append(@"</TargetFields>");

                        linksXml.Append(@"<SourceTableAlias>" + GetCorrectTableAlias(_tb_link.SourceTableAlias) + @"</SourceTableAlias>");

                        
                        linksXml.Append(@"<SourceFields>");

                        foreach (string _sourceFields in _tb_link.SourceFieldNames)
                        {
                            linksXml.Append(@"<SourceField>" + _sourceFields + @"</SourceField>");
                        }

                        linksXml.Append(@"</SourceFields>");

                        // The join type is written as its enum name.
                        linksXml.Append(@"<JoinType>" + _tb_link.JoinType.ToString() + @"</JoinType>");
                       
                        #endregion

                        linksXml.Append(@"</TableLink>");
                    }

                    linksXml.Append(@"</TableLinks>");
                    linksXml.Append(@"</MainReport>");
                }


                return linksXml.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        
        }




        /// <summary>
        /// Unlike the main report, each subreport gets a SubReport element even when it has no
        /// links, named after the subreport and using its own alias file.
        /// </summary>
        private string GenerateTableLinksForSubReports()
        {

            try
            {
                StringBuilder linksXml = new StringBuilder();

                //Sub Reports Starts!

                linksXml.Append(@"<SubReports>");

                for (int i = 0; i < _ReportDocument.Subreports.Count; i++)
                {
                    // Each subreport is fetched from the client document by name, and its links
                    // come from that subreport's own data definition.
                    SubreportClientDocument rptClientDoc = RCD.SubreportController.GetSubreport(_ReportDocument.Subreports[i].Name);
                    CrystalDecisions.ReportAppServer.DataDefModel.IISCRDatabase rptDatabase = rptClientDoc.DatabaseController.Database;

                    LoadNewTableAliasList(ReportDirectory + _ReportDocument.Subreports[i].Name + ".txt");


                    linksXml.Append(@"<SubReport Name='" + _ReportDocument.Subreports[i].Name + @"'>");
                    linksXml.Append(@"<TableLinks>");

                    foreach (TableLink _tb_link in rptClientDoc.DataDefController.Database.TableLinks)
                    {

                        linksXml.Append(@"<TableLink>");



                        #region All Related Fields
                        linksXml.Append(@"<TargetTableAlias>" + GetCorrectTableAlias(_tb_link.TargetTableAlias) + @"</TargetTableAlias>");


                        linksXml.Append(@"<TargetFields>");

                        foreach (string _targetFields in _tb_link.TargetFieldNames)
                        {
                            linksXml.Append(@"<TargetField>" + _targetFields + @"</TargetField>");
                        }

                        linksXml.Append(@"</TargetFields>");

                        linksXml.Append(@"<SourceTableAlias>" + GetCorrectTableAlias(_tb_link.SourceTableAlias) + @"</SourceTableAlias>");
                        linksXml.Append(@"<SourceFields>");

                        foreach (string _sourceFields in _tb_link.SourceFieldNames)
                        {
                            linksXml.Append(@"<SourceField>" + _sourceFields + @"</SourceField>");
                        }

                        linksXml.Append(@"</SourceFields>");

                        linksXml.Append(@"<JoinType>" + _tb_link.JoinType.ToString() + @"</JoinType>");

                        #endregion

                        linksXml.Append(@"</TableLink>");
                    }

                    linksXml.Append(@"</TableLinks>");
                    linksXml.Append(@"</SubReport>");
                }


                linksXml.Append(@"</SubReports>");
                return linksXml.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
             
        }



        #endregion


        private void LoadNewTableAliasList(string FileName)
        {
            try
            {
                // Clearing first keeps one report's aliases out of the next; a missing file leaves
                // the dictionary empty, so every alias passes through unchanged.
                NewTableAliases.Clear();

          

                    //Checks if the file exists
                    if (System.IO.File.Exists(FileName))
                    {
                        //Reads the file and splits it at every ':', ',' and line break
                        string[] lines = System.IO.File.ReadAllText(FileName).Split(new Char[] { ':', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        // Tokens are taken in pairs of table name and alias, matching the
                        // name:alias list that SRS_New_TableAlias writes:
                        // Orders:Ord,Customers:Cust maps Orders to Ord and Customers to Cust. An
                        // odd last token has no partner and is ignored, and a repeated name keeps
                        // its last alias.
                        for (int i = 0; i + 1 < lines.Length; i += 2)
                        {
                            //Raw Data,Table Splits It With ':', AND Gives Us Raw Data:Table

                            string rawdata = lines[i];
                            string alias = lines[i + 1];
                            NewTableAliases[rawdata] = alias;
                        }

                    }

                
        
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// Returns the replacement alias when the current alias file listed one, otherwise the
        /// alias unchanged; the dictionary uses the default comparer, so lookups are
        /// case-sensitive.
        /// </summary>
        private string GetCorrectTableAlias(string Alias)
        {
            try
            {
                string NewAlias = null;

                if (NewTableAliases.ContainsKey(Alias))
                {
                    NewTableAliases.TryGetValue(Alias, out NewAlias);
                    return NewAlias;
                }
                else
                {
                    return Alias;
                }

            }
            catch (Exception ex)
            {

                throw ex;
            }
        }


      



    }
}
