using System.IO;
using System.Text.Json;

namespace JetTrack;

/// <summary>
/// The flights kept on this machine for the logbook window: one JSON file (logbook.json) beside
/// the sessions folder, one record per session id.
/// </summary>
internal static class LocalLogbookStore
{
    private static string LogbookPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetTrack", "logbook.json");

    /// <summary>
    /// An absent file is an empty logbook.
    /// </summary>
    public static List<LocalLogbookRecord> Load()
    {
        var path = LogbookPath;
        if (!File.Exists(path))
            return [];

        var json = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(json))
            return [];

        return JsonSerializer.Deserialize<List<LocalLogbookRecord>>(json) ?? [];
    }

    /// <summary>
    /// Replaces the record with the same session id (ignoring case), else adds it.
    /// </summary>
    public static void Upsert(LocalLogbookRecord record)
    {
        var records = Load();
        var index = records.FindIndex(r => string.Equals(r.SessionId, record.SessionId, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            records[index] = record;
        else
            records.Add(record);

        var path = LogbookPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(records));
    }
}
