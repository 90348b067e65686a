namespace JetTrack;

/// <summary>
/// The flight's maxima and limits, gathered from the raw samples for the PIREP the site scores.
/// Each value stays null when no sample qualifies.
/// </summary>
public sealed class ServerFlightEvidence
{
    public Dictionary<string, double> FlapSpeedMaxByPosition { get; } = new(StringComparer.OrdinalIgnoreCase);
    public double? GearSpeedMaxKias { get; set; }
    public double? MaxTaxiSpeedKt { get; set; }
    public double? FuelLandingKg { get; set; }
    public double? FuelLandingLbs { get; set; }
    public double? LandingLightsOnMaxAltitudeFt { get; set; }
    public double? LandingLightsOffMinAltitudeFt { get; set; }
    public double? ReverseThrustMinAltitudeFt { get; set; }
    public double? MaxAbsBankDeg { get; set; }
    public double? MaxLeftBankDeg { get; set; }
    public double? MaxRightBankDeg { get; set; }
    public double? MaxOverspeedIasKt { get; set; }
    public int BankExceedanceCount { get; set; }
    public bool ReverseThrustMisuse { get; set; }
    public bool OverspeedEncountered { get; set; }
}
