/*
 * Gives the Euclidean distance from a point to the nearest point of a segment.
 */
namespace BelviRa.Capture.Annotations;

internal static class Geometry
{
    internal static double DistanceToSegment(PointI p, PointI a, PointI b)
    {
        var vx = (double)(b.X - a.X);
        var vy = (double)(b.Y - a.Y);
        var wx = (double)(p.X - a.X);
        var wy = (double)(p.Y - a.Y);
        var len2 = (vx * vx) + (vy * vy);
        // Clamping t to 0..1 keeps the projection on the segment; a zero-length segment measures
        // to a.
        var t = len2 == 0 ? 0.0 : Math.Clamp(((wx * vx) + (wy * vy)) / len2, 0.0, 1.0);

        var px = a.X + (t * vx);
        var py = a.Y + (t * vy);
        return Math.Sqrt(((p.X - px) * (p.X - px)) + ((p.Y - py) * (p.Y - py)));
    }
}
