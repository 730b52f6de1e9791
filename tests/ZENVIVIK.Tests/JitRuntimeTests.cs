/*
 * Exercises SRS_JitRuntime's warm-up and Java configuration check against real disk, registry and
 * report-engine state. Jit and JitRASServer leave template files in a temp folder and a report in
 * the private static RepDoc field, which a separate thread fills, so WarmedUp polls that field
 * through reflection until a condition on the report holds. Each warm-up test deletes the
 * templates first, so the checks on their content see this run's output, and it ends with Dispose.
 * The repair test builds a throwaway Java and engine folder layout and points HKLM keys at it. It
 * then counts the message boxes that RepairCRConfigXMLFile shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.DataDefModel;
using Microsoft.Win32;
using Xunit;
using ZENVIVIK;

public class JitRuntimeTests
{
    /// <summary>
    /// Every template path in these tests is built from this folder, so it has to match the folder
    /// the runtime writes to.
    /// </summary>
    private static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "SRSTemp");
    /// <summary>
    /// Both keys live under HKLM, so the repair test needs rights to write machine-wide registry
    /// state, and it changes that state while it runs.
    /// </summary>
    private static readonly string JavaKey = @"Software\JavaSoft";
    private static readonly string EngineKey = @"SOFTWARE\SAP BusinessObjects\Crystal Reports for .NET Framework 4.0\Crystal Reports";

    // The warm-up document that the runtime's thread leaves behind, once it satisfies done.
    private static ReportDocument WarmedUp(Func<ReportDocument, bool> done)
    {
        // RepDoc is private and static, hence reflection and GetValue(null); if the field is
        // renamed, field is null and the first GetValue throws NullReferenceException.
        FieldInfo field = typeof(SRS_JitRuntime).GetField("RepDoc", BindingFlags.NonPublic | BindingFlags.Static);
        // 100 polls, 100 ms apart, give the thread about ten seconds before the TimeoutException.
        for (int i = 0; i < 100; i++)
        {
            ReportDocument doc = (ReportDocument)field.GetValue(null);
            try
            {
                // The null check covers the time before the thread has assigned the field; done
                // runs against the live document, which the thread may still be changing.
                if (doc != null && done(doc))
                {
                    return doc;
                }
            }
            catch (InvalidOperationException)
            {
                // The thread changed the report while it was read; read again.
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("The warm-up thread did not finish.");
    }

    private static void DeleteTemplates()
    {
        // Removing all three files makes the runtime write them again, so the content assertions
        // below cannot pass on files left by an earlier run.
        foreach (string file in new[] { "tem_srs.rpt", "tem_srs_xml_out.xml", "tem_srs_xsd_out.xsd" })
        {
            File.Delete(Path.Combine(TempFolder, file));
        }
    }

    [Fact]
    public void Jit_WritesTheTemplatesAndPointsTheTemplateReportAtTheirXml()
    {
        DeleteTemplates();

        // The warm-up carries on after Jit returns, so the report is waited for through WarmedUp
        // rather than read at once.
        SRS_JitRuntime.Jit();

        // The template already names the XML driver with a bare file name; the warm-up is done once that name is a full path.
        ReportDocument doc = WarmedUp(d => d.ReportClientDocument.DatabaseController.Database.Tables.Any(t => Path.IsPathRooted((t.ConnectionInfo.Attributes["QE_LogonProperties"] as PropertyBag)?["File Path"] as string ?? "")));
        // Single also fails the test if the template holds more or fewer than one table.
        Table table = doc.ReportClientDocument.DatabaseController.Database.Tables.Single();
        Assert.Equal("tem_srs", table.Name);
        PropertyBag logon = (PropertyBag)table.ConnectionInfo.Attributes["QE_LogonProperties"];
        // GetFullPath normalises the stored value, so a path that is written differently but names
        // the same file still compares equal.
        Assert.Equal(Path.Combine(TempFolder, "tem_srs_xml_out.xml"), Path.GetFullPath((string)logon["File Path"]));
        Assert.Equal(Path.Combine(TempFolder, "tem_srs_xsd_out.xsd"), Path.GetFullPath((string)logon["Schema File Path"]));
        // The written XML holds a tem_srs element and the XSD declares that name, matching the
        // table name asserted above.
        Assert.Contains("<tem_srs>", File.ReadAllText(Path.Combine(TempFolder, "tem_srs_xml_out.xml")));
        Assert.Contains("name=\"tem_srs\"", File.ReadAllText(Path.Combine(TempFolder, "tem_srs_xsd_out.xsd")));

        // The second call shows that Dispose can run again after the first call without throwing.
        SRS_JitRuntime.Dispose();
        SRS_JitRuntime.Dispose();
    }

    [Fact]
    public void JitRASServer_OpensTheTemplateThroughTheGivenServer()
    {
        DeleteTemplates();

        SRS_JitRuntime.JitRASServer("localhost:6400");

        // The wait ends only once the template has been opened through the given server and its
        // table is loaded; either condition alone is not enough.
        ReportDocument doc = WarmedUp(d => d.ReportClientDocument.ReportAppServer == "localhost:6400" && d.ReportClientDocument.DatabaseController.Database.Tables.Any());
        Assert.Equal("tem_srs", doc.ReportClientDocument.DatabaseController.Database.Tables.Single().Name);
        Assert.True(File.Exists(Path.Combine(TempFolder, "tem_srs.rpt")));
        SRS_JitRuntime.Dispose();
    }

    [Fact]
    public void RepairCRConfigXMLFile_AsksOnlyWhenTheConfiguredJavaFolderHasNoJava()
    {
        // The title of the box that the call shows, answered No (which starts nothing); null when none is shown.
        string RepairPrompt()
        {
            string title = null;
            // A Windows Forms timer ticks only while a message loop runs on this thread, which a
            // modal box provides. If no box is shown, RepairCRConfigXMLFile returns before any
            // tick and title stays null. Setting DialogResult on a modal form closes it.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    // ToList copies OpenForms first, because closing a form changes the collection
                    // while it is being enumerated.
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    {
                        title = box.Text;
                        box.DialogResult = DialogResult.No;
                    }
                };
                timer.Start();
                SRS_JitRuntime.RepairCRConfigXMLFile();
            }
            return title;
        }

        // A GUID-named root keeps runs apart, and the finally block can delete everything with one
        // recursive call.
        string root = Path.Combine(Path.GetTempPath(), "SRSJava" + Guid.NewGuid().ToString("N"));
        string javaBin = Path.Combine(root, "jre", "bin");
        string otherJavaBin = Path.Combine(root, "other", "bin");
        // The registry's CommonFiles value names the common subfolder, while CrConfig.xml sits in
        // the sibling java subfolder.
        string engineFolder = Path.Combine(root, "SAP BusinessObjects Enterprise XI 4.0");
        Directory.CreateDirectory(javaBin);
        Directory.CreateDirectory(otherJavaBin);
        Directory.CreateDirectory(Path.Combine(engineFolder, "common"));
        Directory.CreateDirectory(Path.Combine(engineFolder, "java"));
        // The file is empty; the cases below depend only on whether it is there.
        File.WriteAllText(Path.Combine(javaBin, "java.exe"), "");
        // Named as SetJavaVariableInConfigFile looks it up; this file system tells case apart.
        File.WriteAllText(Path.Combine(otherJavaBin, "Java.exe"), "");
        string config = Path.Combine(engineFolder, "java", "CrConfig.xml");
        // configure writes a CrConfig.xml that holds only the JavaDir32 entry, with forward
        // slashes turned into backslashes.
        Action<string> configure = javaDir => File.WriteAllText(config, "<CrystalReportEngine-configuration><Javaserver-configuration><DataDriverCommon><JavaDir32>"
            + javaDir.Replace('/', '\\') + "</JavaDir32></DataDriverCommon></Javaserver-configuration></CrystalReportEngine-configuration>");
        try
        {
            // CreateSubKey opens the key if it already exists, so a rerun reuses it.
            using (RegistryKey engine = Registry.LocalMachine.CreateSubKey(EngineKey))
            {
                engine.SetValue("CommonFiles", Path.Combine(engineFolder, "common").Replace('/', '\\'));
            }
            // The nowhere folder is never created, so the configured Java folder holds no
            // java.exe.
            configure(Path.Combine(root, "nowhere"));

            // Java is missing: nobody is asked, though the config needs repair.
            Registry.LocalMachine.DeleteSubKeyTree(JavaKey, false);
            Assert.Null(RepairPrompt());

            // The configured Java folder has no java.exe: the user is asked.
            using (RegistryKey java = Registry.LocalMachine.CreateSubKey(JavaKey + @"\Java Runtime Environment\1.8"))
            {
                java.SetValue("JavaHome", Path.Combine(root, "jre").Replace('/', '\\'));
            }
            // JavaHome points at root\jre, whose bin holds java.exe, but the config still names
            // the missing nowhere folder, so the box appears.
            Assert.Equal("SRS Runtime Check", RepairPrompt());

            // The configured Java folder holds java.exe, though it is not JavaHome\bin: nobody is asked.
            configure(otherJavaBin);
            Assert.Null(RepairPrompt());
        }
        finally
        {
            // The keys are removed even when an assertion fails. Deleting the whole SOFTWARE\SAP
            // BusinessObjects tree also takes EngineKey with it.
            Registry.LocalMachine.DeleteSubKeyTree(JavaKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\SAP BusinessObjects", false);
            Directory.Delete(root, true);
        }
    }
}
