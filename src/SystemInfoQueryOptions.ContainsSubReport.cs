/*
 * Reports whether a Crystal Reports section holds at least one subreport by checking the kind of
 * each report object in it.
 */
using System;
using System.Windows.Forms;
using ClientDoc = CrystalDecisions.ReportAppServer.ClientDoc;
using RDC = CrystalDecisions.ReportAppServer.ReportDefModel;
using SectionAreaKind = CrystalDecisions.ReportAppServer.ReportDefModel.CrSectionAreaKindEnum;
using ObjectKind = CrystalDecisions.ReportAppServer.ReportDefModel.CrReportObjectKindEnum;
using CrystalDecisions.CrystalReports.Engine;


namespace ZENVIVIK
{
    public partial class SystemInfoQueryOptions
    {
        private Boolean ContainsSubReport(RDC.Section section)
        {
            // Stays false when the section has no report objects.
            Boolean hasSubReport = false;
            try
            {

                foreach (Object obj in section.ReportObjects)
                {

                    // An element that is not an ISCRReportObject makes the cast throw, which
                    // reaches the catch below.
                    if (((CrystalDecisions.ReportAppServer.ReportDefModel.ISCRReportObject)(obj)).Kind == ObjectKind.crReportObjectKindSubreport)
                    {
                        // The loop keeps scanning after a match, but later objects cannot reset
                        // the flag.
                        hasSubReport = true;

                    }
                }

                return hasSubReport;
            }
            catch (Exception e1)
            {
                throw e1;
            }
        }
    }
}
