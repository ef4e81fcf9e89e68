/*
 * Tests RawImage, whose pixels are packed ARGB uints. It covers size checks when a picture is
 * made, clipping in Fill, Blit and Crop, resizing and thumbnails, and pixelate and blur confined
 * to a rectangle. It also covers average colours, row comparison and pixel equality. RectITests
 * checks how rectangles combine and how their edges clamp near the int limits.
 */
using BelviRa.Capture;
using BelviRa.Capture.Annotations;
using Xunit;

namespace BelviRa.Capture.Tests;

public class RawImageTests
{
    private const uint Black = 0xFF000000, White = Argb.White;

    /// <summary>Black on the left half, white on the right.</summary>
    private static RawImage Halves(int width, int height)
    {
        var image = RawImage.Filled(width, height, Black);
        // The rectangle runs past the right edge; Fill clips it, so only the right half turns
        // white.
        image.Fill(new RectI(width / 2, 0, width, height), White);
        return image;
    }

    [Fact]
    public void A_picture_checks_its_size()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new RawImage(0, 5));
        // A 2 × 2 picture needs 16 bytes of BGRA, so 15 is refused.
        Assert.Throws<ArgumentException>(() => new RawImage(2, 2, new byte[15]));
        var tooBig = Assert.Throws<ArgumentOutOfRangeException>(() => new RawImage(100_000, 100_000));
        // 100,000 × 100,000 pixels at 4 bytes each is 40 × 10⁹ bytes, and the message gives that
        // size.
        Assert.StartsWith("A picture of 100,000 × 100,000 pixels needs 40.0 GB", tooBig.Message);
    }

    [Fact]
    public void Fill_crop_and_blit_keep_to_the_picture()
    {
        var image = RawImage.Filled(4, 4, White);
        // Clipped to the image this fills only (0, 0) to (1, 1).
        image.Fill(new RectI(-2, -2, 4, 4), Black);
        // The 3 × 3 block at (3, -1) covers x 3..5 and y -1..1, so only (3, 0) and (3, 1) are
        // painted.
        image.Blit(RawImage.Filled(3, 3, Argb.Maroon), 3, -1);

        Assert.Equal((Black, White, Argb.Maroon, White), (image.GetPixel(1, 1), image.GetPixel(2, 2), image.GetPixel(3, 1), image.GetPixel(3, 2)));
        var corner = image.Crop(new RectI(2, 2, 10, 10));
        // The crop rectangle is clipped to the 2 × 2 that lies inside the image.
        Assert.Equal((2, 2, White), (corner.Width, corner.Height, corner.GetPixel(0, 0)));
        Assert.Throws<ArgumentException>(() => image.Crop(new RectI(4, 0, 2, 2)));
    }

    [Fact]
    public void Resizing_averages_down_and_keeps_the_corners_up()
    {
        var image = Halves(4, 2);
        // One pixel averages black and white halves: (0 + 255) / 2 = 127, 0x7F per channel.
        Assert.Equal(0xFF7F7F7Fu, image.Resize(1, 1).GetPixel(0, 0));

        image.SetPixel(3, 1, Argb.Maroon);
        var large = image.Resize(9, 5);
        // Enlarging to 9 × 5 keeps each corner's colour exactly, including the maroon set at (3,
        // 1).
        Assert.Equal((Black, White, Argb.Maroon), (large.GetPixel(0, 0), large.GetPixel(8, 0), large.GetPixel(8, 4)));
        Assert.Equal(new RectI(0, 0, 4, 2), image.Thumbnail(100, 100).Bounds);
        // A thumbnail never enlarges: 4 × 2 fits 100 × 100 as it is, and at most 2 wide it halves
        // to 2 × 1.
        Assert.Equal(new RectI(0, 0, 2, 1), image.Thumbnail(2, 100).Bounds);
    }

    [Fact]
    public void Pixelate_and_blur_change_only_their_rectangle()
    {
        var image = Halves(8, 4);
        var pixelated = image.Pixelate(new RectI(2, 0, 4, 2), 4);
        var blurred = image.Blur(new RectI(2, 0, 4, 2), 1);
        var edge = image.Blur(new RectI(0, 0, 4, 4), 3);

        // Strength 4 makes one block over x 2..5, half black and half white, so both its corners
        // become 0x7F grey.
        Assert.Equal(0xFF7F7F7Fu, pixelated.GetPixel(2, 0));
        Assert.Equal(0xFF7F7F7Fu, pixelated.GetPixel(5, 1));
        Assert.Equal((Black, White), (pixelated.GetPixel(1, 0), pixelated.GetPixel(5, 2)));
        Assert.NotEqual(Black, blurred.GetPixel(3, 0));
        Assert.NotEqual(White, blurred.GetPixel(4, 1));
        // The blur at strength 1 mixes only next to the black-white edge at x 3|4. (3, 2) is below
        // the rectangle, and (1, 0) and (6, 0) lie beside it.
        Assert.Equal((Black, Black, White), (blurred.GetPixel(1, 0), blurred.GetPixel(3, 2), blurred.GetPixel(6, 0)));
        // The rectangle is all black, and the result's match shows the white from x 4 on does not
        // bleed in.
        Assert.True(edge.PixelsEqual(image));
        // Pixelate and Blur return new pictures and leave the source as it was.
        Assert.True(image.PixelsEqual(Halves(8, 4)));
    }

    [Fact]
    public void Colours_and_rows_compare()
    {
        var image = Halves(4, 3);
        image.Fill(new RectI(0, 1, 4, 1), 0xFF050505);
        image.Fill(new RectI(0, 2, 4, 1), 0xFF070707);

        Assert.Equal(0xFF7F7F7Fu, image.AverageColour(new RectI(0, 0, 4, 1)));
        // A rectangle wholly outside the picture averages to 0.
        Assert.Equal(0u, image.AverageColour(new RectI(9, 9, 1, 1)));
        // With 5 as the last argument, row 1 (0x05 per channel) is alike to black and row 2 (0x07)
        // is not; a row 5 wide never matches one 4 wide.
        Assert.True(RawImage.RowsAlike(image, 1, RawImage.Filled(4, 1, Black), 0, 5));
        Assert.False(RawImage.RowsAlike(image, 2, RawImage.Filled(4, 1, Black), 0, 5));
        Assert.False(RawImage.RowsAlike(image, 1, RawImage.Filled(5, 1, Black), 0, 5));
        var seeThrough = image.Clone();
        Assert.True(seeThrough.PixelsEqual(image));
        // Only alpha changes here, and that alone makes the pictures differ.
        seeThrough.SetPixel(0, 0, 0x00000000);
        Assert.False(seeThrough.PixelsEqual(image));
    }
}

