namespace Galrarix.Api
{
    /// <summary>
    /// Shared selection and pricing state for a spec. Price, Deposit and RangePrice are stored as
    /// strings and start empty, not zero.
    /// </summary>
    public abstract class LectotypeBase
    {
        public bool IsSelected { get; set; }

        /// <summary>
        /// 规格名称
        /// </summary>
        public string SkuName { get; set; } = "";

        /// <summary>
        /// 单价
        /// </summary>
        public string Price { get; set; } = "";

        /// <summary>
        /// 订金
        /// </summary>
        public string Deposit { get; set; } = "";

        /// <summary>
        /// 规格“下单参数”的价格区间
        /// </summary>
        public string RangePrice { get; set; } = "";
    }
}
