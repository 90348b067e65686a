namespace JetTrack.Models;

/// <summary>
/// One reading of the aircraft from a simulator provider. Written to samples.jsonl with its
/// property names and read back from there.
/// </summary>
public sealed class SimSnapshot
{
    public long Sequence { get; set; }
    public DateTime Utc { get; set; }
    public string ProviderName { get; set; } = "";
    public string ProviderVersion { get; set; } = "";
    public string SimulatorName { get; set; } = "";
    public string AircraftTitle { get; set; } = "";
    public double LatitudeDeg { get; set; }
    public double LongitudeDeg { get; set; }
    public double AltitudeAmslFt { get; set; }
    public double IndicatedAltitudeFt { get; set; }
    public double RadioAltitudeFt { get; set; }
    public bool OnGround { get; set; }
    public double IndicatedAirspeedKt { get; set; }
    public double TrueAirspeedKt { get; set; }
    public double GroundSpeedKt { get; set; }
    public double VerticalSpeedFpm { get; set; }
    public double HeadingTrueDeg { get; set; }
    public double HeadingMagDeg { get; set; }
    public double TrackTrueDeg { get; set; }
    public double PitchDeg { get; set; }
    public double BankDeg { get; set; }
    public int FlapsHandleIndex { get; set; }
    public double FlapsLeftPercent { get; set; }
    public double FlapsRightPercent { get; set; }
    public bool GearHandleDown { get; set; }
    public double GearPosition0Percent { get; set; }
    public double GearPosition1Percent { get; set; }
    public double GearPosition2Percent { get; set; }
    public bool ParkingBrakeSet { get; set; }
    public double SpoilersHandlePercent { get; set; }
    public double SpoilersLeftPercent { get; set; }
    public double SpoilersRightPercent { get; set; }
    public double SpoilersPercent { get; set; }
    public double SpoilersArmedRaw { get; set; }
    public bool SpoilersArmed { get; set; }
    public bool SpoilerAvailable { get; set; }
    public bool ReverseThrust1Engaged { get; set; }
    public bool ReverseThrust2Engaged { get; set; }
    public double ReverseThrottleLever1Percent { get; set; }
    public double ReverseThrottleLever2Percent { get; set; }
    public double ReverseNozzle1Percent { get; set; }
    public double ReverseNozzle2Percent { get; set; }
    public bool Engine1Running { get; set; }
    public bool Engine2Running { get; set; }
    public bool Engine3Running { get; set; }
    public bool Engine4Running { get; set; }
    public double Engine1N1Percent { get; set; }
    public double Engine2N1Percent { get; set; }
    public double Engine1FuelFlowPph { get; set; }
    public double Engine2FuelFlowPph { get; set; }
    public double Engine1FuelValveRaw { get; set; }
    public double Engine2FuelValveRaw { get; set; }
    public double FuelTotalLb { get; set; }
    public double FuelTotalKg { get; set; }
    public double ApuPctRpm { get; set; }
    public bool ApuRunning { get; set; }
    public bool SeatbeltSign { get; set; }
    public bool NoSmokingSign { get; set; }
    public double Com1ActiveFrequency { get; set; }
    public double Com2ActiveFrequency { get; set; }
    public double Com1StandbyFrequency { get; set; }
    public double Com2StandbyFrequency { get; set; }
    public double Nav1ActiveFrequency { get; set; }
    public double Nav2ActiveFrequency { get; set; }
    public double Nav1StandbyFrequency { get; set; }
    public double Nav2StandbyFrequency { get; set; }
    public double TransponderCode { get; set; }
    public double Door0Percent { get; set; }
    public double Door1Percent { get; set; }
    public double Door2Percent { get; set; }
    public double Door3Percent { get; set; }
    public double Door4Percent { get; set; }
    public double Door5Percent { get; set; }
    public double Door6Percent { get; set; }
    public double Door7Percent { get; set; }
    public double Door8Percent { get; set; }
    public double Door9Percent { get; set; }
    public bool BeaconLight { get; set; }
    public bool TaxiLight { get; set; }
    public bool LandingLight { get; set; }
    public bool StrobeLight { get; set; }
    public bool NavLight { get; set; }
    public bool SimPaused { get; set; }
    public double SimRate { get; set; }
    public bool SlewActive { get; set; }
    public bool CrashDetected { get; set; }
    public double AbsoluteTimeSeconds { get; set; }
    public double ZuluTimeSeconds { get; set; }
    public double AmbientWindDirectionDeg { get; set; }
    public double AmbientWindVelocityKt { get; set; }
    public double AmbientTemperatureC { get; set; }
    public double TotalAirTemperatureC { get; set; }
    public double SeaLevelPressureMb { get; set; }
    public double KohlsmanSettingMb { get; set; }
    public double SurfaceType { get; set; }
    public double PlaneTouchdownNormalVelocityFps { get; set; }
    public double PlaneTouchdownPitchDeg { get; set; }
    public double PlaneTouchdownBankDeg { get; set; }
    public double PlaneTouchdownHeadingTrueDeg { get; set; }
    public double PlaneTouchdownHeadingMagDeg { get; set; }
    public double PlaneTouchdownLatitudeDeg { get; set; }
    public double PlaneTouchdownLongitudeDeg { get; set; }

    // The provider reads the raw valve value; above 0.5 the valve is open.
    public bool Engine1FuelValveOpen => Engine1FuelValveRaw > 0.5;
    public bool Engine2FuelValveOpen => Engine2FuelValveRaw > 0.5;
}
