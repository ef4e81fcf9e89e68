/*
 * Rectangle annotation: hit testing accepts the slack-inflated box when filled, otherwise only a
 * band around the border.
 */
namespace BelviRa.Capture.Annotations;

/// <summary>Rectangle, either outlined or filled.</summary>
public sealed record RectMark(RectI Rect, float Width = 4f, bool Filled = false, float Corner = 6f) : Annotation
{
    public override RectI Bounds => Rect;

    public override Annotation MovedBy(int dx, int dy) => this with { Rect = Rect.Offset(dx, dy) };

    public override bool HitTest(int x, int y, int slack = 6)
    {
        if (Filled) return Rect.Inflate(slack).Contains(x, y);
        // E.g. slack 6, width 4: a hit lies from 6 pixels outside the edge to 10 pixels inside it.
        return Rect.Inflate(slack).Contains(x, y) && !Rect.Inflate(-slack - (int)Width).Contains(x, y);
    }
}
