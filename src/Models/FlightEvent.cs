namespace JetTrack.Models;

/// <summary>
/// One event the detector raised for a snapshot; written to events.jsonl.
/// </summary>
public sealed class FlightEvent
{
    public long Sequence { get; set; }
    public DateTime Utc { get; set; }
    public string EventType { get; set; } = "";
    public string Phase { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Confidence { get; set; } = "";
    public string Source { get; set; } = "";
    public string Evidence { get; set; } = "";
    public Dictionary<string, object?> Data { get; set; } = [];
}
