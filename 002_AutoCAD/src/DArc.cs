/*
 * Arc entity data holding center, radius, angle range, endpoints and winding direction, with no
 * behavior of its own.
 */
using Newtonsoft.Json;

public class DArc : DEntityBase
{
    public DPoint Center { get; set; }
    public double Radius { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
    public DPoint Start { get; set; }
    public DPoint End { get; set; }

    public bool IsClockWise { get; set; }  // 是否顺时针圆弧
   
}
