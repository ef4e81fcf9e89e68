/*
 * Highlighter annotation whose bounds are its rectangle; moving returns a shifted copy.
 */
namespace BelviRa.Capture.Annotations;

/// <summary>Translucent highlighter marker.</summary>
public sealed record HighlightMark(RectI Rect) : Annotation
{
    public override RectI Bounds => Rect;

    public override Annotation MovedBy(int dx, int dy) => this with { Rect = Rect.Offset(dx, dy) };
}
