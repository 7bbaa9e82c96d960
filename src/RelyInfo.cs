/*
 * One link from ItemID to RelyItemID within Table.
 */
namespace Galrarix.Api
{
    internal class RelyInfo
    {
        public string Table { get; set; }
        public int ItemID { get; set; }
        public int RelyItemID { get; set; }
    }
}
