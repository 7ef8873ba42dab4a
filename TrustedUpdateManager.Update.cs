/*
 * Extends the Velopack update manager so that every prepared full package is checked against the
 * signed source before it is used. When a content proof exists, the check runs through
 * PackageContents and SignedFeed.VerifyIdentity; otherwise it runs through
 * SignedFeed.VerifyPackage. On Windows, DownloadUpdatesAsync reserves disk space and prepares
 * packages through a second manager pointed at a staged updater location. It then publishes the
 * verified package into that stage and reruns VerifyReady. On other platforms it only prepares and
 * verifies. Delta application is refused without a proof, and package cleanup is suppressed.
 */
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Velopack;

namespace ZalreMex.Launcher;

public sealed partial class TrustedUpdateManager : UpdateManager
{
    /// <summary>
    /// Shared with any staged manager built from this one; it supplies content proofs, prefetching
    /// and the Space check used before disk writes.
    /// </summary>
    private SignedUpdateSource source;

    /// <summary>
    /// The base's latestLocalFull argument is discarded. The delta base is the first local full
    /// package at exactly CurrentVersion, or null when no such package exists.
    /// </summary>
    protected override UpdateInfo CreateDeltaUpdateStrategy(
        VelopackAsset[] feed, VelopackAsset? latestLocalFull, VelopackAsset latestRemoteFull)
    {
        // Never delta from a failed or partially verified local package.
        VelopackAsset? baseFull = Locator.GetLocalPackages()
            .FirstOrDefault(asset => asset.Type == VelopackAssetType.Full && asset.Version == CurrentVersion);
        return base.CreateDeltaUpdateStrategy(feed, baseFull, latestRemoteFull);
    }

    public async Task PrefetchAsync(
        UpdateInfo update, Action<int>? progress = null, CancellationToken token = default)
    {
        PackageContentProof? proof = source.GetContentProof(update.TargetFullRelease);
        // The proof is looked up before this early return, so the lookup still happens when the
        // package is already cached.
        if (File.Exists(PackagePath(update.TargetFullRelease))) return;
        // Match DownloadUpdatesAsync exactly, or a large delta chain would scan
        // the remote feed twice and then discard the prefetched bytes.
        VelopackAsset[] deltas = update.DeltasToTarget.OrderBy(asset => asset.Version).ToArray();
        // Example: three deltas of 10, 20 and 30 MB against an 80 MB full release, with a proof
        // and a base release, prefetch the deltas. If they sum to 90 MB, or the proof is null,
        // only the full package is prefetched.
        bool useDeltas = update.BaseRelease is not null && deltas.Length > 0
            && deltas.Length <= MaximumDeltasBeforeFallback
            && deltas.Sum(asset => asset.Size) <= update.TargetFullRelease.Size && proof is not null;
        await source.Prefetch(useDeltas ? deltas : [update.TargetFullRelease], progress, token);
    }

    public async Task VerifyReady(UpdateInfo update, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        source.GetContentProof(update.TargetFullRelease);
        string path = PackagePath(update.TargetFullRelease);
        // FileShare.Read refuses other writers, so the file cannot change while it is held open
        // across verification and the zip checks.
        using var input = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        await VerifyPrepared(path, update.TargetFullRelease, token);
        if (OperatingSystem.IsWindows())
        {
            // leaveOpen is true, so the outer using still owns and closes input.
            using var package = new ZipArchive(input, ZipArchiveMode.Read, true);
            await NativeUpdaterStage.VerifyInstalled(package, NativeUpdaterStage.LivePath(Locator), token);
            token.ThrowIfCancellationRequested();
            // The space demand comes from the zip's summed entry lengths, after the native updater
            // has been checked against the live path.
            source.Space.Require("installing the update",
                UpdateSpaceRequirements.ExtractedPackage(Locator.PackagesDir, package));
        }
    }

    private async Task VerifyPrepared(
        string path, VelopackAsset asset, CancellationToken token)
    {
        PackageContentProof? proof = source.GetContentProof(asset);
        if (proof is null) await SignedFeed.VerifyPackage(path, asset, token);
        else
        {
            await PackageContents.Verify(path, proof, token);
            SignedFeed.VerifyIdentity(path, asset);
        }
    }

