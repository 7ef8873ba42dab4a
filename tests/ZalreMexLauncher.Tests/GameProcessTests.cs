using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalreMex.Launcher.Tests;

public class GameProcessTests
{
    private const string Engine = "game/engine/godot.windows.editor.x86_64.exe";

    /// <summary>
    /// An install folder whose engine is the given sh script, listed with its hash in the manifest.
    /// </summary>
    private static string Install(TempFolder folder, string engineScript, params (string Name, string Hash)[] extra)
    {
        var root = folder["install"];
        var engine = System.IO.Path.Combine(root, Engine);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(engine)!);
        Directory.CreateDirectory(System.IO.Path.Combine(root, "game", "godot"));
        File.WriteAllText(engine, engineScript);
        Process.Start("chmod", "+x " + engine)!.WaitForExit();
        var files = new Dictionary<string, string> { [Engine] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(engine))).ToLowerInvariant() };
        foreach (var (name, hash) in extra) files[name] = hash;
        File.WriteAllText(System.IO.Path.Combine(root, "install-manifest.json"), JsonSerializer.Serialize(new { Files = files }));
        return root;
    }

    [Fact]
    public async Task RunPassesProfileAndCompatibilityToTheEngineAndReturnsItsExitCode()
    {
        using var folder = new TempFolder();
        var root = Install(folder, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/arguments.txt\"\nexit 3\n");
        File.WriteAllText(folder["player.json"], "{}");
        File.WriteAllText(folder["player.cert"], "cert");
        var game = new GameProcess(root, folder["data"]);
        Assert.Equal(3, await game.Run(new UserSettings(folder["player.json"], true), headless: true, headlessFrames: 60));
        Assert.False(game.IsRunning);
        var arguments = File.ReadAllLines(System.IO.Path.Combine(root, "game", "engine", "arguments.txt"));
        var project = System.IO.Path.Combine(root, "game", "godot");
        Assert.Equal(["--path", project, "--script", "res://beta_entry.gd", "--log-file"], arguments.Take(5));
        Assert.StartsWith(System.IO.Path.Combine(folder["data"], "logs", "game-"), arguments[5]);
        Assert.Equal(["--rendering-method", "gl_compatibility", "--headless", "--max-fps", "30", "--quit-after", "60", "--",
            "--beta-profile", folder["player.json"], "--launcher-status", System.IO.Path.Combine(folder["data"], "update-status.json")],
            arguments.Skip(6));
    }

    [Theory]
    [InlineData("damaged")]
    [InlineData("../outside.txt")]
    [InlineData("../install-sibling/file.txt")]
    [InlineData("missing certificate")]
    public async Task RunRefusesDamagedInstallsEscapingPathsAndIncompleteAccess(string fault)
    {
        using var folder = new TempFolder();
        var extra = fault.StartsWith("..") ? new[] { (fault, "00") } : [];
        var root = Install(folder, "#!/bin/sh\nexit 0\n", extra);
        if (fault == "damaged") File.AppendAllText(System.IO.Path.Combine(root, Engine), "# changed\n");
        File.WriteAllText(folder["outside.txt"], "");
        Directory.CreateDirectory(folder["install-sibling"]);
        File.WriteAllText(System.IO.Path.Combine(folder["install-sibling"], "file.txt"), "");
        File.WriteAllText(folder["player.json"], "{}");
        var settings = new UserSettings(fault == "missing certificate" ? folder["player.json"] : "");
        await Assert.ThrowsAsync<InvalidDataException>(() => new GameProcess(root, folder["data"]).Run(settings, true, 30));
    }

    [Theory]
    [InlineData("install", true)]
    [InlineData("install-sibling", false)]
    public void IsRunningCountsOnlyAnEngineRunningFromThisInstall(string engineFolder, bool counted)
    {
        using var folder = new TempFolder();
        var root = Install(folder, "#!/bin/sh\nexit 0\n");
        // A real binary under the engine's name, since Mono names a script's process after its shell.
        var engine = System.IO.Path.Combine(folder[engineFolder], Engine);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(engine)!);
        File.Copy("/bin/sleep", engine, true);
        using var running = Process.Start(engine, "30")!;
        try
        {
            // Process.Start can return before the child has taken the engine's name: wait until it is listed under it.
            SpinWait.SpinUntil(() => Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(Engine)).Any(p => p.Id == running.Id), 5000);
            Assert.Equal(counted, new GameProcess(root, folder["data"]).IsRunning);
        }
        finally { running.Kill(); }
    }
}
