using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Privilix.Setup;

/// <summary>
/// The installer for the program itself, carried inside the setup file.
/// </summary>
/// <remarks>
/// <see cref="Offset"/> is where the program's own bytes end, which is also the length of the program
/// it was before this installer was stitched on.
/// </remarks>
internal sealed class Payload
{
    private const string Magic = "XGSETUP1";
    /// <summary>
    /// Trailer: 8-byte payload length, 4-byte metadata length, 4-byte version, then the 8-byte
    /// magic. The file runs program, payload, metadata, trailer, then any signature.
    /// </summary>
    private const int TrailerSize = 24;

    private Payload(long offset, long length, string sha256, string fileName)
        => (Offset, Length, Sha256, FileName) = (offset, length, sha256, fileName);

    public long Offset { get; }
    public long Length { get; }
    public string Sha256 { get; }
    public string FileName { get; }

    public static string ExePath => Process.GetCurrentProcess().MainModule?.FileName ?? typeof(Payload).Assembly.Location;

    /// <summary>
    /// Finds the payload, if there is one — an ordinary .exe is itself a perfectly valid PE file
    /// with appended bytes, so this can only be trusted by seeking to the end and checking.
    /// A signature after the payload is skipped, and the trailer is looked for a few bytes below
    /// where it ends; anything that does not check out reads as "no payload", never as a damaged one.
    /// </summary>
    public static Payload? Read()
    {
        try
        {
            using var file = new FileStream(ExePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(file);

            long end = SignatureStart(file, reader) ?? file.Length;
            // Tries the trailer ending at end, end-1, … end-7, so up to 7 bytes between the
            // trailer and the signature or file end are allowed.
            for (int step = 0; step < 8; step++)
            {
                long trailerEnd = end - step;
                if (trailerEnd < TrailerSize) return null;

                file.Seek(trailerEnd - TrailerSize, SeekOrigin.Begin);
                long length = reader.ReadInt64();
                int metaLength = reader.ReadInt32();
                int version = reader.ReadInt32();
                // A wrong magic only moves the search one byte down; a right magic with bad fields
                // ends it.
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != Magic) continue;
                // The sum check keeps the computed offset at or above 0.
                if (version != 1 || length <= 0 || metaLength <= 0 || length + metaLength + TrailerSize > trailerEnd)
                    return null;

                file.Seek(trailerEnd - TrailerSize - metaLength, SeekOrigin.Begin);
                string meta = Encoding.UTF8.GetString(reader.ReadBytes(metaLength));

                return new Payload(
                    offset: trailerEnd - TrailerSize - metaLength - length,
                    length: length,
                    sha256: Field(meta, "sha256"),
                    fileName: Field(meta, "file"));
            }
            return null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Where the program that was wrapped begins, and so how long it is.</summary>
    public long ProgramLength => Offset;

    /// <summary>
    /// Copies the MSI out to a private folder, checks it, and keeps it open.
    /// </summary>
    public ExtractedMsi Extract(string tag, Action<double>? progress)
    {
        string folder = Path.Combine(TempFolder, $"{tag}-msi-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        string msiPath = Path.Combine(folder, FileName.Length > 0 ? Path.GetFileName(FileName) : "setup.msi");
        FileStream? locked = null;

        try
        {
            using (var source = new FileStream(ExePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (var output = new FileStream(msiPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
            {
                source.Seek(Offset, SeekOrigin.Begin);
                var buffer = new byte[1 << 20];
                long remaining = Length;
                while (remaining > 0)
                {
                    int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                    if (read <= 0) throw new IOException("The setup file is incomplete.");
                    output.Write(buffer, 0, read);
                    remaining -= read;
                    // Copying fills 0 to 0.6 and hashing 0.6 to 1: halfway through the copy
                    // reports 0.3.
                    progress?.Invoke(0.6 * (1 - (double)remaining / Length));
                }
            }

            // Reopened and held from here on — the bytes checked are the bytes run.
            locked = new FileStream(msiPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            if (locked.Length != Length)
                throw new InvalidDataException("The setup file is damaged (its size does not match). Download it again.");

            using (var sha = SHA256.Create())
            {
                var buffer = new byte[1 << 20];
                long hashed = 0;
                int read;
                while ((read = locked.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    hashed += read;
                    progress?.Invoke(0.6 + 0.4 * hashed / Length);
                }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

                string actual = Hex(sha.Hash!);
                // An empty sha256 in the metadata skips this comparison, leaving only the size
                // check.
                if (Sha256.Length > 0 && !actual.Equals(Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The setup file is damaged (its contents do not match). Download it again.");
            }

            var extracted = new ExtractedMsi(msiPath, folder, locked);
            // Cleared so the catch below does not close a stream ExtractedMsi now owns.
            locked = null;
            return extracted;
        }
        catch
        {
            // Failing after CreateNew but before ExtractedMsi takes ownership would strand this copy
            // — and the next attempt uses a fresh (Guid-keyed) folder, so nothing would ever clean it up.
            locked?.Dispose();
            TryDeleteFolder(folder);
            throw;
        }
    }

    public static string TempFolder => Path.Combine(Path.GetTempPath(), "BelviRa Setup");

    /// <summary>Folders this installer has left behind, for clearing out before a new copy.</summary>
    public static string ExtractFolderPattern(string tag) => $"{tag}-msi-*";

    public static void TryDeleteFolder(string folder)
    {
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        catch (IOException) { /* a copy still open elsewhere; the next run clears it */ }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Where the PE image signature begins, if there is one.
    /// </summary>
    /// <remarks>
    /// Read from the security data directory (IMAGE_DIRECTORY_ENTRY_SECURITY = 4); a directory that
    /// does not fit inside the file reads as no signature.
    /// </remarks>
    private static long? SignatureStart(FileStream file, BinaryReader reader)
    {
        if (file.Length < 64) return null;

        // e_lfanew -> "PE\0\0" -> optional-header magic -> the security data directory, with the
        // layout checked at every step because none of it is promised to us.
        file.Seek(0x3C, SeekOrigin.Begin);
        int peOffset = reader.ReadInt32();
        // 24 covers the 4-byte "PE\0\0" and the 20-byte file header, and 2 the optional-header
        // magic.
        if (peOffset <= 0 || peOffset + 24 + 2 > file.Length) return null;

        file.Seek(peOffset, SeekOrigin.Begin);
        if (reader.ReadUInt32() != 0x00004550) return null; // "PE\0\0"

        long optional = peOffset + 24; // the optional header follows the 20-byte file header
        file.Seek(optional, SeekOrigin.Begin);
        int headerMagic = reader.ReadUInt16();
        long directory = headerMagic switch
        {
            0x10B => optional + 96,  // PE32:  its data directories begin at offset 96
            0x20B => optional + 112, // PE32+: offset 112
            _ => -1,
        };
        // 40 bytes covers data directories 0 to 4, at 8 bytes each.
        if (directory < 0 || directory + 40 > file.Length) return null;

        file.Seek(directory + 4 * 8, SeekOrigin.Begin); // data directory 4: the security directory
        uint address = reader.ReadUInt32();
        uint size = reader.ReadUInt32();
        if (address <= 0 || size <= 0 || (long)address + size > file.Length) return null;

        // For this directory the address is a file offset, not an RVA, so it can be used directly
        // as the end of the payload.
        return address;
    }

    private static string Hex(byte[] bytes)
    {
        var text = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes) text.Append(b.ToString("x2"));
        return text.ToString();
    }

    private static string Field(string json, string name)
    {
        // Narrow and deliberate: reads one string field of a small, flat JSON object.
        var key = $"\"{name}\"";
        int at = json.IndexOf(key, StringComparison.Ordinal);
        if (at < 0) return "";
        int colon = json.IndexOf(':', at) + 1;
        int open = json.IndexOf('"', colon), close = json.IndexOf('"', open + 1);
        return open < 0 || close <= open ? "" : json.Substring(open + 1, close - open - 1);
    }
}

/// <summary>
/// The embedded installer for the program itself, extracted and held.
/// </summary>
internal sealed class ExtractedMsi : IDisposable
{
    private FileStream? _lock;

    internal ExtractedMsi(string path, string folder, FileStream locked) => (Path, Folder, _lock) = (path, folder, locked);

    public string Path { get; }
    public string Folder { get; }

    public void Dispose()
    {
        // Closed first, because the open handle would make deleting the folder fail.
        _lock?.Dispose();
        _lock = null;
        Payload.TryDeleteFolder(Folder);
    }
}
