using static CadPin1.Helper;

namespace AutoCAD.Service.Data
{
    /// <summary>
    /// Filled from the PipeCurveInfos list of a GetServiceData response. Diameter is text and
    /// defaults to "0", not null, so a record without a diameter still reads as zero.
    /// </summary>
    public class PipeCurveInfo
    {
        /// <summary>
        /// 节点编号
        /// </summary>
        public string PNo { get; set; }

        /// <summary>
        /// 线段信息---包含起终点
        /// </summary>
        public string PipeCurveJson { get; set; }

        /// <summary>
        /// 直径
        /// </summary>
        public string Diameter { get; set; } = "0";

        /// <summary>
        /// 管线类型
        /// </summary>
        public int PipeCategory { get; set; }

        /// <summary>
        /// 分区
        /// </summary>
        public string AreaIds { get; set; }

        /// <summary>
        /// 是否隐藏
        /// </summary>
        public bool IsHidden { get; set; }

        /// <summary>
        /// 步骤编号
        /// </summary>
        public string StepNo { get; set; }

        /// <summary>
        /// 扩展控制ID
        /// </summary>
        public string ExtendId { get; set; }

        /// <summary>
        /// 图层名称
        /// </summary>
        public string LayerName { get; set; }

        /// <summary>
        /// 组ID
        /// </summary>
        public string GroupId { get; set; }

        /// <summary>
        /// 当前步骤编号
        /// </summary>
        public long SettingId { get; set; }

        /// <summary>
        /// 线的类型
        /// </summary>
        public CurveTypeEnum CurveType { get; set; }

        /// <summary>
        /// 是否绘制
        /// </summary>
        public bool IsDraw { get; set; }
    }
}
