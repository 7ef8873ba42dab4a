using Velopack;
using Velopack.Locators;
using Velopack.Logging;

namespace ZalreMex.Launcher;

/// <summary>
/// The installed locator in every respect but UpdateExePath, which points at the staged updater,
/// so Velopack writes a downloaded updater into the stage and never over the live Update.exe.
/// </summary>
internal sealed class StagedUpdaterLocator(IVelopackLocator installed, string stagedUpdater) : IVelopackLocator
{
    public string? UpdateExePath => stagedUpdater;
    public string? AppId => installed.AppId;
    public string? RootAppDir => installed.RootAppDir;
    public string? PackagesDir => installed.PackagesDir;
    public string? AppContentDir => installed.AppContentDir;
    public string? AppTempDir => installed.AppTempDir;
    public string? AppUserModelId => installed.AppUserModelId;
    public string? Channel => installed.Channel;
    public string? ThisExeRelativePath => installed.ThisExeRelativePath;
    public SemanticVersion? CurrentlyInstalledVersion => installed.CurrentlyInstalledVersion;
    public bool IsPortable => installed.IsPortable;
    public IVelopackLogger Log => installed.Log;
    public IProcessImpl Process => installed.Process;
    public void AddLogger(IVelopackLogger logger) => installed.AddLogger(logger);
    public VelopackAsset? GetLatestLocalFullPackage() => installed.GetLatestLocalFullPackage();
    public List<VelopackAsset> GetLocalPackages() => installed.GetLocalPackages();
    public Guid? GetOrCreateStagedUserId() => installed.GetOrCreateStagedUserId();
}
