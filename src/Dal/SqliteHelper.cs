/*
 * Runs one parameterized query on a new connection and buffers every row in a DataTable, so
 * callers read the results after the connection is closed.
 */
using Microsoft.Data.Sqlite;
using Torvoza.Kingshop.Commons;
using System.Collections.Generic;
using System.Data;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// Reads the ERP's store, the SQLite file named by setting DB_CONNECTION_STRING.
    /// </summary>
    public class SqliteHelper
    {
        public static DataTable Query(string sql, IDictionary<string, object> parameters)
        {
            using (var connection = new SqliteConnection(Kingshop.Commons.Common.GetSettingsValue(ConfigSettingsEnums.DB_CONNECTION_STRING, "")))
            using (var command = new SqliteCommand(sql, connection))
            {
                foreach (var parameter in parameters)
                {
                    // Each key must match a placeholder in sql, @ prefix included.
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }
                connection.Open();
                var dt = new DataTable();
                using (var reader = command.ExecuteReader())
                {
                    // Load reads all rows before the reader, the command and the connection are
                    // disposed.
                    dt.Load(reader);
                }
                return dt;
            }
        }
    }
}
