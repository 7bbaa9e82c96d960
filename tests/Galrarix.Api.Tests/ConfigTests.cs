/*
 * Checks the folder layout Config builds under a temporary root: the product path derived from the
 * product id, the numbered version folders it picks for db, dwg and mx, contract and picture
 * folders, and PicSave replacing a logo with a temporary picture. Every path depends on
 * Config.FilePath, so each test sets it through Package first.
 */
using System;
using System.IO;
using Galrarix.Api;
using Xunit;

namespace Galrarix.Api.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void PackagePathsAndVersions()
        {
            Package.Layout();
            // The product id is split into its first two characters, the next four, then the whole
            // id: pkg/AB/1234/AB1234XYZ.
            var prod = Config.FilePath + "/pkg/AB/1234/AB1234XYZ";
            Assert.Equal(prod, Config.GetProdPath(Package.ProdId));
            Directory.CreateDirectory(prod + "/db/12");
            Directory.CreateDirectory(prod + "/db/old");
            // The highest numeric folder wins (12 over 1), and the non-numeric "old" folder is
            // skipped.
            Assert.Equal(12, Config.GetDbVersion(Package.ProdId));
            Assert.True(Config.ExistPriceDB(Package.ProdId));
            // With no mx folder the product version is -1, while a missing dwg folder throws
            // instead.
            Assert.Equal(-1, Config.GetProdVersion(Package.ProdId));
            Assert.Equal("很抱歉，未找到dwg数据文件！", Assert.Throws<Exception>(() => Config.GetdwgVersion(Package.ProdId)).Message);
            Directory.CreateDirectory(prod + "/dwg/2");
            Directory.CreateDirectory(prod + "/mx/3");
            Assert.Equal(2, Config.GetdwgVersion(Package.ProdId));
            Assert.Equal(3, Config.GetProdVersion(Package.ProdId));
            Assert.Equal(prod + "/mx/3/", Config.GetProdMxPath(Package.ProdId));
            // The contract folder nests the first four digits, then the next four, then the full
            // number.
            Assert.Equal(Config.FilePath + "/contract/2026/1213/202612130001/", Config.GetContractPath("202612130001"));
            // Picture ids are grouped in blocks of a thousand: 1234 goes under 2000, while 7 and 5
            // go under 1000. The type selects News, Expo and so on.
            Assert.Equal(Config.FilePath + "/Rss/News/2000/1234/", Config.GetRssPicPath(1234, 1));
            Assert.Equal(Config.FilePath + "/Rss/Expo/1000/7/", Config.GetRssPicPath(7, 2));
            Assert.Equal(Config.FilePath + "/Templet/T9/Comp/1000/5/", Config.GetTempletPicPath("T9", 5));
        }

        [Fact]
        public void ProductWithoutPackageHasNoDbVersionOrPriceDb()
        {
            Package.Root();
            // Without any package folder GetDbVersion throws, and ExistPriceDB is false.
            Assert.Equal("很抱歉，未找到可用的模型数据！", Assert.Throws<Exception>(() => Config.GetDbVersion(Package.ProdId)).Message);
            Assert.False(Config.ExistPriceDB(Package.ProdId));
        }

        [Fact]
        public void PicSaveMovesTheTempPictureOverTheOldLogo()
        {
            Package.Root();
            Directory.CreateDirectory(Config.FilePath + "/Rss/Temp");
            var logo = Config.GetRssPicPath(5, 1) + "logo.jpg";
            File.WriteAllText(Config.FilePath + "/Rss/Temp/a.jpg", "first");
            Config.PicSave("a", 5, 1);
            File.WriteAllText(Config.FilePath + "/Rss/Temp/b.jpg", "second");
            // The second save overwrites the logo and removes its temp file. Saving a temp name
            // that does not exist deletes the logo.
            Config.PicSave("b", 5, 1);
            Assert.Equal("second", File.ReadAllText(logo));
            Assert.False(File.Exists(Config.FilePath + "/Rss/Temp/b.jpg"));
            Config.PicSave("missing", 5, 1);
            Assert.False(File.Exists(logo));
        }
    }
}
