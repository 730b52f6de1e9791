using System;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using Xunit;
using ZENVIVIK;

public class ReportPrintingTests
{
    // The report engine stand-in prints by writing one line per job to the console.
    private static string Printed(Action print)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            print();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString().Trim();
    }

    // Mono stores a new printer name, then looks the printer up in CUPS, which fails for a printer
    // that this machine does not have; the name is kept all the same.
    private static void Name(PrinterSettings settings, string printer)
    {
        try
        {
            settings.PrinterName = printer;
        }
        catch (NullReferenceException)
        {
        }
        Assert.Equal(printer, settings.PrinterName);
    }

    private static ReportDocument LoadAbc()
    {
        // Loaded with a Windows-style path, as the host passes it.
        string path = Path.GetFullPath(Path.Combine("Data", "Reports", "abc.rpt")).Replace('/', '\\');
        ReportDocument doc = new ReportDocument();
        doc.Load(path);
        return doc;
    }

    [Fact]
    public void PrintSRSReport_PrintsWithTheDialogsChoices()
    {
        PrintDialog dialog = new PrintDialog();
        Name(dialog.PrinterSettings, "Office Printer");
        dialog.PrinterSettings.Copies = 3;
        dialog.PrinterSettings.FromPage = 2;
        dialog.PrinterSettings.ToPage = 4;
        dialog.PrinterSettings.Collate = true;
        dialog.PrinterSettings.PrintRange = PrintRange.SomePages;

        string line = Printed(() => new SRS_Crystal_Wrapper(LoadAbc(), dialog).PrintSRSReport());
        // The dialog's default all-pages choice leaves FromPage and ToPage at 0.
        string all = Printed(() => new SRS_Crystal_Wrapper(LoadAbc(), new PrintDialog()).PrintSRSReport());

        Assert.Equal("PRINT title=\"\" printer=\"Office Printer\" copies=3 collated=True pages=2-4", line);
        Assert.EndsWith(" pages=all", all);
    }

    [Fact]
    public void PrintToPDFprinter_TitlesTheJobAfterTheFileAndAddsARangeOnlyForSomePages()
    {
        ReportDocument doc = LoadAbc();
        PrinterSettings settings = new PrinterSettings { Copies = 2, Collate = false, FromPage = 3, ToPage = 5 };
        Name(settings, "PDF Printer");

        settings.PrintRange = PrintRange.AllPages;
        string all = Printed(() => new SRS_Print_Library().PrintToPDFprinter(settings, doc, doc.ReportClientDocument));
        settings.PrintRange = PrintRange.SomePages;
        string some = Printed(() => new SRS_Print_Library().PrintToPDFprinter(settings, doc, doc.ReportClientDocument));

        Assert.Equal("PRINT title=\"abc\" printer=\"PDF Printer\" copies=2 collated=False pages=all", all);
        Assert.Equal("PRINT title=\"abc\" printer=\"PDF Printer\" copies=2 collated=False pages=3-5", some);
    }
}
