using System.Drawing;

/// <summary>
/// The result of intersecting two segments: its kind, and the point when there is exactly one.
/// </summary>
public sealed class IntersectionResult
{
    private IntersectionKind kind;
    private Point point;

    public IntersectionResult(IntersectionKind kind)
    {
        this.kind = kind;
    }

    public IntersectionResult(Point point)
    {
        this.kind = IntersectionKind.OneCommonPoint;
        this.point = point;
    }

    public IntersectionKind GetKind()
    {
        return kind;
    }

    public Point GetPoint()
    {
        return point;
    }
}
