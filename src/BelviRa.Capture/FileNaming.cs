using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BelviRa.Capture;

/// <summary>How a saved picture gets its name.
///
/// A pattern has tokens in braces. "{date} {time}" names a picture
/// "2026-11-03 14-05-09", so sorting by name is sorting by time.
/// "{n}" gives a number that grows, for names like "Report 1" …
/// "Report 48". </summary>
public static class FileNaming
{
    /// <summary>What a pattern is when nothing better is said.</summary>
    public const string DefaultPattern = "Capture {date} {time}";

    /// <summary>What the tokens are, and an example of what each becomes,
    /// to show to the person.</summary>
    public static readonly IReadOnlyList<(string Token, string Example)> Tokens =
    [
        ("{date}", "2026-11-03"), ("{time}", "14-05-09"),
        ("{year}", "2026"), ("{month}", "11"), ("{day}", "03"),
        ("{hour}", "14"), ("{minute}", "05"), ("{second}", "09"),
        ("{n}", "a number that grows: 1, 2, 3…"),
        ("{mode}", "region, window, screen, scroll"),
        ("{app}", "the app in the picture (Chrome, Excel)"),
        ("{title}", "the window's title"),
        ("{width}", "the picture's width in pixels"),
        ("{height}", "the picture's height in pixels"),
    ];

    /// <summary>
    /// Only the listed tokens match. Any other braced text stays as written, and its braces become
    /// nothing special to Sanitise.
    /// </summary>
    private static readonly Regex Token =
        new(@"\{(date|time|year|month|day|hour|minute|second|n|mode|app|title|width|height)\}",
            RegexOptions.CultureInvariant);

    /// <summary>
    /// A pattern made into a file name. The tokens are filled in and the
    /// result is made safe. A blank pattern uses <see cref="DefaultPattern"/>.
    /// <paramref name="number"/> fills "{n}". A null mode, app or title
    /// becomes nothing, and so does a width or height that is not positive.
    /// </summary>
    public static string Expand(string pattern, DateTime at, int number, string mode = "",
        string app = "", string title = "", int width = 0, int height = 0)
    {
        // A pattern of only spaces would sanitise to "Capture" anyway, but this keeps the date and
        // time in the name.
        pattern = string.IsNullOrWhiteSpace(pattern) ? DefaultPattern : pattern;
        var c = CultureInfo.InvariantCulture;

        // The invariant culture keeps digits and separators the same on every machine, so names
        // sort the same everywhere. "HH" is the 24-hour clock.
        var expanded = Token.Replace(pattern, m => m.Groups[1].Value switch
        {
            "date" => at.ToString("yyyy-MM-dd", c),
            "time" => at.ToString("HH-mm-ss", c),
            "year" => at.ToString("yyyy", c),
            "month" => at.ToString("MM", c),
            "day" => at.ToString("dd", c),
            "hour" => at.ToString("HH", c),
            "minute" => at.ToString("mm", c),
            "second" => at.ToString("ss", c),
            "n" => number.ToString(c),
            "mode" => mode ?? "",
            "app" => app ?? "",
            "title" => title ?? "",
            "width" => width > 0 ? width.ToString(c) : "",
            "height" => height > 0 ? height.ToString(c) : "",
            _ => m.Value,
        });

        // Filled-in app and title text can hold ':' or '\', so sanitising comes after expansion
        // and not before.
        return Sanitise(expanded);
    }

    /// <summary>
    /// A name made safe as a file name. Characters Windows does not allow
    /// become "-". Spaces are trimmed from both ends and doubled spaces
    /// are collapsed. The name is cut to <see cref="MaxNameLength"/>, and
    /// trailing dots and spaces are removed. An empty result becomes
    /// "Capture". Device names (CON, NUL, …) get an underscore after
    /// their stem.
    /// </summary>
    public static string Sanitise(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // This set includes the control characters as well as the printable ones Windows forbids.
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new StringBuilder(name.Length);
        foreach (var c in name)
            clean.Append(Array.IndexOf(invalid, c) >= 0 ? '-' : c);

        var cleaned = clean.ToString().Trim();
        // The loop runs until no double space is left, so a run of any length ends as one space.
        while (cleaned.Contains("  ", StringComparison.Ordinal))
            cleaned = cleaned.Replace("  ", " ", StringComparison.Ordinal);

        // The cut does not split a surrogate pair.
        if (cleaned.Length > MaxNameLength)
        {
            var cut = MaxNameLength;
            // A high surrogate as the last kept unit would be half a character, so the cut moves
            // back one. The result is 119 units.
            if (char.IsHighSurrogate(cleaned[cut - 1])) cut--;
            cleaned = cleaned[..cut];
        }

        // Windows drops trailing dots and spaces on its own, so "a." and "a" would name the same
        // file. They are removed after the cut because the cut can leave some at the end.
        cleaned = cleaned.TrimEnd('.', ' ');

        // This happens when the input was empty, or only dots and spaces.
        if (cleaned.Length == 0) return "Capture";
        return IsDeviceName(cleaned) ? AddUnderscoreToStem(cleaned) : cleaned;
    }

