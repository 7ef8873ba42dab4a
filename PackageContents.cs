/*
 * Computes and checks a deterministic SHA-256 digest over a zip archive's contents. Compute first
 * validates every entry: path safety, reserved Windows names, Unix symbolic-link mode bits,
 * case-insensitive duplicates, file/directory conflicts and size limits. It then hashes the
 * entries in ordinal name order, feeding in an algorithm tag and, per entry, a length-prefixed
 * UTF-8 name, the declared length and the SHA-256 of the decompressed bytes. Verify validates the
 * expected proof, recomputes with count and size checked before any decompression, and compares
 * digests in fixed time.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalreMex.Launcher;

public static partial class PackageContents
{
    /// <summary>
    /// This tag is both required in proofs and hashed as the digest's prefix, so changing it
    /// invalidates every existing proof.
    /// </summary>
    public const string Algorithm = "zip-contents-sha256-v1";
    public const int MaxEntries = 20000;
    /// <summary>
    /// Caps the sum of declared uncompressed entry lengths at 32 GiB.
    /// </summary>
    public const long MaxExpandedBytes = 32L * 1024 * 1024 * 1024;

    /// <summary>
    /// Matches a path segment that is a device name alone or followed by a dot, case-insensitively:
    /// "con" and "COM1.txt" match, "CONSOLE" does not.
    /// </summary>
    private static readonly Regex ReservedNamePattern = new(@"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static partial Regex ReservedName();
    private static partial Regex ReservedName() => ReservedNamePattern;

    public static void ValidateProof(PackageContentProof proof)
    {
        // Counts must fall in 1..MaxEntries and 1..MaxExpandedBytes, and the digest must be 64 hex
        // characters (32 bytes).
        if (proof.Algorithm != Algorithm || proof.Entries is < 1 or > MaxEntries || proof.Bytes is < 1 or > MaxExpandedBytes || proof.SHA256 is not { Length: 64 } || !proof.SHA256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid signed package content proof.");
    }

    public static async Task Verify(string path, PackageContentProof expected, CancellationToken token = default)
    {
        ValidateProof(expected);
        // Passing the proof lets Compute reject count or size mismatches before reading any entry
        // data.
        var actual = await Compute(path, token, expected);
        // FromHexString accepts either letter case, so the comparison is over the 32 digest bytes,
        // not the text.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actual.SHA256), Convert.FromHexString(expected.SHA256)))
            throw new CryptographicException("Package contents do not match the signed release.");
    }

    public static async Task<PackageContentProof> Compute(string path, CancellationToken token = default, PackageContentProof? expected = null)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Rejects archives over 8 GiB on disk before parsing the zip directory.
        if (input.Length > 8L * 1024 * 1024 * 1024) throw new InvalidDataException("Compressed package is too large.");
        using var zip = new ZipArchive(input, ZipArchiveMode.Read);
        if (zip.Entries.Count is < 1 or > MaxEntries) throw new InvalidDataException("Invalid package entry count.");
        // The ordinal sort makes the hash order independent of archive order; the two sets are
        // case-insensitive so collisions on case-insensitive file systems are caught.
        var entries = new SortedDictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        var logical = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            var name = entry.FullName;
            // Dropping the trailing slash makes "a/" and "a" the same logical path, so they
            // collide as duplicates.
            var trimmed = name.EndsWith('/') ? name[..^1] : name;
            // For example, "Data/x" after "data/X" fails here as a duplicate, and "a/./b" or
            // "tools/aux.dll" fail on their segments.
            if (name.Length > 1024 || string.IsNullOrEmpty(trimmed) || !name.IsNormalized(NormalizationForm.FormC) || name.Contains('\\')
                || trimmed.Split('/').Any(part => part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || ReservedName().IsMatch(part) || part.Any(character => char.IsControl(character) || "<>:\"|?*".Contains(character)))
                || ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) || !logical.Add(trimmed))
                throw new InvalidDataException("Unsafe or duplicate package path.");
            // Directory entries must declare zero length; only file entries are recorded for the
            // conflict check.
            if (name.EndsWith('/')) { if (entry.Length != 0) throw new InvalidDataException("Directory entry contains data."); }
            else files.Add(trimmed);
            // checked throws on overflow instead of wrapping past the size cap.
            total = checked(total + entry.Length);
            if (total > MaxExpandedBytes) throw new InvalidDataException("Expanded package is too large.");
            entries.Add(name, entry);
        }
        // Every prefix ending before a slash must not also be a file: a file "bin" plus an entry
        // "bin/app.exe" is rejected.
        foreach (var file in logical)
            for (var index = file.IndexOf('/'); index >= 0; index = file.IndexOf('/', index + 1))
                if (files.Contains(file[..index])) throw new InvalidDataException("Conflicting package file and directory paths.");
        // The entry count includes directory entries, and Bytes is the declared total, not the
        // bytes read.
        if (expected is not null && (expected.Entries != entries.Count || expected.Bytes != total)) throw new InvalidDataException("Package content count or size mismatch.");
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The NUL-terminated tag separates this digest from any other input format.
        digest.AppendData(Encoding.ASCII.GetBytes(Algorithm + "\0"));
        var integer = new byte[8];
        var buffer = new byte[128 * 1024];
        foreach (var (entryPath, entry) in entries)
        {
            token.ThrowIfCancellationRequested();
            var pathBytes = Encoding.UTF8.GetBytes(entryPath);
            // The 4-byte big-endian length prefix keeps the boundary between a name and the next
            // field unambiguous.
            BinaryPrimitives.WriteInt32BigEndian(integer, pathBytes.Length);
            digest.AppendData(integer, 0, 4);
            digest.AppendData(pathBytes);
            // The same 8-byte buffer is reused: 4 bytes for the name length, then all 8 for the
            // declared size.
            BinaryPrimitives.WriteInt64BigEndian(integer, entry.Length);
            digest.AppendData(integer);
            using var fileDigest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var content = entry.Open();
            long read = 0;
            int count;
            // Actual decompressed bytes are counted against the declared length, so an entry
            // producing more or fewer bytes than it declares fails.
            while ((count = await content.ReadAsync(buffer, token)) > 0)
            {
                read += count;
                if (read > entry.Length) throw new InvalidDataException("Expanded entry exceeds its declared size.");
                fileDigest.AppendData(buffer, 0, count);
            }
            if (read != entry.Length) throw new InvalidDataException("Package entry is truncated.");
            // Each entry contributes its 32-byte content hash rather than its raw data.
            digest.AppendData(fileDigest.GetHashAndReset());
        }
        // ToHexString gives uppercase hex.
        return new PackageContentProof(Algorithm, entries.Count, total, Convert.ToHexString(digest.GetHashAndReset()));
    }
}
