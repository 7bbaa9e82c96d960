/*
 * Holds three price-related text values, each defaulting to an empty string.
 */
namespace Galrarix.Api
{
    public class PriceModel
    {
        public string Price { get; set; } = "";

        public string Deposit { get; set; } = "";
        public string RangePrice { get; set; } = "";
    }
}