    /// <summary>
    /// A name Windows reserves for its devices in any folder. Case does
    /// not count, and an extension does not help: "CON" and "CON.png"
    /// are both the console. COM and LPT are reserved when followed by a
    /// digit or by a superscript 1, 2 or 3.
    /// </summary>
    internal static bool IsDeviceName(string name)
    {
        var dot = name.IndexOf('.', StringComparison.Ordinal);
        // Spaces before the dot are ignored, as Windows ignores them, so "CON .png" is still the
        // console.
        var stem = (dot < 0 ? name : name[..dot]).TrimEnd(' ').ToUpperInvariant();

        return stem is "CON" or "PRN" or "AUX" or "NUL"
            || (stem.Length == 4
                && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal))
                && (char.IsAsciiDigit(stem[3]) || stem[3] is '\u00B2' or '\u00B3' or '\u00B9'));
    }

    /// <summary>
    /// A name made safe again by a single underscore. It is added after
    /// the name's stem, so "CON.png" keeps its extension.
    /// </summary>
    private static string AddUnderscoreToStem(string name)
    {
        var dot = name.IndexOf('.', StringComparison.Ordinal);
        if (dot < 0) return name + "_";
        // The spaces are trimmed so the underscore sits against the stem: "CON .png" becomes
        // "CON_.png".
        return name[..dot].TrimEnd(' ') + "_" + name[dot..];
    }

    /// <summary>
    /// The path a picture gets. The name is tried as it is, then with
    /// " (2)", " (3)", … added, as Explorer does.
    /// </summary>
    public static string Unique(string folder, string name, string extension)
    {
        ArgumentNullException.ThrowIfNull(extension);
        // An empty extension becomes ".", so the name ends in a dot.
        var ext = extension.StartsWith('.') ? extension : "." + extension;

        var path = Path.Combine(folder, name + ext);
        // The loop ends when a path is free. The check counts folders as well, because a file
        // cannot take a folder's name.
        for (var n = 2; Taken(path); n++)
            path = Path.Combine(folder, $"{name} ({n}){ext}");
        return path;
    }

    /// <summary>
    /// The next number in a name's series, and the path it would be
    /// saved to. The number is one more than the highest already in the
    /// folder, with any extension. So deleting "Report 3" does not hand
    /// its number back while "Report 7" is still on disk.
    /// </summary>
    /// <param name="folder">The folder the series is saved into.</param>
    /// <param name="name">The series' name; it is made safe with <see cref="Sanitise"/>.</param>
    /// <param name="digits">How many digits the number is padded to (1–6).</param>
    /// <param name="extension">With or without the dot.</param>
    /// <param name="atLeast">The lowest number to hand out.</param>
    public static (int Number, string Path) NextInSeries(string folder, string name, int digits, string extension, int atLeast = 1)
    {
        ArgumentNullException.ThrowIfNull(extension);

        name = Sanitise(name);
        // Out-of-range digits are clamped rather than rejected: 0 becomes 1 and 9 becomes 6.
        digits = Math.Clamp(digits, 1, 6);
        var ext = extension.StartsWith('.') ? extension : "." + extension;

        // The numbers already taken, in names that are this name, a
        // number and an extension and nothing else.
        long highest = 0;
        // A missing folder gives no taken numbers, and the series starts at max(1, atLeast).
        if (Directory.Exists(folder))
        {
            // The name is escaped because it may hold '(', '+' and other regex characters. The
            // ignore-case option matches Windows, where "report 3.PNG" is the same series.
            var series = new Regex("^" + Regex.Escape(name) + @" ([0-9]+)\.[A-Za-z0-9]+$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // The wildcard filter is only a coarse pre-filter. The regex decides, so "Report 3
            // copy.png" is not counted.
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder, name + " *"))
            {
                var match = series.Match(Path.GetFileName(entry));
                if (!match.Success) continue;

                // Too many digits for a long counts as the highest there can be.
                var found = long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed : long.MaxValue;
                // A padded "Report 007" and a plain "Report 7" both count as 7.
                highest = Math.Max(highest, found);
            }
        }

        // Never below 1 or below atLeast.
        var number = Math.Max(Math.Max(1, (long)atLeast), highest + (highest != long.MaxValue ? 1 : 0));

        // Numbers that are free by the scan can still be taken, for example by a folder with no
        // extension or a name with a different padding. So each candidate is checked in turn.
        while (true)
        {
            // A long of long.MaxValue, from a number too long to parse, ends here at once instead
            // of overflowing.
            if (number > int.MaxValue)
                throw new InvalidOperationException(
                    $"The series \"{name}\" has reached its last number. Choose another name for it, or move its files to another folder.");

            // The cast is safe, because the check above keeps number within int.
            var n = (int)number;
            var path = Path.Combine(folder, SeriesFileName(name, n, digits) + ext);
            if (!Taken(path)) return (n, path);

            // The number keeps climbing past taken paths. It does not go back to fill gaps below
            // the highest.
            number++;
        }
    }

    /// <summary>
    /// The safe name, a space and the number, padded with zeros to
    /// <paramref name="digits"/> (1–6), e.g. "Report 012".
    /// </summary>
    public static string SeriesFileName(string name, int number, int digits)
        => Sanitise(name) + " " + number.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Clamp(digits, 1, 6), '0');

    /// <summary>
    /// A folder with the same path blocks the name as much as a file does.
    /// </summary>
    private static bool Taken(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>The longest a sanitised name may be. Longer names are cut,
    /// which leaves room under the 255-unit limit of a file name.</summary>
    public const int MaxNameLength = 120;
}
