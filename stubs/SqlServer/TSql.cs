// Part of the SQL Server stand-in (not part of the product): rewrites the T-SQL shapes that the
// project's statements use and SQLite lacks. No other statement shapes.
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public static class TSql
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"with\s*\(\s*nolock\s*\)", "", Options);
            sql = Regex.Replace(sql, @"^\s*SELECT\s+top\s+(\d+)\s+(.*?);?\s*$", "SELECT $2 LIMIT $1", Options);
            sql = Regex.Replace(sql, @"CONVERT\s*\(\s*n?varchar\s*\(\s*\d+\s*\)\s*,\s*(.+?)\s*,\s*20\s*\)", "strftime('%Y-%m-%d %H:%M:%S', $1)", Options);
            sql = Regex.Replace(sql, @"GETDATE\s*\(\s*\)", "datetime('now','localtime')", Options);
            sql = Regex.Replace(sql, @"^\s*IF\s+NOT\s+EXISTS\s*\((.*?)\)\s*INSERT\s+INTO\s+(\w+)\s*\(([^)]*)\)\s*VALUES\s*\((.*)\)\s*$",
                "INSERT INTO $2 ($3) SELECT $4 WHERE NOT EXISTS ($1)", Options);
            sql = Regex.Replace(sql, @"^\s*DELETE\s+(?!FROM\b)(\w+)\s+WHERE\b", "DELETE FROM $1 WHERE", Options);
            return sql;
        }
    }
}
