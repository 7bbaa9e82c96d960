using System.Collections.Generic;

namespace Galrarix.Api
{
    /// <summary>
    /// One size/spec entry with its file names, its dimension parameters and its extra properties.
    /// All strings start empty and both lists start as empty lists, never null.
    /// </summary>
    public class DimensionValue
    {
        /// <summary>
        /// 规格名称
        /// </summary>
        public string SkuName { get; set; } = "";
        /// <summary>
        /// 3D STEP文件名
        /// </summary>
        public string StepFileName { get; set; } = "";
        /// <summary>
        /// 原文件名
        /// </summary>
        public string SourceFileName { get; set; } = "";

        public List<DimensionParamValue> Params { get; set; } = new List<DimensionParamValue>();

        public List<PropertyParamValue> Properties { get; set; } = new List<PropertyParamValue>();
    }

    /// <summary>
    /// A named field with a string value. Value is kept as text, whatever the field's real type.
    /// </summary>
    public class PropertyParamValue
    {
        /// <summary>
        /// 字段名
        /// </summary>
        public string Name { get; set; } = "";
        /// <summary>
        /// 值
        /// </summary>
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// 尺寸参数
    /// </summary>
    public class DimensionParamValue : PropertyParamValue
    {
        /// <summary>
        /// 参数类型
        /// </summary>
        public DimensionParamType Type { get; set; }
    }
}
