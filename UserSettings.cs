/*
 * Persists user settings as JSON in a data directory and imports a personal access profile. Import
 * reads profile JSON and a certificate, either from a zip holding exactly one .json entry and a
 * matching .cert, or from a file plus its same-named .cert; each read is capped at 64 KiB. After
 * validating player_id, token, address and a nonempty certificate, it writes both into a fresh
 * random folder under "access" and saves settings pointing Profile at the new player.json. Load
 * returns defaults when the file is missing or deserializes to null.
 */
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalreMex.Launcher;

public sealed record UserSettings(string Profile = "", bool Compatibility = false, string UpdateUrl = "");

public sealed class ProfileStore
{
    /// <summary>
    /// The 64 KiB cap applies to each access file or archive entry.
    /// </summary>
    private const int Limit = 64 * 1024;
    public string DirectoryPath { get; }
    /// <summary>
    /// The full path is resolved once, so a relative directory is fixed against the working
    /// directory at construction.
    /// </summary>
    public ProfileStore(string dataDirectory) { DirectoryPath = Path.GetFullPath(dataDirectory); }
    private string SettingsPath => Path.Combine(DirectoryPath, "settings.json");
    public UserSettings Load() => File.Exists(SettingsPath) ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath)) ?? new() : new();
    public void Save(UserSettings settings) => AtomicFile.Write(SettingsPath, JsonSerializer.Serialize(settings));

    public UserSettings Import(string source)
    {
        byte[] profile, certificate;
        if (Path.GetExtension(source).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(source);
            // Matches .json names in any folder of the archive; exactly one is allowed.
            var entries = zip.Entries.Where(entry => entry.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (entries.Length != 1) throw new InvalidDataException("Select the personal access archive, not the game archive.");
            // The ".json" suffix (5 characters) of the full path is replaced, e.g. "keys/me.json"
            // becomes "keys/me.cert"; the lookup below is case-sensitive.
            var jsonEntry = entries[0]; var certName = jsonEntry.FullName[..^5] + ".cert";
            var certEntries = zip.Entries.Where(candidate => candidate.FullName == certName).ToArray();
            if (certEntries.Length != 1) throw new InvalidDataException("The access archive must contain its adjacent certificate.");
            profile = ReadEntry(jsonEntry); certificate = ReadEntry(certEntries[0]);
        }
        else
        {
            profile = ReadSmallFile(source);
            // For example, "me.json" pairs with "me.cert" in the same folder.
            certificate = ReadSmallFile(Path.ChangeExtension(source, ".cert"));
        }
        if (JsonNode.Parse(profile)?.AsObject() is not { } profileJson) throw new InvalidDataException("Invalid access profile.");
        // Requires player_id to parse as a GUID, token to be 64 hex characters, address to be
        // non-blank and the certificate nonempty.
        if (!Guid.TryParse(profileJson["player_id"]?.GetValue<string>(), out _) || profileJson["token"]?.GetValue<string>() is not { Length: 64 } token || !token.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(profileJson["address"]?.GetValue<string>()) || certificate.Length is 0)
            throw new InvalidDataException("Invalid personal access profile.");
        // Any embedded certificate property is dropped; the certificate is kept only as its own
        // file.
        profileJson.Remove("certificate");
        // A new random folder per import keeps earlier imports from being overwritten.
        var folder = Path.Combine(DirectoryPath, "access", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        var imported = Path.Combine(folder, "player.json");
        File.WriteAllBytes(Path.ChangeExtension(imported, ".cert"), certificate); AtomicFile.Write(imported, profileJson.ToJsonString());
        // Other settings are kept; only Profile changes.
        var settings = Load() with { Profile = imported }; Save(settings); return settings;
    }

    /// <summary>
    /// The check uses the file's length on disk before reading it.
    /// </summary>
    private static byte[] ReadSmallFile(string path) => new FileInfo(path).Length <= Limit ? File.ReadAllBytes(path) : throw new InvalidDataException("Access file is too large.");
    private static byte[] ReadEntry(ZipArchiveEntry entry)
    {
        // The declared length is checked first, and the loop still enforces the cap on bytes
        // actually decompressed, since these can differ.
        if (entry.Length > Limit) throw new InvalidDataException("Access archive entry is too large.");
        using var input = entry.Open();
        using var output = new MemoryStream();
        var buffer = new byte[4096]; int count;
        while ((count = input.Read(buffer)) > 0) { if (output.Length + count > Limit) throw new InvalidDataException("Access archive exceeds size limit."); output.Write(buffer, 0, count); }
        return output.ToArray();
    }
}
