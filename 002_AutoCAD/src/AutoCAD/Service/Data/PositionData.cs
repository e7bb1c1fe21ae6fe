namespace AutoCAD.Service.Data
{
    /// <summary>
    /// 位置数据
    /// </summary>
    public class PositionData
    {
        /// <summary>
        /// 位置点
        /// </summary>
        public DPoint DPoint { get;set; }

        /// <summary>
        /// dwg路径
        /// </summary>
        public string DwgPath { get; set; }

        /// <summary>
        /// 图层名称
        /// </summary>
        public string layer { get; set; }

        /// <summary>
        /// 旋转角度
        /// </summary>
        public double Rotation { get; set; }

        /// <summary>
        /// 缩放X
        /// </summary>
        public double ScaleX { get; set; }

        /// <summary>
        /// 缩放Y
        /// </summary>
        public double ScaleY { get; set; }

        /// <summary>
        /// 缩放Z
        /// </summary>
        public double ScaleZ { get; set; }
    }
}
