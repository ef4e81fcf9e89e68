/*
 * A straight line kept as two endpoints: bounds span both corners, moving shifts both points, and
 * hit testing measures distance to the segment.
 */
namespace BelviRa.Capture.Annotations;


/// <summary>Straight line between two points.</summary>
public sealed record LineMark(PointI Start, PointI End, float Width = 4f) : Annotation
{
    public override RectI Bounds =>
        RectI.FromCorners(Start.X, Start.Y, End.X, End.Y);

    public override Annotation MovedBy(int dx, int dy) =>
        this with { Start = Start + new PointI(dx, dy), End = End + new PointI(dx, dy) };

    /// <summary>
    /// The tolerance is slack plus half the stroke, e.g. 6 + 4/2 = 8 pixels with defaults.
    /// </summary>
    public override bool HitTest(int x, int y, int slack = 6) =>
        Geometry.DistanceToSegment(new PointI(x, y), Start, End) <= slack + Width / 2f;
}
