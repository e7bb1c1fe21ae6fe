namespace AutoCAD.Service.Data
{
    /// <summary>
    /// Returned as a list by API.GetAllLayerInfos. Colour is held both as the LayerColor string and
    /// as the uint IntLayerColoer, and LineWidth sits beside DefaultLineWidth. Nothing here keeps
    /// either pair in step.
    /// </summary>
    public class TemplateLayer
    {
        /// <summary>
        /// 图层前缀
        /// </summary>
        public string LayerPrefix { get; set; }

        /// <summary>
        /// 图层名称
        /// </summary>
        public string LayerName { get; set; }

        /// <summary>
        /// 相对名称
        /// </summary>
        public string RelativeLayerName { get; set; }

        /// <summary>
        /// 图层颜色
        /// </summary>
        public string LayerColor { get; set; }

        /// <summary>
        /// 文本颜色
        /// </summary>
        public string TextColor { get; set; }

        /// <summary>
        /// 图层颜色
        /// </summary>
        public uint IntLayerColoer { get; set; }

        /// <summary>
        /// 线型
        /// </summary>
        public string LayerLineTypeName { get; set; }

        /// <summary>
        /// 线宽
        /// </summary>
        public double LineWidth { get; set; }
        /// <summary>
        /// 线宽
        /// </summary>
        public double DefaultLineWidth { get; set; }

        /// <summary>
        /// 比例
        /// </summary>
        public string ViewScale { get; set; }


        /// <summary>
        /// 类型
        /// </summary>
        public string StyleText { get; set; }

        /// <summary>
        /// 线性比例
        /// </summary>
        public int LineTypeScale { get; set; }

        public string Extend { get; set; }
    }
}
