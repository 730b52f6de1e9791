/*
 * Checks how the long SRS_Setup_ODBC_DataSource constructor fills system information into a
 * report. It covers text and field values, translated captions, formula and section condition
 * text, alignment, an object in a subreport, the theme colour, paper size and whether the
 * cover-sheet section stays. Setup loads the report from Data\SystemInfo and runs only the
 * constructor, so all of these changes come from construction. The results are read back through
 * both the ReportClientDocument model and the engine's ReportDefinition.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ReportDefModel;
using Xunit;
using ZENVIVIK;
using RasReportObject = CrystalDecisions.ReportAppServer.ReportDefModel.ReportObject;
using RasTextObject = CrystalDecisions.ReportAppServer.ReportDefModel.TextObject;

public class SystemInformationTests
{
    /// <summary>
    /// Resolved against the current directory, so the SystemInfo data files must sit beside the
    /// test output.
    /// </summary>
    private static readonly string Folder = Path.GetFullPath(Path.Combine("Data", "SystemInfo"));

    // Runs the long constructor, which fills system information into the report as the host
    // program has it done.
    private static ReportDocument Setup(bool showCoverSheet, XmlDocument theme, int paperSize)
    {
        ReportDocument doc = new ReportDocument();
        doc.Load(Path.Combine(Folder, "sales.rpt"));
        new SRS_Setup_ODBC_DataSource("Data Source='127.0.0.1';Initial Catalog='SRS'", ref doc, Path.Combine(Folder, "sales.xml"),
            "G1", "", "", "", new sysproreportingservices.sysproreportingservices(), showCoverSheet, theme, paperSize);
        return doc;
    }

    private static RasReportObject Find(IEnumerable<RasReportObject> objects, string name)
    {
        // Single fails the test if the name is missing or appears more than once.
        return objects.Single(o => o.Name == name);
    }

    // The object's paragraphs as text; a field element shows as its data source.
    private static string Text(RasReportObject textObject)
    {
        // Paragraphs are joined by |. Inside a paragraph, text elements give their text and field
        // elements their data source, e.g. "Warehouse North" then the field {Orders.Amount} gives
        // Warehouse North{Orders.Amount}. Any other element type throws InvalidCastException.
        return string.Join("|", ((RasTextObject)textObject).Paragraphs.Select(p => string.Concat(p.ParagraphElements.Select(e =>
            e is ParagraphTextElement ? ((ParagraphTextElement)e).Text : ((ParagraphFieldElement)e).DataSource))));
    }

    private static IEnumerable<string> SectionNames(ReportDocument doc)
    {
        // Sections of all areas, in report order, so the cover-sheet test can check both presence
        // and position.
        return doc.ReportClientDocument.ReportDefinition.Areas.SelectMany(a => a.Sections).Select(s => s.Name);
    }

    [Fact]
    public void SetupSystemInformation_FillsValuesTranslationsThemeAndPaper()
    {
        XmlDocument theme = new XmlDocument();
        // One theme class; the assertion at the end expects its colour on TotalText.
        theme.LoadXml("<Theme><Class Name=\"Heading\" Color=\"#1F4E79\" /></Theme>");

        // No cover sheet, the theme, and paper size 2, which the last assertion expects to come
        // out as PaperA4.
        ReportDocument doc = Setup(false, theme, 2);

        var objects = doc.ReportClientDocument.ReportDefController.ReportObjectController.GetAllReportObjects();
        RasReportObject company = Find(objects, "CompanyField");
        Assert.IsAssignableFrom<RasTextObject>(company);
        Assert.Equal("Acme Ltd", Text(company));
        Assert.Equal("Header", company.SectionName);
        // Left, top, width and height, in that order.
        Assert.Equal(new[] { 100, 50, 2000, 200 }, new[] { company.Left, company.Top, company.Width, company.Height });
        Assert.Equal("Warehouse North{Orders.Amount}", Text(Find(objects, "WarehouseText")));
        Assert.Equal("Verkaufsbericht", Text(Find(objects, "TitleText")));
        Assert.Equal("Gesamt", Text(Find(objects, "TotalText")));

        var heading = doc.ReportClientDocument.DataDefController.DataDefinition.FormulaFields.Single(f => f.Name == "Heading");
        // The formula text is expected exactly, including its trailing comment.
        Assert.Equal("\"Company: \" + \"Acme Ltd\" // from SystemInformation", heading.Text);
        Section header = doc.ReportClientDocument.ReportDefinition.Areas.SelectMany(a => a.Sections).Single(s => s.Name == "Header");
        // The Header section's suppress condition is a formula comparing two literal strings.
        Assert.Equal("\"North\" = \"South\"", header.Format.ConditionFormulas[CrSectionAreaFormatConditionFormulaTypeEnum.crSectionAreaConditionFormulaTypeEnableSuppress].Text);
        // Alignment is read through the engine's ReportDefinition rather than the
        // ReportClientDocument model.
        Assert.Equal(CrystalDecisions.Shared.Alignment.RightAlign, doc.ReportDefinition.ReportObjects["WarehouseField"].ObjectFormat.HorizontalAlignment);

        var subreportObjects = doc.ReportClientDocument.SubreportController.GetSubreport("Lines").ReportDefController.ReportObjectController.GetAllReportObjects();
        // Objects inside the Lines subreport are filled as well.
        Assert.Equal("By ANN", Text(Find(subreportObjects, "OperatorText")));

        // When the cover sheet is not wanted, its section is removed.
        Assert.DoesNotContain("S-Cover-sheet", SectionNames(doc));
        // Colours are compared as ARGB integers, so two Color values that hold the same colour
        // compare equal.
        Assert.Equal(System.Drawing.ColorTranslator.FromHtml("#1F4E79").ToArgb(), doc.ReportDefinition.ReportObjects["TotalText"].Color.ToArgb());
        Assert.Equal(CrystalDecisions.Shared.PaperSize.PaperA4, doc.PrintOptions.PaperSize);
    }

    [Fact]
    public void SetupSystemInformation_KeepsTheCoverSheetWhenItIsWanted()
    {
        // Cover sheet wanted, no theme, and paper size 0.
        ReportDocument doc = Setup(true, null, 0);

        // Header, rewritten under two formula types, keeps its place after the cover sheet.
        Assert.Equal(new[] { "S-Cover-sheet", "Header", "Details" }, SectionNames(doc));
        // Paper size 0 leaves the report on its default paper.
        Assert.Equal(CrystalDecisions.Shared.PaperSize.DefaultPaperSize, doc.PrintOptions.PaperSize);
    }
}
