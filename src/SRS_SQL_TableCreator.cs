using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace ZENVIVIK
{
    /// <summary>
    /// Creates a SQL table from the schema of a DataTable (one table of the report's XSD).
    /// </summary>
    public class SRS_SQL_TableCreator
    {
        private SqlConnection _SQLConnection;

        /// <summary>
        /// Columns created as nvarchar(max) whatever their .NET type.
        /// </summary>
        public static List<string> ColumnExceptionList { get; set; }

        /// <summary>
        /// Table name without the GUID prefix; CreateFromDataTable adds "&lt;guid&gt;_" in front.
        /// </summary>
        public string DestinationTableName { get; set; }

        public SRS_SQL_TableCreator(SqlConnection SQLConnection)
        {
            _SQLConnection = SQLConnection;
        }

        /// <summary>
        /// Runs CREATE TABLE [dbo].[&lt;tableGuid&gt;_&lt;DestinationTableName&gt;] with one nullable
        /// column per DataColumn of the table.
        /// </summary>
        public void CreateFromDataTable(DataTable Table, string tableGuid)
        {
            try
            {
                StringBuilder SQLStatement = new StringBuilder();
                SQLStatement.Append("CREATE TABLE [dbo].").Append(QuoteName(tableGuid + "_" + DestinationTableName)).Append(" (");

                for (int i = 0; i < Table.Columns.Count; i++)
                {
                    DataColumn Column = Table.Columns[i];
                    if (i > 0)
                    {
                        SQLStatement.Append(", ");
                    }
                    SQLStatement.Append(QuoteName(Column.ColumnName)).Append(" ").Append(GetSQLType(Column)).Append(" NULL");
                }
                SQLStatement.Append(")");

                using (SqlCommand SQLCmd = new SqlCommand(SQLStatement.ToString(), _SQLConnection))
                {
                    SQLCmd.ExecuteNonQuery();
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
        }

        /// <summary>
        /// Maps a column's .NET type to its SQL Server type; a column in ColumnExceptionList, and
        /// any type not listed here, becomes nvarchar(max).
        /// </summary>
        private static string GetSQLType(DataColumn Column)
        {
            if (ColumnExceptionList != null && ColumnExceptionList.Contains(Column.ColumnName))
            {
                return "nvarchar(max)";
            }

            Type DataType = Column.DataType;
            if (DataType == typeof(string)) return "nvarchar(4000)";
            if (DataType == typeof(int)) return "int";
            if (DataType == typeof(long)) return "bigint";
            if (DataType == typeof(short)) return "smallint";
            if (DataType == typeof(byte)) return "tinyint";
            if (DataType == typeof(bool)) return "bit";
            if (DataType == typeof(decimal)) return "decimal(28, 8)";
            if (DataType == typeof(double)) return "float";
            if (DataType == typeof(float)) return "real";
            if (DataType == typeof(DateTime)) return "datetime";
            if (DataType == typeof(Guid)) return "uniqueidentifier";
            if (DataType == typeof(byte[])) return "varbinary(max)";
            return "nvarchar(max)";
        }

        /// <summary>
        /// Bracket-quotes a name; "a]b" becomes "[a]]b]".
        /// </summary>
        private static string QuoteName(string Name)
        {
            return "[" + (Name ?? string.Empty).Replace("]", "]]") + "]";
        }
    }
}
