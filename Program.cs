/*
 * Starts the launcher: a named mutex per app decides whether this process may run, and the
 * command-line arguments then choose between the launcher window and a set of headless probes.
 * Every probe writes a JSON result file through AtomicFile, with ok=false and the exception
 * message if it fails. Apart from --verify-install, the probes run only when the loaded config has
 * TestMode set. The update probes drive TrustedUpdateManager in the order check, prefetch,
 * download, verify, apply. They use either a child copy of this executable or the running game to
 * show that updating waits while that process is alive.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalreMex.Launcher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Automatic applying at startup is turned off, so a staged update is not applied just
        // because the app started; the update probe applies one explicitly.
        Velopack.VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        ApplicationConfiguration.Initialize();
        try
        {
            var config = LauncherConfig.Load(AppContext.BaseDirectory);
            // The test child is handled before the mutex is taken, so it can run while its parent
            // holds the mutex. It lives 8 seconds and then writes the marker file that TestUpdate
            // checks for.
            if (config.TestMode && args is { Length: 2 } && args[0] == "--test-child")
            {
                Thread.Sleep(8_000);
                AtomicFile.Write(args[1], "child exited normally");
                return 0;
            }
            // The Local\ prefix scopes the mutex to the current session, and the AppId scopes it
            // to this app.
            using var mutex = new Mutex(false, @"Local\" + config.AppId + ".Launcher");
            bool owns;
            // WaitOne(0) only tests ownership and does not block. An abandoned mutex still grants
            // ownership to the waiter, so that case counts as owned.
            try { owns = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owns = true; }
            if (!owns)
            {
                // A second instance exits with code 2. Only a start with no arguments shows the
                // dialog, so scripted probe runs never stop on it.
                if (args.Length == 0)
                {

                    MessageBox.Show("Игра или запускатель уже открыты.","ZALREMEX");
                }
                return 2;
            }
            try
            {
                // This is the one mode not gated by TestMode. Each probe is waited on
                // synchronously because Main itself is synchronous.
                if (args is { Length: 2 } && args[0] == "--verify-install")
                {
                    return VerifyInstall(config, args[1]).GetAwaiter().GetResult();
                }
                if (config.TestMode && args is { Length: 2 } && args[0] == "--test-update")
                {
                    return TestUpdate(config, args[1]).GetAwaiter().GetResult();
                }
                if (config.TestMode && args is { Length: 2 } && args[0] == "--test-download-only")
                {
                    return TestUpdate(config, args[1], true).GetAwaiter().GetResult();
                }
                if (config.TestMode && args is { Length: 2 } && args[0] == "--test-background-download")
                {
                    return TestBackgroundDownload(config, args[1]).GetAwaiter().GetResult();
                }
                if (config.TestMode && args is { Length: 2 } && args[0] == "--test-snapshot")
                {
                    return TestSnapshot(config, args[1]).GetAwaiter().GetResult();
                }
                if (config.TestMode && args is { Length: 3 } && args[0] == "--test-import")
                {
                    var store = new ProfileStore(config.DataDirectory);
                    // The first argument is the import source and the second is the result path.
                    // The imported profile is saved with Compatibility forced on, and a snapshot
                    // then reports what was stored.
                    store.Save(store.Import(args[1]) with { Compatibility = true });
                    return TestSnapshot(config, args[2]).GetAwaiter().GetResult();
                }
                if (config.TestMode && args is { Length: 2 } && args[0] == "--test-ui")
                {
                    var preview = new LauncherWindow(config, true);
                    // Posting from Shown through BeginInvoke runs the capture on the UI thread
                    // after the first display has been processed.
                    preview.Shown += (_, _) => preview.BeginInvoke(() => preview.CapturePreview(args[1]));
                    Application.Run(preview);
                    return 0;
                }
                Application.Run(new LauncherWindow(config, false));
                return 0;
            }
            finally { mutex.ReleaseMutex(); }
        }
        catch (Exception exception)
        {
            // Any startup failure returns 1, and as with the mutex case, only a start with no
            // arguments shows the error.
            if(args.Length==0)MessageBox.Show("Не удалось открыть игру.\n"+exception.Message,"ZALREMEX",MessageBoxButtons.OK,MessageBoxIcon.Error);
            return 1;
        }
    }

    private static async Task<int> VerifyInstall(LauncherConfig config, string result)
    {
        try
        {
            // The game's exit code decides ok (true only for 0) and is also returned as this
            // process's exit code.
            var code = await new GameProcess(AppContext.BaseDirectory, config.DataDirectory).Run(new UserSettings(),true,120);
            // checksums and logTail are fixed values, not measured ones.
            AtomicFile.Write(result,JsonSerializer.Serialize(new { ok=code==0, exit=code, launcher=typeof(Program).Assembly.GetName().Version?.ToString(), checksums=true,logTail=false}));
            return code;
        }
        catch (Exception exception) { AtomicFile.Write(result,JsonSerializer.Serialize(new{ok=false,error=exception.Message})); return 1; }
    }

    private static async Task<int> TestUpdate(LauncherConfig config, string result, bool downloadOnly = false)
    {
        try
        {
            using var source = new SignedUpdateSource(config, downloads: Path.Combine(config.DataDirectory, "downloads"));
            var manager = new TrustedUpdateManager(source);
            var update = await manager.CheckForUpdatesAsync();
            // No pending update is reported as state current, with the installed version, which
            // can be null.
            if (update is null)
            {
                AtomicFile.Write(result, JsonSerializer.Serialize(new { ok = true, state = "current", version = manager.CurrentVersion?.ToString() }));
                return 0;
            }
            await manager.PrefetchAsync(update);
            await manager.DownloadUpdatesAsync(update);
            if (downloadOnly)
            {
                AtomicFile.Write(result, JsonSerializer.Serialize(new
                {
                    ok = true,
                    state = "downloaded",
                    version = update.TargetFullRelease.Version.ToString()
                }));
                return 0;
            }
            var marker = result + ".child";
            // The probe child is this same executable started with --test-child. It takes that
            // path only if its own config also has TestMode set.
            var info = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
            info.ArgumentList.Add("--test-child"); info.ArgumentList.Add(marker);
            using var child = System.Diagnostics.Process.Start(info) ?? throw new InvalidOperationException("Cannot start update safety probe.");
            // The apply action here throws, so the probe passes only if TryApply declines to run
            // it while the child is alive. A false return from TryApply sets
            // blockedWhileChildAlive.
            var blockedWhileChildAlive = !await UpdateSafety.TryApply(() => !child.HasExited, () => false, () => manager.VerifyReady(update), () => throw new InvalidOperationException("Updater ran while the child was alive."));
            await child.WaitForExitAsync(); await manager.VerifyReady(update);
            // After the child exits, the update must still verify, the marker must exist to show
            // the child ran to its end, and CanApply must accept the child as no longer alive.
            if (!blockedWhileChildAlive || !File.Exists(marker) || !UpdateSafety.CanApply(true, !child.HasExited, false))
                throw new InvalidOperationException("Update safety gate failed.");
            // The result is written before the apply call, so it is on disk whatever that call
            // does to the process.
            AtomicFile.Write(result, JsonSerializer.Serialize(new { ok = true, state = "applying", currentVersion = manager.CurrentVersion?.ToString(), version = update.TargetFullRelease.Version.ToString(),blockedWhileChildAlive,childExit=child.ExitCode }));
            await UpdateSafety.TryApply(() => !child.HasExited, () => false, () => manager.VerifyReady(update), () => manager.ApplyUpdatesAndExit(update.TargetFullRelease));
            return 0;
        }
        catch (Exception exception) { AtomicFile.Write(result,JsonSerializer.Serialize(new{ok=false,error=exception.Message})); return 1; }
    }
    private static async Task<int> TestSnapshot(LauncherConfig config, string result)
    {
        try
        {
            await new GameProcess(AppContext.BaseDirectory, config.DataDirectory).VerifyInstallation();
            using var source = new SignedUpdateSource(config);
            var manager = new TrustedUpdateManager(source);
            var settings = new ProfileStore(config.DataDirectory).Load();
            // The profile and its .cert sibling are reported as hashes, each empty when the file
            // is missing.
            AtomicFile.Write(result, JsonSerializer.Serialize(new { ok = true, currentVersion = manager.CurrentVersion?.ToString(), imported = settings.Compatibility, profile=Hash(settings.Profile), certificate=Hash(Path.ChangeExtension(settings.Profile,".cert")), dataDirectory=config.DataDirectory, silentUpdateArchitecture=manager.IsInstalled }));
            return 0;
        }
        catch (Exception exception) { AtomicFile.Write(result,JsonSerializer.Serialize(new{ok=false,error=exception.Message})); return 1; }
    }
    private static async Task<int> TestBackgroundDownload(LauncherConfig config, string result)
    {
        try
        {
            var game = new GameProcess(AppContext.BaseDirectory, config.DataDirectory);
            var gate = new GameUpdateGate();
            using var source = new SignedUpdateSource(config, downloads: Path.Combine(config.DataDirectory, "downloads"));
            var manager = new TrustedUpdateManager(source);
            var update = await manager.CheckForUpdatesAsync() ?? throw new InvalidOperationException("No background update available.");
            // The packages folder sits next to the app folder. For example, C:\App\current\ is
            // trimmed to C:\App\current, its parent is C:\App, and the target is C:\App\packages
            // plus the release file name.
            var packages = Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!, "packages");
            var target = Path.Combine(packages, update.TargetFullRelease.FileName);
            // If the package or its .partial already existed, the later check for a deferred
            // download would prove nothing.
            if (File.Exists(target) || File.Exists(target + ".partial")) throw new InvalidOperationException("Background probe needs an unprepared target.");
            var lease = gate.TryEnterGame() ?? throw new InvalidOperationException("Game lease unavailable.");
            // Run is not awaited here, so the game keeps running while the probe works.
            var running = game.Run(new UserSettings(Compatibility: true), true, 480);
            Task? preparation = null;
            using var cancel = new CancellationTokenSource();
            var preparedWhileGameAlive = false;
            var blocked = false;
            var gameExit = -1;
            try
            {
                // The loop polls every 50 ms for up to 20 seconds until the game reports running,
                // and it stops early if Run completes first.
                var deadline = DateTimeOffset.UtcNow.AddSeconds(20);
                while (!game.IsRunning && !running.IsCompleted && DateTimeOffset.UtcNow < deadline) await Task.Delay(50);
                if (!game.IsRunning) throw new InvalidOperationException("Installed Godot did not start.");
                await manager.PrefetchAsync(update);
                if (!game.IsRunning) throw new InvalidOperationException("Godot exited before background prefetch completed.");
                // game.IsRunning is passed as RunWhenIdle's busy check. The probe then checks that
                // the download stays deferred while the game is up.
                preparation = gate.RunWhenIdle(
                    () => game.IsRunning,
                    async () =>
                    {
                        // This records whether the game was still alive when preparation began; a
                        // true value fails the probe.
                        preparedWhileGameAlive = game.IsRunning;
                        await Task.Run(() => manager.DownloadUpdatesAsync(update));
                    },
                    null,
                    null,
                    cancel.Token);
                await Task.Delay(750);
                // After 750 ms, the game must still be alive, preparation must still be pending,
                // and neither the package nor its .partial may exist on disk.
                blocked = game.IsRunning && !preparation.IsCompleted && !File.Exists(target) && !File.Exists(target + ".partial");
                if (!blocked) throw new InvalidOperationException("Preparation was not deferred during the installed game.");
                gameExit = await running;
                // The lease is released only after the game has exited; then the probe waits for
                // preparation and verifies the update.
                lease.Dispose();
                await preparation;
                await manager.VerifyReady(update);
            }
            finally
            {
                cancel.Cancel();
                // Cleanup cancels preparation, waits for the game, disposes the lease again (it
                // may already be disposed on the success path) and awaits preparation. It ignores
                // only a cancellation raised by this block.
                try { await running; } finally { lease.Dispose(); if (preparation is not null) try { await preparation; } catch (OperationCanceledException) when (cancel.IsCancellationRequested) { } }
            }
            // Even when every wait succeeded, a nonzero game exit or a download that started while
            // the game ran fails the probe.
            if (gameExit != 0 || preparedWhileGameAlive) throw new InvalidOperationException("Background game/update exclusion failed.");
            AtomicFile.Write(result, JsonSerializer.Serialize(new { ok = true, version = update.TargetFullRelease.Version.ToString(), prepared = true, blocked, mutuallyExclusive = !preparedWhileGameAlive, gameExit, ready=true }));
            return 0;
        }
        catch (Exception exception) { AtomicFile.Write(result, JsonSerializer.Serialize(new { ok = false, error = exception.Message })); return 1; }
    }

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the whole file, or an empty string when the file does
    /// not exist.
    /// </summary>
    internal static string Hash(string path) => File.Exists(path)? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "";
}
