/*
 * Checks that a locally served update feed is accepted only when its RSA signature, app id,
 * channel, time window and schema all pass, and that packages are checked again after download.
 * Each test first calls Publish, which zips a package into the release folder that FeedServer was
 * given. Publish then writes a feed listing the package's hashes and an optional content proof,
 * and signs it with the static key. Tests then build a SignedUpdateSource and a
 * TrustedUpdateManager over the same temp folders and drive check, prefetch, download and
 * readiness in that order.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;

namespace ZalreMex.Launcher.Tests;

public sealed class SignedUpdateTests : IDisposable
{
    /// <summary>
    /// One 2048-bit key for the whole process. It must stay declared before PublicKeyPem, because
    /// static initializers run in textual order and ExportPublicKey reads it.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly string PublicKeyPem = ExportPublicKey(Key);
    /// <summary>
    /// The constructor reads folder["release"], so the folder field must exist before it runs.
    /// </summary>
    private readonly TempFolder folder = new();
    private readonly FeedServer server;

    public SignedUpdateTests() => server = new FeedServer(Directory.CreateDirectory(folder["release"]).FullName);

    public void Dispose()
    {
        // The server is stopped before the folder it was given is deleted.
        server.Dispose();
        folder.Dispose();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task UpdateIsFoundPrefetchedDownloadedAndReady(bool withProof)
    {
        var name = await Publish(proof: withProof);
        using var source = Source();
        var manager = Manager(source);
        var update = (await manager.CheckForUpdatesAsync())!;
        Assert.Equal("1.0.1", update.TargetFullRelease.Version.ToString());
        // A proof is exposed only for feeds where Publish included one.
        Assert.Equal(withProof, source.GetContentProof(update.TargetFullRelease) is not null);
        var progress = new List<int>();
        await manager.PrefetchAsync(update, progress.Add);
        Assert.Equal(100, progress.Last());
        // Prefetch leaves the package in the downloads folder passed to Source.
        Assert.True(File.Exists(System.IO.Path.Combine(folder["downloads"], name)));
        await manager.DownloadUpdatesAsync(update);
        await manager.VerifyReady(update);
        // One request across prefetch and download shows the download reused the prefetched file.
        Assert.Equal(1, server.Requests(name));
    }

    [Theory]
    [InlineData("signature", typeof(CryptographicException))]
    [InlineData("no key", typeof(CryptographicException))]
    [InlineData("other app", typeof(InvalidDataException))]
    [InlineData("other channel", typeof(InvalidDataException))]
    [InlineData("expired", typeof(InvalidDataException))]
    [InlineData("published ahead", typeof(InvalidDataException))]
    [InlineData("schema", typeof(InvalidDataException))]
    public async Task FeedsThatFailAnyCheckAreRefused(string fault, Type expected)
    {
        // Each case changes exactly one input from Publish's defaults. Published moves to 60
        // minutes ahead, and expires moves to 1 minute ago. The "no key" case keeps a valid feed
        // and only blanks the key.
        await Publish(appId: fault == "other app" ? "OtherGame" : "ZalreMexBeta", channel: fault == "other channel" ? "stable" : "beta",
            published: fault == "published ahead" ? 60 : -5, expires: fault == "expired" ? -1 : 60 * 24,
            schema: fault == "schema" ? 2 : 1, forgedSignature: fault == "signature");
        using var source = new SignedUpdateSource(Config() with { PublicKeyPem = fault == "no key" ? "" : PublicKeyPem });
        // ThrowsAnyAsync also accepts subclasses, so the exact type is checked separately on the
        // next line.
        var exception = await Assert.ThrowsAnyAsync<Exception>(() => Manager(source).CheckForUpdatesAsync());
        Assert.IsType(expected, exception);
        // After a refused feed the source holds no asset list, so any proof lookup throws.
        Assert.Throws<InvalidOperationException>(() => source.GetContentProof(new VelopackAsset()));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task APackageChangedAfterDownloadIsNotReady(bool withProof)
    {
        var name = await Publish(proof: withProof);
        using var source = Source();
        var manager = Manager(source);
        var update = (await manager.CheckForUpdatesAsync())!;
        await manager.DownloadUpdatesAsync(update);
        // The new package has the same id and version but different content, and it overwrites the
        // downloaded copy in the packages folder.
        PackageTests.Zip(folder["tampered.zip"], ("ZalreMexBeta.nuspec", Nuspec("ZalreMexBeta", "1.0.1")), ("lib/app/release.txt", "9.9.9"));
        File.Copy(folder["tampered.zip"], System.IO.Path.Combine(folder["packages"], name), true);
        var exception = await Assert.ThrowsAnyAsync<Exception>(() => manager.VerifyReady(update));
        // Either a hash or a proof mismatch is acceptable, depending on withProof.
        Assert.True(exception is CryptographicException or InvalidDataException, exception.ToString());
    }

    [Fact]
    public async Task APackageThatNamesAnotherAppIsRefused()
    {
        // The feed still names ZalreMexBeta and is validly signed, so only the id inside the
        // nuspec differs. The check therefore succeeds and the download must refuse.
        await Publish(packageId: "OtherGame");
        using var source = Source();
        var manager = Manager(source);
        var update = (await manager.CheckForUpdatesAsync())!;
        await Assert.ThrowsAsync<InvalidDataException>(() => manager.DownloadUpdatesAsync(update));
    }

    [Fact]
    public async Task ContentProofLookupFailsForAnAssetTheFeedDoesNotList()
    {
        await Publish();
        using var source = Source();
        var update = (await Manager(source).CheckForUpdatesAsync())!;
        // Adding one byte to the size makes the asset match none that the feed listed.
        var forged = update.TargetFullRelease with { Size = update.TargetFullRelease.Size + 1 };
        Assert.Throws<InvalidOperationException>(() => source.GetContentProof(forged));
    }

    private LauncherConfig Config() => new() { UpdateUrl = server.Url, PublicKeyPem = PublicKeyPem, TestMode = true };

    private SignedUpdateSource Source() => new(Config(), downloads: folder["downloads"]);

    /// <summary>
    /// The locator reports ZalreMexBeta 1.0.0 as installed, so 1.0.1 counts as an update, and
    /// downloads land in folder["packages"].
    /// </summary>
    private TrustedUpdateManager Manager(SignedUpdateSource source) =>
        new(source, new TestVelopackLocator("ZalreMexBeta", "1.0.0", folder["packages"], new NullVelopackLogger()));

    private static string Nuspec(string id, string version) =>
        $"<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd\"><metadata><id>{id}</id><version>{version}</version></metadata></package>";

    private async Task<string> Publish(bool proof = true, string appId = "ZalreMexBeta", string channel = "beta", int published = -5,
        int expires = 60 * 24, int schema = 1, bool forgedSignature = false, string packageId = "ZalreMexBeta")
    {
        const string version = "1.0.1";
        var name = $"ZalreMexBeta-{version}-full.nupkg";
        var path = PackageTests.Zip(folder[System.IO.Path.Combine("release", name)],
            ("ZalreMexBeta.nuspec", Nuspec(packageId, version)), ("lib/app/release.txt", version));
        var bytes = File.ReadAllBytes(path);
        using var sha1 = SHA1.Create();
        // The hashes are the uppercase hex of the exact zip bytes that the server will serve.
        var asset = new { PackageId = "ZalreMexBeta", Version = version, Type = "Full", FileName = name,
            SHA1 = Convert.ToHexString(sha1.ComputeHash(bytes)), SHA256 = Convert.ToHexString(SHA256.HashData(bytes)), Size = bytes.Length };
        var now = DateTimeOffset.UtcNow;
        // Published and expires are minute offsets from now. The defaults are -5 and 1440, a
        // window that began five minutes ago and runs for a day.
        var payload = JsonSerializer.Serialize(new FeedPayload(schema, appId, channel, now.AddMinutes(published), now.AddMinutes(expires),
            JsonSerializer.SerializeToElement(new { Assets = new[] { asset } }),
            proof ? new() { [name] = await PackageContents.Compute(path) } : null));
        // A forged feed signs the payload plus a trailing space, so the signature no longer
        // matches the payload text that is written.
        var signature = Key.SignData(Encoding.UTF8.GetBytes(forgedSignature ? payload + " " : payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The envelope carries the payload as a string, so the verifier sees exactly the bytes
        // that were signed.
        File.WriteAllText(folder[System.IO.Path.Combine("release", "releases.beta.signed.json")],
            JsonSerializer.Serialize(new FeedEnvelope(payload, Convert.ToBase64String(signature))));
        return name;
    }

    /// <summary>
    /// Builds a SubjectPublicKeyInfo by hand. The inner SEQUENCE is the modulus and exponent, and
    /// it is wrapped in the rsaEncryption algorithm identifier with NULL parameters and a BIT
    /// STRING, then PEM-armoured.
    /// </summary>
    private static string ExportPublicKey(RSA key)
    {
        var parameters = key.ExportParameters(false);
        var rsaKey = new AsnWriter(AsnEncodingRules.DER);
        using (rsaKey.PushSequence())
        {
            // WriteIntegerUnsigned adds a leading zero byte when the top bit is set, so the
            // integers stay positive in DER.
            rsaKey.WriteIntegerUnsigned(parameters.Modulus);
            rsaKey.WriteIntegerUnsigned(parameters.Exponent);
        }
        var spki = new AsnWriter(AsnEncodingRules.DER);
        using (spki.PushSequence())
        {
            using (spki.PushSequence())
            {
                spki.WriteObjectIdentifier("1.2.840.113549.1.1.1");
                spki.WriteNull();
            }
            spki.WriteBitString(rsaKey.Encode());
        }
        // InsertLineBreaks wraps the base64 text every 76 characters.
        return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(spki.Encode(), Base64FormattingOptions.InsertLineBreaks)
            + "\n-----END PUBLIC KEY-----\n";
    }
}
