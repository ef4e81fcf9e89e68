/*
 * Checks PngWriter by reading its output back with a reader of its own. The reader verifies the
 * signature, every chunk's CRC and the IHDR fields, inflates the joined IDAT data and undoes each
 * row's filter. The pixels must then match the source, both with and without fast, and through
 * Save to a file.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using BelviRa.Capture;
using Xunit;

namespace BelviRa.Capture.Tests;

public class PngWriterTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_written_picture_decodes_to_its_pixels(bool fast)
    {
        var image = new RawImage(600, 600);
        // Random bytes make every channel random, alpha included.
        new Random(3).NextBytes(image.Bgra);

        var (decoded, idatChunks) = Decode(PngWriter.Write(image, fast));

        Assert.True(decoded.PixelsEqual(image));
        // 600 × 600 × 4 = 1.44 million random bytes hardly compress, so the data has to span more
        // than one IDAT chunk.
        Assert.True(idatChunks > 1);
    }

    [Fact]
    public void Bytes_of_128_are_scored_like_any_other()
    {
        // Red, the byte that is scored, is a checkerboard of 0 and 128, so half the raw bytes are
        // 128, and every Paeth residual is 128 too.
        var image = new RawImage(300, 40);
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
                image.SetPixel(x, y, 0xFF000000u | (uint)((x + y) % 2 * 128) << 16 | (uint)(x * y & 0xFF));
        var path = Path.GetTempFileName();

        PngWriter.Save(image, path);

        Assert.True(Decode(File.ReadAllBytes(path)).Image.PixelsEqual(image));
        File.Delete(path);
    }

    /// <summary>Reads a PNG back: its chunks and their CRCs, the zlib stream and the row filters.</summary>
    private static (RawImage Image, int IdatChunks) Decode(byte[] png)
    {
        Assert.Equal([137, 80, 78, 71, 13, 10, 26, 10], png[..8]);
        var zlib = new MemoryStream();
        int width = 0, height = 0, idatChunks = 0;
        for (int at = 8; ;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            string type = Encoding.ASCII.GetString(png, at + 4, 4);
            var data = png.AsSpan(at + 8, length);
            // The CRC covers the type and the data but not the length.
            Assert.Equal(Crc32(png.AsSpan(at + 4, length + 4)), BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(at + 8 + length)));
            // The length, type and CRC are 4 bytes each, hence 12.
            at += 12 + length;
            if (type == "IEND") break;
            if (type == "IHDR")
            {
                (width, height) = (BinaryPrimitives.ReadInt32BigEndian(data), BinaryPrimitives.ReadInt32BigEndian(data[4..]));
                // Bit depth 8, colour type 6 (RGBA), and compression, filter and interlace all 0.
                Assert.Equal([8, 6, 0, 0, 0], data[8..].ToArray());
            }
            if (type == "IDAT") { zlib.Write(data); idatChunks++; }
        }
        zlib.Position = 0;
        var rows = new MemoryStream();
        new ZLibStream(zlib, CompressionMode.Decompress).CopyTo(rows);
        var raw = rows.ToArray();

        int stride = width * 4;
        // Each row is a filter byte followed by width × 4 bytes.
        Assert.Equal(height * (stride + 1), raw.Length);
        var image = new RawImage(width, height);
        var previous = new byte[stride];
        for (int y = 0; y < height; y++)
        {
            int filter = raw[y * (stride + 1)];
            var line = raw.AsSpan(y * (stride + 1) + 1, stride);
            for (int i = 0; i < stride; i++)
            {
                // a is the same channel one pixel left, b the byte above and c the one above-left;
                // all read 0 past the left edge and above the first row.
                int a = i >= 4 ? line[i - 4] : 0, b = previous[i], c = i >= 4 ? previous[i - 4] : 0;
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                // The byte addition wraps modulo 256, as the PNG filters require.
                line[i] += (byte)(filter switch
                {
                    0 => 0,
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c,
                    _ => throw new InvalidDataException($"Filter {filter}"),
                });
            }
            for (int i = 0; i < stride; i += 4)
                image.SetPixel(i / 4, y, (uint)line[i + 3] << 24 | (uint)line[i] << 16 | (uint)line[i + 1] << 8 | line[i + 2]);
            // The next row's filters need this row's unfiltered bytes, so they are copied out.
            previous = line.ToArray();
        }
        return (image, idatChunks);
    }

    /// <summary>CRC-32 one bit at a time, as the PNG specification writes it.</summary>
    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte value in bytes)
        {
            crc ^= value;
            // 0xEDB88320 is the reflected CRC-32 polynomial, with the register starting at all
            // ones and complemented at the end.
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
