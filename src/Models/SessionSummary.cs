namespace JetTrack.Models;

/// <summary>
/// What the recorder knows of a session when it writes summary.json; read back from that file.
/// </summary>
public sealed class SessionSummary
{
    public string SessionId { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public string ProviderName { get; set; } = "";
    public string ProviderVersion { get; set; } = "";
    public string SimulatorName { get; set; } = "";
    public string AircraftTitle { get; set; } = "";
    public long SampleCount { get; set; }
    public double AverageIntervalSeconds { get; set; }
    public double MaxIntervalSeconds { get; set; }
    public long GapsOver1500Ms { get; set; }
    public bool TimingGapDetected { get; set; }
    public string TimingGapPolicy { get; set; } = "";
    public bool SimInterrupted { get; set; }
    public bool ResumedAfterSimCrash { get; set; }
    public int SimInterruptionCount { get; set; }
    public DateTime? FirstSimInterruptionStartUtc { get; set; }
    public DateTime? LastSimInterruptionStartUtc { get; set; }
    public DateTime? LastSimInterruptionEndUtc { get; set; }
    public double SimInterruptionTotalSeconds { get; set; }
    public string LastSimInterruptionReason { get; set; } = "";
    public DateTime? FirstTimingGapStartUtc { get; set; }
    public DateTime? FirstTimingGapEndUtc { get; set; }
    public DateTime? LargestTimingGapStartUtc { get; set; }
    public DateTime? LargestTimingGapEndUtc { get; set; }
    public long? LargestTimingGapFromSequence { get; set; }
    public long? LargestTimingGapToSequence { get; set; }
    public bool LargestTimingGapDuringTracking { get; set; }
    public bool LargestTimingGapDuringAirborne { get; set; }
    public string LargestTimingGapPhase { get; set; } = "";
    public List<TimingGapDiagnostic> TimingGapDiagnostics { get; set; } = [];
    public double MaxAltitudeAmslFt { get; set; }
    public double MaxRadioAltitudeFt { get; set; }
    public double MaxIasKt { get; set; }
    public double MaxGsKt { get; set; }
    public double MinVerticalSpeedFpm { get; set; }
    public double MaxVerticalSpeedFpm { get; set; }
    public double MaxAbsBankDeg { get; set; }
    public double MaxPitchUpDeg { get; set; }
    public double MaxPitchDownDeg { get; set; }
    public int BankExceedanceCount { get; set; }
    public int PitchExceedanceCount { get; set; }
    public int VerticalSpeedExceedanceCount { get; set; }
    public double InitialCom1ActiveFrequency { get; set; }
    public double InitialCom2ActiveFrequency { get; set; }
    public double InitialNav1ActiveFrequency { get; set; }
    public double InitialNav2ActiveFrequency { get; set; }
    public double InitialTransponderCode { get; set; }
    public double? StableInitialCom1ActiveFrequency { get; set; }
    public double? StableInitialCom2ActiveFrequency { get; set; }
    public double? StableInitialCom1StandbyFrequency { get; set; }
    public double? StableInitialCom2StandbyFrequency { get; set; }
    public double? StableInitialNav1ActiveFrequency { get; set; }
    public double? StableInitialNav2ActiveFrequency { get; set; }
    public double? StableInitialNav1StandbyFrequency { get; set; }
    public double? StableInitialNav2StandbyFrequency { get; set; }
    public double? StableInitialTransponderCode { get; set; }
    public bool? StableInitialSeatbeltSign { get; set; }
    public bool? StableInitialNoSmokingSign { get; set; }
    public bool? StableInitialBeaconLight { get; set; }
    public bool? StableInitialTaxiLight { get; set; }
    public bool? StableInitialLandingLight { get; set; }
    public bool? StableInitialStrobeLight { get; set; }
    public bool? StableInitialNavLight { get; set; }
    public bool? StableInitialGearHandleDown { get; set; }
    public int? StableInitialFlapsHandleIndex { get; set; }
    public bool? StableInitialParkingBrakeSet { get; set; }
    public Dictionary<string, double> StableInitialDoorPercents { get; set; } = [];
    public double? TakeoffWindDirectionDeg { get; set; }
    public double? TakeoffWindVelocityKt { get; set; }
    public double? TakeoffAmbientTemperatureC { get; set; }
    public double? TakeoffTotalAirTemperatureC { get; set; }
    public double? TakeoffSeaLevelPressureMb { get; set; }
    public double? TakeoffKohlsmanSettingMb { get; set; }
    public double? TakeoffSurfaceType { get; set; }
    public string? TakeoffSurfaceTypeLabel { get; set; }
    public double? LandingWindDirectionDeg { get; set; }
    public double? LandingWindVelocityKt { get; set; }
    public double? LandingAmbientTemperatureC { get; set; }
    public double? LandingTotalAirTemperatureC { get; set; }
    public double? LandingSeaLevelPressureMb { get; set; }
    public double? LandingKohlsmanSettingMb { get; set; }
    public double? LandingSurfaceType { get; set; }
    public string? LandingSurfaceTypeLabel { get; set; }
    public bool? SpoilersArmedAtTakeoff { get; set; }
    public bool? SpoilersArmedAtTouchdown { get; set; }
    public bool GroundSpoilersDeployedAfterTouchdown { get; set; }
    public double? GroundSpoilersDeployGroundspeedKt { get; set; }
    public bool? ReverseThrustUsed { get; set; }
    public double? ReverseThrustStartGroundspeedKt { get; set; }
    public double? ReverseThrustStopGroundspeedKt { get; set; }
    public double? ReverseThrustDurationSeconds { get; set; }
    public double MaxSpeedbrakePercent { get; set; }
    public double? SpeedbrakePercentAtTakeoff { get; set; }
    public double? SpeedbrakePercentAtTouchdown { get; set; }
    public bool? SpeedbrakeArmedCandidateAtTakeoff { get; set; }
    public bool? SpeedbrakeArmedCandidateAtTouchdown { get; set; }
    public bool SpoilersArmedReliable { get; set; }
    public string SpoilersArmedDetectionMode { get; set; } = "";
    public bool SpeedbrakeAxisTracksDeploymentOnly { get; set; }
    public Dictionary<string, double> InitialDoorPercents { get; set; } = [];
    public Dictionary<string, double> FinalDoorPercents { get; set; } = [];
    public Dictionary<string, double> MaxDoorPercents { get; set; } = [];
    public List<string> DoorEventsObserved { get; set; } = [];
    public string DoorLabelMap { get; set; } = "";
    public bool ReverseThrustMisuseDetected { get; set; }
    public List<string> ReverseThrustMisuseReasons { get; set; } = [];
    public bool SessionValidForPirep { get; set; }
    public bool RequiresReview { get; set; }
    public string? InvalidReason { get; set; }
    public bool ResetSuspected { get; set; }
    public string? ResetReason { get; set; }
    public List<string> ReviewReasons { get; set; } = [];
    public DateTime? TrackingStartedUtc { get; set; }
    public string TrackingStartMode { get; set; } = "";
    public string TrackingStartReason { get; set; } = "";
    public double SessionStartFuelKg { get; set; }
    public double SessionEndFuelKg { get; set; }
    public double SessionFuelDeltaKg { get; set; }
    public double FuelStartKg { get; set; }
    public double FuelEndKg { get; set; }
    public double FuelDeltaKg { get; set; }
    public double? FuelAtTrackingStartKg { get; set; }
    public double? MaxPreEngineFuelKg { get; set; }
    public DateTime? MaxPreEngineFuelUtc { get; set; }
    public long? MaxPreEngineFuelSequence { get; set; }
    public double? DepartureFuelAnchorKg { get; set; }
    public DateTime? DepartureFuelAnchorUtc { get; set; }
    public string DepartureFuelAnchorSource { get; set; } = "";
    public double? FinalFuelAnchorKg { get; set; }
    public string FinalFuelAnchorSource { get; set; } = "";
    public double? FuelUsedRejectedKg { get; set; }
    public string? FuelUsedRejectedReason { get; set; }
    public double? FuelAtTaxiStartKg { get; set; }
    public double? FuelAtTakeoffKg { get; set; }
    public double? FuelAtTouchdownKg { get; set; }
    public double? FuelAtParkedKg { get; set; }
    public double? FuelAtLastEngineStopKg { get; set; }
    public double? TrackingFuelUsedKg { get; set; }
    public double? BlockFuelUsedKg { get; set; }
    public double? AirborneFuelUsedKg { get; set; }
    public double? BlueSkyComparableFuelUsedKg { get; set; }
    public string BlueSkyComparableFuelUsedSource { get; set; } = "";
    public DateTime? PushbackStartedUtc { get; set; }
    public DateTime? PushbackCompletedUtc { get; set; }
    public DateTime? TaxiStartedUtc { get; set; }
    public DateTime? TakeoffRollStartedUtc { get; set; }
    public DateTime? LiftoffUtc { get; set; }
    public DateTime? TakeoffUtc { get; set; }
    public DateTime? ClimbStartedUtc { get; set; }
    public DateTime? EnrouteStartedUtc { get; set; }
    public DateTime? LevelFlightStartedUtc { get; set; }
    public DateTime? StepClimbStartedUtc { get; set; }
    public DateTime? StepClimbCompletedUtc { get; set; }
    public DateTime? CruiseStartedUtc { get; set; }
    public DateTime? DescentStartedUtc { get; set; }
    public DateTime? ApproachStartedUtc { get; set; }
    public DateTime? LandingConfiguredUtc { get; set; }
    public DateTime? FinalApproachStartedUtc { get; set; }
    public DateTime? GoAroundStartedUtc { get; set; }
    public DateTime? RejectedTakeoffUtc { get; set; }
    public double? RejectedTakeoffMaxSpeedKt { get; set; }
    public bool RejectedTakeoffReverseObserved { get; set; }
    public DateTime? TouchdownUtc { get; set; }
    public DateTime? TaxiInStartedUtc { get; set; }
    public DateTime? ParkedUtc { get; set; }
    public DateTime? RecordingStoppedUtc { get; set; }
    public double? TouchdownVsFpm { get; set; }
    public double? TouchdownTransitionVsFpm { get; set; }
    public double? TouchdownRingBufferVsFpm { get; set; }
    public double? TouchdownWindowMinVsFpm { get; set; }
    public double? TouchdownWindowMedian3VsFpm { get; set; }
    public int? TouchdownWindowSampleCount { get; set; }
    public double? TouchdownLastAirborneVsFpm { get; set; }
    public double? TouchdownRepresentativeMedianVsFpm { get; set; }
    public string? TouchdownLandingRateConfidence { get; set; }
    public string? TouchdownLandingRateStandard { get; set; }
    public string? TouchdownVsSelectionReason { get; set; }
    public string? TouchdownVsDetectionMethod { get; set; }
    public long? TouchdownVsSampleSequence { get; set; }
    public double? MsfsTouchdownNormalVelocityFpsRaw { get; set; }
    public double? MsfsTouchdownNormalVelocityFpmRaw { get; set; }
    public double? MsfsTouchdownNormalVelocityFpmNegativeConvention { get; set; }
    public bool MsfsTouchdownNormalVelocityAvailable { get; set; }
    public string MsfsTouchdownNormalVelocityStatus { get; set; } = "";
    public double? MsfsTouchdownPitchDeg { get; set; }
    public double? MsfsTouchdownBankDeg { get; set; }
    public double? MsfsTouchdownHeadingTrueDeg { get; set; }
    public double? MsfsTouchdownHeadingMagDeg { get; set; }
    public double? MsfsTouchdownLatitudeDeg { get; set; }
    public double? MsfsTouchdownLongitudeDeg { get; set; }
    public List<string> EventTypes { get; set; } = [];
}
