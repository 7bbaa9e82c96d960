// Lays out the sample package of sample.sql under the folder given, then prints the buy options,
// one complete choice, its feature model and its price.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Galrarix.Api;

const string prodid = "AB1234XYZ";
// The first argument picks the root folder; without it a relative "sample" folder under the
// working directory is used.
Config.FilePath = args.Length > 0 ? args[0] : "sample";
// A previous run's package is removed so the scripts below always run against new database files.
if (Directory.Exists(Config.GetProdPath(prodid)))
{
    Directory.Delete(Config.GetProdPath(prodid), true);
}
// sample.sql holds two scripts split at the "-- ProdSku.db" marker: the part before it fills
// data.db, the part after it fills the price database. If the marker is missing, sql[1] throws.
var sql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.sql")).Split("-- ProdSku.db");
// The number folder under db is the data version Config.GetDbVersion reads, so this package is
// version 1.
Directory.CreateDirectory(Config.GetProdPath(prodid) + "/db/1");
Write(Config.GetProdPath(prodid) + "/db/1/data.db", sql[0]);
Write(ProdRepository.GetDbFilePath(prodid), sql[1]);

var choice = new ConfigEntity
{
    ProdID = prodid,
    SelConfigs = new List<ConfigEntityKey>
    {
        new ConfigEntityKey { ID = 1, Value = "S1" }, new ConfigEntityKey { ID = 2, Value = "10" },
        new ConfigEntityKey { ID = 3, Value = "150" }, new ConfigEntityKey { ID = 2001, Value = "A" }
    }
};
using (var service = new ConfigService(prodid))
    Print("GetBuyParams", service.GetBuyParams());
List<ItemValue> chosen;
using (var service = new ConfigService(prodid))
{
    var filtered = service.FilterBuyParams(choice);
    // The items are copied into a list before the service is disposed, because GetPrice uses them
    // after the using block.
    chosen = filtered.LectotypeParams.ToList();
    Print("FilterBuyParams", filtered);
}
using (var service = new ConfigService(prodid))
    Print("BuildFeatureModel", service.BuildFeatureModel(choice));
dynamic pkginfo = new ExpandoObject();
// The package price is in cents: 9900 is shown as "99.00", and with PayRatio 0.3 the deposit is
// "29.70" when no price row matches.
pkginfo.Price = 9900;
pkginfo.PayRatio = 0.3;
Print("GetPrice", new ProdPrice(prodid).GetPrice(chosen, pkginfo));

static void Write(string dbfile, string sql)
{
    // The file is created first, then PKG_CFG, because the script inserts into that table.
    ProdRepository.CreateSelectionDbFile(dbfile);
    using var repository = new ProdRepository(dbfile);
    repository.CreateSelectionTable();
    repository.ExecuteSql(sql);
}

static void Print(string title, object value)
{
    // The value must not be null, since its runtime type is read for serialization.
    Console.WriteLine(title + ": " + JsonSerializer.Serialize(value, value.GetType()));
}
