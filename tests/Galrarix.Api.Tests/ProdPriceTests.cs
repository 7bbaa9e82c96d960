/*
 * Prices a choice the way the example does: ConfigService filters it, and the resulting items go
 * to ProdPrice.GetPrice with a package price of 9900 and a pay ratio of 0.3, read dynamically from
 * pkginfo. Amounts are in hundredths, so 12345 prints as "123.45". The tests check one match, a
 * range, and the fallback to the package price.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Galrarix.Api;
using Xunit;

namespace Galrarix.Api.Tests
{
    public class ProdPriceTests
    {
        static PriceModel Price(params string[] idValues)
        {
            List<ItemValue> items;
            using (var service = new ConfigService(Package.ProdId))
            {
                items = service.FilterBuyParams(Package.Choice(0, idValues)).LectotypeParams.ToList();
            }
            dynamic pkginfo = new ExpandoObject();
            pkginfo.Price = 9900;
            pkginfo.PayRatio = 0.3;
            return new ProdPrice(Package.ProdId).GetPrice(items, pkginfo);
        }

        [Fact]
        public void OneMatchingRowGivesPriceAndDeposit()
        {
            Package.Layout();
            var price = Price("1=S1", "2=10", "3=150", "2001=A");
            Assert.Equal("123.45", price.Price);
            // The deposit is the price times the ratio: 12345 * 0.3 = 3703.5, which shows as
            // "37.04".
            Assert.Equal("37.04", price.Deposit);
            Assert.Equal("", price.RangePrice);
        }

        [Fact]
        public void SeveralRowsGiveARange()
        {
            Package.Layout();
            // Choosing only the series matches several rows, so Price is empty and RangePrice
            // gives "min~max".
            var price = Price("1=S1");
            Assert.Equal("", price.Price);
            Assert.Equal("123.45~200.00", price.RangePrice);
        }

        [Fact]
        public void NoRowOrNoPriceDbGivesThePackagePrice()
        {
            Package.Layout();
            // When no row matches, or there is no price database, the package price 9900 is used:
            // "99.00", with a deposit of 2970, shown as "29.70".
            var price = Price("1=S2", "2=30", "3=300", "2001=B");
            Assert.Equal("99.00", price.Price);
            Assert.Equal("29.70", price.Deposit);
            Package.Layout(withPrice: false);
            price = Price("1=S1", "2=10", "3=150");
            Assert.Equal("99.00", price.Price);
            Assert.Equal("29.70", price.Deposit);
        }

        [Fact]
        public void ToYuanPadsCents()
        {
            // ToYuan always prints two decimals: 5 becomes "0.05".
            Assert.Equal("0.05", ProdPrice.ToYuan(5));
            Assert.Equal("123.45", ProdPrice.ToYuan(12345));
        }
    }
}
