// Part of the SQL Server stand-in (not part of the product): one SQLite file a catalog.
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class Catalogs
    {
        private readonly string folder;
        private readonly Dictionary<string, string> scripts;
        private readonly object gate = new object();

        public Catalogs(string folder, Dictionary<string, string> scripts)
        {
            this.folder = folder;
            this.scripts = scripts;
        }

        /// <summary>Opens the catalog's file; a new catalog starts empty, or with its script.</summary>
        public SqliteConnection Open(string catalog)
        {
            lock (gate)
            {
                string file = Path.Combine(folder, catalog.ToLowerInvariant() + ".db");
                bool isNew = !File.Exists(file);
                var connection = new SqliteConnection("Data Source=" + file + ";Default Timeout=30");
                connection.Open();
                string script;
                if (isNew && scripts.TryGetValue(catalog, out script))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = File.ReadAllText(script);
                        command.ExecuteNonQuery();
                    }
                }
                return connection;
            }
        }
    }
}
