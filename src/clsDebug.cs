using System;
using System.IO;

namespace ZENVIVIK
{
    /// <summary>
    /// Debug trace of the report setup, written to SRSDebug.txt in the temp SRSTemp folder. Nothing
    /// is written unless PrintDebug is on.
    /// </summary>
    public static class clsDebug
    {
        private static readonly object DebugLock = new object();

        /// <summary>
        /// Turns the debug file on. A report run logged while it is on gets the debug flag Y, so
        /// the clean-up of expired reports keeps its tables.
        /// </summary>
        public static bool PrintDebug { get; set; }

        private static string DebugFileName
        {
            get { return Path.GetTempPath() + @"SRSTemp\" + @"SRSDebug.txt"; }
        }

        /// <summary>
        /// Starts a fresh, empty debug file.
        /// </summary>
        public static void CreateDebug()
        {
            if (!PrintDebug)
            {
                return;
            }

            lock (DebugLock)
            {
                Directory.CreateDirectory(Path.GetTempPath() + @"SRSTemp");
                File.WriteAllText(DebugFileName, string.Empty);
            }
        }

        /// <summary>
        /// Appends one line, the label followed by the value, to the debug file.
        /// </summary>
        public static void WriteDebug(string Label, string Value)
        {
            if (!PrintDebug)
            {
                return;
            }

            lock (DebugLock)
            {
                Directory.CreateDirectory(Path.GetTempPath() + @"SRSTemp");
                File.AppendAllText(DebugFileName, Label + Value + Environment.NewLine);
            }
        }
    }
}