public class RectITests
{
    [Fact]
    public void Rectangles_combine()
    {
        var r = new RectI(0, 0, 10, 10);

        // The corners may come in any order; x runs 0..10 and y 5..20.
        Assert.Equal(new RectI(0, 5, 10, 15), RectI.FromCorners(10, 20, 0, 5));
        Assert.True(r.Intersect(new RectI(10, 0, 5, 5)).IsEmpty);
        Assert.Equal(new RectI(5, 5, 5, 5), r.Intersect(new RectI(5, 5, 20, 20)));
        Assert.Equal(r, RectI.Empty.Union(r));
        // A union with a zero-width rectangle leaves the other unchanged.
        Assert.Equal(r, r.Union(new RectI(50, 50, 0, 3)));
        // Each side moves in by 4: 10 − 8 = 2.
        Assert.Equal(new RectI(4, 4, 2, 2), r.Inflate(-4));
        Assert.True(r.Inflate(-5).IsEmpty);
    }

    [Fact]
    public void Edges_near_the_int_limits_clamp()
    {
        // X + Width would pass int.MaxValue, so Right stops there.
        Assert.Equal(int.MaxValue, new RectI(int.MaxValue - 5, 0, 100, 1).Right);
        // The full span would be 2³² − 1 wide; the width clamps to int.MaxValue.
        Assert.Equal(new RectI(int.MinValue, 0, int.MaxValue, 1), RectI.FromCorners(int.MaxValue, 0, int.MinValue, 1));
        Assert.Equal(new RectI(int.MaxValue - 5, 0, 100, 1), new RectI(int.MaxValue - 5, 0, 100, 1).Intersect(new RectI(0, 0, int.MaxValue, 1).Offset(100, 0)));
    }
}
