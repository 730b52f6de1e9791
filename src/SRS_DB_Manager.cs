/*
 * Sets up and maintains the SQL Server database that holds generated report tables next to a main
 * application database. CheckIfTheDBExist is the setup path: it creates the report database if
 * needed, runs the log-table script in it, drops an old log table from the main database, then
 * aligns the report database's collation with the main one. CleanUpTables starts a thread that
 * lists expired report entries and, for each, drops every table whose name begins with that
 * entry's identifier and deletes its log row. Names and literals that cannot be parameters go
 * through the bracketing and escaping helpers at the end.
 */
using System;
using System.Data.SqlClient;
using System.Data.OleDb;
using CrystalDecisions.CrystalReports.Engine;
using System.Threading;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.DataDefModel;
using System.Windows.Forms;
using CrystalDecisions.Shared;
using System.Security.AccessControl;
using Microsoft.Win32;

namespace ZENVIVIK
{
    /// <summary>
    /// Crystal DB Manager (MS SQL)
    /// </summary>
    public class SRS_DB_Manager
    {
        /// <summary>
        /// Last connection string and operator code passed to CleanUpTables; the cleanup thread is
        /// given its own copies and does not read these.
        /// </summary>
        public static string CleanUpConnectionString { get; set; }
        public static string CleanUpOpeatorCode { get; set; }


        /// <summary>
        /// Returns a connection string scoped to the report database once its row is found, or an
        /// empty string if no returned row name equals SRSDBName exactly, since the C# comparison
        /// is ordinal and case-sensitive. Any failure, including an invalid collation, reaches the
        /// caller.
        /// </summary>
        public static string CheckIfTheDBExist(string SQLServerName, string DBName, string UserID, string Password, bool IntegratedSecurity, string SRSDBName, string DBCollation = null)
        {

            // Create Database GeneratedReports if it doesn't exist
            try
            {
                string BELMEVELNewSQLConnString = string.Empty;

                // Server-level connection with no Initial Catalog; the bool formats as True or
                // False, so IntegratedSecurity true gives Integrated Security=True. This string is
                // reused for the collation check.
                string SqlConnectionString = String.Format("Data Source='{0}';User Id={1};Password={2};Integrated Security={3}", SQLServerName, UserID, Password, IntegratedSecurity) + ";Application Name = BELMEVEL Reporting Services";
                using (SqlConnection SQLConnection = new SqlConnection(SqlConnectionString))
                {
                    SQLConnection.Open();

                    // Check, create and read back are sent as one batch; CREATE DATABASE cannot
                    // take its name as a parameter, so the name is bracketed by QuoteSqlName while
                    // the lookups use @SRSDBName.
                    string Cmd = "IF NOT EXISTS(SELECT * FROM sys.sysdatabases WHERE NAME=@SRSDBName) ";

                    Cmd = Cmd + "CREATE DATABASE " + QuoteSqlName(SRSDBName) + " ";

                    if (!string.IsNullOrEmpty(DBCollation))
                    {
                        // The collation is spliced into the SQL text, so it must pass the letters,
                        // digits and underscore check: Latin1_General_CI_AS passes, while a name
                        // with a space or quote throws ArgumentException before the command runs.
                        if (!IsValidCollationName(DBCollation))
                        {
                            throw new ArgumentException("Invalid collation name.", "DBCollation");
                        }

                        Cmd = Cmd + "COLLATE " + DBCollation + " ";
                    }

                    Cmd = Cmd + "SELECT * FROM sys.sysdatabases WHERE NAME=@SRSDBName";

                    using (SqlCommand command = new SqlCommand(Cmd, SQLConnection)) //Creates database GeneratedReports
                    {
                        command.CommandText = Cmd;
                        // A null name is sent as an empty string so the parameter always carries a
                        // value.
                        command.Parameters.AddWithValue("@SRSDBName", SRSDBName ?? string.Empty);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Column 0 of sys.sysdatabases is the database name.
                                if (SRSDBName == reader[0].ToString())
                                {
                                    // Unlike the other connection strings built here, this one
                                    // carries no application name.
                                    BELMEVELNewSQLConnString = String.Format("Data Source='{0}';Initial Catalog='{1}';User Id={2};Password={3};Integrated Security={4}", SQLServerName, SRSDBName, UserID, Password, IntegratedSecurity);
                                    break;
                                }

                            }


                        }



                    }
                
                
                
                
                }



