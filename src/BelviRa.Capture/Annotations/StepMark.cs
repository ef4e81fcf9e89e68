/*
 * A numbered circular callout centred on a point: bounds are the square around the circle and hits
 * fall within radius plus slack.
 */
namespace BelviRa.Capture.Annotations;


/// <summary>Numbered step callout: circled 1, 2, 3 for sequenced actions.</summary>
public sealed record StepMark(PointI Centre, int Number, float Radius = 16f) : Annotation
{
    /// <summary>
    /// Radius is truncated to int, so 16.5 gives a 32-pixel square.
    /// </summary>
    public override RectI Bounds => new(Centre.X - (int)Radius, Centre.Y - (int)Radius, (int)Radius * 2, (int)Radius * 2);

    public override Annotation MovedBy(int dx, int dy) => this with { Centre = Centre + new PointI(dx, dy) };

    public override bool HitTest(int x, int y, int slack = 6) => Centre.DistanceTo(new PointI(x, y)) <= Radius + slack;
}
