using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galrarix.Api;
using Xunit;

// Config.FilePath is static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galrarix.Api.Tests
{
    /// <summary>
    /// Lays out the example's sample package (example/sample.sql) under a new Config.FilePath,
    /// through ProdRepository as the product tools do.
    /// </summary>
    internal static class Package
    {
        public const string ProdId = "AB1234XYZ";

        /// <summary>
        /// Rows the tests add to the sample's data.db: a ConfigSel and a ConfigName row, a type that
        /// depends on Series, items for inside (1) and outside (2) users and a "#" property.
        /// </summary>
        public const string Extra = @"
INSERT INTO PKG_CFG (ItemID, ItemName, ItemType, IsBuy, IsSize, Dimension, AltDataSource, ValueList, RelationField, OnFeature, OffFeature, AltDataFile, IsPrice, IsPublic) VALUES
 (11, 'Cfg', 'hidden', 0, 0, 'ConfigSel', '', '{Cfg<grid2>}', '', '', '', 'Default', 0, 0),
 (12, 'Part', 'hidden', 0, 0, 'ConfigName', '', '{<grid1>}', '', '', '', 'Part', 0, 0),
 (20, 'Finish', '<grid1>=S1:combo|hidden', 0, 0, '', 'T2', '{Finish}', '', '', '', '', 0, 0),
 (30, 'Inside', 'disabled', 0, 0, '', '', '{in}', '', '', '', '', 0, 1),
 (31, 'Outside', 'disabled', 0, 0, '', '', '{out}', '', '', '', '', 0, 2),
 (901, 'Double', 'hidden', 0, 0, '', '', '{#<grid3>*2}', '', '', '', '', 0, 0);
CREATE TABLE T2 (Finish varchar);
INSERT INTO T2 VALUES ('Matte'), ('Gloss');";

        public static string Root()
        {
            var root = Path.Combine(Path.GetTempPath(), "galrarix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            return Config.FilePath = root;
        }

        public static string DataDb => Config.GetProdPath(ProdId) + "/db/1/data.db";

        public static void Layout(bool withPrice = true, string extraData = Extra, string extraPrice = "")
        {
            Root();
            var sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.sql")).Split("-- ProdSku.db");
            Directory.CreateDirectory(Config.GetProdPath(ProdId) + "/db/1");
            ProdRepository.CreateSelectionDbFile(DataDb);
            Fill(DataDb, sql[0] + extraData);
            if (withPrice)
            {
                ProdRepository.CreateDbFile(ProdId);
                Fill(ProdRepository.GetDbFilePath(ProdId), sql[1] + extraPrice);
            }
        }

        static void Fill(string dbfile, string sql)
        {
            using var repository = new ProdRepository(dbfile);
            repository.CreateSelectionTable();
            repository.ExecuteSql(sql);
        }

        public static ConfigEntity Choice(int paramId, params string[] idValues)
        {
            return new ConfigEntity
            {
                ProdID = ProdId,
                ParamID = paramId,
                SelConfigs = idValues.Select(x => x.Split('='))
                    .Select(x => new ConfigEntityKey { ID = int.Parse(x[0]), Value = x[1] }).ToList()
            };
        }

        public static ItemValue Item(this FilterBuyParams result, int id)
        {
            return result.LectotypeParams.FirstOrDefault(x => x.ID == id);
        }
    }
}
