/*
 * Checks a downloaded package file against a signed feed asset in two ways. VerifyPackage compares
 * the file length, then its SHA-256, with the asset's values. VerifyIdentity reads the package's
 * single root .nuspec and compares its id and version with the asset.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;
using Velopack;

namespace ZalreMex.Launcher;

/// <summary>
/// Checks a downloaded package against the asset that the verified, signed feed lists.
/// </summary>
public static class SignedFeed
{
    public static async Task VerifyPackage(string path, VelopackAsset asset, CancellationToken token = default)
    {
        // The cheap length check rejects a truncated or oversized file before any hashing.
        if (new FileInfo(path).Length != asset.Size)
            throw new InvalidDataException("Package size does not match the signed release: " + asset.FileName);
        if (!await HasSignedHash(path, asset, token))
            throw new CryptographicException("Package does not match the signed release: " + asset.FileName);
    }

    /// <summary>
    /// The package's root .nuspec must name the signed asset's id and version, so a correctly
    /// hashed package of another app or release is still refused.
    /// </summary>
    public static void VerifyIdentity(string path, VelopackAsset asset)
    {
        using var package = ZipFile.OpenRead(path);
        // Zip entry names use forward slashes, so a name without one sits at the package root.
        var manifests = package.Entries.Where(entry => !entry.FullName.Contains('/')
            && entry.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (manifests.Length != 1) throw new InvalidDataException("Package has no single root .nuspec.");
        XElement? metadata;
        using (var input = manifests[0].Open())
            metadata = XDocument.Load(input).Root?.Elements().FirstOrDefault(element => element.Name.LocalName == "metadata");
        string? Read(string name) => metadata?.Elements().FirstOrDefault(element => element.Name.LocalName == name)?.Value.Trim();
        // The id match ignores case, while the version must parse and be equal.
        if (!string.Equals(Read("id"), asset.PackageId, StringComparison.OrdinalIgnoreCase)
            || !SemanticVersion.TryParse(Read("version"), out var version) || version != asset.Version)
            throw new InvalidDataException("Package identity does not match the signed release: " + asset.FileName);
    }

    internal static async Task<bool> HasSignedHash(string path, VelopackAsset asset, CancellationToken token)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A hash of another length gives false.
        return CryptographicOperations.FixedTimeEquals(
            await SHA256.HashDataAsync(input, token), Convert.FromHexString(asset.SHA256));
    }
}
