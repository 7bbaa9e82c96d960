/*
 * Pairs a SQL statement with its parameters so SQLiteHelper.ExecuteList can run a batch of them in
 * one transaction.
 */
using System.Data.SQLite;

namespace Galrarix.Api
{
    internal class SQLInfo
    {
        public SQLInfo(string sql, SQLiteParameter[] parameters)
        {
            SqlString = sql;
            SqlParameters = parameters;
        }
        public string SqlString { get; set; }
        public SQLiteParameter[] SqlParameters { get; set; }
    }
}