                // Order matters: the log-table script runs in the report database, the obsolete
                // SRSReportLog table is dropped from the main database, and only then are the two
                // collations compared over the server-level connection.
                Create_SRS_LogTable(SQLServerName,SRSDBName, UserID, Password, IntegratedSecurity);                
                DeleteSRSReportLogTable(SQLServerName, DBName, UserID, Password, IntegratedSecurity); // Removes the old SRSReportLog table, which is no longer needed
                CheckSqlCollations(DBName,SRSDBName,SqlConnectionString);
                return BELMEVELNewSQLConnString;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Reads both collations with DATABASEPROPERTYEX and, only when they differ, switches the
        /// report database to the main database's collation. Any error is rethrown as a plain
        /// Exception whose message is prefixed with CheckSqlCollation -, so the original exception
        /// type is not kept.
        /// </summary>
        public static void CheckSqlCollations(string DatabaseName, string SRSDatabaseName, string SQLConnectionString)
        {
            try
            {
                string SYSpropcollation = string.Empty;
                string srscollation = string.Empty;

                // Check SRS_GeneratedReports and BELMEVEL database collation
                string BELMEVELCol = "SELECT databasepropertyex(@DatabaseName,'Collation')";
                string SRSCol = "SELECT databasepropertyex(@SRSDatabaseName,'Collation')";

                using (SqlConnection SQLConnection = new SqlConnection(SQLConnectionString))
                {
                    SQLConnection.Open();

                    using (SqlCommand cmdsyspro = new SqlCommand(BELMEVELCol, SQLConnection))
                    {
                        cmdsyspro.Parameters.AddWithValue("@DatabaseName", DatabaseName ?? string.Empty);
                        // For a database that does not exist the result is DBNull, whose ToString
                        // gives an empty string.
                        SYSpropcollation = cmdsyspro.ExecuteScalar().ToString();
                    }
                    using (SqlCommand cmdsrs = new SqlCommand(SRSCol, SQLConnection))
                    {
                        cmdsrs.Parameters.AddWithValue("@SRSDatabaseName", SRSDatabaseName ?? string.Empty);
                        srscollation = cmdsrs.ExecuteScalar().ToString();
                    }




                    // The same connection object is reopened below for the alter steps.
                    SQLConnection.Close();


                    if (SYSpropcollation != srscollation)
                    {

                        SQLConnection.Open();
                        // Need to Change SRS db Collate to Belmevel DB Collate
                        string SqlQuery = "ALTER DATABASE " + QuoteSqlName(SRSDatabaseName) + " COLLATE " + SYSpropcollation;
                        // ALTER DATABASE with COLLATE needs exclusive use of the database, so
                        // other sessions are disconnected and their open transactions rolled back
                        // first; MULTI_USER afterwards opens it to everyone again.
                        string SingleUserQuery = "ALTER DATABASE " + QuoteSqlName(SRSDatabaseName) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                        string MultiUserQuery = "ALTER DATABASE " + QuoteSqlName(SRSDatabaseName) + " SET MULTI_USER WITH ROLLBACK IMMEDIATE";
                        using (SqlCommand SqlInsert = new SqlCommand(SingleUserQuery, SQLConnection))
                        {

                            SqlInsert.ExecuteScalar();
                        }
                        // Multi-user mode is restored even when the collation change fails.
                        try
                        {
                            using (SqlCommand SqlInsert = new SqlCommand(SqlQuery, SQLConnection))
                            {

                                SqlInsert.ExecuteScalar();
                            }
                        }
                        finally
                        {
                            // A failure in the alter still propagates after this runs and is then
                            // wrapped by the outer catch.
                            using (SqlCommand SqlInsert = new SqlCommand(MultiUserQuery, SQLConnection))
                            {

                                SqlInsert.ExecuteScalar();
                            }
                        }

                        SQLConnection.Close();
                    }
                }



            }
            catch (Exception ex)
            {
                throw new Exception("CheckSqlCollation - " + ex.Message);
            }
        
        
        }

