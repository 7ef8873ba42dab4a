using System.IO;
using System.IO.Compression;

namespace ZalreMex.Launcher;

internal static class UpdateSpaceRequirements
{
    internal static SpaceDemand ExtractedPackage(
        string? packagesDirectory, ZipArchive package)
    {
        // 32 GiB, the cap on the summed uncompressed entry lengths.
        const long WindowsGameDiskLimit = 32L * 1024 * 1024 * 1024;
        int entries = package.Entries.Count;
        // An empty archive or one with more than 20,000 entries is rejected before any sizing.
        if (entries is < 1 or > 20_000)
            throw new InvalidDataException("Invalid package entry count for installation space.");
        long bytes = 0;
        foreach (ZipArchiveEntry entry in package.Entries)
        {
            // checked makes an overflowing sum of claimed lengths throw rather than wrap to a
            // small number.
            bytes = checked(bytes + entry.Length);
            // A huge-size or many-entry claim cannot force an oversized
            // staging directory.
            if (bytes > WindowsGameDiskLimit)
                throw new InvalidDataException("Expanded package is too large.");
        }
        return new(packagesDirectory, bytes, package.Entries.Count);
    }

    internal static SpaceDemand SignedExtraction(
        string? packagesDirectory, PackageContentProof proof)
    {
        // The proof is validated first so its byte and entry counts are not taken unchecked.
        PackageContents.ValidateProof(proof);
        return new(packagesDirectory, proof.Bytes, proof.Entries);
    }
}
