/*
 * Tests check that a Stitcher rebuilds one tall image from overlapping window captures that share
 * a fixed header and footer. The helpers build a noise page, frames that show a 230-row slice of
 * it at a given scroll offset between the header and footer, and the expected full image. Stitched
 * feeds offsets in order and asserts each frame was appended. The tests then check the detected
 * fixed bands, the height, the miss count and the result pixels.
 */
using BelviRa.Capture;
using BelviRa.Capture.Annotations;
using Xunit;

namespace BelviRa.Capture.Tests;

public class StitcherTests
{
    /// <summary>
    /// Each frame is 40 + 230 + 30 = 300 rows tall.
    /// </summary>
    private const int Width = 200, Header = 40, Footer = 30, View = 230;
    /// <summary>
    /// The page has 900 rows, so the last offset used, 670, shows rows 670 to 900 and reaches the
    /// bottom exactly.
    /// </summary>
    private static readonly RawImage Page = MakePage(900);

    /// <summary>A made-up page: every row its own noise, so no two rows match.</summary>
    private static RawImage MakePage(int rows)
    {
        var page = new RawImage(Width, rows);
        // The fixed seed gives the same page on every run.
        new Random(7).NextBytes(page.Bgra);
        page.MakeOpaque();
        return page;
    }

    /// <summary>The window: a fixed header and footer around the page scrolled to <paramref name="offset"/>.</summary>
    private static RawImage Frame(int offset)
    {
        var frame = new RawImage(Width, Header + View + Footer);
        frame.Fill(new RectI(0, 0, Width, Header), Argb.Indigo);
        for (int x = 0; x < Width; x += 20) frame.Fill(new RectI(x, 10, 8, 20), Argb.White);
        frame.Blit(Page.Rows(offset, offset + View), 0, Header);
        frame.Fill(new RectI(0, Header + View, Width, Footer), Argb.Maroon);
        frame.Fill(new RectI(20, Header + View + 10, 60, 10), Argb.White);
        return frame;
    }

    /// <summary>The header, the page's first <paramref name="rows"/> rows, then the footer.</summary>
    private static RawImage Expected(int rows)
    {
        var frame = Frame(0);
        var full = new RawImage(Width, Header + rows + Footer);
        full.Blit(frame, 0, 0);
        full.Blit(Page.Rows(0, rows), 0, Header);
        // Copies the frame's footer band, rows 270 to 300, to just below the page rows.
        full.Blit(frame.Rows(Header + View, frame.Height), 0, Header + rows);
        return full;
    }

    private static Stitcher Stitched(params int[] offsets)
    {
        var stitcher = new Stitcher();
        foreach (int offset in offsets)
            Assert.Equal(StitchOutcome.Appended, stitcher.Add(Frame(offset)));
        return stitcher;
    }

    [Fact]
    public void Frames_stitch_back_to_the_page()
    {
        var stitcher = Stitched(0, 100, 200, 350, 500, 670);

        // 40 + 900 + 30 = 970 rows.
        Assert.Equal((Header, Footer, Header + 900 + Footer), (stitcher.FixedTop, stitcher.FixedBottom, stitcher.Height));
        Assert.True(stitcher.Result().PixelsEqual(Expected(900)));
    }

    [Fact]
    public void A_frame_that_did_not_scroll_adds_nothing()
    {
        var stitcher = Stitched(0, 100);
        var caret = Frame(100);
        caret.Fill(new RectI(60, Header + 50, 2, 14), Argb.Black);

        // Offsets 0 and 100 already cover page rows 0 to 330. Re-adding offset 100, plain or with
        // a small black mark in the view, must leave the height at 40 + 330 + 30.
        Assert.Equal(StitchOutcome.NothingNew, stitcher.Add(Frame(100)));
        Assert.Equal(StitchOutcome.NothingNew, stitcher.Add(caret));
        Assert.Equal(Header + 330 + Footer, stitcher.Height);
    }

    [Fact]
    public void A_frame_of_another_size_is_a_miss()
    {
        var stitcher = Stitched(0);

        // A 200-row slice of a 300-row frame is rejected and counted as one miss. A proper frame
        // afterwards appends and resets the count to zero.
        Assert.Equal(StitchOutcome.NoMatch, stitcher.Add(Frame(100).Rows(0, 200)));
        Assert.Equal(1, stitcher.ConsecutiveMisses);
        Assert.Equal(StitchOutcome.Appended, stitcher.Add(Frame(100)));
        Assert.Equal(0, stitcher.ConsecutiveMisses);
    }

    [Fact]
    public void Adding_after_the_result_goes_on_with_the_same_image()
    {
        var stitcher = Stitched(0, 100);
        Assert.True(stitcher.Result().PixelsEqual(Expected(330)));

        // Offset 250 extends the covered page to 250 + 230 = 480 rows.
        Assert.Equal(StitchOutcome.Appended, stitcher.Add(Frame(250)));
        Assert.True(stitcher.Result().PixelsEqual(Expected(480)));
    }
}