        /// <summary>
        /// Check If SRSReportLog Table Exist. If So, Delete it. No Longer Required In SRSDB.
        /// </summary>
        /// <param name="SQLServerName"></param>
        /// <param name="DBName"></param>
        /// <param name="UserID"></param>
        /// <param name="Password"></param>
        /// <param name="IntegratedSecurity"></param>
        public static void DeleteSRSReportLogTable(string SQLServerName, string DBName, string UserID, string Password, bool IntegratedSecurity)
        {
            try
            {
                string BELMEVELNewSQLConnString = String.Format("Data Source='{0}';Initial Catalog='{1}';User Id={2};Password={3};Integrated Security={4}", SQLServerName, DBName, UserID, Password, IntegratedSecurity) + ";Application Name = BELMEVEL Reporting Services";
                // Connects to the main database (DBName), not the report database; the table is
                // dropped only when CheckIfTableexist finds it, and any error in the check or the
                // drop is swallowed, so this step never stops setup.
                if (CheckIfTableexist("SRSReportLog", BELMEVELNewSQLConnString) == true)
                {
                    
                        using (SqlConnection SQLConnection = new SqlConnection(BELMEVELNewSQLConnString))
                        {
                            SQLConnection.Open();
                            using (SqlCommand SqlInsert = new SqlCommand("DROP TABLE SRSReportLog", SQLConnection))
                            {                                
                              SqlInsert.ExecuteNonQuery();  
                            }    
                        }
                    
                } // End Found Table SRSReportLog In SRSDB 
            }
            catch (Exception)
            {

                
            }
        
        }


        /// <summary>
        /// Runs the CreateReportLogTable resource script; a failure is passed on to the caller.
        /// </summary>
        private static void Create_SRS_LogTable(string SQLServerName, string DBName, string UserID, string Password, bool IntegratedSecurity)
        {
            try
            {                
                // Connects to the database named by DBName; CheckIfTheDBExist passes the report
                // database name here.
                using (SqlConnection SQLConnection = new SqlConnection(String.Format("Data Source='{0}';Initial Catalog='{1}';User Id={2};Password={3};Integrated Security={4}", SQLServerName, DBName, UserID, Password, IntegratedSecurity) + ";Application Name = BELMEVEL Reporting Services"))
                {

                    SQLConnection.Open();
                    // The resource text is executed as a single command batch.
                    using (SqlCommand SqlInsert = new SqlCommand(Properties.Resources.CreateReportLogTable, SQLConnection))
                    {
                   
                       
                        {
                            SqlInsert.ExecuteNonQuery();    
                        
                           
                        }

                    }
                        
                 }
            }
            catch (Exception)
            {
               
                throw;
            }



        }