    /// <summary>
    /// Throws when the locator has no packages directory, so callers fail before touching disk.
    /// </summary>
    private string PackagePath(VelopackAsset asset) =>
        Path.Combine(Locator.PackagesDir
            ?? throw new InvalidOperationException("No installed package directory."), asset.FileName);

    public override async Task DownloadUpdatesAsync(
        UpdateInfo updates, Action<int>? progress = null, CancellationToken cancelToken = default)
    {
        PackageContentProof? proof = source.GetContentProof(updates.TargetFullRelease);
        // A copy of everything that is about to sit on disk at once: the
        // finished package, plus (signed only) the content-addressed view
        // verification creates alongside it. Accounted before any write.
        if (!OperatingSystem.IsWindows())
        {
            await PreparePackages(updates, progress, cancelToken);
            return;
        }
        cancelToken.ThrowIfCancellationRequested();
        // Only signed releases get this up-front check. The full package size is added only when
        // the package is not already cached.
        if (proof is not null)
        {
            var requirements = new List<SpaceDemand>
                { UpdateSpaceRequirements.SignedExtraction(Locator.PackagesDir, proof) };
            if (!File.Exists(PackagePath(updates.TargetFullRelease)))
                requirements.Add(new SpaceDemand(
                    Locator.PackagesDir, updates.TargetFullRelease.Size, 1));
            source.Space.Require("preparing the update", [.. requirements]);
        }
        using NativeUpdaterStage staged =
            await NativeUpdaterStage.Create(Locator, cancelToken, source.Space);
        // The staged manager shares the same source but resolves its locations through the staged
        // updater path.
        var stagedManager = new TrustedUpdateManager(
            source, new StagedUpdaterLocator(Locator, staged.Path));
        await stagedManager.PreparePackages(updates, progress, cancelToken);
        string path = PackagePath(updates.TargetFullRelease);
        using (FileStream input = new(
            path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Verification runs while input is held open, so the bytes published into the stage
            // are the ones just verified.
            await VerifyPrepared(path, updates.TargetFullRelease, cancelToken);
            using var package = new ZipArchive(input, ZipArchiveMode.Read, true);
            await staged.PublishFrom(package, cancelToken);
        }
        // Rechecks the package, the installed native updater and the installation space after
        // publishing.
        await VerifyReady(updates, cancelToken);
    }

    private async Task PreparePackages(
        UpdateInfo updates, Action<int>? progress, CancellationToken cancelToken)
    {
        string cached = PackagePath(updates.TargetFullRelease);
        // A cached package is reverified. Only InvalidDataException or CryptographicException
        // causes deletion; other exceptions propagate.
        if (File.Exists(cached))
        {
            try { await VerifyPrepared(cached, updates.TargetFullRelease, cancelToken); }
            catch (Exception exception) when (exception is InvalidDataException or CryptographicException)
            {
                base.Log.Log(Velopack.Logging.VelopackLogLevel.Warning,
                    $"Rejected prepared cache: {updates.TargetFullRelease.FileName}", exception);
                // Prepared bytes are scratch.
                File.Delete(cached);
            }
        }
        // The base download runs even when the cache passed, and the result at the same path is
        // verified again.
        await base.DownloadUpdatesAsync(updates, progress, cancelToken);
        await VerifyPrepared(cached, updates.TargetFullRelease, cancelToken);
    }

    protected override async Task DownloadAndApplyDeltaUpdates(
        UpdateInfo updates, string targetFile,
        Action<int>? progress, CancellationToken cancelToken)
    {
        // A failed signature lookup is not proof the release is legacy. Use
        // no delta and let the source retry policy fetch the requested proof.
        if (source.GetContentProof(updates.TargetFullRelease) is null)
            throw new InvalidDataException(
                "Legacy release has no signed content proof; a full download is required.");
        await base.DownloadAndApplyDeltaUpdates(updates, targetFile, progress, cancelToken);
        // The target rebuilt from deltas must pass the same verification as a downloaded full
        // package.
        await VerifyPrepared(targetFile, updates.TargetFullRelease, cancelToken);
    }

    /// <summary>
    /// Empty, so no local packages are removed.
    /// </summary>
    protected override void CleanPackagesExcept(string assetToKeep) { }
}
