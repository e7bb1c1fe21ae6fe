/*
 * Line entity data holding geometry, styling, layer and block values and source handle ids. It
 * only stores values and computes nothing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

public class DLine : DEntityBase
    {
        public int Id { get; set; }

        /// <summary>
        /// Stored independently of Start and End; nothing here keeps Dir or Length consistent with
        /// them.
        /// </summary>
        public DPoint Dir { get; set; }

        public DPoint End { get; set; }

        public int Type { get; set; }

        public string Color { get; set; }

        public string Layer { get; set; }  // 所属图层字段

        public List<object> Paths { get; set; }

        public DPoint Start { get; set; }

        public double Length { get; set; }

        // 平台兼容字段
        public int BlockId { get; set; }  // 块ID（初始为0）

        public int LayerId { get; set; }  // 图层ID

        public string ExtendId { get; set; }  // 扩展原始句柄ID
        public string BlockName { get; set; }  // 块名称
        public string LineColor { get; set; }

        public double LineWidth { get; set; }

        public int LineTypeId { get; set; }

        public string RawLayerId { get; set; }

        public double LinetypeScale { get; set; }

        public string EntitySourceId { get; set; }  // 实体的原始句柄ID

        public bool IsFromPolyLine { get; set; }  // 是否来源于多段线

        public string RealLineTypeName { get; set; }  // 实际线型名称
    }