        /// <summary>
        /// Drop Report Tables
        /// </summary>
        /// <param name="StrGUID"></param>
        /// <param name="SQLServerName"></param>
        /// <param name="SRSDBName"></param>
        /// <param name="UserID"></param>
        /// <param name="Password"></param>
        /// <param name="IntegratedSecurity"></param>
        public static void DropReportTables(string StrGUID, string SQLServerName, string SRSDBName, string UserID, string Password, bool IntegratedSecurity)
        {
            // Builds a report-database connection string and delegates; failures end the call
            // silently, as they do in the overload it calls.
            try
            {
               
                    string BELMEVELNewSQLConnString = String.Format("Data Source='{0}';Initial Catalog='{1}';User Id={2};Password={3};Integrated Security={4}", SQLServerName, SRSDBName, UserID, Password, IntegratedSecurity) + ";Application Name = BELMEVEL Reporting Services";
                    DropReportTables(StrGUID, BELMEVELNewSQLConnString);
            }
            catch (Exception)
            {
                return;
            }
                

                

            
            
        
        }
               

        /// <summary>
        /// Drops all tables in the SQL Database that starts with the given 'Guid'. 
        /// </summary>
        /// <param name="StrGUID">Guid to check if the Table exists</param>
        /// <param name="SYSPROSQLConnString">SQL connection string</param>
        private static void DropReportTables(string StrGUID, string SYSPROSQLConnString)
        {
            try
            {
                using (SqlConnection SQLConnection = new SqlConnection(SYSPROSQLConnString))
                {
                    SQLConnection.Open();

                    // Builds one dynamic batch from INFORMATION_SCHEMA.TABLES: for prefix ab12 and
                    // tables ab12_Main and ab12_Sub, @x becomes drop table [ab12_Main]; and drop
                    // table [ab12_Sub]; separated by CR LF, which is printed and executed. Because
                    // the match is LIKE prefix plus %, an empty or null identifier matches every
                    // table in the database, and an underscore in the prefix matches any single
                    // character.
                    using (SqlCommand SqlCmd = new SqlCommand("DECLARE @x VARCHAR(max)\n" +
                        ", @enter CHAR(2); " +
                        "SELECT @x = '' " +
                        ", @enter = CHAR(13)+CHAR(10); " +
                        "SELECT @x = @x + 'drop table [' + table_name + '];' + @enter  " +
                        "FROM INFORMATION_SCHEMA.TABLES " +
                        "WHERE table_name like @StrGUID + '%' " +
                        "PRINT @x " +
                        "EXECUTE (@x); ", SQLConnection))
                    {
                        SqlCmd.Parameters.AddWithValue("@StrGUID", StrGUID ?? string.Empty);
                        SqlCmd.ExecuteNonQuery();
                    }
                    // Runs only after the drop batch succeeds, since both share one try; the
                    // identifier is placed into the resource text with single quotes doubled, so
                    // o'k becomes o''k.
                    using (SqlCommand SqlCmd = new SqlCommand(string.Format(Properties.Resources.DeleteReportLogItem, EscapeSqlLiteral(StrGUID)), SQLConnection))
                    {
                        SqlCmd.ExecuteNonQuery();
                    }


                }



            }
            catch (Exception)
            {

                
                // Failures are swallowed, so callers cannot tell whether the tables or the log row
                // were removed.
                return;
               
            }
        
        
        }

        /// <summary>
        /// Delete expired report tables
        /// </summary>
        /// <param name="BELMEVELOpeator"></param>
        /// <param name="SQLServerName"></param>
        /// <param name="SRSDBName"></param>
        /// <param name="UserID"></param>
        /// <param name="Password"></param>
        /// <param name="IntegratedSecurity"></param>
        public static void CleanUpTables(string BELMEVELOpeator, string SQLServerName, string SRSDBName, string UserID, string Password, bool IntegratedSecurity)
        {
            // Returns as soon as the thread starts; results and errors of the cleanup are never
            // reported back.
            try
            {
                // The thread is handed this call's settings, so a second call close behind
                // cannot change them before the thread reads them.
                string ConnectionString = String.Format("Data Source='{0}';Initial Catalog='{1}';User Id={2};Password={3};Integrated Security={4}", SQLServerName, SRSDBName, UserID, Password, IntegratedSecurity) + ";Application Name = BELMEVEL Reporting Services";
                CleanUpConnectionString = ConnectionString;
                CleanUpOpeatorCode = BELMEVELOpeator;
                // New threads are foreground by default, so the process stays alive until the
                // cleanup finishes.
                Thread t = new Thread(() => CleanUpThread(ConnectionString, BELMEVELOpeator));
                t.Start();
            }
            catch (Exception)
            {
                return;
            }
            
        
        }

