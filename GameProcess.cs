/*
 * Starts a Godot engine build shipped inside the install directory, but only after every file
 * named in the install manifest matches its SHA-256 hash. Run refuses to launch while its own
 * child is alive or while any process with the engine's name runs from inside the install root. It
 * then builds engine and script arguments from the settings, waits for the game to exit and
 * returns the exit code. The child field is the only shared state: it is set during Run and
 * cleared in its finally block.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalreMex.Launcher;

internal sealed class GameProcess(string installDirectory, string dataDirectory)
{
    private readonly string root = Path.GetFullPath(installDirectory), data = dataDirectory;
    private Process? child;
    private const string EngineName = "godot.windows.editor.x86_64";

    /// <summary>
    /// Also counts engine processes this instance did not start, so a second launcher on the same
    /// install is blocked too.
    /// </summary>
    public bool IsRunning => (child is not null && !child.HasExited) || HasExternalGame();

    private bool HasExternalGame()
    {
        foreach (var process in Process.GetProcessesByName(EngineName))
        {
            using (process)
            {
                // A process that exits mid-check is skipped, but one whose module cannot be read
                // is treated as a running game, so a launch is refused rather than risked.
                try
                {
                    var path = process.MainModule?.FileName;
                    if (path is not null && IsInsideInstall(path)) return true;
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { return true; }
            }
        }
        return false;
    }

    /// <summary>
    /// The trailing separator keeps a sibling folder sharing the root's name as a prefix from
    /// passing.
    /// </summary>
    private bool IsInsideInstall(string path) => path.StartsWith(
        root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    public async Task VerifyInstallation()
    {
        // The manifest's Files object maps install-relative paths to hex hashes; a missing file or
        // property throws before any hashing.
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "install-manifest.json")));
        foreach (var file in manifest.RootElement.GetProperty("Files").EnumerateObject())
        {
            var path = Path.GetFullPath(Path.Combine(root, file.Name));
            // Rejects manifest names with ".." or absolute paths that leave the install.
            if (!IsInsideInstall(path))
                throw new InvalidDataException("Invalid installation manifest path.");
            using var stream = File.OpenRead(path);
            // ToHexString yields uppercase digits, and the case-insensitive comparison below lets
            // lowercase manifest hashes match.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream));
            if (!actual.Equals(file.Value.GetString(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Game files are damaged: " + file.Name);
        }
    }

    public async Task<int> Run(UserSettings settings, bool headless = false, int headlessFrames = 120)
    {
        if (headlessFrames is < 1 or > 1800) throw new ArgumentOutOfRangeException(nameof(headlessFrames));
        if (IsRunning)
            throw new InvalidOperationException("The game is already running.");
        // Runs on every launch, so a damaged file throws before any process starts.
        await VerifyInstallation();
        var project = Path.Combine(root, "game", "godot");
        var start = new ProcessStartInfo(Path.Combine(root, "game", "engine", EngineName + ".exe"))
        {
            UseShellExecute = false, WorkingDirectory = project,
            // Headless smoke must not raise a window; interactive runs see output.
            CreateNoWindow = headless
        };
        Directory.CreateDirectory(Path.Combine(data, "logs"));
        // The log name is stamped to the second, so two launches within one second share a log
        // file.
        foreach (var item in new[] {"--path", project, "--script", "res://beta_entry.gd",
             "--log-file", Path.Combine(data, "logs", "game-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log")})
            start.ArgumentList.Add(item);
        if (settings.Compatibility)
        {
            start.ArgumentList.Add("--rendering-method");
            start.ArgumentList.Add("gl_compatibility");
        }
        if (headless)
        {
            start.ArgumentList.Add("--headless");
            // Cap the frame rate so the headless loop does not spin freely.
            start.ArgumentList.Add("--max-fps");
            start.ArgumentList.Add("30");
            // Counts frames, so the default 120 frames at the 30 fps cap is about four seconds.
            start.ArgumentList.Add("--quit-after");
            start.ArgumentList.Add(headlessFrames.ToString(CultureInfo.InvariantCulture));
        }
        // Arguments after this separator go to the game script rather than the engine.
        start.ArgumentList.Add("--");
        if (!string.IsNullOrEmpty(settings.Profile))
        {
            // The profile needs a sibling with the same stem and a .cert extension, e.g.
            // access.json beside access.cert.
            if (!File.Exists(settings.Profile) || !File.Exists(Path.ChangeExtension(settings.Profile, ".cert")))
                throw new InvalidDataException("Import personal access again; the saved access files are missing.");
            start.ArgumentList.Add("--beta-profile");
            start.ArgumentList.Add(settings.Profile);
        }
        start.ArgumentList.Add("--launcher-status");
        start.ArgumentList.Add(Path.Combine(data, "update-status.json"));
        child = Process.Start(start) ?? throw new InvalidOperationException("Cannot start the game.");
        // Clearing child lets IsRunning fall back to the external check after exit.
        try { await child.WaitForExitAsync(); return child.ExitCode; }
        finally { child.Dispose(); child = null; }
    }
}
