using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace Galrarix.Api
{
    /// <summary>
    /// Thin ADO.NET wrapper over System.Data.SQLite. Overloads that take a connection string or
    /// nothing create and dispose their own connection. Overloads that take a SQLiteConnection use
    /// the caller's connection and, except `ExecuteList` and `Reader`, leave it open.
    /// </summary>
    internal class SQLiteHelper
    {
        public SQLiteHelper()
        {
        }
        public SQLiteHelper(string prodid)
        {
            // Each product has its own data.db file, under a folder named by that product's
            // database version.
            string file = Config.GetProdPath(prodid) + "/db/" + Config.GetDbVersion(prodid) + "/data.db";
            string pwd = "<db-password>";
            this.ConnectionString = string.Format(@"Data Source={0};Initial Catalog=sqlite;Integrated Security=True;Password={1};Max Pool Size=100;", file, pwd);
        }

        /// <summary>
        /// Prices and deposits live in a separate ProdSku.db per product. This file does not depend
        /// on the database version.
        /// </summary>
        public static SQLiteHelper GetPriceHelper(string prodid)
        {
            var helper = new SQLiteHelper();
            string file = Config.GetProdPath(prodid) + "/db/ProdSku.db";
            string pwd = "<db-password>";
            helper.ConnectionString = string.Format(@"Data Source={0};Initial Catalog=sqlite;Integrated Security=True;Password={1};Max Pool Size=100;", file, pwd);
            return helper;
        }

        #region Connection String

        public string ConnectionString { get; set; }
        #endregion

        #region ExecuteNonQuery 方法

        /// <summary>
        /// 执行 SQL 语句，返回影响的记录数
        /// </summary>
        /// <param name="sql">SQL 语句</param>
        /// <returns>影响的记录数</returns>
        public int Execute(string sql)
        {
            using (var connection = new SQLiteConnection(ConnectionString))
                return this.Execute(connection, sql, null);
        }

        /// <summary>
        /// 执行 SQL 语句，返回影响的记录数
        /// </summary>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>影响的记录数</returns>
        public int Execute(string sql, params SQLiteParameter[] parameters)
        {
            using (var connection = new SQLiteConnection(ConnectionString))
                return Execute(connection, sql, parameters);
        }

        /// <summary>
        /// 执行 SQL 语句，返回影响的记录数
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sql">SQL 语句</param>
        /// <returns>影响的记录数</returns>
        public int Execute(string connectionString, string sql)
        {
            using (var connection = new SQLiteConnection(connectionString))
                return this.Execute(connection, sql, null);
        }

        /// <summary>
        /// 执行 SQL 语句，返回影响的记录数
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>影响的记录数</returns>
        public int Execute(string connectionString, string sql, params SQLiteParameter[] parameters)
        {
            using (var connection = new SQLiteConnection(connectionString))
                return Execute(connection, sql, parameters);
        }
        /// <summary>
        /// 执行 SQL 语句，返回影响的记录数
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL 语句</param>
        /// <returns>影响的记录数</returns>
        public int Execute(SQLiteConnection conn, string sql)
        {
            return this.Execute(conn, sql, null);
        }

        /// <summary>
        /// 执行 SQL 语句，返回影响的记录数
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>影响的记录数</returns>
        public int Execute(SQLiteConnection conn, string sql, params SQLiteParameter[] parameters)
        {
            // The command opens the connection if needed but does not close it. Only the using
            // wrappers above dispose it.
            using (var cmd = new SQLiteCommand())
            {
                this.PrepareCommand(cmd, null, conn, sql, parameters);
                int val = cmd.ExecuteNonQuery();
                // Parameters are detached from the finished command so the same SQLiteParameter
                // objects can be added to a later command.
                cmd.Parameters.Clear();
                return val;
            }
        }
        #endregion

        #region ExecuteSqlTran 方法

        /// <summary>
        /// 通过事务批量执行 SQL 语句
        /// </summary>
        /// <param name="sqllist">string列表</param>
        /// <returns>无返回</returns>
        public void ExecuteList(List<string> sqllist)
        {
            // A null or empty list returns before any connection is created, so no transaction
            // starts.
            if (sqllist == null || sqllist.Count == 0) return;
            using (var conn = new SQLiteConnection(this.ConnectionString))
                ExecuteList(conn, sqllist);
        }

        /// <summary>
        /// 通过事务批量执行 SQL 语句
        /// </summary>
        /// <param name="sqllist">SQLInfo列表</param>
        /// <returns>无返回</returns>
        public void ExecuteList(List<SQLInfo> sqllist)
        {
            if (sqllist == null || sqllist.Count == 0) return;
            using (var conn = new SQLiteConnection(this.ConnectionString))
                ExecuteList(conn, sqllist);
        }

        /// <summary>
        /// 通过事务批量执行 SQL 语句
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sqllist">string列表</param>
        /// <returns>无返回</returns>
        public void ExecuteList(string connectionString, List<string> sqllist)
        {
            if (sqllist == null || sqllist.Count == 0) return;
            using (var conn = new SQLiteConnection(connectionString))
                ExecuteList(conn, sqllist);
        }

        /// <summary>
        /// 通过事务批量执行 SQL 语句
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sqllist">SQLInfo列表</param>
        /// <returns>无返回</returns>
        public void ExecuteList(string connectionString, List<SQLInfo> sqllist)
        {
            if (sqllist == null || sqllist.Count == 0) return;
            using (var conn = new SQLiteConnection(connectionString))
                ExecuteList(conn, sqllist);
        }

        /// <summary>
        /// 通过事务批量执行 SQL 语句
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sqllist">string列表</param>
        /// <returns>无返回</returns>
        public void ExecuteList(SQLiteConnection conn, List<string> sqllist)
        {
            if (sqllist == null || sqllist.Count == 0) return;
            // Opens the connection, if it is not open yet, directly instead of through
            // `PrepareCommand`, because the transaction has to start on an open connection before
            // any statement runs.
            if (conn.State != ConnectionState.Open) conn.Open();
            SQLiteTransaction trans = conn.BeginTransaction();
            try
            {
                // Every statement runs in the same transaction. If any one fails, the rollback
                // below undoes all the earlier ones in the batch.
                foreach (var item in sqllist)
                    using (var cmd = new SQLiteCommand())
                    {
                        this.PrepareCommand(cmd, trans, conn, item, null);
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                trans.Commit();
            }
            catch (Exception ex)
            {
                // The exception is rethrown after rollback, so callers still see the failure.
                trans.Rollback();
                throw ex;
            }
            finally
            {
                // Closes the connection even when the caller supplied it, so the caller gets it
                // back closed.
                conn.Close();
            }
        }

        /// <summary>
        /// 通过事务批量执行 SQL 语句
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sqllist">SQLInfo列表</param>
        /// <returns>无返回</returns>
        public void ExecuteList(SQLiteConnection conn, List<SQLInfo> sqllist)
        {
            if (sqllist == null || sqllist.Count == 0) return;
            if (conn.State != ConnectionState.Open) conn.Open();
            SQLiteTransaction trans = conn.BeginTransaction();
            try
            {
                // Each `SQLInfo` carries its own parameters. They are cleared from the command
                // after use so they are not bound to two commands at once.
                foreach (var item in sqllist)
                    using (var cmd = new SQLiteCommand())
                    {
                        this.PrepareCommand(cmd, trans, conn, item.SqlString, item.SqlParameters);
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw ex;
            }
            finally
            {
                conn.Close();
            }
        }
        #endregion

        #region ExecuteDataSet 方法

        /// <summary>
        /// 执行 SQL 语句，返回 DataSet
        /// </summary>
        /// <param name="sql">SQL 语句</param>
        /// <returns>返回的数据集</returns>
        public DataSet Query(string sql)
        {
            using (var conn = new SQLiteConnection(this.ConnectionString))
                return Query(conn, sql, null);
        }

        /// <summary>
        /// 执行 SQL 语句，返回 DataSet
        /// </summary>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>返回的数据集</returns>
        public DataSet Query(string sql, params SQLiteParameter[] parameters)
        {
            using (var conn = new SQLiteConnection(this.ConnectionString))
                return Query(conn, sql, parameters);
        }

        /// <summary>
        /// 执行 SQL 语句，返回 DataSet
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sql">SQL 语句</param>
        /// <returns>返回的数据集</returns>
        public DataSet Query(string connectionString, string sql)
        {
            using (var conn = new SQLiteConnection(connectionString))
                return Query(conn, sql, null);
        }

        /// <summary>
        /// 执行 SQL 语句，返回 DataSet
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>返回的数据集</returns>
        public DataSet Query(string connectionString, string sql, params SQLiteParameter[] parameters)
        {
            using (var conn = new SQLiteConnection(connectionString))
                return Query(conn, sql, parameters);
        }

        /// <summary>
        /// 执行 SQL 语句，返回 DataSet
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL 语句</param>
        /// <returns>返回的数据集</returns>
        public DataSet Query(SQLiteConnection conn, string sql)
        {
            return Query(conn, sql, null);
        }

        /// <summary>
        /// 执行 SQL 语句，返回 DataSet
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>返回的数据集</returns>
        public DataSet Query(SQLiteConnection conn, string sql, params SQLiteParameter[] parameters)
        {
            using (var cmd = new SQLiteCommand())
            {
                this.PrepareCommand(cmd, null, conn, sql, parameters);
                using (SQLiteDataAdapter sda = new SQLiteDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    // Parameters are cleared even if Fill throws, so the caller can reuse them.
                    try
                    {
                        // The result is always a single table named "ds".
                        sda.Fill(ds, "ds");
                    }
                    finally
                    {
                        cmd.Parameters.Clear();
                    }
                    return ds;
                }
            }
        }

        /// <summary>
        /// 执行 SQL 语句，按页索引和页大小返回 DataSet
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="page">页索引，从1开始</param>
        /// <param name="count">页大小</param>
        /// <returns>返回的数据集</returns>
        public DataSet Query(string sql, int page, int count)
        {
            using (var conn = new SQLiteConnection(ConnectionString))
                return Query(conn, sql, page, count, null);
        }

        /// <summary>
        /// 执行 SQL 语句，按页索引和页大小返回 DataSet
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="page">页索引，从1开始</param>
        /// <param name="count">页大小</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>返回的数据集</returns>
        public DataSet Query(string sql, int page, int count, params SQLiteParameter[] parameters)
        {
            using (var conn = new SQLiteConnection(ConnectionString))
                return Query(conn, sql, page, count, parameters);
        }

        /// <summary>
        /// 执行 SQL 语句，按页索引和页大小返回 DataSet
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="page">页索引，从1开始</param>
        /// <param name="count">页大小</param>
        /// <returns>返回的数据集</returns>
        public DataSet Query(string connectionString, string sql, int page, int count)
        {
            using (var conn = new SQLiteConnection(connectionString))
                return Query(conn, sql, page, count, null);
        }

        /// <summary>
        /// 执行 SQL 语句，按页索引和页大小返回 DataSet
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="page">页索引，从1开始</param>
        /// <param name="count">页大小</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>返回的数据集</returns>
        public DataSet Query(string connectionString, string sql, int page, int count, params SQLiteParameter[] parameters)
        {
            using (var conn = new SQLiteConnection(connectionString))
                return Query(conn, sql, page, count, parameters);
        }

        /// <summary>
        /// 执行 SQL 语句，按页索引和页大小返回 DataSet
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="page">页索引，从1开始</param>
        /// <param name="count">页大小</param>
        /// <returns>返回的数据集</returns>
        public DataSet Query(SQLiteConnection conn, string sql, int page, int count)
        {
            return Query(conn, sql, page, count, null);
        }

        /// <summary>
        /// 执行 SQL 语句，按页索引和页大小返回 DataSet
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="page">页索引，从1开始</param>
        /// <param name="count">页大小</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>返回的数据集</returns>
        public DataSet Query(SQLiteConnection conn, string sql, int page, int count, params SQLiteParameter[] parameters)
        {
            string order_field;
            // Called only to check that the SQL ends with an ORDER BY clause. It throws if there
            // is none, and its return value is not used. A stable order keeps the pages
            // consistent.
            FormatSqlString(sql, out order_field);
            // Non-positive arguments are clamped to 1. Page 0 means the first page, and a size of
            // 0 means one row per page.
            if (page <= 0) page = 1;
            if (count <= 0) count = 1;
            // Rows to skip. For example, page 3 with size 20 gives offset 40, so rows 41 to 60 are
            // returned.
            int offset = (page - 1) * count;
            // LIMIT/OFFSET is appended after the ORDER BY clause, so sql must not already contain
            // its own LIMIT.
            string new_sql = sql + string.Format(" limit {0} offset {1} ", count, offset);
            return Query(conn, new_sql, parameters);
        }

        /// <summary>
        /// 执行 SQL 语句，按页索引和页大小返回 DataSet 和【数据总条数】
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="page">页索引，从1开始</param>
        /// <param name="count">页大小</param>
        /// <param name="total">返回数据总行数</param>
        /// <returns>返回按页显示的数据集</returns>
        public DataSet Query(string sql, int page, int count, out int total)
        {
            using (var conn = new SQLiteConnection(ConnectionString))
                return Query(conn, sql, page, count, out total, null);
        }

        /// <summary>
        /// 执行 SQL 语句，按页索引和页大小返回 DataSet 和【数据总条数】
        /// </summary>
        /// <param name="sql">SQL语句</param>
        /// <param name="page">页索引，从1开始</param>
        /// <param name="count">页大小</param>
        /// <param name="total">返回数据总行数</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>返回按页显示的数据集</returns>
        public DataSet Query(string sql, int page, int count, out int total, params SQLiteParameter[] parameters)
        {
            using (var conn = new SQLiteConnection(ConnectionString))
                return Query(conn, sql, page, count, out total, parameters);
        }

        /// <summary>
        /// 执行 SQL 语句，按页索引和页大小返回 DataSet 和【数据总条数】
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="page">页索引，从1开始</param>
        /// <param name="count">页大小</param>
        /// <param name="total">返回数据总行数</param>
        /// <returns>返回按页显示的数据集</returns>
        public DataSet Query(string connectionString, string sql, int page, int count, out int total)
        {
            using (var conn = new SQLiteConnection(connectionString))
                return Query(conn, sql, page, count, out total, null);
        }

        /// <summary>
        /// 执行 SQL 语句，按页索引和页大小返回 DataSet 和【数据总条数】
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="page">页索引，从1开始</param>
        /// <param name="count">页大小</param>
        /// <param name="total">返回数据总行数</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>返回按页显示的数据集</returns>
        public DataSet Query(string connectionString, string sql, int page, int count, out int total, params SQLiteParameter[] parameters)
        {
            using (var conn = new SQLiteConnection(connectionString))
                return Query(conn, sql, page, count, out total, parameters);
        }

        /// <summary>
        /// 执行 SQL 语句，按页索引和页大小返回 DataSet 和【数据总条数】
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="page">页索引，从1开始</param>
        /// <param name="count">页大小</param>
        /// <param name="total">返回数据总行数</param>
        /// <returns>返回按页显示的数据集</returns>
        public DataSet Query(SQLiteConnection conn, string sql, int page, int count, out int total)
        {
            return Query(conn, sql, page, count, out total, null);
        }

        /// <summary>
        /// 执行 SQL 语句，按页索引和页大小返回 DataSet 和【数据总条数】
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL语句</param>
        /// <param name="page">页索引，从1开始</param>
        /// <param name="count">页大小</param>
        /// <param name="total">返回数据总行数</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>返回按页显示的数据集</returns>
        public DataSet Query(SQLiteConnection conn, string sql, int page, int count, out int total, params SQLiteParameter[] parameters)
        {
            string order_field;
            FormatSqlString(sql, out order_field);
            if (page <= 0) page = 1;
            if (count <= 0) count = 1;
            int offset = (page - 1) * count;
            string new_sql = sql + string.Format(" limit {0} offset {1} ", count, offset);
            // The total counts every row of the original, unpaged query by wrapping it as a
            // subquery. The same parameters are bound again for the page query, which works
            // because `Single` clears them from its command.
            object count_val = this.Single(conn, "select count(0) from (" + sql + ") t", parameters);
            DataSet ds = this.Query(conn, new_sql, parameters);
            // The total is taken from the count result's text form and converted to int.
            total = Convert.ToInt32(count_val.ToString());
            return ds;
        }
        #endregion

        #region ExecuteReader 方法

        /// <summary>
        /// 执行 SQL 语句，返回 SQLiteDataReader
        /// </summary>
        /// <param name="sql">SQL 语句</param>
        /// <returns>数据读取器</returns>
        public SQLiteDataReader Reader(string sql)
        {
            // The connection is deliberately not disposed here. The reader below closes it when
            // the reader itself is closed, so callers must dispose the reader.
            SQLiteConnection conn = new SQLiteConnection(ConnectionString);
            return Reader(conn, sql, null);
        }

        /// <summary>
        /// 执行 SQL 语句，返回 SQLiteDataReader
        /// </summary>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>数据读取器</returns>
        public SQLiteDataReader Reader(string sql, params SQLiteParameter[] parameters)
        {
            SQLiteConnection conn = new SQLiteConnection(ConnectionString);
            return Reader(conn, sql, parameters);
        }

        /// <summary>
        /// 执行 SQL 语句，返回 SQLiteDataReader
        /// </summary>
        /// <param name="connectionString">数据连接字符串</param>
        /// <param name="sql">SQL 语句</param>
        /// <returns>数据读取器</returns>
        public SQLiteDataReader Reader(string connectionString, string sql)
        {
            SQLiteConnection conn = new SQLiteConnection(connectionString);
            return Reader(conn, sql, null);
        }

        /// <summary>
        /// 执行 SQL 语句，返回 SQLiteDataReader
        /// </summary>
        /// <param name="connectionString">数据连接字符串</param>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>数据读取器</returns>
        public SQLiteDataReader Reader(string connectionString, string sql, params SQLiteParameter[] parameters)
        {
            SQLiteConnection conn = new SQLiteConnection(connectionString);
            return Reader(conn, sql, parameters);
        }

        /// <summary>
        /// 执行 SQL 语句，返回 SQLiteDataReader
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL 语句</param>
        /// <returns>数据读取器</returns>
        public SQLiteDataReader Reader(SQLiteConnection conn, string sql)
        {
            return Reader(conn, sql, null);
        }

        /// <summary>
        /// 执行 SQL 语句，返回 SQLiteDataReader
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>数据读取器</returns>
        public SQLiteDataReader Reader(SQLiteConnection conn, string sql, params SQLiteParameter[] parameters)
        {
            using (var cmd = new SQLiteCommand())
            {
                this.PrepareCommand(cmd, null, conn, sql, parameters);
                // CloseConnection makes closing the reader also close the connection, including
                // one passed in by the caller.
                var reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                // Clearing parameters right after ExecuteReader does not affect the rows the
                // reader returns.
                cmd.Parameters.Clear();
                return reader;
            }
        }
        #endregion

        #region ExecuteScalar 方法

        /// <summary>
        /// 执行 SQL 语句，返回查询结果的第一行第一列的值，通常用于数值查询
        /// </summary>
        /// <param name="sql">SQL 语句</param>
        /// <returns>返回单一值结果</returns>
        public object Single(string sql)
        {
            using (var conn = new SQLiteConnection(ConnectionString))
                return Single(conn, sql, null);
        }

        /// <summary>
        /// 执行 SQL 语句，返回查询结果的第一行第一列的值，通常用于数值查询
        /// </summary>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>返回单一值结果</returns>
        public object Single(string sql, params SQLiteParameter[] parameters)
        {
            using (var conn = new SQLiteConnection(ConnectionString))
                return Single(conn, sql, parameters);
        }

        /// <summary>
        /// 执行 SQL 语句，返回查询结果的第一行第一列的值，通常用于数值查询
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sql">SQL 语句</param>
        /// <returns>返回单一值结果</returns>
        public object Single(string connectionString, string sql)
        {
            using (var conn = new SQLiteConnection(connectionString))
                return Single(conn, sql, null);
        }

        /// <summary>
        /// 执行 SQL 语句，返回查询结果的第一行第一列的值，通常用于数值查询
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>返回单一值结果</returns>
        public object Single(string connectionString, string sql, params SQLiteParameter[] parameters)
        {
            using (var conn = new SQLiteConnection(connectionString))
                return Single(conn, sql, parameters);
        }

        /// <summary>
        /// 执行 SQL 语句，返回查询结果的第一行第一列的值，通常用于数值查询
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL 语句</param>
        /// <returns>返回单一值结果</returns>
        public object Single(SQLiteConnection conn, string sql)
        {
            return Single(conn, sql, null);
        }

        /// <summary>
        /// 执行 SQL 语句，返回查询结果的第一行第一列的值，通常用于数值查询
        /// </summary>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        /// <returns>返回单一值结果</returns>
        public object Single(SQLiteConnection conn, string sql, params SQLiteParameter[] parameters)
        {
            using (var cmd = new SQLiteCommand())
            {
                this.PrepareCommand(cmd, null, conn, sql, parameters);
                // Returns the first column of the first row. For an empty result this is null, not
                // DBNull.
                object val = cmd.ExecuteScalar();
                cmd.Parameters.Clear();
                return val;
            }
        }

        #endregion

        #region PrepareCommand 参数

        /// <summary>
        /// 准备数据库执行命令
        /// </summary>
        /// <param name="cmd">SQLiteCommand</param>
        /// <param name="trans">SQLiteTransaction</param>
        /// <param name="conn">SQLiteConnection</param>
        /// <param name="sql">SQL 语句</param>
        /// <param name="parameters">SQLiteParameter[]</param>
        private void PrepareCommand(SQLiteCommand cmd, SQLiteTransaction trans, SQLiteConnection conn, string sql, SQLiteParameter[] parameters)
        {
            // Opens only a closed connection, so the same open connection can serve several
            // commands.
            if (conn.State != ConnectionState.Open) conn.Open();
            cmd.Connection = conn;
            cmd.CommandText = sql;
            // A transaction is attached only for batch execution. Single commands run in
            // autocommit.
            if (trans != null) cmd.Transaction = trans;
            cmd.CommandType = CommandType.Text;
            if (parameters != null)
            {
                // Null entries in the array are skipped instead of failing.
                foreach (SQLiteParameter param in parameters)
                    if (param != null)
                    {
                        // A null parameter value is replaced with DBNull so it binds as SQL NULL.
                        // This changes the caller's parameter object.
                        if (param.Value == null)
                        {
                            param.Value = DBNull.Value;
                        }
                        cmd.Parameters.Add(param);
                    }
            }
        }
        #endregion

        #region 格式化 SQL 语句

        /// <summary>
        /// 通过一个过滤排序语句，获得对应的过滤语句和排序语句
        /// </summary>
        private string FormatSqlString(string sql, out string order_field)
        {
            // Splits the SQL on its last "order" keyword and the first "by" after it.
            int end = sql.LastIndexOf("order", StringComparison.OrdinalIgnoreCase);
            int o_index = sql.IndexOf("by", end, StringComparison.OrdinalIgnoreCase);
            if (o_index < 0) throw new ArgumentException("SQL命令中未包含有效的排序字段！");
            // o_index + 3 skips "by" plus one separator character. For "select a from t order by a
            // desc" this gives "a desc".
            order_field = sql.Substring(o_index + 3);
            // Returns the text from index 7 up to "order", which is the column list and body only
            // when sql starts with "select ".
            return sql.Substring(7, end - 7);
        }
        #endregion
    }
}