        /// <summary>
        /// Lists expired report entries for the operator with the ListReportLogByExpired resource,
        /// the operator code quoted by EscapeSqlLiteral, and drops each entry's tables.
        /// </summary>
        private static void CleanUpThread(string ConnectionString, string OperatorCode)
        {
            try
            {
                using (SqlConnection SQLConnection = new SqlConnection(ConnectionString))
                {
                    SQLConnection.Open();

                    using (SqlCommand SqlCmd = new SqlCommand(string.Format(Properties.Resources.ListReportLogByExpired, EscapeSqlLiteral(OperatorCode)), SQLConnection))
                    {
                        using (SqlDataReader SqlDB = SqlCmd.ExecuteReader())
                        {
                            while (SqlDB.Read())
                            {
                                // DropReportTables opens its own connection because this one is
                                // busy with the open reader; column 0 of each row is the
                                // table-name prefix. A failure inside one drop is swallowed there,
                                // so the loop goes on to the next row.
                                DropReportTables(SqlDB[0].ToString(), ConnectionString);
                            }
                        }



                    }

                }
            }
            catch (Exception)
            {
                // Any failure while listing ends the cleanup silently.
                return;
            }
        
        }



        /// <summary>
        /// Returns true only when OBJECT_ID resolves the bracketed name in the database of the
        /// given connection string; errors are rethrown to the caller.
        /// </summary>
        public static Boolean CheckIfTableexist(String TableName, String SYSPROSQLConnString)
        {

            Boolean boolean = false;
            try
            {
                string sqlQry = "IF OBJECT_ID(@TableName) IS NOT NULL ";
                sqlQry += "SELECT '1' ELSE BEGIN SELECT '0' END";

                using (SqlConnection SQLConnection = new SqlConnection(SYSPROSQLConnString))
                {
                    SQLConnection.Open();
                    using (SqlCommand SQLCommand = new SqlCommand(sqlQry, SQLConnection))
                    {
                        // SRSReportLog is passed as [SRSReportLog], so a name with spaces resolves
                        // as one identifier.
                        SQLCommand.Parameters.AddWithValue("@TableName", "[" + TableName + "]");

                        using (SqlDataReader SqlDR = SQLCommand.ExecuteReader())
                        {
                            while (SqlDR.Read())
                            {
                                // The batch returns a single row of '1' or '0'; any other value
                                // leaves the result false.
                                switch (SqlDR[0].ToString())
                                {
                                    case "1":
                                        boolean = true;
                                        break;
                                    case "0":
                                        boolean = false;
                                        break;


                                }
                            }

                        }
                    }
                }


                return boolean;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Quotes a database object name for use in SQL
        /// </summary>
        private static string QuoteSqlName(string Name)
        {
            // Doubles any closing bracket and wraps the result: My]DB becomes [My]]DB], and null
            // gives [].
            return "[" + (Name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SQL literal
        /// </summary>
        private static string EscapeSqlLiteral(string Value)
        {
            // Doubles single quotes for use inside a quoted literal: O'Brien becomes O''Brien;
            // null gives an empty string.
            return (Value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Checks that a collation name holds only letters, digits and underscores
        /// </summary>
        private static bool IsValidCollationName(string Collation)
        {
            // An empty string passes, since no character fails; CheckIfTheDBExist only calls this
            // for non-empty values. char.IsLetterOrDigit also accepts non-ASCII letters.
            foreach (char c in Collation)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                {
                    return false;
                }
            }

            return true;
        }


    }//End SRS_DB_Manager
}
