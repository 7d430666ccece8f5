using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

/// <summary>
/// A read-only connection to the SQLite nav database, open for the lifetime of this object.
/// </summary>
public class DatabaseConnection : IDisposable
{
    private readonly SqliteConnection connection;

    public DatabaseConnection()
    {
        connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Constants.navDatabasePath, Mode = SqliteOpenMode.ReadOnly }.ToString());
        connection.Open();
    }

    /// <summary>
    /// Runs the query and hands each result row to onRecord; parameters are bound by name.
    /// </summary>
    public void ExecuteQuery(string sql, Action<IDataRecord> onRecord, Dictionary<string, object> parameters = null)
    {
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = sql;
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }
            }

            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    onRecord(reader);
                }
            }
        }
    }

    public void Dispose()
    {
        connection.Dispose();
    }
}
