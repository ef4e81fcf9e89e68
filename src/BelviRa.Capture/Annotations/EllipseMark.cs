namespace BelviRa.Capture.Annotations;

using System;

/// <summary>Ellipse inscribed in <see cref="Rect"/>, either outlined or filled.</summary>
public sealed record EllipseMark(RectI Rect, float Width = 4f, bool Filled = false) : Annotation
{
    public override RectI Bounds => Rect;

    public override Annotation MovedBy(int dx, int dy) => this with { Rect = Rect.Offset(dx, dy) };

    public override bool HitTest(int x, int y, int slack = 6)
    {
        // Rectangles thinner than 2 pixels give a zero or tiny radius, so such ellipses are never
        // hit.
        if (Rect.Width < 2 || Rect.Height < 2) return false;
        double cx = Rect.X + Rect.Width / 2.0, cy = Rect.Y + Rect.Height / 2.0;
        double rx = Rect.Width / 2.0 + slack, ry = Rect.Height / 2.0 + slack;
        // Normalised ellipse equation; a value of at most 1 means the point lies within the outer
        // ellipse, already grown by slack.
        double dist = Math.Pow((x - cx) / rx, 2) + Math.Pow((y - cy) / ry, 2);
        if (Filled) return dist <= 1.0;
        // Outline: inside the outer boundary but not also inside the inner one.
        double irx = Math.Max(1, Rect.Width / 2.0 - slack - Width);
        double iry = Math.Max(1, Rect.Height / 2.0 - slack - Width);
        double inner = Math.Pow((x - cx) / irx, 2) + Math.Pow((y - cy) / iry, 2);
        return dist <= 1.0 && inner >= 1.0;
    }
}
