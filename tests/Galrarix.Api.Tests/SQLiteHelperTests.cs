/*
 * Runs SQLiteHelper on a connection that the test opens and disposes: Execute creates a table,
 * ExecuteList runs several inserts, and Query pages a sorted select. Page 2 of size 2 over values
 * 1, 2, 3 holds only 3, while total still counts all three rows.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galrarix.Api;
using Xunit;

namespace Galrarix.Api.Tests
{
    public class SQLiteHelperTests
    {
        [Fact]
        public void BatchAndPagedQueryOnTheCallersOpenConnection()
        {
            var dbfile = Path.Combine(Package.Root(), "helper.db");
            ProdRepository.CreateSelectionDbFile(dbfile);
            // The database file is created first, and using closes the connection when the test
            // ends.
            using var conn = ProdRepository.GetPordConnection(dbfile);
            var helper = new SQLiteHelper();
            helper.Execute(conn, "create table T (a int)");
            helper.ExecuteList(conn, new List<string> { "insert into T values (2)", "insert into T values (3)", "insert into T values (1)" });
            var page = helper.Query(conn, "select a from T ORDER BY a", 2, 2, out int total);
            Assert.Equal(3, total);
            Assert.Equal(3L, System.Convert.ToInt64(page.Tables[0].Rows.Cast<System.Data.DataRow>().Single()[0]));
        }
    }
}
