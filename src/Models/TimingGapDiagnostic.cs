namespace JetTrack.Models;

/// <summary>
/// One gap between two samples, as the session summary lists it.
/// </summary>
public sealed class TimingGapDiagnostic
{
    /// <summary>
    /// Each From/To pair below describes the sample that opens the gap and the sample that closes
    /// it.
    /// </summary>
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public double DurationSeconds { get; set; }
    public long FromSequence { get; set; }
    public long ToSequence { get; set; }
    public bool DuringTracking { get; set; }
    public bool DuringAirborne { get; set; }
    /// <summary>
    /// Starts as an empty string, so Phase is not null unless something sets it so.
    /// </summary>
    public string Phase { get; set; } = "";
    public bool FromOnGround { get; set; }
    public bool ToOnGround { get; set; }
    public double FromAltitudeAmslFt { get; set; }
    public double ToAltitudeAmslFt { get; set; }
    public double FromGroundSpeedKt { get; set; }
    public double ToGroundSpeedKt { get; set; }
}
