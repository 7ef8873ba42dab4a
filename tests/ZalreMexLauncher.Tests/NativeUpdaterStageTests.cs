using System.IO.Compression;
using System.Text;
using Velopack.Locators;
using Velopack.Logging;

namespace ZalreMex.Launcher.Tests;

public class NativeUpdaterStageTests
{
    /// <summary>
    /// The headers of a Windows executable: x64 PE32+ by default, or x86 PE32; the marker sets
    /// one copy apart from another.
    /// </summary>
    private static byte[] Executable(string marker, bool x64 = true)
    {
        var image = new byte[512 + marker.Length];
        image[0] = (byte)'M';
        image[1] = (byte)'Z';
        BitConverter.GetBytes(0x40).CopyTo(image, 0x3C);
        Encoding.ASCII.GetBytes("PE\0\0").CopyTo(image, 0x40);
        BitConverter.GetBytes((ushort)(x64 ? 0x8664 : 0x14C)).CopyTo(image, 0x44);
        BitConverter.GetBytes((ushort)(x64 ? 240 : 224)).CopyTo(image, 0x54);
        BitConverter.GetBytes((ushort)0x22).CopyTo(image, 0x56);
        BitConverter.GetBytes((ushort)(x64 ? 0x20B : 0x10B)).CopyTo(image, 0x58);
        Encoding.ASCII.GetBytes(marker).CopyTo(image, 512);
        return image;
    }

    private static TestVelopackLocator Locator(TempFolder folder, string updater) =>
        new("ZalreMexBeta", "1.0.0", folder["packages"], folder["current"], folder.Path, updater, "beta",
            new NullVelopackLogger(), null, folder["current"]);

    private static ZipArchive Package(TempFolder folder, string entry, byte[] updater)
    {
        var path = folder[Guid.NewGuid().ToString("N") + ".nupkg"];
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var output = archive.CreateEntry(entry).Open()) output.Write(updater, 0, updater.Length);
        return ZipFile.OpenRead(path);
    }

    [Fact]
    public async Task StagedUpdaterIsPublishedOverTheLiveOneAndVerified()
    {
        using var folder = new TempFolder();
        File.WriteAllBytes(folder["Update.exe"], Executable("installed", x64: false));
        using var package = Package(folder, NativeUpdaterStage.PackageEntry, Executable("new"));
        var staged = await NativeUpdaterStage.Create(Locator(folder, folder["Update.exe"]), default);
        using (staged)
        {
            Assert.Equal(File.ReadAllBytes(folder["Update.exe"]), File.ReadAllBytes(staged.Path));
            await staged.PublishFrom(package, default);
        }
        Assert.Equal(Executable("new"), File.ReadAllBytes(folder["Update.exe"]));
        Assert.False(File.Exists(staged.Path));
        await NativeUpdaterStage.VerifyInstalled(package, folder["Update.exe"], default);
    }

    [Theory]
    [InlineData("layout")]
    [InlineData("changed during preparation")]
    [InlineData("x86 replacement")]
    [InlineData("no updater in package")]
    [InlineData("not installed")]
    public async Task UnsafeUpdaterReplacementsAreRefused(string fault)
    {
        using var folder = new TempFolder();
        File.WriteAllBytes(folder["Update.exe"], Executable("installed"));
        var live = fault == "layout" ? folder["current/Update.exe"] : folder["Update.exe"];
        using var package = Package(folder, fault == "no updater in package" ? "lib/app/Other.exe" : NativeUpdaterStage.PackageEntry,
            Executable("new", x64: fault != "x86 replacement"));
        var exception = await Assert.ThrowsAnyAsync<Exception>(async () =>
        {
            if (fault == "not installed") await NativeUpdaterStage.VerifyInstalled(package, live, default);
            using var staged = await NativeUpdaterStage.Create(Locator(folder, live), default);
            if (fault == "changed during preparation") File.WriteAllBytes(live, Executable("replaced"));
            await staged.PublishFrom(package, default);
        });
        Assert.IsType(fault == "changed during preparation" ? typeof(IOException)
            : fault == "not installed" ? typeof(System.Security.Cryptography.CryptographicException) : typeof(InvalidDataException), exception);
        Assert.Single(Directory.GetFiles(folder.Path, "Update*.exe"));
    }
}
