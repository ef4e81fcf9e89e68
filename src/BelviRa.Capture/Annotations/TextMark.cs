namespace BelviRa.Capture.Annotations;

using System;

/// <summary>Text label placed at a position. Size is measured by the renderer.</summary>
public sealed record TextMark(PointI Position, string Text, float Size = 22f, bool Bold = true,
                                bool Background = true) : Annotation
{
    /// <summary>Ink box as measured by the renderer; empty until measured, in which case an estimate is used.</summary>
    public RectI Measured { get; init; } = RectI.Empty;

    /// <summary>
    /// Rough estimate before measuring: 0.6 of the font size per character and 1.4 for line height,
    /// e.g. "Hi" at 22 gives 26 by 30.
    /// </summary>
    public override RectI Bounds => !Measured.IsEmpty
        ? Measured
        : new RectI(Position.X, Position.Y, (int)(Math.Max(1, Text.Length) * Size * 0.6), (int)(Size * 1.4));

    public override Annotation MovedBy(int dx, int dy) =>
        this with { Position = Position + new PointI(dx, dy), Measured = Measured.IsEmpty ? Measured : Measured.Offset(dx, dy) };
}
