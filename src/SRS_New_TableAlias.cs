using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace ZENVIVIK
{
    /// <summary>
    /// Writes user-defined table aliases to a text file in the form "Table:Alias,Table2:Alias2",
    /// which the XML serializer reads back.
    /// </summary>
    class SRS_New_TableAlias
    {

        #region Properties
        /// <summary>
        /// Log file location.
        /// </summary>
        private String FilePath { get; set; }

        /// <summary>
        /// List of table names and their new aliases that were created by user.
        /// </summary>
        private Dictionary<string, string> NewTableAlias = new Dictionary<string, string>();


        #endregion

        #region Constructors

        /// <summary>
        /// Constructor that takes in Dictionary anad report name and sets values to properties.
        /// </summary>
        /// <param name="ReportName">Report Title</param>
        /// <param name="_newtableAlias">List of new table name with their aliases.</param>
        public SRS_New_TableAlias(string ReportName, Dictionary<string, string> _newtableAlias, string ReportDirectory)
        {
            // ReportDirectory has to end with a path separator, because it is joined without one.
            FilePath = ReportDirectory + ReportName + ".txt";
            NewTableAlias = _newtableAlias;

        }
        #endregion

        #region Methods

        /// <summary>
        /// Prepare debug file
        /// </summary>
        private void CreateDebug()
        {
            try
            {
                System.IO.StreamWriter file = new System.IO.StreamWriter(FilePath, false);
                file.Close();
            }
            catch (Exception ex)
            {

                throw ex;
            }

            
        }

        public void CreateAliasFile()
        {
            try
            {
                // Opens the file in append mode, so each call adds a new line of pairs.
                System.IO.StreamWriter file = new System.IO.StreamWriter(FilePath, true);
                file.WriteLine(GetLine());
                file.Close();
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        /// <summary>
        /// Creates string to wright in log file
        /// </summary>
        /// <returns></returns>
        private string GetLine()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> entry in NewTableAlias)
                {
                    // Keys and values must not contain ':', ',' or line breaks, because the reader
                    // splits on these.
                    sb.Append(entry.Key).Append(':').Append(entry.Value).Append(',');
                }

                // Only the last comma is removed; for two entries this gives "A:x,B:y".
                return sb.ToString().TrimEnd(',');
            }
            catch (Exception)
            {
                
                throw;
            }
        }
        #endregion






    }
}
