using System.Globalization;
using System.Text.Json;

namespace JetTrack;

// The settings in data/config.json beside the program, and the JSON readers the site code shares.
public sealed partial class ProbeForm
{
    /// <summary>
    /// Lazy reads the file once, on first use, so edits need a restart. If LoadConfig throws, for
    /// example on malformed JSON, Lazy caches the exception and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<Dictionary<string, JsonElement>> Config = new(LoadConfig);

    private static Dictionary<string, JsonElement> LoadConfig()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "config.json");
        // A missing file gives an empty map, so every setting uses its fallback.
        if (!File.Exists(path)) return [];
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // Clone is required because the JsonDocument is disposed when the method returns. Two keys
        // that differ only in case make ToDictionary throw.
        return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.OrdinalIgnoreCase);
    }

    private static string ConfigString(string key, string fallback)
    {
        var value = Config.Value.TryGetValue(key, out var el) ? GetJsonText(el) : "";
        // A whitespace-only value counts as missing, so "  " gives the fallback.
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Only a JSON true enables logging; "true" as a string or 1 does not.
    /// </summary>
    private static bool PirepLoggingEnabled => Config.Value.TryGetValue("pirep_logging_enabled", out var el) && el.ValueKind == JsonValueKind.True;
    private static string SimBriefFetcherUrl => ConfigString("simbrief_fetcher_url", "https://www.simbrief.com/api/xml.fetcher.php");
    private static string SayIntentionsVaLinkEndpointPath => ConfigString("sayintentions_link_path", "");
    private static string SayIntentionsSharedSecret => ConfigString("sayintentions_shared_secret", "");

    /// <summary>
    /// Trailing slashes are trimmed so callers can append paths that start with "/".
    /// </summary>
    internal static string GetVelraTecBaseUrl() => ConfigString("velratec_base_url", VelraTecBaseUrl).TrimEnd('/');

    /// <summary>
    /// A property as text: "" when absent or null, numbers as written, true/false as "true"/"false".
    /// </summary>
    internal static string GetJsonString(JsonElement obj, string propertyName)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(propertyName, out var el) ? GetJsonText(el) : "";

    private static string GetJsonText(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString() ?? "",
        JsonValueKind.Number => el.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => ""
    };

    internal static bool TryGetJsonObject(JsonElement obj, string propertyName, out JsonElement value)
    {
        value = default;
        // On false, value may still hold the property when it exists but is not an object.
        return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(propertyName, out value) && value.ValueKind == JsonValueKind.Object;
    }

    internal static bool TryGetJsonDouble(JsonElement obj, string propertyName, out double value)
    {
        value = 0;
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(propertyName, out var el)) return false;
        if (el.ValueKind == JsonValueKind.Number) return el.TryGetDouble(out value);
        // Numeric strings such as "12.5" are also accepted, parsed with the invariant culture.
        return el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
