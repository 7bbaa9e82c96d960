using System.Collections.Generic;

namespace Galrarix.Api
{
    /// <summary>
    /// 检查型号下单参数
    /// </summary>
    public class FilterBuyParams : LectotypeBase
    {
        /// <summary>
        /// 可选项值的列表
        /// </summary>
        public IEnumerable<ItemValue> LectotypeParams { get; set; }
    }
}
