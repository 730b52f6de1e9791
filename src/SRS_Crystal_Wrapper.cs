using System;
using CrystalDecisions.CrystalReports.Engine;
using System.Windows.Forms;
using System.Drawing.Printing;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;

namespace ZENVIVIK
{
    /// <summary>
    /// This class is used to write custom code around a crystal 
    /// report engine. 
    /// </summary>
    public class SRS_Crystal_Wrapper
    {
        #region Properties
        
        /// <summary>
        /// Report document
        /// </summary>
        private ReportDocument _ReportDocument { get; set; }

        /// <summary>
        /// Report client document
        /// </summary>
        private ISCDReportClientDocument RCD { get; set; }

        private PrintDialog PD { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Create a new instance of the report document
        /// </summary>
        /// <param name="reportdocument"></param>
        public SRS_Crystal_Wrapper(ReportDocument reportdocument, PrintDialog pd)
        {
            // The dialog is read only when printing, so it must already hold the user's choices by
            // then.
            _ReportDocument = reportdocument;
            PD = pd;

            // A null document leaves RCD null, and PrintSRSReport then fails on RCD.
            if (_ReportDocument != null)
            {
                RCD = _ReportDocument.ReportClientDocument;
            }
            
        }

        #endregion

        /// <summary>
        /// Sends the report to the printer chosen in the dialog, using its copies, page range and
        /// collation.
        /// </summary>
        public void PrintSRSReport()
        {
           
                try
                {
                    PrintReportOptions PRO = new PrintReportOptionsClass();

                    //Set # of copies
                    PRO.NumberOfCopies = PD.PrinterSettings.Copies;

                    // For all pages no range is added, so the whole report prints.
                    if (PD.PrinterSettings.PrintRange != PrintRange.AllPages)
                    {
                        //Set the page range to print
                        PRO.AddPrinterPageRange(PD.PrinterSettings.FromPage, PD.PrinterSettings.ToPage);
                    }

                    //Is printing collated
                    PRO.Collated = PD.PrinterSettings.Collate;

                    //# of copies
                    PRO.NumberOfCopies = PD.PrinterSettings.Copies;

                    PaperSize PS = new PaperSize();

                    //Printer name
                    PRO.PrinterName = PD.PrinterSettings.PrinterName;

                    // Printing goes through the report client document, not the ReportDocument
                    // print call.
                    RCD.PrintOutputController.PrintReport(PRO);
               
                }
                catch (Exception ex)
                {
                    // Rethrown as is, so the caller sees the original stack trace.
                    throw;
                }
            

        }

        private void PaperSize(PrintReportOptions PRO)
        {
        }
    }
}
