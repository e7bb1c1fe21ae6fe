/// <summary>
/// Empty abstract base shared by the arc, line, polyline and text entities.
/// </summary>
public abstract class DEntityBase
{
    protected DEntityBase()
    {
    }
}
