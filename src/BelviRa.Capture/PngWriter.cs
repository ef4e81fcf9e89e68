using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace BelviRa.Capture;

/// <summary>
/// Writes the PNG files the app saves.
/// </summary>
/// <remarks>
/// <para>
/// The whole file is written by this class: the pixels are already in memory, so all that is
/// needed is the chunk layout, the row filters and the zlib stream around them.
/// </para>
/// <para>
/// Compression is the slow step, and it is the deflate that .NET implements in native code.
/// The rest is arithmetic over bytes in tight loops.
/// </para>
/// </remarks>
public static class PngWriter
{
    /// <summary>
    /// The eight-byte PNG signature that every file starts with. Readers reject a file that lacks
    /// it.
    /// </summary>
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly uint[] CrcTable = MakeCrcTable();

    public static byte[] Write(RawImage image, bool fast = false)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The starting capacity is a sixteenth of the raw pixel bytes, kept between 4 KB and 4 MB.
        // A 1920×1080 capture has 8,294,400 bytes, so it starts at 518,400.
        using var buffer = new MemoryStream((int)Math.Clamp((long)image.Bgra.Length / 16, 4096, 4194304));
        WriteTo(image, buffer, fast);
        return buffer.ToArray();
    }

    public static void WriteTo(RawImage image, Stream output, bool fast = false)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(output);

        output.Write(Signature);
        Span<byte> header = stackalloc byte[13];
        // IHDR is 13 bytes: width and height as big-endian 32-bit values, then the five one-byte
        // fields below.
        BinaryPrimitives.WriteInt32BigEndian(header, image.Width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], image.Height);
        header[8] = 8;   // bit depth
        header[9] = 6;   // colour type: RGBA
        header[10] = 0;  // deflate
        header[11] = 0;  // adaptive filtering
        header[12] = 0;  // no interlace
        Chunk(output, "IHDR", header);

        // The using order matters. zlib is disposed first, so its footer reaches IdatStream before
        // IdatStream writes its final chunk. Both finish before IEND is written.
        using (var idat = new IdatStream(output))
        using (var zlib = new ZLibStream(idat, fast ? CompressionLevel.Fastest : CompressionLevel.Optimal, leaveOpen: true))
        {
            int stride = image.Stride;
            // The two row buffers are swapped after each row, so the previous row survives without
            // an extra copy.
            var current = new byte[stride];
            var previous = new byte[stride];
            // Each row in the PNG stream is preceded by one filter-type byte.
            var line = new byte[stride + 1];
            for (int y = 0; y < image.Height; y++)
            {
                // The source is BGRA; PNG is RGBA. Swapping as we copy out costs nothing extra,
                // because the copy has to happen anyway to keep the filter's `previous` row.
                ToRgba(image.Row(y), current);

                // The first row has no row above it, and the fast path skips filtering altogether.
                int filter = fast || y == 0 ? 0 : ChooseFilter(current, previous);
                // Filter type 0 is None and 4 is Paeth. No other type is ever written.
                line[0] = (byte)filter;
                ApplyFilter(filter, current, previous, line.AsSpan(1));
                zlib.Write(line);

                (current, previous) = (previous, current);
            }
        }  // zlib flushes its footer and IdatStream flushes its last chunk here

        // IEND carries no data, so its chunk is a zero length, the type and the CRC.
        Chunk(output, "IEND", []);
    }

    /// <summary>
    /// This always uses the default compression, not the fast path.
    /// </summary>
    public static void Save(RawImage image, string path) => File.WriteAllBytes(path, Write(image));

    // --- Encoding -------------------------------------------------------------------------------

    /// <summary>A PNG chunk is length, type, data, CRC — all big-endian.</summary>
    private static void Chunk(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> length = stackalloc byte[4];
        // The length counts only the data, not the type or the CRC.
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);

        Span<byte> name = stackalloc byte[4];
        Encoding.ASCII.GetBytes(type, name);
        output.Write(name);
        output.Write(data);

        // The CRC covers the type and the data but not the length. It starts from all ones and is
        // inverted at the end, as the PNG CRC-32 requires.
        uint crc = Crc(name, 0xffff_ffff);
        crc = Crc(data, crc);
        Span<byte> trailer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(trailer, crc ^ 0xffff_ffff);
        output.Write(trailer);
    }

    private static void ToRgba(ReadOnlySpan<byte> bgra, Span<byte> rgba)
    {
        for (int i = 0; i < bgra.Length; i += 4)
        {
            rgba[i] = bgra[i + 2];
            rgba[i + 1] = bgra[i + 1];
            rgba[i + 2] = bgra[i];
            rgba[i + 3] = bgra[i + 3];
        }
    }

    /// <summary>
    /// None or Paeth, whichever leaves the smaller residuals on a sample of the row.
    /// </summary>
    private static int ChooseFilter(ReadOnlySpan<byte> line, ReadOnlySpan<byte> previous)
    {
        // Score about 128 pixels spread across the row rather than all of it.
        long sub = 0, up = 0;
        // For a 1920-pixel row (7680 bytes) the step is 15, so 128 pixels are scored. Rows under
        // 512 bytes score every pixel.
        int step = Math.Max(1, line.Length / (4 * 128));
        // Starting at the second pixel keeps i - 4 inside the row. Only the first byte of each
        // sampled pixel is scored.
        for (int i = 4; i < line.Length; i += 4 * step)
        {
            // Bytes are read as signed, so a wrapped difference of 255 counts as 1, like a
            // difference of -1. They are widened to int first, so that 128 scores 128.
            sub += Math.Abs((int)(sbyte)line[i]);
            up += Math.Abs((int)(sbyte)(line[i] - PaethPredictor(line[i - 4], previous[i], previous[i - 4])));
        }
        // Paeth wins only when it is strictly better.
        return up < sub ? 4 : 0;
    }

    private static void ApplyFilter(int filter, ReadOnlySpan<byte> line, ReadOnlySpan<byte> previous, Span<byte> output)
    {
        if (filter == 0) { line.CopyTo(output); return; }

        for (int i = 0; i < line.Length; i++)
        {
            // Neighbours outside the row count as zero, as the Paeth filter defines for the first
            // pixel.
            byte left = i >= 4 ? line[i - 4] : (byte)0;
            byte up = previous[i];
            byte upLeft = i >= 4 ? previous[i - 4] : (byte)0;
            output[i] = (byte)(line[i] - PaethPredictor(left, up, upLeft));
        }
    }

    private static byte PaethPredictor(byte a, byte b, byte c)
    {
        int p = a + b - c;
        int da = Math.Abs(p - a), db = Math.Abs(p - b), dc = Math.Abs(p - c);
        // Ties go to a first, then b. A decoder breaks ties in this order, so any other order
        // would decode to different pixels.
        return da <= db && da <= dc ? a : db <= dc ? b : c;
    }

    /// <summary>
    /// CRC-32 eight bytes per step, from eight 256-entry tables, with a byte-at-a-time tail.
    /// </summary>
    internal static uint Crc(ReadOnlySpan<byte> data, uint crc)
    {
        uint[] table = CrcTable;
        int i = 0;
        // Each step folds the running CRC into the first four bytes and looks up every byte in the
        // table that advances it by the right number of positions.
        for (; i + 8 <= data.Length; i += 8)
        {
            uint low = BinaryPrimitives.ReadUInt32LittleEndian(data[i..]) ^ crc;
            uint high = BinaryPrimitives.ReadUInt32LittleEndian(data[(i + 4)..]);
            crc = table[1792 + (int)(low & 0xff)] ^ table[1536 + (int)(low >> 8 & 0xff)]
                ^ table[1280 + (int)(low >> 16 & 0xff)] ^ table[1024 + (int)(low >> 24)]
                ^ table[768 + (int)(high & 0xff)] ^ table[512 + (int)(high >> 8 & 0xff)]
                ^ table[256 + (int)(high >> 16 & 0xff)] ^ table[(int)(high >> 24)];
        }
        // The remaining 0 to 7 bytes use the first table, one byte at a time.
        for (; i < data.Length; i++) crc = table[(crc ^ data[i]) & 0xff] ^ (crc >> 8);
        return crc;
    }

    private static uint[] MakeCrcTable()
    {
        var table = new uint[8 * 256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            // 0xEDB88320 is the reflected CRC-32 polynomial shared by PNG and zlib.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb8_8320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        // Each table continues where the last left off, so the wide steps are the
        // byte-at-a-time algorithm applied several bytes at once.
        for (int t = 1; t < 8; t++)
            for (int n = 0; n < 256; n++)
            {
                uint c = table[(t - 1) * 256 + n];
                // Table t gives the CRC effect of a byte followed by t zero bytes.
                table[t * 256 + n] = (c >> 8) ^ table[c & 0xff];
            }
        return table;
    }

    /// <summary>
    /// Every full IDAT chunk carries 256 KiB of compressed data. Only the last chunk can be
    /// shorter.
    /// </summary>
    internal const int IdatChunkSize = 256 * 1024;

    /// <summary>
    /// Turns compressed bytes into the image's IDAT chunks as they leave the compressor,
    /// one chunk per full buffer and a last one for what remains.
    /// </summary>
    private sealed class IdatStream(Stream output) : Stream
    {
        private readonly byte[] _buffer = new byte[IdatChunkSize];
        private int _count;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            while (!buffer.IsEmpty)
            {
                int take = Math.Min(buffer.Length, _buffer.Length - _count);
                buffer[..take].CopyTo(_buffer.AsSpan(_count));
                _count += take;
                buffer = buffer[take..];
                // A chunk is written only when the buffer is full, so every chunk but the last
                // holds exactly IdatChunkSize bytes.
                if (_count == _buffer.Length) { WriteChunk(); _count = 0; }
            }
        }

        public override void WriteByte(byte value) => Write([value]);
        /// <summary>
        /// An empty buffer is not written, so flushing twice never adds an empty IDAT chunk.
        /// </summary>
        public override void Flush() { if (_count > 0) { WriteChunk(); _count = 0; } }
        private void WriteChunk() => Chunk(output, "IDAT", _buffer.AsSpan(0, _count));

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Disposal writes whatever is still buffered as the final IDAT chunk.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) Flush(); base.Dispose(disposing); }
    }
}
