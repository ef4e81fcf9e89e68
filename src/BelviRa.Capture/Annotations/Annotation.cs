using System.Globalization;

namespace BelviRa.Capture.Annotations;

/// <summary>Colours are 0xAARRGGBB throughout, the one layout everything here assumes.</summary>
public static class Argb
{
    public const uint Indigo = 0xFF3730A3;
    public const uint Maroon = 0xFF8A1538;
    public const uint Green = 0xFF16A34A;
    public const uint Teal = 0xFF0F766E;
    public const uint Black = 0xFF111111;
    public const uint White = 0xFFFFFFFF;
    public const uint Yellow = 0xFFFACC15;

    public static uint WithAlpha(uint argb, byte alpha)
        => (argb & 0x00FFFFFF) | ((uint)alpha << 24);

    /// <returns>A web hex colour, <c>#RRGGBB</c> — alpha dropped.</returns>
    public static string ToHex(uint argb) => "#" + (argb & 0xFFFFFF).ToString("X6");

    public static uint FromHex(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        var s = hex.TrimStart('#');
        // Six digits are taken as opaque RGB; eight are read as AARRGGBB.
        if (s.Length == 6 && uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return 0xFF000000 | rgb;
        }
        if (s.Length == 8 && uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
        {
            return argb;
        }
        // Three-digit or named colours are rejected.
        throw new FormatException($"'{hex}' is not a colour.");
    }
}

/// <summary>
/// One mark on the screenshot, in image pixel coordinates — so a mark is
/// independent of the size the image happens to be drawn at.
/// </summary>
public abstract record Annotation
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public uint Colour { get; init; } = Argb.Maroon;

    public abstract RectI Bounds { get; }

    public abstract Annotation MovedBy(int dx, int dy);

    public virtual bool HitTest(int x, int y, int slack = 6) => Bounds.Inflate(slack).Contains(x, y);
}

/// <summary>An arrow from <see cref="Start"/> to <see cref="End"/>.</summary>
public sealed record ArrowMark(PointI Start, PointI End, float Width = 4f) : Annotation
{
    public override RectI Bounds => RectI.FromCorners(Start.X, Start.Y, End.X, End.Y);
    public override Annotation MovedBy(int dx, int dy) => this with { Start = Start + new PointI(dx, dy), End = End + new PointI(dx, dy) };
    /// <summary>
    /// Hit within slack plus half the stroke width from the line, not the bounding box, so diagonal
    /// arrows do not catch clicks off to the side.
    /// </summary>
    public override bool HitTest(int x, int y, int slack = 6) => Geometry.DistanceToSegment(new PointI(x, y), Start, End) <= slack + Width / 2f;
}
