using CadPin1;
using System;
using static CadPin1.Helper;

namespace AutoCAD.Service.Data
{
    /// <summary>
    /// 自动标注数据
    /// </summary>
    public class AutoLabelData
    {
        /// <summary>
        /// 节点编号
        /// </summary>
        public string PNo { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public LabelTypeEnum Type { get; set; }

        /// <summary>
        /// 是否隐藏
        /// </summary>
        public int IsHidden { get; set; }

        /// <summary>
        /// 当前点位信息
        /// </summary>
        public string PositionJson { get; set; }

        /// <summary>
        /// 步骤编号
        /// </summary>
        public string StepNo { get; set; }


        /// <summary>
        /// 标注图层
        /// </summary>
        public string LayerName { get; set; }

        /// <summary>
        /// 扩展信息
        /// </summary>
        public string Extend { get; set; }

        /// <summary>
        /// Unlike on PipeCurveInfo, IsHidden here is an int, not a bool. No default is set, so this
        /// stays null unless the response or caller supplies it.
        /// </summary>
        public string ExtendId { get; set; }

        /// <summary>
        /// 当前文字高度--为了主要区分文字批注
        /// </summary>
        public double CurrentTextHeight { get;  set; } = 350;

    }
}
