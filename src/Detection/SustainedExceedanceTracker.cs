using JetTrack.Models;

namespace JetTrack.Detection;

/// <summary>
/// Tracks a value that must stay above a threshold for a minimum duration before
/// the event fires once per episode.
/// </summary>
internal sealed class SustainedExceedanceTracker
{
    private bool _emitted;

    public SustainedExceedanceTracker(string eventType, double threshold, int requiredSamples)
    {
        EventType = eventType;
        Threshold = threshold;
        RequiredSamples = requiredSamples;
    }

    public string EventType { get; }
    public double Threshold { get; }
    public int RequiredSamples { get; }
    /// <summary>
    /// Seconds equals the sample count here, so the duration check compares elapsed wall time
    /// against RequiredSamples as seconds.
    /// </summary>
    public int RequiredSeconds => RequiredSamples;
    public int CurrentDurationSamples { get; private set; }
    public double CurrentDurationSeconds { get; private set; }
    public double MaxValue { get; private set; }
    public DateTime? StartUtc { get; private set; }
    public DateTime? PeakUtc { get; private set; }

    public bool Update(SimSnapshot snapshot, double currentValue, bool exceeded)
    {
        // Any non-exceeding sample ends the episode and clears all state, so the event can fire
        // again on the next episode.
        if (!exceeded)
        {
            CurrentDurationSamples = 0;
            CurrentDurationSeconds = 0;
            MaxValue = 0;
            StartUtc = null;
            PeakUtc = null;
            _emitted = false;
            return false;
        }

        // Seed episode boundaries on first exceedance sample
        if (CurrentDurationSamples == 0)
        {
            StartUtc = snapshot.Utc;
            MaxValue = currentValue;
            PeakUtc = snapshot.Utc;
        }

        CurrentDurationSamples++;
        // Duration is measured from the first sample's timestamp, so the first sample always gives
        // 0; with samples one second apart, the event fires on the sample after RequiredSamples
        // seconds have elapsed.
        CurrentDurationSeconds = StartUtc.HasValue
            ? Math.Max(0, (snapshot.Utc - StartUtc.Value).TotalSeconds)
            : 0;

        // Track peak stress (maximize absolute value)
        if (Math.Abs(currentValue) > Math.Abs(MaxValue))
        {
            MaxValue = currentValue;
            PeakUtc = snapshot.Utc;
        }

        // Emit exactly once per exceedance episode
        if (!_emitted && CurrentDurationSeconds >= RequiredSeconds)
        {
            _emitted = true;
            return true;
        }

        return false;
    }
}
