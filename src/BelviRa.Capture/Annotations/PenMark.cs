/*
 * A freehand stroke kept as a point list: bounds, moving and hit testing each walk the points, and
 * consecutive pairs are treated as line segments.
 */
namespace BelviRa.Capture.Annotations;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Freehand pen stroke made of connected points.</summary>
public sealed record PenMark(IReadOnlyList<PointI> Points, float Width = 4f) : Annotation
{
    public override RectI Bounds
    {
        get
        {
            if (Points.Count == 0) return RectI.Empty;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (var p in Points)
            {
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
            }
            // The +1 on the max edges keeps the last pixel inside the box, e.g. a lone point at
            // (5,5) gives edges 5,5,6,6 rather than a zero-size box.
            return RectI.FromEdges(minX, minY, maxX + 1, maxY + 1);
        }
    }

    public override Annotation MovedBy(int dx, int dy) =>
        this with { Points = Points.Select(p => p + new PointI(dx, dy)).ToArray() };

    public override bool HitTest(int x, int y, int slack = 6)
    {
        var pt = new PointI(x, y);
        for (int i = 1; i < Points.Count; i++)
            if (Geometry.DistanceToSegment(pt, Points[i - 1], Points[i]) <= slack + Width / 2f) return true;
        // One point forms no segment, so the loop above never runs; test distance to that point
        // instead.
        if (Points.Count == 1) return Points[0].DistanceTo(pt) <= slack + Width / 2f;
        return false;
    }
}
