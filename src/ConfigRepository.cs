/*
 * Opens a password-protected SQLite database for one product and runs queries on it through
 * SQLiteHelper. Only one database is open at a time: either the SKU file db/ProdSku.db or the
 * data.db inside the newest numbered db version folder. ChangeToPriceDB and ChangeToManualDB
 * dispose the current connection before opening the other file, and IsPriceDB records which file
 * is open. Most query methods return null, an empty string or false when no connection is open.
 * The instance owns the connection and releases it in Dispose.
 */
using System;
using System.Linq;

using System.Data;
using System.Data.SQLite;
using System.IO;

namespace Galrarix.Api
{
    internal class ConfigRepository : IDisposable
    {
        private string prodid;
        private SQLiteHelper helper;
        private SQLiteConnection conn = null;
        /// <summary>
        /// True means ProdSku.db is open, false means data.db is open, and null means nothing is
        /// open yet or the last open failed.
        /// </summary>
        private bool? IsPriceDB = null;
        public ConfigRepository(string prodid,bool isPriceDb)
        {
            this.helper = new SQLiteHelper();
            this.prodid = prodid;
            if (isPriceDb)
                ChangeToPriceDB();
            else
                ChangeToManualDB();
        }

        public ConfigRepository ChangeToPriceDB()
        {
            // A null state counts as "not price", so a failed earlier open is retried. Returning
            // this allows calls to be chained.
            if (!(this.IsPriceDB??false))
            {
                this.conn?.Dispose();
                string dbPath = Config.GetProdPath(prodid) + @"/db/ProdSku.db";
                if (this.OpenDatabase(dbPath))
                { this.IsPriceDB = true; }
            }
            return this;
        }
        public ConfigRepository ChangeToManualDB()
        {
            // Here null counts as "price", so the manual database is opened both initially and
            // after a failed open.
            if (this.IsPriceDB ?? true)
            {
                this.conn?.Dispose();
                // Config.GetDbVersion throws when the db folder is missing, so a constructor call
                // with isPriceDb false can throw.
                string dbPath = Config.GetProdPath(prodid) + @"/db/" + Config.GetDbVersion(prodid) + @"/data.db";
                if (this.OpenDatabase(dbPath))
                { this.IsPriceDB = false; }
            }
            return this;
        }

        private bool OpenDatabase(string dbPath)
        {
            if (File.Exists(dbPath))
            {
                string dbPassWord = "<db-password>";
                string con_str = string.Format("Data Source={0};Initial Catalog=sqlite;Integrated Security=True;Password={1};Max Pool Size=100;", dbPath, dbPassWord);
                // OpenAndReturn opens the connection immediately, and the password travels in the
                // connection string.
                this.conn = new SQLiteConnection(con_str).OpenAndReturn();
                return true;
            }
            else
            {
                // Clearing both conn and the flag makes the query guards see no connection, and
                // makes the next Change call try again.
                this.conn = null;
                this.IsPriceDB = null;
                return false; 
            }
        }

        public void Dispose()
        {
            this.conn?.Dispose();
        }

        public DataSet GetBuyParams()
        {
            if (conn == null) return null;
            string sql = "select ItemID,ItemName,ItemType,AltDataSource,ValueList from pkg_cfg where IsBuy=1 order by ItemID";
            return helper.Query(conn, sql);
        }

        public DataSet GetParams()
        {
            if (conn == null) return null;
            string sql = "select * from pkg_cfg";
            return helper.Query(conn, sql);
        }
        public DataSet GetDatas(string dataSource)
        {
            if (conn == null) return null;
            // The name is quoted in brackets with "]" doubled, so "a]b" becomes [a]]b]; a null
            // name becomes an empty identifier.
            string sql = "select * from [" + (dataSource ?? "").Replace("]", "]]") + "]";
            return helper.Query(conn, sql);
        }
        public bool GetCalcBool(string expression)
        {
            if (string.IsNullOrEmpty(expression))
            {
                return false;
            }
            else
            {
                try
                {
                    // The expression is spliced in as SQL and evaluated by SQLite, so "2>1" yields
                    // 1 and returns true. Any exception is turned into false.
                    string sql = "select " + expression + " AS RESULT_VALUE";
                    return helper.Single(conn, sql).ToString() == "1";
                }
                catch (Exception)
                { 
                    return false;
                }
            }
        }
        public float GetCalcFloat(string expression)
        {
            if (string.IsNullOrEmpty(expression))
            {
                return 0;
            }
            else
            {
                string sql = "select " + expression + " AS RESULT_VALUE";
                // Unlike GetCalcBool, there is no catch here: SQL errors and non-numeric results
                // propagate, and float.Parse uses the current culture.
                return float.Parse(helper.Single(conn, sql).ToString());
            }
        }
        public DataTable GetSkuCode()
        {
            // Rows with ItemID 1003 are included even when IsBuy is not 1.
            string sql = "select * from [PKG_CFG] where [IsBuy]=1 or [ItemID]=1003 ORDER BY [ItemID] ASC";
            DataSet ds = helper.Query(conn, sql);
            return ds.Tables[0];
        }
        public string GetParamJson()
        {
            if (conn == null) return "";
            string sql = "select json from pkg_json";
            // A null scalar becomes an empty string, the same result as when no connection is
            // open.
            return helper.Single(conn, sql)?.ToString() ?? "";
        }
        public bool HasTable(string tableName)
        {
            if (conn == null) return false;
            // Single quotes are doubled for the string literal, and lower() on both sides makes
            // the table-name match case-insensitive.
            string sql = "select * from sqlite_master where type='table' and lower(name)=lower('"+ (tableName ?? "").Replace("'", "''") + "')";
            DataSet ds = helper.Query(conn, sql);
            if (ds.Tables[0].Rows.Count > 0)
            {
                return true;
            }
            return false;
        }
        public bool HasField(string tableName,string fieldName)
        {
            // The query reads at most one row; any exception, including one for a missing table,
            // is reported as a missing field.
            string sql = "select ["+ (fieldName ?? "").Replace("]", "]]") + "] from ["+ (tableName ?? "").Replace("]", "]]") + "] limit 0,1";
            try
            {
                helper.Query(conn, sql);
                return true;
            }catch(Exception)
            {
                return false;
            }
        }
    }
}
