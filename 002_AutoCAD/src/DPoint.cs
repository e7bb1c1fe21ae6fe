/// <summary>
/// Plain three-coordinate point the entity types use for positions and directions.
/// </summary>
public class DPoint
{
    public double X { get; set; }

    public double Y { get; set; }

    public double Z { get; set; }
}
