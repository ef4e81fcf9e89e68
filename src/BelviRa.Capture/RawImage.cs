using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Numerics;

namespace BelviRa.Capture;

/// <summary>
/// A picture of pixels the engine owns: 32-bit BGRA in a byte buffer with no per-pixel objects.
///
/// <para>
/// Pixel <c>(x, y)</c> occupies bytes <c>y*w*4 + x*4 + {0..3}</c> as B, G, R, A, rows with no padding.
/// </para>
/// </summary>
public sealed class RawImage
{
    /// <summary>
    /// Row hashing cuts each row into at most this many strips.
    /// </summary>
    internal const int Strips = 16;

    public RawImage(int width, int height, byte[] bgra)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "A picture needs at least one pixel.");
        // The size is computed in 64 bits, so a large width and height cannot wrap around and pass
        // this check.
        if (bgra.Length != (long)width * height * 4)
            throw new ArgumentException($"Expected {(long)width * height * 4} bytes for {width}×{height}, got {bgra.Length}.", nameof(bgra));

        Width = width;
        Height = height;
        Bgra = bgra;
    }

    /// <summary>
    /// ByteCount throws a readable message before an impossibly large array would be allocated.
    /// </summary>
    public RawImage(int width, int height) : this(width, height, new byte[ByteCount(width, height)]) { }

    /// <summary>
    /// The most one image can hold: the largest length a .NET array may have.
    /// </summary>
    public static long MaxBytes => Array.MaxLength;

    /// <summary>
    /// Does an image of this size fit? The check is <c>width * height * 4</c> against
    /// <see cref="MaxBytes"/>.
    /// </summary>
    public static bool Fits(int width, long height) => width > 0 && height > 0 && (long)width * height * 4 <= MaxBytes;

    /// <summary>
    /// The buffer length for a width and height no one has vetted: throws a readable message
    /// when the pair is not one <see cref="RawImage(int,int)"/> can be built at. Computed in
    /// 64 bits, so <c>width * height * 4</c> cannot wrap.
    /// </summary>
    internal static int ByteCount(int width, long height)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "A picture needs at least one pixel.");
        if (!Fits(width, height))
            throw new ArgumentOutOfRangeException(nameof(height), TooBigMessage(width, height));
        // Fits has already bounded the product by Array.MaxLength, so the cast to int cannot
        // overflow.
        return (int)((long)width * height * 4);
    }

    /// <summary>
    /// GB here means 10^9 bytes. The 2.1 GB is Array.MaxLength rounded.
    /// </summary>
    internal static string TooBigMessage(int width, long height) =>
        string.Create(CultureInfo.InvariantCulture,
            $"A picture of {width:N0} × {height:N0} pixels needs {(double)width * height * 4 / 1e9:N1} GB, more than one picture can hold (2.1 GB). Capture a shorter or narrower part.");

    public int Width { get; }
    public int Height { get; }

    /// <summary>Bytes per row. Rows are never padded, so this is just width × 4.</summary>
    public int Stride => Width * 4;

    public RectI Bounds => new(0, 0, Width, Height);

    public byte[] Bgra { get; }

    public static RawImage Filled(int width, int height, uint argb)
    {
        var image = new RawImage(width, height);
        image.Fill(image.Bounds, argb);
        return image;
    }

    public uint GetPixel(int x, int y)
    {
        // A read outside the picture returns 0, fully transparent black, instead of throwing.
        if (x < 0 || y < 0 || x >= Width || y >= Height) return 0;
        int i = y * Stride + x * 4;
        // The result is packed as ARGB, with buffer byte 3 (alpha) in the top bits.
        return (uint)Bgra[i + 3] << 24 | (uint)Bgra[i + 2] << 16 | (uint)Bgra[i + 1] << 8 | Bgra[i];
    }

    public void SetPixel(int x, int y, uint argb)
    {
        // A write outside the picture is ignored.
        if (x < 0 || y < 0 || x >= Width || y >= Height) return;
        int i = y * Stride + x * 4;
        Bgra[i] = (byte)argb;
        Bgra[i + 1] = (byte)(argb >> 8);
        Bgra[i + 2] = (byte)(argb >> 16);
        Bgra[i + 3] = (byte)(argb >> 24);
    }

    public void Fill(RectI rect, uint argb)
    {
        // Any part of the rectangle outside the picture is dropped first.
        rect = rect.ClampTo(Width, Height);
        if (rect.IsEmpty) return;

        // The colour in the buffer's B, G, R, A byte order.
        Span<byte> pixel = stackalloc byte[4] { (byte)argb, (byte)(argb >> 8), (byte)(argb >> 16), (byte)(argb >> 24) };
        for (int y = rect.Y; y < rect.Bottom; y++)
        {
            var row = Bgra.AsSpan(y * Stride + rect.X * 4, rect.Width * 4);
            for (int x = 0; x < rect.Width; x++)
                pixel.CopyTo(row.Slice(x * 4, 4));
        }
    }

    public RawImage Clone() => new(Width, Height, (byte[])Bgra.Clone());

    public RawImage Crop(RectI rect)
    {
        rect = rect.ClampTo(Width, Height);
        // Crop throws when nothing is left after clamping, whereas Fill and Blit simply do
        // nothing.
        if (rect.IsEmpty) throw new ArgumentException("The crop lies outside the picture.", nameof(rect));

        var result = new RawImage(rect.Width, rect.Height);
        for (int row = 0; row < rect.Height; row++)
            Buffer.BlockCopy(Bgra, (rect.Y + row) * Stride + rect.X * 4, result.Bgra, row * result.Stride, rect.Width * 4);
        return result;
    }

    public void Blit(RawImage source, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Source pixels that would land outside this picture are skipped. A negative x or y cuts
        // off the source's left or top.
        var target = new RectI(x, y, source.Width, source.Height).ClampTo(Width, Height);
        if (target.IsEmpty) return;

        for (int row = 0; row < target.Height; row++)
        {
            // This is where copying starts in the source. With x = -5, target.X is 0, so copying
            // starts at source column 5.
            int sourceRow = target.Y - y + row;
            int sourceColumn = target.X - x;
            Buffer.BlockCopy(source.Bgra, sourceRow * source.Stride + sourceColumn * 4,
                             Bgra, (target.Y + row) * Stride + target.X * 4, target.Width * 4);
        }
    }

    /// <summary>
    /// A y outside the picture throws from AsSpan.
    /// </summary>
    public ReadOnlySpan<byte> Row(int y) => Bgra.AsSpan(y * Stride, Stride);

    /// <summary>
    /// Rows <c>[top, bottom)</c> as their own image, copied out with <see cref="Crop"/>.
    /// </summary>
    public RawImage Rows(int top, int bottom) => Crop(new RectI(0, top, Width, bottom - top));

    // --- Scaling --------------------------------------------------------------------------------

    /// <summary>
    /// Scales to exactly the given size. Shrinking averages every source pixel a destination pixel
    /// covers, because sampling one makes thin lines and small text vanish or shimmer as the
    /// picture gets smaller; enlarging interpolates bilinearly.
    /// </summary>
    public RawImage Resize(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        // The same size returns a copy, so the caller may modify the result freely.
        if (width == Width && height == Height) return Clone();

        var result = new RawImage(width, height);
        // Area averaging is used only when both sides shrink. Shrinking one side while growing the
        // other goes bilinear.
        if (width <= Width && height <= Height) ShrinkInto(result);
        else BilinearInto(result);
        return result;
    }

    /// <summary>Resizes the longest side down to the given limit, keeping the aspect ratio.</summary>
    public RawImage Thumbnail(int maxWidth, int maxHeight)
    {
        // The scale is capped at 1, so small pictures are never enlarged. For example, 3000×1000
        // into 300×300 gives a scale of 0.1 and a 300×100 result.
        double scale = Math.Min(1d, Math.Min((double)maxWidth / Width, (double)maxHeight / Height));
        // Max(1, …) stops an extreme aspect ratio from rounding a side down to zero.
        return Resize(Math.Max(1, (int)Math.Round(Width * scale)), Math.Max(1, (int)Math.Round(Height * scale)));
    }

    private void ShrinkInto(RawImage result)
    {
        double sx = (double)Width / result.Width, sy = (double)Height / result.Height;
        Span<long> sums = stackalloc long[4];

        for (int dy = 0; dy < result.Height; dy++)
        {
            // Every destination row covers at least one source row. For example, shrinking 10 rows
            // to 3 gives rows 0–2, 3–5 and 6–9.
            int top = (int)(dy * sy), bottom = Math.Max(top + 1, (int)((dy + 1) * sy));
            for (int dx = 0; dx < result.Width; dx++)
            {
                int left = (int)(dx * sx), right = Math.Max(left + 1, (int)((dx + 1) * sx));
                sums.Clear();

                for (int sy0 = top; sy0 < bottom; sy0++)
                {
                    int i = sy0 * Stride + left * 4;
                    for (int sx0 = left; sx0 < right; sx0++, i += 4)
                    {
                        sums[0] += Bgra[i];
                        sums[1] += Bgra[i + 1];
                        sums[2] += Bgra[i + 2];
                        sums[3] += Bgra[i + 3];
                    }
                }

                // Both spans are at least one, so samples is never zero.
                int samples = (right - left) * (bottom - top);
                int o = dy * result.Stride + dx * 4;
                // Integer division rounds each average down.
                result.Bgra[o] = (byte)(sums[0] / samples);
                result.Bgra[o + 1] = (byte)(sums[1] / samples);
                result.Bgra[o + 2] = (byte)(sums[2] / samples);
                result.Bgra[o + 3] = (byte)(sums[3] / samples);
            }
        }
    }

    private void BilinearInto(RawImage result)
    {
        // Corners map to corners, so the first and last destination pixels land exactly on the
        // first and last source pixels. Max(1, …) avoids a division by zero when a side is one
        // pixel.
        double sx = (double)(Width - 1) / Math.Max(1, result.Width - 1);
        double sy = (double)(Height - 1) / Math.Max(1, result.Height - 1);

        for (int dy = 0; dy < result.Height; dy++)
        {
            double fy = dy * sy;
            // y1 is clamped, so the last row interpolates with itself.
            int y0 = (int)fy, y1 = Math.Min(Height - 1, y0 + 1);
            double wy = fy - y0;

            for (int dx = 0; dx < result.Width; dx++)
            {
                double fx = dx * sx;
                int x0 = (int)fx, x1 = Math.Min(Width - 1, x0 + 1);
                double wx = fx - x0;
                int o = dy * result.Stride + dx * 4;

                // Bilinear interpolation per channel.
                for (int channel = 0; channel < 4; channel++)
                {
                    double top = Bgra[y0 * Stride + x0 * 4 + channel] * (1 - wx) + Bgra[y0 * Stride + x1 * 4 + channel] * wx;
                    double bottom = Bgra[y1 * Stride + x0 * 4 + channel] * (1 - wx) + Bgra[y1 * Stride + x1 * 4 + channel] * wx;
                    result.Bgra[o + channel] = (byte)Math.Round(top * (1 - wy) + bottom * wy);
                }
            }
        }
    }

    // --- Effects --------------------------------------------------------------------------------

    /// <summary>
    /// Pixelates a rectangle: each block becomes the average colour of its pixels.
    /// Returns a new image; this one is left unchanged.
    /// </summary>
    public RawImage Pixelate(RectI rect, int block)
    {
        // Blocks smaller than 2 are raised to 2, because a one-pixel block would change nothing.
        block = Math.Max(2, block);
        rect = rect.ClampTo(Width, Height);
        var result = Clone();
        if (rect.IsEmpty) return result;

        Span<long> sums = stackalloc long[4];
        for (int top = rect.Y; top < rect.Bottom; top += block)
        {
            int bottom = Math.Min(rect.Bottom, top + block);
            for (int left = rect.X; left < rect.Right; left += block)
            {
                int right = Math.Min(rect.Right, left + block);
                sums.Clear();

                for (int y = top; y < bottom; y++)
                {
                    int i = y * Stride + left * 4;
                    for (int x = left; x < right; x++, i += 4)
                    {
                        sums[0] += Bgra[i];
                        sums[1] += Bgra[i + 1];
                        sums[2] += Bgra[i + 2];
                        sums[3] += Bgra[i + 3];
                    }
                }

                // Blocks at the right and bottom edges may be smaller than block × block, so count
                // is their actual pixel count.
                int count = (right - left) * (bottom - top);
                // Alpha is averaged like the colour channels.
                uint colour = (uint)(sums[3] / count) << 24 | (uint)(sums[2] / count) << 16 | (uint)(sums[1] / count) << 8 | (uint)(sums[0] / count);
                result.Fill(RectI.FromEdges(left, top, right, bottom), colour);
            }
        }
        return result;
    }

    /// <summary>
    /// A box blur over a rectangle. Three passes of a box are a close approximation of a Gaussian
    /// and cost the same no matter how large the radius, while the naive convolution grows with
    /// its square.
    /// </summary>
    public RawImage Blur(RectI rect, int radius)
    {
        rect = rect.ClampTo(Width, Height);
        var result = Clone();
        // A radius of zero or less returns an unchanged copy.
        if (rect.IsEmpty || radius <= 0) return result;

        // Only the cropped rectangle is blurred, so pixels outside it never bleed in. Its edge
        // pixels average only what lies inside.
        var work = Crop(rect);
        var scratch = new RawImage(work.Width, work.Height);
        for (int pass = 0; pass < 3; pass++)
        {
            // Each pass blurs work into scratch horizontally, then back into work vertically.
            // After three passes the result is in work.
            BoxBlurHorizontal(work, scratch, radius);
            BoxBlurVertical(scratch, work, radius);
        }
        result.Blit(work, rect.X, rect.Y);
        return result;
    }

    private static void BoxBlurHorizontal(RawImage source, RawImage target, int radius)
    {
        int w = source.Width;
        Span<int> sum = stackalloc int[4];

        for (int y = 0; y < source.Height; y++)
        {
            var src = source.Bgra.AsSpan(y * source.Stride, source.Stride);
            var dst = target.Bgra.AsSpan(y * target.Stride, target.Stride);
            sum.Clear();
            int count = 0;

            // Slide a window of the pixels within `radius` of the current one.
            for (int i = 0; i <= Math.Min(w - 1, radius); i++) { AddPixel(src, i, sum, +1); count++; }

            for (int x = 0; x < w; x++)
            {
                // count is the number of pixels actually in the window, so pixels near the edges
                // average fewer neighbours rather than zero padding.
                WriteAverage(dst, x, sum, count);

                // The window then moves to x + 1: pixel x + radius + 1 joins it and pixel x -
                // radius leaves it.
                int enter = x + radius + 1, leave = x - radius;
                if (enter < w) { AddPixel(src, enter, sum, +1); count++; }
                if (leave >= 0) { AddPixel(src, leave, sum, -1); count--; }
            }
        }
    }

    private static void BoxBlurVertical(RawImage source, RawImage target, int radius)
    {
        int h = source.Height, w = source.Width;
        // There is one running sum per byte of the row, so all columns slide together one whole
        // row at a time.
        var sum = new int[w * 4];
        int count = 0;

        for (int y = 0; y <= Math.Min(h - 1, radius); y++) { AddRow(source, y, sum, +1); count++; }

        for (int y = 0; y < h; y++)
        {
            var dst = target.Bgra.AsSpan(y * target.Stride, target.Stride);
            for (int x = 0; x < w; x++)
                for (int c = 0; c < 4; c++)
                    dst[x * 4 + c] = (byte)(sum[x * 4 + c] / count);

            int enter = y + radius + 1, leave = y - radius;
            if (enter < h) { AddRow(source, enter, sum, +1); count++; }
            if (leave >= 0) { AddRow(source, leave, sum, -1); count--; }
        }
    }

    private static void AddPixel(ReadOnlySpan<byte> row, int x, Span<int> sum, int sign)
    {
        int i = x * 4;
        sum[0] += sign * row[i];
        sum[1] += sign * row[i + 1];
        sum[2] += sign * row[i + 2];
        sum[3] += sign * row[i + 3];
    }

    private static void WriteAverage(Span<byte> row, int x, ReadOnlySpan<int> sum, int count)
    {
        int i = x * 4;
        row[i] = (byte)(sum[0] / count);
        row[i + 1] = (byte)(sum[1] / count);
        row[i + 2] = (byte)(sum[2] / count);
        row[i + 3] = (byte)(sum[3] / count);
    }

    private static void AddRow(RawImage source, int y, int[] sums, int sign)
    {
        var row = source.Bgra.AsSpan(y * source.Stride, source.Stride);
        for (int i = 0; i < row.Length; i++) sums[i] += sign * row[i];
    }

    /// <summary>
    /// The average colour of a region, as ARGB.
    /// </summary>
    public uint AverageColour(RectI rect)
    {
        rect = rect.ClampTo(Width, Height);
        // An empty region yields 0.
        if (rect.IsEmpty) return 0;

        long b = 0, g = 0, r = 0, a = 0;
        for (int y = rect.Y; y < rect.Bottom; y++)
        {
            int i = y * Stride + rect.X * 4;
            for (int x = 0; x < rect.Width; x++, i += 4) { b += Bgra[i]; g += Bgra[i + 1]; r += Bgra[i + 2]; a += Bgra[i + 3]; }
        }
        // Area is at least 1 here, because an empty rectangle has already returned.
        long n = rect.Area;
        return (uint)(a / n) << 24 | (uint)(r / n) << 16 | (uint)(g / n) << 8 | (uint)(b / n);
    }

    // --- The hints a picture carries with it ----------------------------------------------------

    /// <summary>Bytes in one strip: a row is cut into at most <see cref="Strips"/> strips.</summary>
    internal int StripBytes => (Width + Strips - 1) / Strips * 4;

    /// <summary>How many strips a row actually has.</summary>
    internal int StripCount => (Stride + StripBytes - 1) / StripBytes;

    /// <summary>
    /// A 64-bit hash of one row, composed from the xxHash64 hashes of its strips and folded
    /// with the row's length.
    /// </summary>
    public ulong RowHash(int y) => HashRow(Row(y), StripBytes);

    public ulong[] RowHashes()
    {
        var rows = new ulong[Height];
        HashRows(rows, null);
        return rows;
    }

    /// <summary>
    /// Every row's hash — into <paramref name="strips"/> too, <c>Strips</c> per row, when it is
    /// asked for, so the strip hashes come from the same pass over the pixels.
    /// </summary>
    /// <remarks>
    /// The hashing is independent per row, so larger images are hashed in blocks of 64 rows
    /// across all cores; small ones are hashed on the calling thread.
    /// </remarks>
    internal void HashRows(ulong[] rows, ulong[]? strips)
    {
        const int Block = 64;
        // Below 1,048,576 pixels the rows are hashed serially on the calling thread.
        const long SmallWork = 1_048_576;
        int stripBytes = StripBytes;
        if ((long)Width * Height < SmallWork)
        {
            // When strips is given it must hold Strips entries per row, and each row writes only
            // its own slice.
            for (int y = 0; y < Height; y++) rows[y] = HashRow(Row(y), stripBytes, strips is null ? default : strips.AsSpan(y * Strips, Strips));
            return;
        }

        // The work is split into blocks of 64 rows. Each block writes disjoint entries of rows and
        // strips, so no two blocks touch the same memory.
        Parallel.For(0, (Height + Block - 1) / Block, b =>
        {
            for (int y = b * Block, stop = Math.Min(Height, y + Block); y < stop; y++)
                rows[y] = HashRow(Row(y), stripBytes, strips is null ? default : strips.AsSpan(y * Strips, Strips));
        });
    }

    private static ulong HashRow(ReadOnlySpan<byte> row, int stripBytes, Span<ulong> strips = default)
    {
        // The length first, so identical leading blocks on rows of different lengths do not
        // collide.
        ulong hash = Prime5 + (ulong)row.Length;
        // Both branches fold the strip hashes the same way, so the row hash is the same with or
        // without strips.
        if (strips.IsEmpty)
            for (int offset = 0; offset < row.Length; offset += stripBytes)
                hash = BitOperations.RotateLeft(hash ^ Round(0, HashBytes(row.Slice(offset, Math.Min(stripBytes, row.Length - offset)))), 27) * Prime1 + Prime4;
        else
        {
            // The strip hashes are also written out, so the caller gets them from this same pass.
            for (int index = 0, offset = 0; offset < row.Length; index++, offset += stripBytes)
            {
                ulong strip = HashBytes(row.Slice(offset, Math.Min(stripBytes, row.Length - offset)));
                strips[index] = strip;
                hash = BitOperations.RotateLeft(hash ^ Round(0, strip), 27) * Prime1 + Prime4;
            }
        }
        return Avalanche(hash);
    }

    /// <summary>
    /// xxHash64 with seed 0, over whole eight-byte words where it can.
    /// </summary>
    private static ulong HashBytes(ReadOnlySpan<byte> data)
    {
        // The words are read in the machine's native byte order.
        var words = MemoryMarshal.Cast<byte, ulong>(data);
        int i = 0;
        ulong hash;

        if (words.Length >= 4)
        {
            ulong v1 = unchecked(Prime1 + Prime2), v2 = Prime2, v3 = 0, v4 = unchecked(0 - Prime1);
            for (; i + 4 <= words.Length; i += 4)
            {
                v1 = Round(v1, words[i]); v2 = Round(v2, words[i + 1]);
                v3 = Round(v3, words[i + 2]); v4 = Round(v4, words[i + 3]);
            }
            hash = BitOperations.RotateLeft(v1, 1) + BitOperations.RotateLeft(v2, 7)
                 + BitOperations.RotateLeft(v3, 12) + BitOperations.RotateLeft(v4, 18);
            hash = Merge(hash, v1); hash = Merge(hash, v2); hash = Merge(hash, v3); hash = Merge(hash, v4);
        }
        else hash = Prime5;

        hash += (ulong)data.Length;

        for (; i < words.Length; i++)
        {
            hash ^= Round(0, words[i]);
            hash = BitOperations.RotateLeft(hash, 27) * Prime1 + Prime4;
        }
        // These are the bytes left over after the last whole eight-byte word.
        for (int b = words.Length * 8; b < data.Length; b++)
        {
            hash ^= data[b] * Prime5;
            hash = BitOperations.RotateLeft(hash, 11) * Prime1;
        }
        return Avalanche(hash);
    }

    // The primes are xxHash64's constants.
    private const ulong Prime1 = 11400714785074694791;
    private const ulong Prime2 = 14029467366897019727;
    private const ulong Prime3 = 1609587929392839161;
    private const ulong Prime4 = 9650029242287828579;
    private const ulong Prime5 = 2870177450012600261;

    private static ulong Round(ulong acc, ulong input) => BitOperations.RotateLeft(acc + input * Prime2, 31) * Prime1;
    private static ulong Merge(ulong h, ulong lane) => (h ^ Round(0, lane)) * Prime1 + Prime4;

    private static ulong Avalanche(ulong h)
    {
        h ^= h >> 33; h *= Prime2;
        h ^= h >> 29; h *= Prime3;
        h ^= h >> 32;
        return h;
    }

    /// <summary>
    /// Whether two rows of equal length differ on average by no more than
    /// <paramref name="tolerance"/> per colour channel; alpha is ignored.
    /// </summary>
    public static bool RowsAlike(RawImage a, int ya, RawImage b, int yb, int tolerance = 6)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        var first = a.Row(ya);
        var second = b.Row(yb);
        // Rows of different widths never count as alike.
        if (first.Length != second.Length) return false;

        long difference = 0;
        for (int i = 0; i < first.Length; i += 4)
            difference += Math.Abs(first[i] - second[i]) + Math.Abs(first[i + 1] - second[i + 1]) + Math.Abs(first[i + 2] - second[i + 2]);
        // The limit is tolerance times the number of colour samples. A 100-pixel row with
        // tolerance 6 allows a total difference of 1800.
        return difference <= (long)tolerance * (first.Length / 4 * 3);
    }

    /// <summary>Sets every pixel's alpha to fully opaque.</summary>
    public void MakeOpaque()
    {
        // Starting at index 3 visits the alpha byte of every BGRA pixel.
        for (int i = 3; i < Bgra.Length; i += 4) Bgra[i] = 255;
    }

    public bool PixelsEqual(RawImage other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The comparison is byte for byte and includes alpha.
        return Width == other.Width && Height == other.Height && Bgra.AsSpan().SequenceEqual(other.Bgra);
    }
}
