/*
 * Adds a version number and a check-model result to the buy-check parameters.
 */
namespace Galrarix.Api
{
    public class ProductParams : FilterBuyParams
    {
        public int Version { get; set; }
        public CheckModelResult CheckModel { get; set; }
    }
}
