/*
 * Holds launcher settings deserialized from launcher.json and derives the local data folder from
 * TestMode. A user-supplied update address replaces the configured one only after Normalize
 * accepts it. Normalize requires an absolute HTTPS URL of at most 2048 characters with a host. It
 * must have no credentials, query, fragment, backslash or control character.
 */
using System.Text.Json;

namespace ZalreMex.Launcher;

public sealed record LauncherConfig
{
    public string AppId { get; init; } = "ZalreMexBeta";
    public string Channel { get; init; } = "beta";
    public string UpdateUrl { get; init; } = "";
    public string PublicKeyPem { get; init; } = "";
    public bool TestMode { get; init; }

    public LauncherConfig WithUserSettings(UserSettings settings)
    {
        // A blank user value keeps the configured address instead of clearing it.
        return string.IsNullOrWhiteSpace(settings.UpdateUrl) ? this :
            this with { UpdateUrl = UpdateEndpoint.Normalize(settings.UpdateUrl) };
    }

    public static LauncherConfig Load(string directory)
    {
        var path = Path.Combine(directory, "launcher.json");
        return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path)) ??
            throw new InvalidDataException("Missing launcher configuration.");
    }

    public string DataDirectory
    {
        get
        {
            var appData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData,
                TestMode ? "ZalreMexUpdateTestData" : "ZalreMex",
                "Launcher");
        }
    }
}

public static class UpdateEndpoint
{
    public static string Normalize(string value)
    {
        value = value.Trim();
        if (value.Length == 0) { return ""; }
        if (value.Length > 2048 || value.Contains('\\') ||
            value.Any(char.IsControl) ||
            !Uri.TryCreate(value, UriKind.Absolute, out var source) ||
            source.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrEmpty(source.Host) ||
            !string.IsNullOrEmpty(source.UserInfo) ||
            !string.IsNullOrEmpty(source.Query) ||
            !string.IsNullOrEmpty(source.Fragment))
        {
            throw new InvalidDataException(
                "Укажите HTTPS-адрес папки обновлений без параметров и пароля.");
        }
        return source.AbsoluteUri.TrimEnd('/') + "/";
    }
}
