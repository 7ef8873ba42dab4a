using System.Text.Json.Nodes;

namespace ZalreMex.Launcher.Tests;

public class SettingsTests
{
    private static readonly string Token = new('a', 64);

    [Fact]
    public void AtomicFileReplacesContentsAndLeavesNoTemporaryFile()
    {
        using var folder = new TempFolder();
        var path = System.IO.Path.Combine(folder.Path, "nested", "state.json");
        AtomicFile.Write(path, "old");
        AtomicFile.Write(path, "новое");
        Assert.Equal("новое", File.ReadAllText(path));
        Assert.Equal([path], Directory.GetFiles(System.IO.Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void ShippedConfigurationHasNoServerAndNullIsRefused()
    {
        var shipped = LauncherConfig.Load(AppContext.BaseDirectory);
        Assert.Equal(("ZalreMexBeta", "beta", "", "", false),
            (shipped.AppId, shipped.Channel, shipped.UpdateUrl, shipped.PublicKeyPem, shipped.TestMode));
        using var folder = new TempFolder();
        File.WriteAllText(folder["launcher.json"], "null");
        Assert.Throws<InvalidDataException>(() => LauncherConfig.Load(folder.Path));
    }

    [Fact]
    public void UserAddressIsNormalizedOverThePackagedOne()
    {
        var packaged = new LauncherConfig { UpdateUrl = "http://127.0.0.1:1/" };
        Assert.Same(packaged, packaged.WithUserSettings(new UserSettings(UpdateUrl: "  ")));
        Assert.Equal("https://updates.example/beta/",
            packaged.WithUserSettings(new UserSettings(UpdateUrl: " HTTPS://Updates.Example/beta ")).UpdateUrl);
        Assert.Equal("", UpdateEndpoint.Normalize(" "));
    }

    [Theory]
    [InlineData("http://updates.example/")]
    [InlineData("https://user:secret@updates.example/")]
    [InlineData("https://updates.example/?channel=beta")]
    [InlineData("https://updates.example/#beta")]
    [InlineData("https://updates.example\\beta")]
    [InlineData("updates.example/beta")]
    public void UnsafeUpdateAddressesAreRefused(string address)
    {
        Assert.Throws<InvalidDataException>(() => UpdateEndpoint.Normalize(address));
    }

    [Fact]
    public void SettingsRoundTripAndDefaultWhenMissingOrNull()
    {
        using var folder = new TempFolder();
        var store = new ProfileStore(folder.Path);
        Assert.Equal(new UserSettings(), store.Load());
        store.Save(new UserSettings("p.json", true, "https://u.example/"));
        Assert.Equal(new UserSettings("p.json", true, "https://u.example/"), new ProfileStore(folder.Path).Load());
        File.WriteAllText(folder["settings.json"], "null");
        Assert.Equal(new UserSettings(), store.Load());
    }

    [Fact]
    public void ImportOfJsonCopiesProfileWithoutEmbeddedCertificateAndKeepsSettings()
    {
        using var folder = new TempFolder();
        var store = new ProfileStore(folder["data"]);
        store.Save(new UserSettings(Compatibility: true));
        var source = folder["player.json"];
        File.WriteAllText(source, Profile(("certificate", "inline")));
        File.WriteAllText(folder["player.cert"], "cert");
        var settings = store.Import(source);
        Assert.True(settings.Compatibility);
        Assert.Equal(settings, store.Load());
        Assert.StartsWith(System.IO.Path.Combine(store.DirectoryPath, "access"), settings.Profile);
        Assert.Null(JsonNode.Parse(File.ReadAllText(settings.Profile))!["certificate"]);
        Assert.Equal("cert", File.ReadAllText(System.IO.Path.ChangeExtension(settings.Profile, ".cert")));
        Assert.NotEqual(settings.Profile, store.Import(source).Profile);
    }

    [Fact]
    public void ImportOfZipTakesTheCertificateBesideTheProfile()
    {
        using var folder = new TempFolder();
        var archive = PackageTests.Zip(folder["access.zip"], ("player/me.json", Profile()), ("player/me.cert", "zip-cert"), ("me.cert", "other"));
        var settings = new ProfileStore(folder["data"]).Import(archive);
        Assert.Equal("zip-cert", File.ReadAllText(System.IO.Path.ChangeExtension(settings.Profile, ".cert")));
    }

    [Theory]
    [InlineData("two profiles")]
    [InlineData("no adjacent certificate")]
    [InlineData("oversized zip entry")]
    [InlineData("player id")]
    [InlineData("short token")]
    [InlineData("token not hex")]
    [InlineData("blank address")]
    [InlineData("empty certificate")]
    [InlineData("oversized file")]
    public void ImportRefusesInvalidAccess(string reason)
    {
        using var folder = new TempFolder();
        var padded = Profile() + new string(' ', 70_000);
        var source = reason switch
        {
            "two profiles" => PackageTests.Zip(folder["a.zip"], ("a.json", Profile()), ("b.json", Profile()), ("a.cert", "c")),
            "no adjacent certificate" => PackageTests.Zip(folder["a.zip"], ("a/p.json", Profile()), ("p.cert", "c")),
            "oversized zip entry" => PackageTests.Zip(folder["a.zip"], ("p.json", padded), ("p.cert", "c")),
            "player id" => Loose(folder, Profile(("player_id", "nobody"))),
            "short token" => Loose(folder, Profile(("token", "abc"))),
            "token not hex" => Loose(folder, Profile(("token", new string('g', 64)))),
            "blank address" => Loose(folder, Profile(("address", " "))),
            "empty certificate" => Loose(folder, Profile(), ""),
            _ => Loose(folder, padded),
        };
        var store = new ProfileStore(folder["data"]);
        Assert.Throws<InvalidDataException>(() => store.Import(source));
        Assert.Equal("", store.Load().Profile);
    }

    private static string Loose(TempFolder folder, string profile, string certificate = "cert")
    {
        File.WriteAllText(folder["player.json"], profile);
        File.WriteAllText(folder["player.cert"], certificate);
        return folder["player.json"];
    }

    private static string Profile(params (string Name, string Value)[] changes)
    {
        var profile = new JsonObject { ["player_id"] = Guid.NewGuid().ToString(), ["token"] = Token, ["address"] = "play.example:7777" };
        foreach (var (name, value) in changes) profile[name] = value;
        return profile.ToJsonString();
    }
}
