/*
 * Opens one SQLite connection at construction and keeps it open until Dispose. The data services
 * here take this context and run their commands on that shared connection. Both tables are created
 * when missing, so a new empty database works at once.
 */
using System;
using Microsoft.Data.Sqlite;

namespace DorvoZo.Foundation.Data
{
    /// <summary>
    /// SQLite database of settings and printers; creates its tables when they are missing
    /// </summary>
    public class ZPLDataContext : IDisposable
    {
        public SqliteConnection Connection { get; }

        public ZPLDataContext(string connectionString)
        {
            Connection = new SqliteConnection(connectionString);
            Connection.Open();
            using (var command = Connection.CreateCommand())
            {
                // NOT NULL with defaults keeps Port, IsZpl and IsDefault from ever being null,
                // which GetPrinters relies on when it reads them without an IsDBNull check.
                command.CommandText =
                    "CREATE TABLE IF NOT EXISTS Settings (Key TEXT PRIMARY KEY, Value TEXT);" +
                    "CREATE TABLE IF NOT EXISTS Printers (Name TEXT PRIMARY KEY, Address TEXT, Port INTEGER NOT NULL DEFAULT 9100, " +
                    "PrinterType TEXT, IsZpl INTEGER NOT NULL DEFAULT 1, IsDefault INTEGER NOT NULL DEFAULT 0);";
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
