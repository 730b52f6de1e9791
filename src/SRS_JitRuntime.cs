using System;
using CrystalDecisions.CrystalReports.Engine;
using System.Threading;
using CrystalDecisions.ReportAppServer.ClientDoc;
using System.Xml;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

namespace ZENVIVIK
{
    /// <summary>
    /// Jit for server and client runtime
    /// </summary>
    public class SRS_JitRuntime
    {
        #region Properties

        /// <summary>
        /// Report document
        /// </summary>
        private static ReportDocument RepDoc;

        /// <summary>
        /// Report App Server IPAddress:Port
        /// </summary>
        private static string RASServer { get; set; }

        /// <summary>
        /// Open option passed to the report client document
        /// </summary>
        private const int OpenFreshOption = 4194304;

        #endregion

        #region Methods

        /// <summary>
        /// Jit for the Report distribution runtime client application
        /// </summary>
        public static void Jit()
        {
            // Warm-up runs in the background, so startup is not delayed by the first report engine
            // load.
            Thread WorkerThread = new Thread(NewThread);
            WorkerThread.Start();
        }

        /// <summary>
        /// Thread jits the runtime
        /// </summary>
        private static void NewThread()
        {
            try
            {
                // Java is checked first, because the report engine may depend on the Java setting
                // in CrConfig.xml.
                RepairCRConfigXMLFile();

                string DataSetFile = System.IO.Path.GetTempPath() + @"SRSTemp\" + @"tem_srs_xml_out.xml";
                string credentialsfile = System.IO.Path.GetTempPath() + @"SRSTemp\" + @"tem_srs_xsd_out.xsd";
                string reportfile = System.IO.Path.GetTempPath() + @"SRSTemp\" + @"tem_srs.rpt";


                //If the SRSTemp directory doesn't already exists, create it
                if (!System.IO.Directory.Exists(System.IO.Path.GetTempPath() + @"SRSTemp"))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetTempPath() + @"SRSTemp");
                }

