/*
 * A rectangular annotation whose bounds are its rectangle; moving it returns a copy with that
 * rectangle offset.
 */
namespace BelviRa.Capture.Annotations;

public sealed record RedactMark(RectI Rect, bool Pixelate = true, int Strength = 12) : Annotation
{
    public override RectI Bounds => Rect;
    public override Annotation MovedBy(int dx, int dy) => this with { Rect = Rect.Offset(dx, dy) };
}
