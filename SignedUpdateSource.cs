using System.Formats.Asn1;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace ZalreMex.Launcher;

/// <summary>
/// Reads releases only from a feed signed with the configured key. Downloads that Prefetch makes
/// wait in the downloads folder until Velopack asks for them.
/// </summary>
public sealed class SignedUpdateSource(LauncherConfig config, string? downloads = null) : IUpdateSource, IDisposable
{
    private const string RsaEncryption = "1.2.840.113549.1.1.1";
    private readonly HttpClient http = new();
    /// <summary>
    /// The payload of the last feed that passed every check, with the assets it lists.
    /// </summary>
    private volatile VerifiedFeed? verified;

    public DiskSpaceGuard Space { get; } = DiskSpaceGuard.Default;
    internal string Channel => config.Channel;

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string? appId,
        string? channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        var text = await http.GetStringAsync(config.UpdateUrl + "releases." + channel + ".signed.json");
        var envelope = JsonSerializer.Deserialize<FeedEnvelope>(text)
            ?? throw new InvalidDataException("The update feed is empty.");
        using (var key = ReadPublicKey(config.PublicKeyPem))
        {
            if (!key.VerifyData(Encoding.UTF8.GetBytes(envelope.Payload), Convert.FromBase64String(envelope.Signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new CryptographicException("The update feed signature is invalid.");
        }
        var payload = JsonSerializer.Deserialize<FeedPayload>(envelope.Payload)
            ?? throw new InvalidDataException("The update feed payload is empty.");
        var now = DateTimeOffset.UtcNow;
        if (payload.Schema != 1) throw new InvalidDataException("Unsupported update feed schema " + payload.Schema + ".");
        if (payload.AppId != config.AppId || payload.Channel != config.Channel)
            throw new InvalidDataException($"The update feed is for {payload.AppId}/{payload.Channel}, not {config.AppId}/{config.Channel}.");
        if (payload.ExpiresUtc <= now) throw new InvalidDataException("The update feed expired at " + payload.ExpiresUtc.ToString("O") + ".");
        if (payload.PublishedUtc > now) throw new InvalidDataException("The update feed is dated in the future.");
        var feed = VelopackAssetFeed.FromJson(payload.Feed.GetRawText());
        verified = new VerifiedFeed(payload, feed.Assets);
        return feed;
    }

    /// <summary>
    /// Null only for a release that the verified feed lists without a proof; a lookup that cannot
    /// be made throws, so it is never mistaken for a legacy release.
    /// </summary>
    public PackageContentProof? GetContentProof(VelopackAsset asset)
    {
        var feed = verified ?? throw new InvalidOperationException("No signed update feed has been verified.");
        if (!feed.Assets.Any(known => known.FileName == asset.FileName && known.Size == asset.Size
            && string.Equals(known.SHA256, asset.SHA256, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("The package is not listed in the signed update feed: " + asset.FileName);
        return feed.Payload.Contents is { } contents && contents.TryGetValue(asset.FileName, out var proof) ? proof : null;
    }

    public async Task Prefetch(VelopackAsset[] assets, Action<int>? progress, CancellationToken token)
    {
        if (downloads is null) return;
        var missing = new List<VelopackAsset>();
        foreach (var asset in assets)
            if (!await IsPrefetched(asset, token)) missing.Add(asset);
        Space.Require("downloading the update", [.. missing.Select(asset => new SpaceDemand(downloads, asset.Size, 1))]);
        long total = Math.Max(1, missing.Sum(asset => asset.Size)), done = 0;
        foreach (var asset in missing)
        {
            var file = PrefetchedPath(asset);
            await Download(asset, file + ".partial",
                percent => progress?.Invoke((int)((done + asset.Size * percent / 100) * 100 / total)), token);
            File.Move(file + ".partial", file, true);
            done += asset.Size;
        }
        progress?.Invoke(100);
    }

    public async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
        Action<int> progress, CancellationToken cancelToken = default)
    {
        if (downloads is not null && await IsPrefetched(releaseEntry, cancelToken))
        {
            File.Move(PrefetchedPath(releaseEntry), localFile, true);
            progress(100);
            return;
        }
        await Download(releaseEntry, localFile, progress, cancelToken);
    }

    public void Dispose() => http.Dispose();

    private string PrefetchedPath(VelopackAsset asset) => Path.Combine(downloads!, asset.FileName);

    private async Task<bool> IsPrefetched(VelopackAsset asset, CancellationToken token)
    {
        var file = PrefetchedPath(asset);
        return File.Exists(file) && await SignedFeed.HasSignedHash(file, asset, token);
    }

    private async Task Download(VelopackAsset asset, string file, Action<int> progress, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        using var response = await http.GetAsync(config.UpdateUrl + asset.FileName, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        using var input = await response.Content.ReadAsStreamAsync();
        using var output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[128 * 1024];
        long read = 0;
        int count;
        while ((count = await input.ReadAsync(buffer, token)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, count), token);
            read += count;
            progress((int)Math.Min(100, read * 100 / Math.Max(1, asset.Size)));
        }
    }

    /// <summary>
    /// Reads an SPKI "PUBLIC KEY" PEM; net48 has no ImportFromPem. An empty or unreadable key
    /// refuses every feed.
    /// </summary>
    private static RSA ReadPublicKey(string pem)
    {
        try
        {
            var body = string.Concat(pem.Split('\n').Select(line => line.Trim()).Where(line => !line.StartsWith("-----")));
            var spki = new AsnReader(Convert.FromBase64String(body), AsnEncodingRules.DER).ReadSequence();
            if (spki.ReadSequence().ReadObjectIdentifier() != RsaEncryption)
                throw new CryptographicException("The update public key is not an RSA key.");
            var key = new AsnReader(spki.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
            var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters { Modulus = Unsigned(key.ReadIntegerBytes()), Exponent = Unsigned(key.ReadIntegerBytes()) });
            return rsa;
        }
        catch (Exception exception) when (exception is AsnContentException or FormatException)
        {
            throw new CryptographicException("The update public key is missing or unreadable.", exception);
        }
    }

    private static byte[] Unsigned(ReadOnlyMemory<byte> integer) =>
        (integer.Length > 1 && integer.Span[0] == 0 ? integer[1..] : integer).ToArray();

    private sealed record VerifiedFeed(FeedPayload Payload, VelopackAsset[] Assets);
}
