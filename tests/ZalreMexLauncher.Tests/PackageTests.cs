using System.IO.Compression;
using System.Security.Cryptography;

namespace ZalreMex.Launcher.Tests;

public class PackageTests
{
    internal static string Zip(string path, params (string Name, string Text)[] entries)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(text);
        }
        return path;
    }

    [Fact]
    public async Task ProofIgnoresEntryOrderAndVerifyCatchesChangedContents()
    {
        using var folder = new TempFolder();
        var proof = await PackageContents.Compute(Zip(folder["a.zip"], ("lib/app/a.txt", "one"), ("lib/", ""), ("b.nuspec", "two")));
        Assert.Equal((PackageContents.Algorithm, 3, 6L), (proof.Algorithm, proof.Entries, proof.Bytes));
        await PackageContents.Verify(Zip(folder["b.zip"], ("b.nuspec", "two"), ("lib/", ""), ("lib/app/a.txt", "one")), proof);
        await Assert.ThrowsAsync<CryptographicException>(() =>
            PackageContents.Verify(Zip(folder["c.zip"], ("lib/app/a.txt", "one"), ("lib/", ""), ("b.nuspec", "TWO")), proof));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            PackageContents.Verify(Zip(folder["d.zip"], ("lib/app/a.txt", "one!"), ("lib/", ""), ("b.nuspec", "two")), proof));
    }

    [Theory]
    [InlineData("../evil.txt")]
    [InlineData("lib\\app.exe")]
    [InlineData("lib//app.exe")]
    [InlineData("lib/./app.exe")]
    [InlineData("lib/app.exe.")]
    [InlineData("lib/app.exe ")]
    [InlineData("lib/con.txt")]
    [InlineData("lib/a:b")]
    [InlineData("LIB/APP.EXE")]
    [InlineData("lib/app.exe/data")]
    public async Task UnsafeOrCollidingEntryNamesAreRefused(string name)
    {
        using var folder = new TempFolder();
        var package = Zip(folder["p.zip"], ("lib/app.exe", "x"), (name, "y"));
        await Assert.ThrowsAsync<InvalidDataException>(() => PackageContents.Compute(package));
    }

    [Fact]
    public void ProofsOutsideTheLimitsAreRefused()
    {
        var valid = new PackageContentProof(PackageContents.Algorithm, 1, 1, new string('A', 64));
        PackageContents.ValidateProof(valid);
        foreach (var proof in new[] { valid with { Algorithm = "zip-contents-sha256-v2" }, valid with { Entries = 0 },
            valid with { Entries = PackageContents.MaxEntries + 1 }, valid with { Bytes = 0 },
            valid with { Bytes = PackageContents.MaxExpandedBytes + 1 }, valid with { SHA256 = new string('G', 64) },
            valid with { SHA256 = "AB" } })
            Assert.Throws<InvalidDataException>(() => PackageContents.ValidateProof(proof));
    }

    [Fact]
    public void ExtractionSpaceCountsEveryEntryAndRefusesEmptyPackages()
    {
        using var folder = new TempFolder();
        using (var package = ZipFile.OpenRead(Zip(folder["p.zip"], ("a", "12345"), ("b/", ""), ("b/c", "678"))))
            Assert.Equal(new SpaceDemand("packages", 8, 3), UpdateSpaceRequirements.ExtractedPackage("packages", package));
        using (var empty = ZipFile.OpenRead(Zip(folder["e.zip"])))
            Assert.Throws<InvalidDataException>(() => UpdateSpaceRequirements.ExtractedPackage("packages", empty));
        Assert.Throws<InvalidDataException>(() => UpdateSpaceRequirements.SignedExtraction("packages",
            new PackageContentProof(PackageContents.Algorithm, 0, 1, new string('A', 64))));
    }

    [Fact]
    public void SpaceGuardRefusesWhatDoesNotFitWithTheFigures()
    {
        using var folder = new TempFolder();
        var exception = Assert.Throws<InsufficientUpdateSpaceException>(() =>
            DiskSpaceGuard.Default.Require("installing the update", new SpaceDemand(folder.Path, long.MaxValue / 2, 1)));
        Assert.Equal(new DriveInfo(folder.Path).Name, exception.Volume);
        Assert.Equal(long.MaxValue / 2 + DiskSpaceGuard.EntrySlack, exception.RequiredBytes);
        Assert.InRange(exception.AvailableBytes, 1, exception.RequiredBytes - 1);
        Assert.Contains("installing the update", exception.Message);
        DiskSpaceGuard.Default.Require("copying", new SpaceDemand(folder.Path, 1024, 1));
    }

    [Fact]
    public void SpaceGuardAddsUpDemandsOnOneVolume()
    {
        using var folder = new TempFolder();
        // Two thirds each: one alone leaves a third spare, both together pass the free space by a third.
        var twoThirds = new DriveInfo(folder.Path).AvailableFreeSpace / 3 * 2;
        DiskSpaceGuard.Default.Require("one share", new SpaceDemand(folder.Path, twoThirds, 1));
        Assert.Throws<InsufficientUpdateSpaceException>(() => DiskSpaceGuard.Default.Require("both shares",
            new SpaceDemand(folder.Path, twoThirds, 1), new SpaceDemand(System.IO.Path.Combine(folder.Path, "sub"), twoThirds, 1)));
    }

    [Fact]
    public void SpaceGuardRefusesAMissingPackageDirectory()
    {
        Assert.Throws<InvalidOperationException>(() => DiskSpaceGuard.Default.Require("preparing", new SpaceDemand(null, 1, 1)));
    }
}