                //If the SRSTemp directory exists, create the files in the directory
                if (System.IO.Directory.Exists(System.IO.Path.GetTempPath() + @"SRSTemp"))
                {
                    //If the tem_srs file doesn't exist, create it.

                    if (System.IO.File.Exists(reportfile) == false)
                    {
                        // Template files are written only when missing, so a damaged file stays
                        // until it is deleted by hand.
                        System.IO.File.WriteAllBytes(reportfile, Properties.Resources.tem_srs);
                    }

                    //If the tem_srs_xml_out file doesn't exist, create it.
                    if (System.IO.File.Exists(DataSetFile) == false)
                    {
                        System.IO.File.WriteAllText(DataSetFile, Properties.Resources.tem_srs_xml_out);
                    }

                    //If the tem_srs_xsd_out file doesn't exist, create it.
                    if (System.IO.File.Exists(credentialsfile) == false)
                    {
                        System.IO.File.WriteAllText(credentialsfile, Properties.Resources.tem_srs_xsd_out);
                        
                    }

                    //Create new document and set the filepath.
                    RepDoc = new ReportDocument();
                    // RepDoc is static; a later warm-up replaces it without closing the previous
                    // document.
                    RepDoc.Load(reportfile);

                    //Create SRS_XML_DSSetup instance and reference the previously created RepDoc instance
                    SRS_XML_DSSetup DataSetup = new SRS_XML_DSSetup(DataSetFile, credentialsfile, ref RepDoc);

                    //Note:: Do not remove this code as this is the JIT looding mechanism

                    //Assigns the XML file to the report's DB data source, and then sets it's corresponding dataset, data mapping definition, and index.
                    DataSetup.SetupReportXmlAndWebServiceDataSource();
                }


            }
            catch (Exception)
            {                

            }
        }


        /// <summary>
        /// Free up all resource
        /// </summary>
        public static void Dispose()
        {
            // This is safe to call more than once because the field is set to null after release.
            if (RepDoc != null)
            {
                RepDoc.Close();
                RepDoc.Dispose();
                RepDoc = null;
            }
        }

        /// <summary>
        /// Jit for the SRS runtime (Server and Client Application)
        /// </summary>
        public static void JitRASServer(string ServerAndPortNumber)
        {

            try
            {
                RASServer = ServerAndPortNumber;

                Thread WorkerThread = new Thread(NewThreadForServer);
                WorkerThread.Start();
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Thread jits the runtime
        /// </summary>
        private static void NewThreadForServer()
        {
            try
            {
                string FileName = System.IO.Path.GetTempPath() + @"SRSTemp\" + @"tem_srs.rpt";


                //If the SRSTemp directory doesn't already exists, create it
                if (!System.IO.Directory.Exists(System.IO.Path.GetTempPath() + @"SRSTemp"))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetTempPath() + @"SRSTemp");
                }


                //If the SRSTemp directory exists, create the files in the directory
                if (System.IO.Directory.Exists(System.IO.Path.GetTempPath() + @"SRSTemp"))
                {
                    //If the tem_srs file doesn't exist, create it.

                    if (System.IO.File.Exists(FileName) == false)
                    {
                        System.IO.File.WriteAllBytes(FileName, Properties.Resources.tem_srs);
                    }

                    RepDoc = new ReportDocument();
                    
                    
                    // Reading ReportClientDocument from the new ReportDocument gives a client
                    // document that is then pointed at the RAS server.
                    ISCDReportClientDocument ClientDoc = RepDoc.ReportClientDocument;

                    object Report = FileName;
                    
                    ClientDoc.ReportAppServer = RASServer;
                    ClientDoc.Open(ref Report, OpenFreshOption);
                    
                }


            }
            catch (Exception)
            {                
            }

            
        }


        #endregion


        /// <summary>
        /// Checks the JavaDir32 variable in the Common Program Files CrConfig.xml file and offers to repair it
        /// </summary>
        /// <param name="SRS_JAVA_HOME"></param>
        private static void SetJavaVariableInConfigFile(string SRS_JAVA_HOME)
        {
            try
            {
                string crConfigFile = GetCommonDir();
                if (System.IO.File.Exists(crConfigFile))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(crConfigFile);

                    // When the JavaDir32 node is missing, nothing is changed.
                    if (xmlDoc.DocumentElement.SelectSingleNode("Javaserver-configuration/DataDriverCommon/JavaDir32") != null)
                    {
                        // Java Exists??
                        if (System.IO.File.Exists(xmlDoc.DocumentElement.SelectSingleNode("Javaserver-configuration/DataDriverCommon/JavaDir32").InnerText + @"\Java.exe") == true)
                        {
                            return;
                        }

                        // Need To Change The JavaDir32 Path
                        if (xmlDoc.DocumentElement.SelectSingleNode("Javaserver-configuration/DataDriverCommon/JavaDir32").InnerText != SRS_JAVA_HOME)
                        {
                            if (MessageBox.Show("SRS has detected that your CRConfig file needs to be repaired before proceeding to process reports. \nProceed to repair CRConfig.xml file?", "SRS Runtime Check", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                            {
                                // The repair tool is started only after the user agrees; this
                                // method does not write the file itself.
                                Process.Start(Application.StartupPath + @"\SRSRuntimeFix.exe", "2013");
                            }
                                              
                            return;
                        }
                    }

                }

            }
            catch (Exception ex)
            {

                throw ex;
            }
        }


        /// <summary>
        /// Repairs the CRConfig.xml file
        /// </summary>
        public static void RepairCRConfigXMLFile()
        {
            try
            {
                RegistryKey key = null;

                string JavaHome = null;
                // Looks under the JRE key first and falls back to the Prefs key.
                key = Registry.LocalMachine.OpenSubKey(@"Software\JavaSoft\Java Runtime Environment");
                if (key == null)
                {
                    key = Registry.LocalMachine.OpenSubKey(@"Software\JavaSoft\Prefs");
                    
                }
                using (key)
                {
                    if (key != null)
                    {

                        string[] Keys = key.GetSubKeyNames();

                        RegistryKey rk = null;
                        foreach (string Value in Keys)
                        {
                            using (rk = key.OpenSubKey(Value))
                            {
                                // A subkey without JavaHome gives null and is passed over.
                                JavaHome = (string)rk.GetValue("JavaHome");
                                if (JavaHome != null)
                                {
                                    JavaHome = JavaHome + @"\bin";
                                    if (System.IO.File.Exists(JavaHome + @"\java.exe") == true)
                                    {
                                        //Sets the XML data so the Xmlfile can be saved
                                        SetJavaVariableInConfigFile(JavaHome);
                                        
                                        // Stops at the first subkey that has a java.exe.
                                        return;
                                    }
                                }
                            }

                        }


                    }
                    else
                    {
                        // This is caught below, so a missing Java only ends the repair silently.
                        throw new InvalidProgramException("The Java Runtime for BELMEVEL Reporting Services has not been installed. Please ensure BELMEVEL Reporting Services has been installed.");
                    }
                }

               
            }
            catch (Exception ex)
            {
    
                return;
            }
        }


        /// <summary>
        /// Gets the CommonProgramm Files Directory
        /// </summary>
        /// <returns>Directory String Object</returns>
        private static string GetCommonDir()
        {
            try
            {
                // HKEY_LOCAL_MACHINE\SOFTWARE\SAP BusinessObjects\Crystal Reports for .NET Framework 4.0\Crystal Reports!CommonFiles
                string CommonFiles = string.Empty;

                string InitPath = string.Empty;

                // Looks up the Crystal Reports install folder; any failure returns an empty path.
                using (RegistryKey Key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SAP BusinessObjects\Crystal Reports for .NET Framework 4.0\Crystal Reports"))
                {
                    if (Key != null)
                    {
                         string[] Value = new string[Key.ValueCount];

                         foreach (String ValueName in Key.GetValueNames())
                         {
                             if (ValueName.ToLower() == "commonfiles")
                             {
                                 CommonFiles = Key.GetValue(ValueName).ToString();
                                 break;
                             }
                         }
                        
                    }
                }

                if (System.IO.Directory.Exists(CommonFiles))
                {
                    // Rebuilds the path up to the "SAP BusinessObjects Enterprise XI 4.0" folder
                    // and appends java\CrConfig.xml. Without that folder the path ends at the last
                    // segment, and the File.Exists check in the caller then fails.
                    foreach (string Value in CommonFiles.Split('\\'))
                    {
                        InitPath = InitPath + Value + @"\";
                        if (Value.ToLower() == @"sap businessobjects enterprise xi 4.0")
                        {
                            InitPath = InitPath + @"java\CrConfig.xml";
                            break;
                        }

                    }

                }
                else
                {
                    return string.Empty;
                }
                

                return InitPath;
            }
            catch (Exception)
            {
                return string.Empty;
            }
            
        }//End GetCommonDir


    }//End SRS_JitRuntime
}
