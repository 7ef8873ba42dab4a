namespace ZalreMex.Launcher;

/// <summary>
/// Space that one operation is about to use in Directory: Bytes of data written as Entries files.
/// A null Directory means there is no installed package folder.
/// </summary>
public sealed record SpaceDemand(string? Directory, long Bytes, int Entries);

/// <summary>
/// Not an InvalidDataException or CryptographicException, so a cached package is never deleted
/// because the disk is full.
/// </summary>
public sealed class InsufficientUpdateSpaceException(
    string operation, string volume, long requiredBytes, long availableBytes)
    : IOException($"Not enough disk space for {operation} on {volume}: " +
        $"{requiredBytes} bytes required, {availableBytes} bytes available.")
{
    public string Volume { get; } = volume;
    public long RequiredBytes { get; } = requiredBytes;
    public long AvailableBytes { get; } = availableBytes;
}

public sealed class DiskSpaceGuard
{
    /// <summary>
    /// Allowance for each file's last, partly used cluster and its directory record.
    /// </summary>
    internal const long EntrySlack = 4096;

    public static DiskSpaceGuard Default { get; } = new();

    /// <summary>
    /// Demands on the same volume are added up, since they sit on disk at the same time; each
    /// volume's total must fit in its free space.
    /// </summary>
    public void Require(string operation, params SpaceDemand[] demands)
    {
        var volumes = new Dictionary<string, (DriveInfo Drive, long Bytes)>(StringComparer.OrdinalIgnoreCase);
        foreach (var demand in demands)
        {
            if (demand.Directory is null)
                throw new InvalidOperationException($"No installed package directory for {operation}.");
            var drive = new DriveInfo(Path.GetFullPath(demand.Directory));
            var bytes = volumes.TryGetValue(drive.Name, out var known) ? known.Bytes : 0;
            // checked keeps absurd claims from wrapping around to a total that seems to fit.
            volumes[drive.Name] = (drive, checked(bytes + demand.Bytes + demand.Entries * EntrySlack));
        }
        foreach (var (volume, (drive, required)) in volumes)
        {
            var available = drive.AvailableFreeSpace;
            if (required > available)
                throw new InsufficientUpdateSpaceException(operation, volume, required, available);
        }
    }
}
