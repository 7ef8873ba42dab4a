/*
 * Converts either an opened package zip or a signed content proof into a SpaceDemand of directory,
 * byte count and entry count for the pre-write space checks.
 */
using System.IO;
using System.IO.Compression;

namespace ZalreMex.Launcher;

internal static class UpdateSpaceRequirements
{
    internal static SpaceDemand ExtractedPackage(
        string? packagesDirectory, ZipArchive package)
    {
        int entries = package.Entries.Count;
        // Between 1 and PackageContents.MaxEntries entries are accepted.
        if (entries is < 1 or > PackageContents.MaxEntries)
            throw new InvalidDataException("Invalid package entry count for installation space.");
        long bytes = 0;
        foreach (ZipArchiveEntry entry in package.Entries)
        {
            // checked throws OverflowException if the running sum overflows a long. Example: three
            // entries of 100 bytes give a demand of 300 bytes across 3 entries.
            bytes = checked(bytes + entry.Length);
            // A huge-size or many-entry claim cannot force an oversized
            // staging directory.
            if (bytes > PackageContents.MaxExpandedBytes)
                throw new InvalidDataException("Expanded package is too large.");
        }
        return new(packagesDirectory, bytes, package.Entries.Count);
    }

    internal static SpaceDemand SignedExtraction(
        string? packagesDirectory, PackageContentProof proof)
    {
        // The proof is validated before its Bytes and Entries are used as the demand.
        PackageContents.ValidateProof(proof);
        return new(packagesDirectory, proof.Bytes, proof.Entries);
    }
}
