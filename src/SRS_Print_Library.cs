using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using System;
using System.Drawing.Printing;

namespace ZENVIVIK
{
    public class SRS_Print_Library
    {

        public SRS_Print_Library()
        {

        }
        /// <summary>
        /// Prints the report directly with the given printer settings
        /// </summary>
        public void PrintToPDFprinter(PrinterSettings PS,ReportDocument _ReportDocument, ISCDReportClientDocument RCD)
        {
            try
            {
                PrintReportOptions PRO = new PrintReportOptionsClass();
                //Printer name
                PRO.PrinterName = PS.DefaultPageSettings.PrinterSettings.PrinterName;

                //Set # of copies
                PRO.NumberOfCopies = PS.Copies;

                //Is printing collated
                PRO.Collated = PS.Collate;

                // For all pages no range is added, so the whole report prints.
                if (PS.PrintRange != PrintRange.AllPages)
                {
                    //Set the page range to print
                    PRO.AddPrinterPageRange(PS.FromPage, PS.ToPage);
                }

                //Use the report file name without path and extension as the job title
                string FileName = _ReportDocument.FileName.ToString();
                // Takes the file name without folder and extension. For "C:\r\abc.rpt" (length 12,
                // last '\' at 4) this gives Substring(5, 12-3-6=3) = "abc".
                FileName = FileName.Substring(FileName.LastIndexOf("\\") + 1, _ReportDocument.FileName.Length - 3 - (FileName.LastIndexOf("\\") + 2)); ;
                PRO.JobTitle = FileName;
                RCD.PrintOutputController.PrintReport(PRO);

            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
