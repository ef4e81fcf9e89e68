using System;

namespace BelviRa.Capture;

/// <summary>
/// The name of a colour a person can read, out of the colour itself.
///
/// The distance is weighted roughly the way the eye sees. Green counts
/// more than red or blue, because plain distance in RGB names colours
/// badly. This is not a precise chart of colour: the name is only what
/// people say back.
/// </summary>
internal static class ColourNames
{
    /// <summary>The named colours; the first one wins a tie.</summary>
    private static readonly (string Name, byte R, byte G, byte B)[] Table =
    {
        ("black", 0, 0, 0),            ("white", 255, 255, 255),
        ("grey", 128, 128, 128),       ("light grey", 200, 200, 200),
        ("dark grey", 64, 64, 64),

        ("red", 220, 38, 38),          ("maroon", 138, 21, 56),
        ("orange", 234, 88, 12),       ("amber", 245, 158, 11),
        ("yellow", 250, 204, 21),      ("lime", 132, 204, 22),
        ("green", 22, 163, 74),        ("dark green", 20, 83, 45),
        ("teal", 15, 118, 110),        ("cyan", 6, 182, 212),
        ("sky blue", 14, 165, 233),    ("blue", 37, 99, 235),
        ("navy", 30, 27, 75),          ("indigo", 55, 48, 163),
        ("violet", 124, 58, 237),      ("purple", 147, 51, 234),
        ("pink", 236, 72, 153),        ("rose", 225, 29, 72),
        ("brown", 120, 63, 4),         ("beige", 245, 232, 200),
        ("cream", 255, 250, 230),      ("olive", 101, 118, 23),
        ("silver", 192, 192, 192),
    };

    /// <summary>The closest name to a colour.</summary>
    public static string Nearest(byte r, byte g, byte b)
    {
        // Starting from the first entry means the result is never null, even before the loop runs.
        var best = Table[0].Name;
        // MaxValue makes sure the first entry's distance is always smaller. The largest possible d
        // is 9 × 255², about 585,000, so it never reaches this.
        var bestDistance = double.MaxValue;
        foreach (var (name, cr, cg, cb) in Table)
        {
            // Weighted: green counts most, blue second and red last.
            double d = 2.0 * Math.Pow(r - cr, 2) + 4.0 * Math.Pow(g - cg, 2) + 3.0 * Math.Pow(b - cb, 2);
            // Strict less-than keeps the earlier entry on a tie, which is what makes the first one
            // win. For example, (64, 64, 64) is 0 from dark grey and 147,456 from black.
            if (d < bestDistance) { bestDistance = d; best = name; }
        }
        return best;
    }
}
