using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JetTrack;

/// <summary>
/// The pilot's own choices kept between runs, in one JSON file per user.
/// </summary>
internal static class JetTrackPreferenceStore
{
    private static string PreferencesPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetTrack", "preferences.json");

    public static string LoadSimBriefLookup()
    {
        if (!File.Exists(PreferencesPath)) return "";
        using var doc = JsonDocument.Parse(File.ReadAllText(PreferencesPath));
        return ProbeForm.GetJsonString(doc.RootElement, "simbrief_lookup").Trim();
    }

    public static void SaveSimBriefLookup(string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
        File.WriteAllText(PreferencesPath, JsonSerializer.Serialize(new Dictionary<string, string> { ["simbrief_lookup"] = value.Trim() }));
    }
}

/// <summary>
/// The pilot's SayIntentions API key, kept per user and encrypted for the current user with
/// ProtectedData.
/// </summary>
internal static class SayIntentionsCredentialStore
{
    private static string KeyPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetTrack", "sayintentions.key");

    public static string LoadPilotApiKey()
    {
        if (!File.Exists(KeyPath)) return "";
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), null, DataProtectionScope.CurrentUser);
        return CleanPilotApiKey(Encoding.UTF8.GetString(plain));
    }

    public static void SavePilotApiKey(string apiKey)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        File.WriteAllBytes(KeyPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(CleanPilotApiKey(apiKey)), null, DataProtectionScope.CurrentUser));
    }

    public static void Clear()
    {
        if (File.Exists(KeyPath)) File.Delete(KeyPath);
    }

    /// <summary>
    /// A pasted key loses white space and surrounding quotes; "" when nothing is left.
    /// </summary>
    public static string CleanPilotApiKey(string? raw)
        => new string((raw ?? "").Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray()).Trim('"', '\'');
}
