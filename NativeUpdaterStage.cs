/*
 * Replaces the installed native updater with the copy carried inside an update package, checking
 * every step. Create copies the live Update.exe to a uniquely named sibling, confirms the copy by
 * SHA-256 and PE header, and keeps the original hash. PublishFrom overwrites that staged file with
 * the package entry and verifies it. It then moves the file over the live updater under a lock
 * file, but only while the live file still has the kept hash. VerifyInstalled later compares the
 * live file with the package, and Dispose removes whatever staged file remains.
 */
using System.IO.Compression;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using Velopack.Locators;

namespace ZalreMex.Launcher;

internal sealed class NativeUpdaterStage : IDisposable
{
    internal const string PackageEntry = "lib/app/Squirrel.exe";
    /// <summary>
    /// This 64 MiB cap (67,108,864 bytes) bounds the installed updater, the package entry and every
    /// file hashed here.
    /// </summary>
    internal const long MaximumBytes = 64L * 1024 * 1024;

    private readonly string root;
    private readonly string livePath;
    private readonly byte[] originalHash;
    private readonly Velopack.Logging.IVelopackLogger logger;
    private readonly DiskSpaceGuard space;

    /// <summary>
    /// Full path of the staged copy, beside Update.exe in the installation root, so the final move
    /// stays within one folder.
    /// </summary>
    public string Path { get; }

    private NativeUpdaterStage(string root, string livePath, string path,
        byte[] originalHash, Velopack.Logging.IVelopackLogger logger,
        DiskSpaceGuard space)
    {
        this.root = root;
        this.livePath = livePath;
        this.originalHash = originalHash;
        this.logger = logger;
        this.space = space;
        Path = path;
    }

    /// <summary>
    /// Accepts only Update.exe directly under the root, compared case-insensitively as full paths,
    /// and refuses any path running through a reparse point.
    /// </summary>
    internal static string LivePath(IVelopackLocator locator)
    {
        var root = System.IO.Path.GetFullPath(locator.RootAppDir ??
            throw new InvalidDataException("No installation root."));
        var updater = System.IO.Path.GetFullPath(locator.UpdateExePath ??
            throw new InvalidDataException("No updater path."));
        if (!string.Equals(updater, System.IO.Path.Combine(root, "Update.exe"),
            StringComparison.OrdinalIgnoreCase))
        { throw new InvalidDataException("Updater replacement requires the standard Windows installation layout."); }
        RejectReparse(updater);
        return updater;
    }

    /// <summary>
    /// Walks from the path up to the volume root checking each element's attributes; elements that
    /// do not exist yet, such as a staged file before creation, are skipped by the catches.
    /// </summary>
    internal static void RejectReparse(string path)
    {
        for (var current = System.IO.Path.GetFullPath(path); current != null;
             current = System.IO.Path.GetDirectoryName(current))
        {
            try
            {
                if (File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new InvalidDataException("Updater paths must not contain reparse points.");
                }
            }
            catch (FileNotFoundException)
            { }
            catch (DirectoryNotFoundException)
            { }
        }
    }

