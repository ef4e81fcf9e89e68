/*
 * Tests Argb's hex colours and ColourNames' nearest name. It also tests FileNaming: filling in
 * patterns, making names safe, finding an unused name and continuing a numbered series. xUnit
 * builds a new instance for each test, so every file test gets its own empty temp folder, which
 * Dispose deletes.
 */
using BelviRa.Capture;
using BelviRa.Capture.Annotations;
using Xunit;

namespace BelviRa.Capture.Tests;

public class ColourTests
{
    [Fact]
    public void Hex_colours_read_and_write()
    {
        Assert.Equal(Argb.Indigo, Argb.FromHex("#3730A3"));
        // The "#" is optional, and eight digits are read as AARRGGBB.
        Assert.Equal(0x80FF0000u, Argb.FromHex("80FF0000"));
        // ToHex writes only RGB and drops the 0x80 alpha.
        Assert.Equal("#123456", Argb.ToHex(0x80123456));
        Assert.Throws<FormatException>(() => Argb.FromHex("#FFF"));
    }

    [Fact]
    public void The_nearest_name_is_told()
    {
        Assert.Equal("maroon", ColourNames.Nearest(140, 20, 60));
        Assert.Equal("dark grey", ColourNames.Nearest(70, 70, 70));
    }
}

public sealed class FileNamingTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Patterns_are_filled_in()
    {
        var at = new DateTime(2026, 11, 3, 14, 5, 9);

        Assert.Equal("2026-11-03 14-05-09 region 7 800x {other}",
            FileNaming.Expand("{date} {time} {mode} {n} {width}x{height} {other}", at, 7, "region", width: 800));
        // A blank pattern falls back to "Capture", the date and the time.
        Assert.Equal("Capture 2026-11-03 14-05-09", FileNaming.Expand("  ", at, 1));
    }

    [Fact]
    public void Names_are_made_safe()
    {
        // The slash becomes a dash, runs of spaces become one, and the ends are trimmed.
        Assert.Equal("Q3-Q4 report", FileNaming.Sanitise("  Q3/Q4    report "));
        // The emoji would straddle the 120-character cut, so it is dropped whole, leaving 119.
        Assert.Equal(new string('x', 119), FileNaming.Sanitise(new string('x', 119) + "😀 tail"));
        Assert.Equal(new string('x', 120), FileNaming.Sanitise(new string('x', 130)));
        Assert.Equal("notes", FileNaming.Sanitise("notes. . "));
        // Reserved device names get an underscore, before the extension too and in any case, as
        // lpt1 shows.
        Assert.Equal("CON_.png", FileNaming.Sanitise("CON .png"));
        Assert.Equal("lpt1_", FileNaming.Sanitise("lpt1"));
        // Nothing usable is left, so the name falls back to "Capture".
        Assert.Equal("Capture", FileNaming.Sanitise(" .. "));
    }

    [Fact]
    public void A_taken_name_gets_a_number()
    {
        var first = FileNaming.Unique(_folder, "Shot", "png");
        File.WriteAllText(first, "");
        var second = FileNaming.Unique(_folder, "Shot", ".png");
        // A folder takes the name as well as a file does, so the next free name is (3).
        Directory.CreateDirectory(second);

        Assert.Equal(Path.Combine(_folder, "Shot.png"), first);
        Assert.Equal(Path.Combine(_folder, "Shot (2).png"), second);
        Assert.Equal(Path.Combine(_folder, "Shot (3).png"), FileNaming.Unique(_folder, "Shot", "png"));
    }

    [Fact]
    public void A_series_goes_on_past_its_highest_number()
    {
        Assert.Equal((1, Path.Combine(_folder, "Report 001.png")), FileNaming.NextInSeries(_folder, "Report", 3, "png"));
        foreach (var name in new[] { "Report 3.png", "Report 007.jpg", "Report 30 copy.png", "Reports 40.png" })
            File.WriteAllText(Path.Combine(_folder, name), "");

        Assert.Equal((8, Path.Combine(_folder, "Report 008.png")), FileNaming.NextInSeries(_folder, "Report", 3, "png"));
        // atLeast lifts the start past 8, and a width of 1 pads nothing.
        Assert.Equal((20, Path.Combine(_folder, "Report 20.png")), FileNaming.NextInSeries(_folder, "Report", 1, ".png", atLeast: 20));
    }
}
