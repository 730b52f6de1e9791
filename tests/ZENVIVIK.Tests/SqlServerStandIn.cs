using System;
using System.Collections.Generic;
using System.Data.SqlClient;

/// <summary>
/// The SQL Server the database tests talk to: 127.0.0.1 on the port in SRS_SQL_PORT (run.sh starts
/// the stand-in there), with its SQL login. Test-side SQL takes its values as parameters.
/// </summary>
internal static class SqlServerStandIn
{
    public static readonly string Server = "127.0.0.1," + (Environment.GetEnvironmentVariable("SRS_SQL_PORT") ?? "14339");
    public static readonly string User = Environment.GetEnvironmentVariable("SRS_SQL_USER") ?? "sa";
    public static readonly string Password = Environment.GetEnvironmentVariable("SRS_SQL_PASSWORD") ?? "StandIn#1";

    public static string ConnectionString(string database)
    {
        return new SqlConnectionStringBuilder { DataSource = Server, InitialCatalog = database, UserID = User, Password = Password }.ConnectionString;
    }

    public static string NewName(string prefix)
    {
        return prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
    }

    /// <summary>The host program's own database, created as the host has it, with its collation.</summary>
    public static string CreateHostDatabase(string collation)
    {
        string name = NewName("Host");
        Execute("master", "CREATE DATABASE [" + name + "] COLLATE " + collation);
        return name;
    }

    public static void Execute(string database, string sql, params object[] parameters)
    {
        Rows(database, sql, parameters);
    }

    public static object Scalar(string database, string sql, params object[] parameters)
    {
        List<object[]> rows = Rows(database, sql, parameters);
        return rows.Count == 0 ? null : rows[0][0];
    }

    /// <summary>Runs sql with parameters given as name, value pairs; returns the rows of its result.</summary>
    public static List<object[]> Rows(string database, string sql, params object[] parameters)
    {
        List<object[]> rows = new List<object[]>();
        using (SqlConnection connection = new SqlConnection(ConnectionString(database)))
        using (SqlCommand command = new SqlCommand(sql, connection))
        {
            for (int i = 0; i < parameters.Length; i += 2)
            {
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
            }
            connection.Open();
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
        }
        return rows;
    }

    /// <summary>Names of the tables of a database that start with prefix, in name order.</summary>
    public static List<string> Tables(string database, string prefix)
    {
        List<string> names = new List<string>();
        foreach (object[] row in Rows(database, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME LIKE @p + '%' ORDER BY TABLE_NAME", "@p", prefix))
        {
            names.Add((string)row[0]);
        }
        return names;
    }
}