    public static async Task<NativeUpdaterStage> Create(IVelopackLocator locator,
        CancellationToken token, DiskSpaceGuard? space = null)
    {
        space ??= DiskSpaceGuard.Default;
        token.ThrowIfCancellationRequested();
        var live = LivePath(locator);
        var root = System.IO.Path.GetDirectoryName(live)!;
        // A fresh GUID name plus CreateNew means an existing file is never overwritten; a
        // collision throws instead.
        var staged = System.IO.Path.Combine(root,
            "Update." + Guid.NewGuid().ToString("N") + ".preparing.exe");
        RejectReparse(staged);
        try
        {
            using var input = new FileStream(live, FileMode.Open, FileAccess.Read, FileShare.Read);
            // An empty updater, or one over the cap, is refused before any disk space is
            // requested.
            if (input.Length <= 0 || input.Length > MaximumBytes)
            { throw new InvalidDataException("Installed updater size is invalid."); }
            space.Require("copying the native updater",
                new SpaceDemand(root, input.Length, 1));
            token.ThrowIfCancellationRequested();
            using (var output = new FileStream(staged, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                await input.CopyToAsync(output, token);
                // Flush(true) pushes the copy to disk before it is reopened and hashed.
                output.Flush(true);
            }
            // Rewinding the same open handle hashes exactly the file that was copied, not a
            // reopened path.
            input.Position = 0;
            var original = await SHA256.HashDataAsync(input, token);
            using var verifyStaged = new FileStream(staged, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            var copied = await SHA256.HashDataAsync(verifyStaged, token);
            if (!CryptographicOperations.FixedTimeEquals(copied, original))
            {
                throw new CryptographicException(
                    "The updater copy does not match the installed executable.");
            }
            // Only the installed copy may be a 32-bit x86 image; package replacements are checked
            // without this allowance and must be x64.
            VerifyPe(verifyStaged, allowInstalledX86: true);
            return new NativeUpdaterStage(root, live, staged, original,
                locator.Log, space);
        }
        catch
        {
            // Any failure, cancellation included, deletes the partial copy; delete errors are
            // swallowed so the original exception is rethrown.
            try { File.Delete(staged); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    private static ZipArchiveEntry GetEntry(ZipArchive package)
    {
        var entries = package.Entries.Where(entry => string.Equals(entry.FullName,
            PackageEntry, StringComparison.OrdinalIgnoreCase)).ToArray();
        // The case-insensitive search catches entries differing only in case. Exactly one entry is
        // allowed, with the exact name and a declared length of 1 byte to 64 MiB.
        if (entries.Length != 1 || entries[0].FullName != PackageEntry ||
            entries[0].Length <= 0 || entries[0].Length > MaximumBytes)
        { throw new InvalidDataException("The verified package has no unique, bounded native updater."); }
        return entries[0];
    }

    /// <summary>
    /// Accepts an AMD64 PE32+ image, or with allowInstalledX86 an i386 PE32 image, that is marked
    /// executable and is not a DLL; a malformed header becomes InvalidDataException.
    /// </summary>
    private static void VerifyPe(Stream stream,
        bool allowInstalledX86 = false)
    {
        try
        {
            stream.Position = 0;
            // LeaveOpen keeps the caller's stream usable after the reader is disposed.
            using var reader = new PEReader(stream, PEStreamOptions.LeaveOpen);
            var x64 = reader.PEHeaders.CoffHeader.Machine == Machine.Amd64 &&
                reader.PEHeaders.PEHeader?.Magic == PEMagic.PE32Plus;
            var installedX86 = allowInstalledX86 &&
                reader.PEHeaders.CoffHeader.Machine == Machine.I386 &&
                reader.PEHeaders.PEHeader?.Magic == PEMagic.PE32;
            if ((!x64 && !installedX86) ||
                !reader.PEHeaders.CoffHeader.Characteristics.HasFlag(
                    Characteristics.ExecutableImage) ||
                reader.PEHeaders.CoffHeader.Characteristics.HasFlag(
                    Characteristics.Dll))
            { throw new InvalidDataException("The native updater is not a Windows x64 executable."); }
        }
        catch (BadImageFormatException ex)
        { throw new InvalidDataException("The native updater has an invalid executable header.", ex); }
    }

    private static async Task<byte[]> HashFile(string file,
        CancellationToken token)
    {
        RejectReparse(file);
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > MaximumBytes)
        { throw new InvalidDataException("Native updater size is invalid."); }
        return await SHA256.HashDataAsync(stream, token);
    }

    public async Task PublishFrom(ZipArchive package, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var entry = GetEntry(package);
        RejectReparse(Path);
        space.Require("preparing the native updater",
            new SpaceDemand(root, entry.Length, 1));
        token.ThrowIfCancellationRequested();
        byte[] expected;

        // Truncate reopens the staged file from Create, which must still exist; ReadWrite lets the
        // same handle re-read what was written.
        using (var output = new FileStream(Path, FileMode.Truncate, FileAccess.ReadWrite, FileShare.None))
        using (var input = entry.Open())
        using (var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            var buffer = new byte[128 * 1024];
            long read = 0;
            int count;
            while ((count = await input.ReadAsync(buffer, token)) > 0)
            {
                read += count;
                // Stops as soon as the data exceeds the declared length, e.g. a 1000-byte entry
                // fails when the running total reaches 1001.
                if (read > entry.Length)
                {
                    throw new InvalidDataException(
                        "Native updater exceeds its declared size.");
                }
                digest.AppendData(buffer, 0, count);
                await output.WriteAsync(buffer.AsMemory(0, count), token);
            }
            if (read != entry.Length)
            {
                throw new InvalidDataException("Native updater is truncated.");
            }
            // This digest covers the bytes as read from the package; rehashing the flushed file
            // then confirms what reached disk.
            expected = digest.GetHashAndReset();
            output.Flush(true);
            output.Position = 0;
            var staged = await SHA256.HashDataAsync(output, token);
            if (!CryptographicOperations.FixedTimeEquals(staged, expected))
            {
                throw new CryptographicException("Staged updater verification failed.");
            }
            VerifyPe(output);
        }

        // Replace the live updater only while it still matches the copy taken during
        // preparation, holding the recovery lock until the move is done.
        var lockPath = System.IO.Path.Combine(root, ".velopack-recovery.lock");
        RejectReparse(lockPath);
        // FileShare.None makes any other open of the lock file fail until this handle is disposed
        // when the method returns.
        using var recoveryLock = new FileStream(lockPath, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        token.ThrowIfCancellationRequested();
        var current = await HashFile(livePath, token);
        // The live file already matches the new updater, so nothing is moved and the staged file
        // is left for Dispose.
        if (CryptographicOperations.FixedTimeEquals(current, expected))
        {
            return;
        }
        // A hash matching neither the new nor the original content means the updater changed since
        // Create, so it is not overwritten.
        if (!CryptographicOperations.FixedTimeEquals(current, originalHash))
        {
            throw new IOException("The native updater changed during preparation. Retry from the current installation.");
        }
        RejectReparse(Path);
        RejectReparse(livePath);
        token.ThrowIfCancellationRequested();
        // After this overwriting move the staged path no longer exists, so Dispose finds nothing
        // to delete.
        File.Move(Path, livePath, true);
        logger.Log(Velopack.Logging.VelopackLogLevel.Information,
            "Verified native updater atomically published.", null);
    }

    /// <summary>
    /// Needs no stage: it hashes the package entry and the live file, then requires the live file
    /// to be an x64 executable.
    /// </summary>
    public static async Task VerifyInstalled(ZipArchive package,
        string livePath, CancellationToken token)
    {
        var entry = GetEntry(package);
        using var input = entry.Open();
        var expected = await SHA256.HashDataAsync(input, token);
        var installed = await HashFile(livePath, token);
        if (!CryptographicOperations.FixedTimeEquals(installed, expected))
        {
            throw new CryptographicException(
                "Installed native updater does not match the verified package. Prepare the update again.");
        }
        using var stream = new FileStream(livePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        VerifyPe(stream);
    }

    public void Dispose()
    {
        // These three exception types are logged as a warning instead of thrown, leaving the
        // staged file on disk.
        try
        {
            RejectReparse(Path);
            File.Delete(Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            logger.Log(Velopack.Logging.VelopackLogLevel.Warning,
                "Staged updater retained for later cleanup: " + Path, ex);
        }
    }
}
