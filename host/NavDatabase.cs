/*
 * Rebuilds the navigation SQLite database from the SQL script beside it, with the same name and a
 * .sql extension. It does so only when the script is newer than the database or the database is
 * absent. The script runs into a temporary file, which then replaces the database.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace Host
{
    /// <summary>
    /// Builds the nav database (StreamingAssets/NavData.sqlite) from the shipped SQL script when it is
    /// missing or older than the script.
    /// </summary>
    public static class NavDatabase
    {
        public static void Build()
        {
            string database = Constants.navDatabasePath;
            string script = Path.ChangeExtension(database, ".sql");
            // Nothing is done without a script. A database written at or after the script's time
            // is kept as it is.
            if (!File.Exists(script) || (File.Exists(database) && File.GetLastWriteTimeUtc(database) >= File.GetLastWriteTimeUtc(script)))
                return;

            // The process id keeps concurrent builds from sharing a temporary file, and a
            // half-built database never sits at the real path.
            string building = database + "." + System.Environment.ProcessId + ".tmp";
            // Pooling is off, so disposing the connection closes the file before the move.
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = building, Pooling = false }.ToString()))
            {
                connection.Open();
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = File.ReadAllText(script);
                command.ExecuteNonQuery();
            }
            // Overwrites any older database.
            File.Move(building, database, true);
        }
    }
}
