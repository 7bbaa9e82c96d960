/*
 * Drives ProdRepository directly on a blank SQLite file in a fresh temporary root: SKU numbering
 * in PKG_INFO_SKU, queries on the PKG_CFG options table, out-stock slips with their shared
 * numbered columns, stock-in rows and PKG_JSON lookups. The file must exist before the constructor
 * opens it, so NewDb creates it first. SKU and option tests create their tables explicitly, while
 * the out-stock and stock-in tests start from a blank file and let the save methods make theirs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Galrarix.Api;
using Galrarix.Api.Models.OutStock;
using Xunit;

namespace Galrarix.Api.Tests
{
    public class ProdRepositoryTests
    {
        static ProdRepository NewDb()
        {
            var dbfile = Path.Combine(Package.Root(), "ProdSku.db");
            ProdRepository.CreateSelectionDbFile(dbfile);
            return new ProdRepository(dbfile);
        }

        [Fact]
        public void SkuDatabaseNumbersAndFindsSkus()
        {
            using var repository = NewDb();
            repository.CreateTable();
            // SavePkgInfoSku returns the id it assigns, four characters long and counting from
            // 0001.
            Assert.Equal("0001", repository.SavePkgInfoSku("1=S1", Package.ProdId, "S1-10"));
            Assert.Equal("0002", repository.SavePkgInfoSku("1=S2", Package.ProdId, "S2-30"));
            // GetSkuID gives the next free id, and GetSkuName the name saved last.
            Assert.Equal("0003", repository.GetSkuID());
            Assert.Equal("S2-30", repository.GetSkuName());
            // isExits returns the id for a known name and "" for an unknown one.
            Assert.Equal("0001", repository.isExits("S1-10"));
            Assert.Equal("", repository.isExits("S9-99"));
            Assert.Equal("0002", repository.GetSkuIDBySkuName("", "S2-30"));
            Assert.Equal("1=S2", repository.GetSkuFilterParaBySkuName("", "S2-30"));
            Assert.Equal(2, repository.GetPkgInfoSku(Package.ProdId).Rows.Count);
            // DelPkgInfoSku returns the number of rows it removed, and numbering starts again at
            // 0001.
            Assert.Equal(2, repository.DelPkgInfoSku());
            Assert.Equal("0001", repository.GetSkuID());
        }

        [Fact]
        public void SkuIdsCountInBase36()
        {
            using var repository = NewDb();
            repository.CreateTable();
            // Ids count in base 36, digits then letters: after 0009 comes 000A, after 00ZZ comes
            // 0100, and 46 = 1*36 + 10 is "1A".
            repository.ExecuteSql("insert into PKG_INFO_SKU values ('0009', 'a', '');");
            Assert.Equal("000A", repository.GetSkuID());
            repository.ExecuteSql("insert into PKG_INFO_SKU values ('00ZZ', 'b', '');");
            Assert.Equal("0100", repository.GetSkuID());
            Assert.Equal("1A", repository.ConvertTo36(46));
            Assert.Equal(46, repository.ConvertTo10("1A"));
        }

        [Fact]
        public void OptionsTableAnswersItsQueries()
        {
            using var repository = NewDb();
            repository.CreateSelectionTable();
            // On an empty PKG_CFG the next item id is 1. Once rows reach 2001 it becomes 2002, and
            // an unknown name looks up as 1.
            Assert.Equal(1, repository.GetItemID());
            repository.ExecuteSql("insert into PKG_CFG (ItemID, ItemName, AltDataSource) values (1, 'Series', 'T1'), (1003, 'SkuName', ''), (2001, 'Grade', 'PT');" +
                "create table PT (Grade varchar, Price int); insert into PT values ('A', 100), ('B', 250);");
            Assert.Equal(2002, repository.GetItemID());
            Assert.Equal(2001, repository.GetItemIDbyName("Grade"));
            Assert.Equal(1, repository.GetItemIDbyName("Missing"));
            Assert.True(repository.isExistItem("Series"));
            Assert.False(repository.isExistItem("Grade"));
            Assert.True(repository.isExistSkuCode());
            Assert.Equal("PT", repository.GetTable().Rows.Cast<DataRow>().Single()[0]);
            Assert.Equal(2, repository.GetDataTbCount());
            Assert.True(repository.ExitsTable("PT"));
            Assert.False(repository.ExitsTable("Missing"));
            Assert.Equal(2, repository.skuinfo("select * from PT").Rows.Count);
            // GetProdPrice on a max/min query gives one number when both are equal and "max~min"
            // otherwise, here 250~100.
            Assert.Equal("100", repository.GetProdPrice("select max(Price), min(Price) from PT where Grade='A'"));
            Assert.Equal("250~100", repository.GetProdPrice("select max(Price), min(Price) from PT"));
            repository.ExecuteSql("create table PKG_PRICE (Price int);");
            // An empty PKG_PRICE does not count as having prices. A single row does.
            Assert.False(repository.isExistPrice());
            repository.ExecuteSql("insert into PKG_PRICE values (1);");
            Assert.True(repository.isExistPrice());
        }

        static OutStockEntity Slip(PkgOutStockModel info, List<OutStockDetailModel> detail, List<OutStockSelectionModel> selection)
        {
            return new OutStockEntity { OutStockInfo = info, OutStockDetail = detail, OutStockSelection = selection };
        }

        [Fact]
        public void OutStockSlipsAreSavedListedAndEdited()
        {
            using var repository = NewDb();
            // Before any slip, GetDetailField is null and the slip count is 0.
            Assert.Null(repository.GetDetailField(Package.ProdId));
            Assert.Equal(0, repository.ExitsOutStock());
            // Fields saved without a Col get the next free column. Detail and selection fields
            // share one numbering: Color is col1, Size col2, and later Batch col3 and Lot col4.
            repository.SaveOutStock(Slip(new PkgOutStockModel { ProdID = Package.ProdId, SkuName = "S1-10", Number = 3, CompId = 7, CompName = "Acme" },
                new List<OutStockDetailModel> { new OutStockDetailModel { Field = "Color", Value = "Red" } },
                new List<OutStockSelectionModel> { new OutStockSelectionModel { Field = "Size", Value = "10" } }));
            Assert.True(repository.ExitsTable("PKG_OutStockDetail"));
            Assert.Equal(2, repository.GetColCount());
            repository.SaveOutStock(Slip(new PkgOutStockModel { ProdID = Package.ProdId, SkuName = "S1-20", Number = 2, CompId = 7, CompName = "Acme" },
                new List<OutStockDetailModel> { new OutStockDetailModel { Col = "col1", Field = "Color", Value = "Blue" }, new OutStockDetailModel { Field = "Batch", Value = "B7" } },
                new List<OutStockSelectionModel> { new OutStockSelectionModel { Col = "col2", Field = "Size", Value = "20" } }));
            Assert.Equal(3, repository.GetColCount());
            // GetNumber adds up quantities across slips, 3 + 2 = 5.
            Assert.Equal(5, repository.GetNumber(Package.ProdId));
            Assert.Equal(2, repository.ExitsOutStock());

            // Page 1 of size 1 holds one row while total counts both slips. Columns appear under
            // their field names, such as Batch.
            var page = repository.GetList(1, 1, out int total, new List<SkuEntity>());
            Assert.Equal(2, total);
            Assert.Single(page.Rows);
            Assert.Contains("Batch", page.Columns.Cast<DataColumn>().Select(x => x.ColumnName));
            // Filtering by field Color=Blue finds only the second slip.
            var blue = repository.GetList(1, 10, out total, new List<SkuEntity> { new SkuEntity { id = "Color", value = "Blue" } });
            Assert.Equal(1, total);
            Assert.Equal("20", blue.Rows[0]["Size"]);
            Assert.Equal("B7", blue.Rows[0]["Batch"]);

            var id = blue.Rows[0]["ID"].ToString();
            var info = repository.GetOutStockInfo(id);
            Assert.Equal(id, info.ID);
            Assert.Equal(2, info.Number);
            Assert.Equal("S1-20", info.SkuName);
            // Editing replaces number and company, renames col1's field to Colour, and puts the
            // new Lot field in col4.
            repository.EditPkgOutStock(Slip(new PkgOutStockModel { ID = id, Number = 9, CompId = 8, CompName = "Beta" },
                new List<OutStockDetailModel> { new OutStockDetailModel { Col = "col1", Field = "Colour", Value = "Green" }, new OutStockDetailModel { Field = "Lot", Value = "L1" } },
                new List<OutStockSelectionModel>()));
            info = repository.GetOutStockInfo(id);
            Assert.Equal(9, info.Number);
            Assert.Equal("Beta", info.CompName);
            var detail = repository.GetOutStockDetail(id).Rows[0];
            Assert.Equal("Green", detail["col1"]);
            Assert.Equal("L1", detail["col4"]);
            Assert.Equal(new[] { "col1:Colour", "col3:Batch", "col4:Lot" }, repository.GetDetailField(Package.ProdId).Select(x => x.Col + ":" + x.Field));
        }

        [Fact]
        public void DatabaseInMissingFolderFails()
        {
            var dbfile = Path.Combine(Package.Root(), "missing", "ProdSku.db");
            var ex = Assert.Throws<Exception>(() => new ProdRepository(dbfile));
            // The constructor throws when the folder is missing, and the message only has to start
            // with the checked text.
            Assert.StartsWith("未找到可用的模型数据！", ex.Message);
        }

        [Fact]
        public void EqStockInRecordsEachStockIn()
        {
            using var repository = NewDb();
            var inDate = new DateTime(2026, 12, 1);
            // Each call returns the id of the row it adds. The optional last argument, 1 here, is
            // stored as InStyle.
            var first = repository.AddEqStockIn(1, 2, "OUT-1", 3, Package.ProdId, "0001", 5, inDate, 9, inDate);
            var second = repository.AddEqStockIn(1, 2, "OUT-2", 3, Package.ProdId, "0002", 6, inDate, 9, inDate, 1);
            Assert.NotEqual(first, second);
            var rows = repository.skuinfo("select * from PKG_EqStockIn order by InNums").Rows;
            Assert.Equal(2, rows.Count);
            Assert.Equal(first, rows[0]["ID"]);
            Assert.Equal("OUT-1", rows[0]["OutFacCode"]);
            Assert.Equal("0002", rows[1]["DevSkuID"]);
            // SQLite hands back integers as Int64, so the values are converted before comparing.
            Assert.Equal(6L, Convert.ToInt64(rows[1]["InNums"]));
            Assert.Equal(inDate, Convert.ToDateTime(rows[1]["InDate"]));
            Assert.Equal(1L, Convert.ToInt64(rows[1]["InStyle"]));
        }

        [Fact]
        public void PriceParamsAndStockInComeFromPkgJson()
        {
            Package.Layout(withPrice: false);
            using var repository = new ProdRepository(Package.DataDb);
            // Without PKG_JSON, or with an empty one, stock-in is "" and the price params are
            // null. After one row, both return its json.
            Assert.Equal("", repository.GetProdStockin());
            repository.ExecuteSql("create table PKG_JSON (json varchar);");
            Assert.Null(repository.GetPriceParams(Package.ProdId));
            Assert.Equal("", repository.GetProdStockin());
            repository.ExecuteSql("insert into PKG_JSON values ('{\"stock\":4}');");
            Assert.Equal("{\"stock\":4}", repository.GetPriceParams(Package.ProdId));
            Assert.Equal("{\"stock\":4}", repository.GetProdStockin());
        }
    }
}
