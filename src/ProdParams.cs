/*
 * Carries a product's reference code with extra tables, each built from a list of column
 * descriptions and a list of rows.
 */
using System.Collections.Generic;

namespace Galrarix.Api
{
    public class ProdParams
    {
        /// <summary>
        /// 产品参考编码
        /// </summary>
        public string Manual { get; set; }
        /// <summary>
        /// 附加数据
        /// </summary>
        public List<FixedTable> Tables { get; set; } = new List<FixedTable>();
    }

    /// <summary>
    /// Columns and Values start as empty lists, so they are null only if a caller assigns null.
    /// </summary>
    public class FixedTable
    {
        /// <summary>
        /// 表字段
        /// </summary>
        public List<FixedTableColumn> Columns { get; set; } = new List<FixedTableColumn>();
        /// <summary>
        /// 数据值
        /// </summary>
        public List<FixedTableRow> Values { get; set; } = new List<FixedTableRow>();
    }

    public class FixedTableColumn
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// These three flags are stored as integers, and no range is checked here.
        /// </summary>
        public int IsBuy { get; set; }
        public int IsPrice { get; set; }
        public int IsPublic { get; set; }
    }
}
