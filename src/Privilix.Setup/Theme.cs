using System.Windows.Media;
using BelviRa.Capture.Annotations;

namespace Privilix.Setup;

/// <summary>The setup's colours, some of them the capture library's own.</summary>
internal static class Theme
{
    /// <summary>The teal accent, for drawing on white.</summary>
    public static readonly Color Accent = C(Argb.Teal);

    /// <summary>A lighter teal, for drawing on the dark desktop.</summary>
    public static readonly Color AccentOnDark = C("#2DD4BF");

    /// <summary>A colour from "#RRGGBB".</summary>
    public static Color C(string hex) => C(Argb.FromHex(hex));

    /// <summary>A colour from the capture library's packed ARGB.</summary>
    public static Color C(uint argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
}
