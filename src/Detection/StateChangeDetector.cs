/*
 * Turns a stream of simulator snapshots into a timeline of flight events, one Process call per
 * snapshot. Process keeps the previous snapshot and, from the second call on, compares the two for
 * simple switch and value changes, large fuel jumps, a flight lifecycle state machine and
 * sustained attitude or vertical-speed exceedances, returning the events that snapshot produced.
 * The lifecycle is held in many one-way flags plus a phase string, and most stages wait for their
 * condition to persist for a fixed time through the shared Sustained helper. A rolling buffer of
 * recent snapshots supplies altitude-gain lookbacks and the touchdown landing-rate window.
 * Tracking start is separate: only the two StartTracking methods set it, and Process runs all its
 * detection whether or not it has been set.
 */
using JetTrack.Models;

namespace JetTrack.Detection;

/// <summary>
/// No method resets the instance, so one instance follows one flight from its first snapshot.
/// Individual stage flags are rewound only by specific branches of the lifecycle and go-around
/// code, such as climb resume, descent cancellation, go-around and touch-and-go.
/// </summary>
public sealed class StateChangeDetector
{
    /// <summary>
    /// Gate for taxi-in: after touchdown, ground speed at or below this value for
    /// RolloutBelowTaxiLimitRequired (5 s) starts taxi_in. For example, 48 kt held for 5 s
    /// qualifies, while one 52 kt sample restarts the wait.
    /// </summary>
    private const double TaxiSpeedLimitKt = 50.0; // JetTrack taxi radar speed limit; below this at rollout end is taxi, not missed landing
    /// <summary>
    /// Only copied into the taxi_in_started event data; the taxi-in comparison itself uses
    /// TaxiSpeedLimitKt, so changing this value alone does not move the gate.
    /// </summary>
    private const double PostLandingTaxiEnableSpeedKt = 50.0; // rollout end/taxi-in gate after landing; SimBrief TAXI/TAXIOUT remains plan-only context

    /// <summary>
    /// Current phase label, written only by the lifecycle code and stamped on most events. Some
    /// events pass a fixed phase string instead, such as the parking-brake toggle ("ground"), radio
    /// changes ("radio", "nav") and the tracking event ("tracking").
    /// </summary>
    private string _phase = "preflight";
    /// <summary>
    /// Chronological buffer of snapshots from previous Process calls, pruned to
    /// RecentSampleRetention by AddRecentSample. The snapshot being processed is appended only
    /// after detection, so lookbacks that need it add it explicitly.
    /// </summary>
    private readonly List<SimSnapshot> _recentSamples = new();

    /// <summary>
    /// Bank, pitch and vertical-speed trackers, each fed one exceeded flag per snapshot by
    /// DetectSustainedExceedances and reported through TrackExceedance under its event type. The
    /// comparison values there repeat the second argument here, so a threshold change has to be
    /// made in both places.
    /// </summary>
    private readonly SustainedExceedanceTracker _bankOver30 = new("bank_angle_exceeded_30", 30.0, 5);
    private readonly SustainedExceedanceTracker _bankOver40 = new("bank_angle_exceeded_40", 40.0, 3);
    private readonly SustainedExceedanceTracker _bankOver50 = new("bank_angle_exceeded_50", 50.0, 2);
    private readonly SustainedExceedanceTracker _pitchUpOver20 = new("pitch_up_exceeded_20", 20.0, 3);
    private readonly SustainedExceedanceTracker _pitchUpOver25 = new("pitch_up_exceeded_25", 25.0, 3);
    private readonly SustainedExceedanceTracker _pitchDownOver10 = new("pitch_down_exceeded_10", 10.0, 3);
    private readonly SustainedExceedanceTracker _pitchDownOver15 = new("pitch_down_exceeded_15", 15.0, 3);
    /// <summary>
    /// Vertical-speed trackers compare against 7,000 fpm either way; a reading beyond 8,000 fpm
    /// between liftoff and touchdown also raises the separate spike event in the lifecycle code.
    /// </summary>
    private readonly SustainedExceedanceTracker _climbVsOver7000 = new("vertical_speed_climb_exceeded_7000", 7000.0, 5);
    private readonly SustainedExceedanceTracker _descentVsOver7000 = new("vertical_speed_descent_exceeded_7000", 7000.0, 5);

    /// <summary>
    /// Three minutes of history. The longest lookback taken from the buffer is 30 s (altitude gain)
    /// and the touchdown window reaches back 2 s, so the retention covers every lookback with room
    /// to spare.
    /// </summary>
    private static readonly TimeSpan RecentSampleRetention = TimeSpan.FromSeconds(180);
    /// <summary>
    /// Debounce periods handed to Sustained: each stage fires only after its condition has held on
    /// every snapshot for this long, measured by snapshot UTC rather than by sample count. For
    /// example, climb_started needs VS at or above 500 fpm on each snapshot spanning 20 s.
    /// </summary>
    private static readonly TimeSpan ClimbCandidateRequired = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan CruiseStableRequired = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan DescentCandidateRequired = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan StepClimbSuppressDuration = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StepClimbCandidateRequired = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan RolloutBelowTaxiLimitRequired = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ParkedStationaryRequired = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RejectedTakeoffRequired = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan GoAroundCandidateRequired = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan PushbackCandidateRequired = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Takeoff roll requires the higher of the engine 1 and 2 N1 readings to reach this percentage.
    /// After a rejected takeoff, staying below it is one condition for reverting the phase to
    /// taxi_out.
    /// </summary>
    private const double TakeoffPowerN1Percent = 55.0; // Average/faster airport thrust estimate for large commercial jets near MTOW.
    /// <summary>
    /// Width of the band below PlannedCruiseAltitudeFt that still counts as cruise. With a plan of
    /// 35,000 ft, level flight at 33,600 ft is cruise and level flight at 33,400 ft is
    /// level_flight.
    /// </summary>
    private const double CruiseAltitudeBandFt = 1500.0; // Stable level cruise band; RA does not override a clear below-plan MSL deficit.
    /// <summary>
    /// Airborne stop corroboration for engines 1 and 2: the running flag must be off, N1 at or
    /// below 5 % and fuel flow at or below 100 pph. Engines 3 and 4 are judged by their flag alone.
    /// </summary>
    private const double EngineAliveN1ThresholdPercent = 5.0;
    private const double EngineAliveFuelFlowThresholdPph = 100.0;
    /// <summary>
    /// All engines must read as stopped, with corroboration, for 8 s before abnormal continuity is
    /// raised on that ground; the parking-brake and lights triggers have no such wait.
    /// </summary>
    private static readonly TimeSpan AbnormalEngineStoppedContinuityRequired = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Previous snapshot; null only before the first Process call, which is why that call returns
    /// early.
    /// </summary>
    private SimSnapshot? _prev;
    /// <summary>
    /// Set once by EnsureTrackingStarted together with its mode and reason; nothing in this class
    /// clears them.
    /// </summary>
    private bool _trackingStarted;
    private string _trackingStartMode = "not_started";
    private string _trackingStartReason = "none";

    /// <summary>
    /// Pushback is tracked by two one-way flags. It starts on tug-like motion and completes when
    /// the aircraft stops, reaches 20 kt IAS or starts self-powered taxi.
    /// _pushbackCandidateSinceUtc times the no-engine tug debounce.
    /// </summary>
    private bool _pushbackStarted;
    private bool _pushbackCompleted;
    private DateTime? _pushbackCandidateSinceUtc;
    /// <summary>
    /// _taxiStarted gates the takeoff roll, which in turn gates rejected-takeoff detection; without
    /// a taxi_started event no takeoff_roll_started can be raised.
    /// </summary>
    private bool _taxiStarted;
    private bool _takeoffRollStarted;
    /// <summary>
    /// Set once at the first ground-to-air transition at 60 kt IAS or more and never cleared, not
    /// even by a touch-and-go, so liftoff timing always refers to the first liftoff.
    /// </summary>
    private bool _liftoffSeen;
    private bool _climbStarted;
    private bool _enrouteStarted;
    private bool _levelFlightStarted;
    private bool _stepClimbStarted;
    private bool _cruiseInferred;
    /// <summary>
    /// Running maxima over every snapshot since construction, ground samples included. They feed
    /// the enroute, reset-like and abnormal-continuity tests and are reported for diagnostics.
    /// </summary>
    private double _maxAltitudeAmslFt;
    private double _maxRadioAltitudeFt;
    /// <summary>
    /// Liftoff sequence and time anchor the touchdown window (more than 10 sequences and 30 s
    /// later) and the time-since-liftoff contexts for enroute, descent and approach.
    /// </summary>
    private long _liftoffSequence;
    private DateTime? _liftoffUtc;
    /// <summary>
    /// Start times for the climb, climb-resume and step-climb-completion debounces. Each is owned
    /// by its own Sustained call and reset whenever that call sees a failing snapshot.
    /// </summary>
    private DateTime? _climbCandidateSinceUtc;
    private DateTime? _climbResumeCandidateSinceUtc;
    private DateTime? _stepClimbCompletionCandidateSinceUtc;
    /// <summary>
    /// Approach, landing-configured and final-approach flags are cleared by a go-around or
    /// touch-and-go. _descentStarted survives both, so the next approach can arm without a new
    /// descent; descent itself is undone only by the pre-cruise climb-resume branch of the
    /// step-climb code.
    /// </summary>
    private bool _descentStarted;
    private bool _approachStarted;
    private bool _landingConfigured;
    private bool _finalApproachStarted;
    /// <summary>
    /// _goAroundActive holds from a detected go-around or touch-and-go until the next
    /// approach_started. While set, it freezes attempt statistics and tightens the approach entry
    /// test; _goAroundCount counts both kinds.
    /// </summary>
    private bool _goAroundActive;
    private int _goAroundCount;
    private DateTime? _goAroundCandidateSinceUtc;
    /// <summary>
    /// Per-attempt statistics for go-around detection: highest flap index, lowest IAS above 30 kt
    /// and whether the gear handle was ever down. ResetApproachAttemptState seeds them at approach
    /// start and they are zeroed after a go-around.
    /// </summary>
    private int _approachMaxFlapIndex;
    private double? _approachMinIasKt;
    private bool _approachGearWasDown;
    /// <summary>
    /// _touchdownSeen is cleared again only by a touch-and-go. _landingAttemptCount increments on
    /// every accepted touchdown, so a touch-and-go followed by a full landing reports attempts 1
    /// and 2.
    /// </summary>
    private bool _touchdownSeen;
    private DateTime? _lastTouchdownUtc;
    private int _landingAttemptCount;
    /// <summary>
    /// Taxi-in and parked are one-way; parked needs touchdown but not taxi-in.
    /// </summary>
    private bool _taxiInStarted;
    private bool _parkedSeen;
    private bool _rejectedTakeoffSeen;
    /// <summary>
    /// Latches for the reset/crash event, the abnormal-continuity event and the emergency squawk,
    /// so each of those events is raised at most once per instance.
    /// </summary>
    private bool _resetOrCrashSuspected;
    private bool _abnormalContinuitySeen;
    private bool _emergencySquawkSeen;
    /// <summary>
    /// Reverse tracking: the start time for the reported duration, and a lockout that masks
    /// low-speed post-landing reverse after the first post-landing stop at or below 80 kt.
    /// </summary>
    private DateTime? _reverseThrustStartUtc;
    private bool _reverseAfterLandingLockedOut;
    /// <summary>
    /// Rejected-takeoff evidence: a debounce start, the peak of ground speed and IAS since roll
    /// start, whether reverse was seen during the roll, and the detection time used for the 20 s
    /// hold before the phase may revert to taxi_out.
    /// </summary>
    private DateTime? _rejectedTakeoffCandidateSinceUtc;
    private double _rejectedTakeoffMaxSpeedKt;
    private bool _rejectedTakeoffReverseObserved;
    private bool _pendingRejectedTakeoffReverseSuppression;
    private DateTime? _rejectedTakeoffUtc;
    /// <summary>
    /// These consecutive-sample counters only appear in event data as diagnostics. The stage
    /// decisions use the elapsed time from Sustained, so the counters can be changed without moving
    /// any gate.
    /// </summary>
    private int _stableDescentSamples;
    /// <summary>
    /// Debounce start times for cruise/level detection and for descent; the climb-resume and
    /// step-climb branches clear them to restart those waits.
    /// </summary>
    private DateTime? _stableCruiseSinceUtc;
    private DateTime? _descentCandidateSinceUtc;
    private DateTime? _stepClimbCandidateSinceUtc;
    /// <summary>
    /// Limits descent_interrupted_step_climb to one event per unbroken sustained climb. It is
    /// cleared whenever the step-climb condition is not met, so the next sustained climb logs
    /// again.
    /// </summary>
    private bool _descentStepClimbLogged;
    private long _lastStepClimbOrAltitudeGainSequence;
    private DateTime? _lastRealStepClimbUtc;
    private int _stableCruiseSamples;
    /// <summary>
    /// Start of the below-taxi-limit rollout wait; a touch-and-go clears it so that taxi-in after a
    /// later landing waits afresh.
    /// </summary>
    private DateTime? _rolloutBelowTaxiLimitSinceUtc;
    private int _rolloutBelowTaxiLimitSamples;
    /// <summary>
    /// Start of the parked wait. The parked branch clears it explicitly, because that branch calls
    /// Sustained with a constant true condition.
    /// </summary>
    private DateTime? _stationarySinceUtc;
    private int _stableStationarySamples;
    /// <summary>
    /// Start of the 8 s corroborated all-engines-stopped wait for abnormal continuity.
    /// </summary>
    private DateTime? _allEnginesStoppedAirborneCandidateSinceUtc;

    public bool IsTrackingStarted => _trackingStarted;
    public string TrackingStartMode => _trackingStartMode;
    public string TrackingStartReason => _trackingStartReason;
    public string CurrentPhase => _phase;
    public bool TakeoffRollStarted => _takeoffRollStarted;
    public bool LiftoffSeen => _liftoffSeen;
    public bool RejectedTakeoffSeen => _rejectedTakeoffSeen;
    public bool TouchdownSeen => _touchdownSeen;
    /// <summary>
    /// True once any stage from takeoff roll onward has been reached, including a rejected takeoff;
    /// pushback and taxi alone do not count. After an RTO, _takeoffRollStarted is cleared but
    /// _rejectedTakeoffSeen keeps this true.
    /// </summary>
    public bool HasDepartureEvidence =>
        _takeoffRollStarted
        || _liftoffSeen
        || _climbStarted
        || _enrouteStarted
        || _levelFlightStarted
        || _stepClimbStarted
        || _cruiseInferred
        || _descentStarted
        || _approachStarted
        || _landingConfigured
        || _finalApproachStarted
        || _goAroundActive
        || _touchdownSeen
        || _taxiInStarted
        || _parkedSeen
        || _rejectedTakeoffSeen;
    /// <summary>
    /// Set by the caller and read on each snapshot. While it is null, BelowPlannedCruiseBand is
    /// false, so the first sustained near-level segment after climb becomes cruise rather than
    /// level_flight, and a descent is never reclassified as a climb resume.
    /// </summary>
    public double? PlannedCruiseAltitudeFt { get; set; }

    /// <summary>
    /// Starts tracking from a pilot action and returns one tracking_started_manual event, or no
    /// events if tracking was already started by either route. It does not touch _prev or the
    /// sample buffer, so it can be called before or between Process calls.
    /// </summary>
    public IReadOnlyList<FlightEvent> StartTrackingManual(SimSnapshot s)
    {
        var events = new List<FlightEvent>();
        EnsureTrackingStarted(events, s, "manual", "pilot_button");
        return events;
    }

    /// <summary>
    /// Safety-net counterpart with mode "auto"; the caller's reason is stored and reported as
    /// given.
    /// </summary>
    public IReadOnlyList<FlightEvent> StartTrackingSafetyNet(SimSnapshot s, string reason)
    {
        var events = new List<FlightEvent>();
        EnsureTrackingStarted(events, s, "auto", reason);
        return events;
    }

    /// <summary>
    /// Runs once per snapshot in arrival order and returns the events it produced. The detector
    /// order matters: raw changes run before the lifecycle, so they see lifecycle flags as they
    /// stood after the previous snapshot, and exceedances run last, so they see the phase this
    /// snapshot produced.
    /// </summary>
    public IReadOnlyList<FlightEvent> Process(SimSnapshot s)
    {
        var events = new List<FlightEvent>();
        // Maxima are updated before the first-snapshot early return, so the very first sample
        // counts towards them.
        _maxAltitudeAmslFt = Math.Max(_maxAltitudeAmslFt, s.AltitudeAmslFt);
        _maxRadioAltitudeFt = Math.Max(_maxRadioAltitudeFt, s.RadioAltitudeFt);

        // With no previous snapshot there is nothing to compare, so the first call only announces
        // the session and seeds _prev and the buffer.
        if (_prev is null)
        {
            events.Add(Make(s, "session_snapshot_started", _phase, "info", "high", "First simulator snapshot received."));
            _prev = s;
            AddRecentSample(s);
            return events;
        }

        var p = _prev;

        DetectTrackingStart(events, p, s);
        // A speedbrake deployment in the same snapshot as touchdown is reported as
        // speedbrake_deployed, because touchdown is set only later in this call by
        // DetectFlightLifecycle.
        AddRawStateChanges(events, p, s);
        DetectFuelChanges(events, p, s);
        DetectFlightLifecycle(events, p, s);
        // BankSeverity and phase_at_detection read _phase after the lifecycle step, so an
        // exceedance on the snapshot that enters final approach is graded as final approach.
        DetectSustainedExceedances(events, s);

        // _prev and the buffer are updated last, so every detector above compared against the
        // previous snapshot and looked back over earlier samples only.
        _prev = s;
        AddRecentSample(s);
        return events;
    }

    private void DetectTrackingStart(List<FlightEvent> events, SimSnapshot p, SimSnapshot s)
    {
        // Runtime tracking starts only from explicit safety-net auto start or pilot Manual Start.
        // No implicit ParkingBrake/Cold&Dark/Taxi/TakeoffPower/Liftoff trigger exists here.
    }

    /// <summary>
    /// Idempotent: once tracking has started, later calls add nothing and keep the first mode and
    /// reason. Any mode other than "manual" yields tracking_started_auto, and the event carries the
    /// phase label "tracking" rather than _phase.
    /// </summary>
    private void EnsureTrackingStarted(List<FlightEvent> events, SimSnapshot s, string mode, string reason)
    {
        if (_trackingStarted) return;

        _trackingStarted = true;
        _trackingStartMode = mode;
        _trackingStartReason = reason;
        events.Add(Make(s, mode == "manual" ? "tracking_started_manual" : "tracking_started_auto", "tracking", "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
        {
            ["mode"] = mode,
            ["reason"] = reason,
            ["engine1_running"] = s.Engine1Running,
            ["engine2_running"] = s.Engine2Running,
            ["engine3_running"] = s.Engine3Running,
            ["engine4_running"] = s.Engine4Running,
            ["parking_brake"] = s.ParkingBrakeSet,
            ["groundspeed_kt"] = s.GroundSpeedKt,
            ["fuel_kg"] = s.FuelTotalKg
        })));
    }

    private void AddRawStateChanges(List<FlightEvent> events, SimSnapshot p, SimSnapshot s)
    {
        // Each toggle helper emits at most one event per snapshot pair and does no debouncing, so
        // a switch that flickers between snapshots emits on every flip. The parking-brake pair is
        // labelled with the phase "ground" regardless of flight phase.
        ChangedBool(events, s, "parking_brake_set", "parking_brake_released", p.ParkingBrakeSet, s.ParkingBrakeSet, "ground", "high", new Dictionary<string, object?> { ["groundspeed_kt"] = s.GroundSpeedKt, ["moving"] = s.GroundSpeedKt > 5 });
        // Raised in addition to parking_brake_set when the brake goes on while rolling on the
        // ground faster than 20 kt. For example, setting it at 25 kt emits both events; setting it
        // at 15 kt emits only the plain toggle.
        if (!p.ParkingBrakeSet && s.ParkingBrakeSet && s.OnGround && s.GroundSpeedKt > 20)
        {
            events.Add(Make(s, "parking_brake_set_while_moving", _phase, "warning", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["groundspeed_kt"] = s.GroundSpeedKt,
                ["ias_kt"] = s.IndicatedAirspeedKt
            })));
        }
        // Gear handle position, not actual gear state, is compared here.
        ChangedBool(events, s, "gear_handle_down", "gear_handle_up", p.GearHandleDown, s.GearHandleDown, _phase, "high");
        DetectSpoilersAndReverseThrust(events, p, s);
        ChangedBool(events, s, "apu_running", "apu_stopped", p.ApuRunning, s.ApuRunning, _phase, "medium", new Dictionary<string, object?> { ["apu_pct_rpm"] = s.ApuPctRpm });
        ChangedBool(events, s, "seatbelt_sign_on", "seatbelt_sign_off", p.SeatbeltSign, s.SeatbeltSign, _phase, "medium");
        ChangedBool(events, s, "no_smoking_sign_on", "no_smoking_sign_off", p.NoSmokingSign, s.NoSmokingSign, _phase, "medium");
        ChangedBool(events, s, "pause_started", "pause_ended", p.SimPaused, s.SimPaused, _phase, "medium");
        ChangedBool(events, s, "slew_started", "slew_ended", p.SlewActive, s.SlewActive, _phase, "high");
        // The crash flag going true is the only toggle raised as critical; clearing it is info.
        ChangedBool(events, s, "crash_detected", "crash_flag_cleared", p.CrashDetected, s.CrashDetected, _phase, "high", severityWhenTrue: "critical");
        ChangedBool(events, s, "beacon_light_on", "beacon_light_off", p.BeaconLight, s.BeaconLight, _phase, "high");
        ChangedBool(events, s, "taxi_light_on", "taxi_light_off", p.TaxiLight, s.TaxiLight, _phase, "high");
        ChangedBool(events, s, "landing_light_on", "landing_light_off", p.LandingLight, s.LandingLight, _phase, "high");
        ChangedBool(events, s, "strobe_light_on", "strobe_light_off", p.StrobeLight, s.StrobeLight, _phase, "high");
        ChangedBool(events, s, "nav_light_on", "nav_light_off", p.NavLight, s.NavLight, _phase, "high");
        // Engine toggles go through ShouldEmitEngineTransition, which can hold back an airborne
        // stop that N1 and fuel flow do not corroborate. Engines 3 and 4 are reported with lower
        // confidence.
        ChangedEngineBool(events, s, "engine_1_started", "engine_1_stopped", p.Engine1Running, s.Engine1Running, 1, _phase, "high");
        ChangedEngineBool(events, s, "engine_2_started", "engine_2_stopped", p.Engine2Running, s.Engine2Running, 2, _phase, "high");
        ChangedEngineBool(events, s, "engine_3_started", "engine_3_stopped", p.Engine3Running, s.Engine3Running, 3, _phase, "medium");
        ChangedEngineBool(events, s, "engine_4_started", "engine_4_stopped", p.Engine4Running, s.Engine4Running, 4, _phase, "medium");
        // Only a change of the flap handle index emits; surface-percentage movement while the
        // handle stays put produces nothing.
        if (p.FlapsHandleIndex != s.FlapsHandleIndex)
        {
            events.Add(Make(s, "flaps_changed", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["from"] = p.FlapsHandleIndex,
                ["to"] = s.FlapsHandleIndex,
                ["from_left_percent"] = p.FlapsLeftPercent,
                ["to_left_percent"] = s.FlapsLeftPercent,
                ["from_right_percent"] = p.FlapsRightPercent,
                ["to_right_percent"] = s.FlapsRightPercent
            })));
        }
        // Frequencies must differ by at least 0.0005 MHz, so 118.000 to 118.005 emits while
        // floating-point noise below that does not. A NaN on either side skips the comparison
        // inside NumericChanged.
        NumericChanged(events, s, "com1_active_frequency_changed", p.Com1ActiveFrequency, s.Com1ActiveFrequency, 0.0005, "radio", "medium", "mhz");
        NumericChanged(events, s, "com2_active_frequency_changed", p.Com2ActiveFrequency, s.Com2ActiveFrequency, 0.0005, "radio", "medium", "mhz");
        NumericChanged(events, s, "com1_standby_frequency_changed", p.Com1StandbyFrequency, s.Com1StandbyFrequency, 0.0005, "radio", "low", "mhz");
        NumericChanged(events, s, "com2_standby_frequency_changed", p.Com2StandbyFrequency, s.Com2StandbyFrequency, 0.0005, "radio", "low", "mhz");
        NumericChanged(events, s, "nav1_active_frequency_changed", p.Nav1ActiveFrequency, s.Nav1ActiveFrequency, 0.0005, "nav", "medium", "mhz");
        NumericChanged(events, s, "nav2_active_frequency_changed", p.Nav2ActiveFrequency, s.Nav2ActiveFrequency, 0.0005, "nav", "medium", "mhz");
        // The code is rounded on both sides and compared with a 0.5 threshold, so any change of
        // whole code emits (for example 1200 to 1201) while fractional noise does not.
        NumericChanged(events, s, "transponder_code_changed", Math.Round(p.TransponderCode), Math.Round(s.TransponderCode), 0.5, "radio", "medium", "raw");

        // Fires only between liftoff and touchdown, once per instance. The latch stays set across
        // a touch-and-go, so squawking 7700 again on a second circuit raises nothing.
        if (!_emergencySquawkSeen && _liftoffSeen && !_touchdownSeen && Math.Round(s.TransponderCode) == 7700)
        {
            _emergencySquawkSeen = true;
            events.Add(Make(s, "emergency_transponder_detected", _phase, "critical", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["transponder_code"] = s.TransponderCode,
                ["reason"] = "transponder_7700_after_liftoff_before_landing"
            })));
        }

        // Ten doors, each reported when its opening crosses 50 %; see DoorChanged.
        DoorChanged(events, s, "door_0", 0, p.Door0Percent, s.Door0Percent);
        DoorChanged(events, s, "door_1", 1, p.Door1Percent, s.Door1Percent);
        DoorChanged(events, s, "door_2", 2, p.Door2Percent, s.Door2Percent);
        DoorChanged(events, s, "door_3", 3, p.Door3Percent, s.Door3Percent);
        DoorChanged(events, s, "door_4", 4, p.Door4Percent, s.Door4Percent);
        DoorChanged(events, s, "door_5", 5, p.Door5Percent, s.Door5Percent);
        DoorChanged(events, s, "door_6", 6, p.Door6Percent, s.Door6Percent);
        DoorChanged(events, s, "door_7", 7, p.Door7Percent, s.Door7Percent);
        DoorChanged(events, s, "door_8", 8, p.Door8Percent, s.Door8Percent);
        DoorChanged(events, s, "door_9", 9, p.Door9Percent, s.Door9Percent);

        // Rate changes larger than 0.01 emit, and the new rate decides severity: 1.0 to 4.0 is a
        // warning, while 4.0 back to 1.0 is info.
        if (Math.Abs(p.SimRate - s.SimRate) > 0.01)
        {
            events.Add(Make(s, "sim_rate_changed", _phase, Math.Abs(s.SimRate - 1.0) > 0.01 ? "warning" : "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["from"] = p.SimRate,
                ["to"] = s.SimRate
            })));
        }
    }

    /// <summary>
    /// Reports speedbrake and reverse transitions. Speedbrake events depend on the spoiler position
    /// crossing 1 %. Reverse events depend on the engine 1 and 2 reverse flags, adjusted by the
    /// post-landing lockout, and on touchdown and takeoff-roll state for classification.
    /// </summary>
    private void DetectSpoilersAndReverseThrust(List<FlightEvent> events, SimSnapshot p, SimSnapshot s)
    {
        bool previousSpeedbrakeDeployed = IsSpeedbrakeDeployed(p.SpoilersPercent);
        bool currentSpeedbrakeDeployed = IsSpeedbrakeDeployed(s.SpoilersPercent);
        if (!previousSpeedbrakeDeployed && currentSpeedbrakeDeployed)
        {
            // _touchdownSeen reflects earlier snapshots only, so a deployment on the touchdown
            // snapshot is still named speedbrake_deployed; from the next ground snapshot on it is
            // named ground_spoilers_deployed_after_touchdown.
            var eventType = _touchdownSeen && s.OnGround
                ? "ground_spoilers_deployed_after_touchdown"
                : "speedbrake_deployed";
            events.Add(Make(s, eventType, _phase, "info", "medium", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["spoilers_percent"] = s.SpoilersPercent,
                ["spoilers_handle_percent"] = s.SpoilersHandlePercent,
                ["spoilers_left_percent"] = s.SpoilersLeftPercent,
                ["spoilers_right_percent"] = s.SpoilersRightPercent,
                ["spoilers_armed_raw"] = s.SpoilersArmedRaw,
                ["spoilers_available"] = s.SpoilerAvailable,
                ["spoilers_armed_boolean"] = s.SpoilersArmed,
                ["spoilers_armed_diagnostic_only"] = true,
                ["speedbrake_axis_tracks_deployment_only"] = true,
                ["groundspeed_kt"] = s.GroundSpeedKt,
                ["ias_kt"] = s.IndicatedAirspeedKt,
                ["after_touchdown"] = _touchdownSeen,
                ["on_ground"] = s.OnGround
            })));
        }
        else if (previousSpeedbrakeDeployed && !currentSpeedbrakeDeployed)
        {
            events.Add(Make(s, "speedbrake_retracted", _phase, "info", "medium", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["from_spoilers_percent"] = p.SpoilersPercent,
                ["to_spoilers_percent"] = s.SpoilersPercent,
                ["spoilers_handle_percent"] = s.SpoilersHandlePercent,
                ["spoilers_left_percent"] = s.SpoilersLeftPercent,
                ["spoilers_right_percent"] = s.SpoilersRightPercent,
                ["spoilers_armed_raw"] = s.SpoilersArmedRaw,
                ["spoilers_available"] = s.SpoilerAvailable,
                ["speedbrake_axis_tracks_deployment_only"] = true,
                ["groundspeed_kt"] = s.GroundSpeedKt,
                ["ias_kt"] = s.IndicatedAirspeedKt
            })));
        }

        bool previousReverseActive = IsReverseActive(p);
        bool currentReverseActive = IsReverseActive(s);

        // After the first post-landing reverse has stopped at or below 80 kt, later reverse
        // selections on the ground at or below 80 kt are masked as inactive. Masking both the
        // previous and the current value means no new started event and no stopped event are
        // emitted for them.
        if (_reverseAfterLandingLockedOut && _touchdownSeen && s.OnGround && s.GroundSpeedKt <= 80.0 && currentReverseActive)
        {
            currentReverseActive = false;
        }
        if (_reverseAfterLandingLockedOut && _touchdownSeen && p.OnGround && p.GroundSpeedKt <= 80.0 && previousReverseActive)
        {
            previousReverseActive = false;
        }

        // A started transition records the start time and then always returns, so the stopped
        // branch below cannot also run for the same snapshot pair. After touchdown, the started
        // event is the only one emitted here.
        if (!previousReverseActive && currentReverseActive)
        {
            _reverseThrustStartUtc = s.Utc;
            events.Add(Make(s, "reverse_thrust_started", _phase, "info", "medium", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["groundspeed_kt"] = s.GroundSpeedKt,
                ["ias_kt"] = s.IndicatedAirspeedKt,
                ["reverse_1_engaged"] = s.ReverseThrust1Engaged,
                ["reverse_2_engaged"] = s.ReverseThrust2Engaged,
                ["reverse_throttle_lever_1_percent"] = s.ReverseThrottleLever1Percent,
                ["reverse_throttle_lever_2_percent"] = s.ReverseThrottleLever2Percent,
                ["reverse_nozzle_1_percent"] = s.ReverseNozzle1Percent,
                ["reverse_nozzle_2_percent"] = s.ReverseNozzle2Percent,
                ["after_touchdown"] = _touchdownSeen
            })));

            // Before any touchdown, a start is either RTO evidence or a warning. On the ground at
            // 5 kt or less it is reverse_thrust_used_on_stand; otherwise, including in flight, it
            // is reverse_thrust_used_before_touchdown.
            if (!_touchdownSeen)
            {
                // During a takeoff roll before liftoff at more than 50 kt (the higher of GS and
                // IAS), reverse is flagged as rejected-takeoff evidence and the warning below is
                // skipped. For example, reverse at 95 kt IAS during the roll emits the
                // RTO-candidate event instead of reverse_thrust_used_before_touchdown.
                if (_takeoffRollStarted && !_liftoffSeen && s.OnGround && Math.Max(s.GroundSpeedKt, s.IndicatedAirspeedKt) > 50.0)
                {
                    // Reverse observed during an increasing takeoff roll is rejected-takeoff/RTO evidence, not taxi-in/post-landing misuse.
                    _rejectedTakeoffReverseObserved = true;
                    // Also folded into reverse_thrust_observed on rejected_takeoff_detected; it is
                    // cleared only when a new takeoff roll starts.
                    _pendingRejectedTakeoffReverseSuppression = true;
                    events.Add(Make(s, "reverse_thrust_started_during_rejected_takeoff_candidate", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                    {
                        ["reason"] = "reverse_thrust_observed_during_takeoff_roll_before_liftoff",
                        ["groundspeed_kt"] = s.GroundSpeedKt,
                        ["ias_kt"] = s.IndicatedAirspeedKt,
                        ["reverse_nozzle_1_percent"] = s.ReverseNozzle1Percent,
                        ["reverse_nozzle_2_percent"] = s.ReverseNozzle2Percent,
                        ["after_touchdown"] = _touchdownSeen,
                        ["rto_candidate"] = true
                    })));
                    return;
                }

                // Pre-flight task unload/parking reverse is normal. Only warn on a real pre-touchdown flight segment.
                events.Add(Make(s, s.OnGround && s.GroundSpeedKt <= 5.0 ? "reverse_thrust_used_on_stand" : "reverse_thrust_used_before_touchdown", _phase, "warning", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["reason"] = s.OnGround && s.GroundSpeedKt <= 5.0 ? "reverse_thrust_used_while_stationary_before_flight_completion" : "reverse_thrust_used_before_touchdown",
                    ["groundspeed_kt"] = s.GroundSpeedKt,
                    ["ias_kt"] = s.IndicatedAirspeedKt,
                    ["reverse_nozzle_1_percent"] = s.ReverseNozzle1Percent,
                    ["reverse_nozzle_2_percent"] = s.ReverseNozzle2Percent,
                    ["after_touchdown"] = _touchdownSeen
                })));
            }
            return;
        }

        if (previousReverseActive && !currentReverseActive)
        {
            // Duration since the recorded start, clamped at zero if snapshot time ran backwards,
            // and 0 when no start was recorded.
            var duration = _reverseThrustStartUtc.HasValue ? Math.Max(0.0, (s.Utc - _reverseThrustStartUtc.Value).TotalSeconds) : 0.0;
            // After the first landing rollout, users often re-select reverse on the parking brake to complete the gate.
            // Do not create repeated post-landing reverse events in that tail; only use original reverse when it was used.
            if (_touchdownSeen && s.OnGround && s.GroundSpeedKt <= 80.0)
            {
                // Arms the lockout only when reverse stops on the ground after touchdown at 80 kt
                // or less. Stowing at 60 kt arms it; stowing at 95 kt does not, and in that case a
                // later reselection still emits events.
                _reverseAfterLandingLockedOut = true;
            }
            // The lockout value reported here is the one just set, so the first qualifying stop
            // already shows true.
            events.Add(Make(s, "reverse_thrust_stopped", _phase, "info", "medium", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["groundspeed_kt"] = s.GroundSpeedKt,
                ["ias_kt"] = s.IndicatedAirspeedKt,
                ["duration_seconds"] = duration,
                ["after_touchdown"] = _touchdownSeen,
                ["reverse_low_speed_bounce_lockout"] = _reverseAfterLandingLockedOut
            })));
        }
    }

    /// <summary>
    /// Flags a fuel jump between consecutive snapshots that is at least 250 kg or at least 12 % of
    /// the previous quantity.
    /// </summary>
    private void DetectFuelChanges(List<FlightEvent> events, SimSnapshot p, SimSnapshot s)
    {
        var delta = s.FuelTotalKg - p.FuelTotalKg;
        var mag = Math.Abs(delta);
        // The ratio test is skipped when the previous quantity is zero or below, which avoids a
        // division by zero; only the 250 kg rule applies then. For example, 1,500 kg to 1,300 kg
        // is 13.3 % and emits, while 10,000 kg to 10,200 kg is 2 % and 200 kg and does not.
        if (mag >= 250 || (p.FuelTotalKg > 0 && mag / p.FuelTotalKg >= 0.12))
        {
            var kind = delta > 0 ? "fuel_quantity_increased_large" : "fuel_quantity_decreased_large";
            events.Add(Make(s, kind, _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["from_kg"] = p.FuelTotalKg,
                ["to_kg"] = s.FuelTotalKg,
                ["delta_kg"] = delta
            })));
        }
    }

    /// <summary>
    /// Builds one exceeded flag per tracker from the current snapshot. Bank uses the absolute
    /// angle, so either direction counts. Pitch-down and descent compare the signed value against a
    /// negative limit but pass the absolute value, so the tracker's maximum is a positive
    /// magnitude.
    /// </summary>
    private void DetectSustainedExceedances(List<FlightEvent> events, SimSnapshot s)
    {
        // Sustained bank-angle events are throttled at 5s, 3s and 2s. This keeps regional/fighter lateral briefing separate while catching wild movement early.
        TrackExceedance(events, _bankOver30, s, Math.Abs(s.BankDeg), Math.Abs(s.BankDeg) > 30.0, BankSeverity(s, 30), "bank", new Dictionary<string, object?> { ["threshold_deg"] = 30, ["bank_deg"] = s.BankDeg, ["commercial_passenger_limit_deg"] = 30 });
        TrackExceedance(events, _bankOver40, s, Math.Abs(s.BankDeg), Math.Abs(s.BankDeg) > 40.0, BankSeverity(s, 40), "bank", new Dictionary<string, object?> { ["threshold_deg"] = 40, ["bank_deg"] = s.BankDeg });
        TrackExceedance(events, _bankOver50, s, Math.Abs(s.BankDeg), Math.Abs(s.BankDeg) > 50.0, "critical", "bank", new Dictionary<string, object?> { ["threshold_deg"] = 50, ["bank_deg"] = s.BankDeg });

        TrackExceedance(events, _pitchUpOver20, s, s.PitchDeg, s.PitchDeg > 20.0, "caution", "pitch", new Dictionary<string, object?> { ["threshold_deg"] = 20, ["pitch_deg"] = s.PitchDeg, ["direction"] = "up" });
        TrackExceedance(events, _pitchUpOver25, s, s.PitchDeg, s.PitchDeg > 25.0, "warning", "pitch", new Dictionary<string, object?> { ["threshold_deg"] = 25, ["pitch_deg"] = s.PitchDeg, ["direction"] = "up" });
        TrackExceedance(events, _pitchDownOver10, s, Math.Abs(s.PitchDeg), s.PitchDeg < -10.0, "caution", "pitch", new Dictionary<string, object?> { ["threshold_deg"] = -10, ["pitch_deg"] = s.PitchDeg, ["direction"] = "down" });
        TrackExceedance(events, _pitchDownOver15, s, Math.Abs(s.PitchDeg), s.PitchDeg < -15.0, "warning", "pitch", new Dictionary<string, object?> { ["threshold_deg"] = -15, ["pitch_deg"] = s.PitchDeg, ["direction"] = "down" });

        TrackExceedance(events, _climbVsOver7000, s, s.VerticalSpeedFpm, s.VerticalSpeedFpm > 7000.0, "warning", "vertical_speed", new Dictionary<string, object?> { ["threshold_fpm"] = 7000, ["vertical_speed_fpm"] = s.VerticalSpeedFpm, ["direction"] = "climb", ["sustained_rule_seconds"] = 5 });
        TrackExceedance(events, _descentVsOver7000, s, Math.Abs(s.VerticalSpeedFpm), s.VerticalSpeedFpm < -7000.0, "warning", "vertical_speed", new Dictionary<string, object?> { ["threshold_fpm"] = -7000, ["vertical_speed_fpm"] = s.VerticalSpeedFpm, ["direction"] = "descent", ["sustained_rule_seconds"] = 5 });
    }

    /// <summary>
    /// Delegates the decision to the tracker. When Update returns true, the caller's data
    /// dictionary is enriched with the tracker's duration, requirement, peak and timing and emitted
    /// under the tracker's event type. Each call site builds a fresh dictionary, so the keys added
    /// here affect only that event.
    /// </summary>
    private void TrackExceedance(List<FlightEvent> events, SustainedExceedanceTracker tracker, SimSnapshot s, double currentValue, bool exceeded, string severity, string category, Dictionary<string, object?> data)
    {
        if (!tracker.Update(s, currentValue, exceeded)) return;
        data["duration_seconds"] = tracker.CurrentDurationSeconds;
        data["duration_samples"] = tracker.CurrentDurationSamples;
        data["required_duration_seconds"] = tracker.RequiredSeconds;
        data["required_samples_diagnostic"] = tracker.RequiredSamples;
        data["max_value"] = tracker.MaxValue;
        data["start_utc"] = tracker.StartUtc;
        data["peak_utc"] = tracker.PeakUtc;
        data["phase_at_detection"] = _phase;
        events.Add(Make(s, tracker.EventType, _phase, severity, "high", Evidence(s), MergeSnapshotData(s, data)));
    }

    /// <summary>
    /// Grades bank events. On approach, on final approach, or with radio altitude above 0 and at
    /// most 1,000 ft, 30 degrees is a warning and 40 is critical; elsewhere 30 is a caution and 40
    /// a warning. A radio altitude of 0 is treated as not low, so such a sample is graded by phase
    /// alone.
    /// </summary>
    private string BankSeverity(SimSnapshot s, int threshold)
    {
        if (threshold >= 50) return "critical";
        // Final approach / low altitude bank uses slightly high severity because it is more relevant to landing/runway dispatch.
        if (_phase == "approach" || _phase == "final_approach" || (s.RadioAltitudeFt > 0 && s.RadioAltitudeFt <= 1000.0))
        {
            return threshold >= 40 ? "critical" : "warning";
        }
        return threshold >= 40 ? "warning" : "caution";
    }

    /// <summary>
    /// Advances the flight lifecycle for one snapshot. Stages run top to bottom in flight order,
    /// and each is gated by flags set by earlier stages. A stage can therefore react in the same
    /// call to a flag set above it, but only on the next call to one set below it. Progress flags
    /// are one-way except where a branch explicitly rewinds them.
    /// </summary>
    private void DetectFlightLifecycle(List<FlightEvent> events, SimSnapshot p, SimSnapshot s)
    {
        // Running flags for all four engines count here, unlike the N1 checks, which read engines
        // 1 and 2 only.
        bool anyEngine = s.Engine1Running || s.Engine2Running || s.Engine3Running || s.Engine4Running;
        // Ground movement needs 2.5 kt, or 1.5 kt on two consecutive snapshots: 2.0 then 1.8
        // counts, while 1.4 then 2.0 does not.
        bool hasGroundRoll = s.GroundSpeedKt >= 2.5 || (s.GroundSpeedKt >= 1.5 && p.GroundSpeedKt >= 1.5);
        // Smallest angle between ground track and heading, from 0 to 180 degrees. The
        // backward-motion test below needs at least 110 degrees, plus on ground, brake off,
        // rolling, under 15 kt GS and under 40 kt IAS and TAS; for example, track 10 against
        // heading 200 gives 170 and qualifies. The no-engine tug test instead needs all engines
        // off and under 12 kt GS and 8 kt IAS and TAS.
        double trackHeadingDeltaDeg = AngularDifferenceDeg(s.TrackTrueDeg, s.HeadingTrueDeg);

        // MSFS/VPilot can expose backward ground movement while HEADING is still forward.
        // Treat that shape as tug/pushback motion so a pre-tug parking brake release cannot start taxi-out.
        bool backwardPreDepartureMotion = s.OnGround
            && !s.ParkingBrakeSet
            && hasGroundRoll
            && s.GroundSpeedKt < 15
            && s.IndicatedAirspeedKt < 40
            && s.TrueAirspeedKt < 40
            && trackHeadingDeltaDeg >= 110.0;

        // No-engine tug evidence remains useful, but it is no longer the only trigger.
        // Require a slightly longer debounce and tug-plausible low speed before honoring it.
        bool noEngineTugMotion = s.OnGround
            && !s.ParkingBrakeSet
            && !anyEngine
            && hasGroundRoll
            && s.GroundSpeedKt < 12
            && s.IndicatedAirspeedKt < 8
            && s.TrueAirspeedKt < 8;

        // MSFS ground-handling/slew tugs can leave all engines off while moving. Treat that as non-self-powered motion.
        // Keep the promotion slow so a brief brake release or door roll does not create taxi events.
        bool nonSelfPoweredMotion = backwardPreDepartureMotion || noEngineTugMotion;
        // Self-powered taxi needs an engine running, no reverse, under 70 kt IAS, neither tug
        // shape, and at least 6 kt GS or 5 kt IAS or TAS. Backward motion with engines running is
        // therefore classed as pushback, not taxi.
        bool selfPoweredForwardTaxi = s.OnGround
            && !s.ParkingBrakeSet
            && anyEngine
            && !IsReverseActive(s)
            && hasGroundRoll
            && s.IndicatedAirspeedKt < 70.0
            && !nonSelfPoweredMotion
            && (s.GroundSpeedKt >= 6.0 || s.IndicatedAirspeedKt >= 5.0 || s.TrueAirspeedKt >= 5.0);
        // Tug motion can start a pushback only until one has completed.
        bool pushbackCandidateMotion = nonSelfPoweredMotion && !_pushbackCompleted;

        // External-tug detection has two sources: direct backwards ground track vs HEADING, and legacy no-engine slow movement.
        // Debounce candidate movement so transient MSFS tug/market motion adjustments do not create false taxi-out.
        if (pushbackCandidateMotion && !backwardPreDepartureMotion)
        {
            // Only the no-engine tug shape is debounced: it must persist for 6 s from its first
            // sample, while backward motion counts at once. For example, with engines off and
            // rolling at 3 kt from t=0, the candidate turns true at t=6.
            if (_pushbackCandidateSinceUtc is null)
            {
                _pushbackCandidateSinceUtc = s.Utc;
            }
            pushbackCandidateMotion = s.Utc - _pushbackCandidateSinceUtc.Value >= PushbackCandidateRequired;
        }
        else if (!pushbackCandidateMotion && !_pushbackStarted)
        {
            // The timer is dropped when the motion stops before a pushback has started, so
            // interrupted tug motion restarts the 6 s wait.
            _pushbackCandidateSinceUtc = null;
        }

        // First taxi route: self-powered forward motion before takeoff roll or touchdown. If a
        // pushback is still open it is closed first, so in this case pushback_completed precedes
        // taxi_started in the returned list.
        if (!_taxiStarted && !_takeoffRollStarted && !_touchdownSeen && selfPoweredForwardTaxi)
        {
            if (_pushbackStarted && !_pushbackCompleted)
            {
                _pushbackCompleted = true;
                events.Add(Make(s, "pushback_completed", "pushback", "info", "medium", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["groundspeed_kt"] = s.GroundSpeedKt,
                    ["ias_kt"] = s.IndicatedAirspeedKt,
                    ["engine1_running"] = s.Engine1Running,
                    ["engine2_running"] = s.Engine2Running,
                    ["reason"] = "self_powered_forward_taxi_detected"
                })));
            }
            _taxiStarted = true;
            _phase = "taxi_out";
            events.Add(Make(s, "taxi_started", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["groundspeed_kt"] = s.GroundSpeedKt,
                ["ias_kt"] = s.IndicatedAirspeedKt,
                ["parking_brake"] = s.ParkingBrakeSet,
                ["engine1_running"] = s.Engine1Running,
                ["engine2_running"] = s.Engine2Running,
                ["reason"] = "self_powered_forward_ground_movement"
            })));
        }

        // Runs after the taxi check, so pushback can start only while taxi has not. The two motion
        // shapes exclude self-powered taxi, so one snapshot cannot qualify for both.
        if (!_pushbackStarted && !_taxiStarted && !_takeoffRollStarted && !_touchdownSeen && pushbackCandidateMotion)
        {
            _pushbackStarted = true;
            _phase = "pushback";
            events.Add(Make(s, "pushback_started", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["groundspeed_kt"] = s.GroundSpeedKt,
                ["ias_kt"] = s.IndicatedAirspeedKt,
                ["parking_brake"] = s.ParkingBrakeSet,
                ["engine1_running"] = s.Engine1Running,
                ["engine2_running"] = s.Engine2Running,
                ["track_heading_delta_deg"] = trackHeadingDeltaDeg,
                ["backwards_pre_departure_motion"] = backwardPreDepartureMotion,
                ["reason"] = backwardPreDepartureMotion ? "backwards_pre_departure_ground_movement" : "non_self_powered_pre_departure_ground_movement"
            })));
        }

        // Closes an open pushback when the aircraft slows below 1 kt, taxis under its own power or
        // reaches 20 kt IAS. The completion event uses the phase label "pushback" and leaves
        // _phase unchanged.
        if (_pushbackStarted && !_pushbackCompleted && !_taxiStarted && s.OnGround)
        {
            bool stoppedAfterPushback = s.GroundSpeedKt < 1.0;
            if (stoppedAfterPushback || selfPoweredForwardTaxi || s.IndicatedAirspeedKt >= 20.0)
            {
                _pushbackCompleted = true;
                events.Add(Make(s, "pushback_completed", "pushback", "info", "medium", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["groundspeed_kt"] = s.GroundSpeedKt,
                    ["ias_kt"] = s.IndicatedAirspeedKt,
                    ["engine1_running"] = s.Engine1Running,
                    ["engine2_running"] = s.Engine2Running,
                    ["reason"] = selfPoweredForwardTaxi ? "self_powered_forward_taxi_detected" : "pushback_motion_stopped_or_transitioned"
                })));
            }
        }

        // Second taxi route, open when no pushback happened or it has completed, with the brake
        // off and ground roll present. After a completed pushback, 5 kt GS or IAS is enough even
        // with engines off, for example 6 kt ground speed after the tug stops. Otherwise 20 kt IAS
        // or self-powered motion is required.
        if (!_taxiStarted && s.OnGround && hasGroundRoll && !s.ParkingBrakeSet && (!_pushbackStarted || _pushbackCompleted))
        {
            if (selfPoweredForwardTaxi || s.IndicatedAirspeedKt >= 20.0 || (_pushbackCompleted && (s.GroundSpeedKt >= 5.0 || s.IndicatedAirspeedKt >= 5.0)))
            {
                _taxiStarted = true;
                _phase = "taxi_out";
                events.Add(Make(s, "taxi_started", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["groundspeed_kt"] = s.GroundSpeedKt,
                    ["ias_kt"] = s.IndicatedAirspeedKt,
                    ["parking_brake"] = s.ParkingBrakeSet,
                    ["engine1_running"] = s.Engine1Running,
                    ["engine2_running"] = s.Engine2Running,
                    ["reason"] = _pushbackCompleted ? "after_pushback_completed" : "normal_taxi_speed_gate"
                })));
            }
        }

        // Takeoff roll detection must be sticky. In MSFS, liftoff/airborne samples can have
        // GroundSpeed slightly lower than IAS or an on-ground flag lag. Requiring GS for every
        // sample can miss the takeoff_roll event entirely while still producing a correct summary.
        bool takeoffPower = MaxEngineN1Percent(s) >= TakeoffPowerN1Percent;
        // Forward acceleration only rules out deceleration of more than 2 kt in both GS and IAS.
        // 60 to 59 kt still passes; 60 to 55 kt GS, with IAS also falling 5 kt, does not.
        bool takeoffForwardAcceleration = s.GroundSpeedKt >= p.GroundSpeedKt - 2.0
            || s.IndicatedAirspeedKt >= p.IndicatedAirspeedKt - 2.0;
        // The roll gate needs taxi already started, no touchdown yet, on ground, above 50 kt GS
        // and takeoff power on engine 1 or 2. No run of samples is required, so one qualifying
        // snapshot starts the roll.
        bool takeoffRollGate = s.OnGround
            && !_touchdownSeen
            && _taxiStarted
            && takeoffForwardAcceleration
            && s.GroundSpeedKt > 50.0
            && takeoffPower;

        if (!_takeoffRollStarted && takeoffRollGate)
        {
            // Starting a roll re-seeds the peak speed and clears reverse evidence, so an RTO
            // report describes only the current roll.
            _takeoffRollStarted = true;
            _rejectedTakeoffMaxSpeedKt = Math.Max(s.GroundSpeedKt, s.IndicatedAirspeedKt);
            _rejectedTakeoffReverseObserved = false;
            _pendingRejectedTakeoffReverseSuppression = false;
            // The phase becomes takeoff_roll and later changes to airborne at liftoff or to
            // rejected_takeoff after an RTO.
            _phase = "takeoff_roll";
            events.Add(Make(s, "takeoff_roll_started", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["engine1_n1_pct"] = s.Engine1N1Percent,
                ["engine2_n1_pct"] = s.Engine2N1Percent,
                ["max_engine_n1_pct"] = MaxEngineN1Percent(s),
                ["groundspeed_kt"] = s.GroundSpeedKt,
                ["ias_kt"] = s.IndicatedAirspeedKt,
                ["reason"] = takeoffPower ? "engine_power_takeoff_roll_gate" : "high_speed_takeoff_roll_gate"
            })));
        }

        // While a roll is open on the ground and neither liftoff nor RTO has been seen, the peak
        // speed and reverse use are tracked and the stop test runs. Any snapshot outside that
        // state, including the first airborne one, drops the RTO timer in the else branch.
        if (_takeoffRollStarted && !_liftoffSeen && !_rejectedTakeoffSeen && s.OnGround)
        {
            _rejectedTakeoffMaxSpeedKt = Math.Max(_rejectedTakeoffMaxSpeedKt, Math.Max(s.GroundSpeedKt, s.IndicatedAirspeedKt));
            if (IsReverseActive(s)) _rejectedTakeoffReverseObserved = true;

            // Rejected takeoff / aborted takeoff: a real departure has been accepted and
            // the aircraft has come back to taxi/stop speed while still on ground. This is not
            // missed_landing: no airborne transition or touchdown occurred.
            bool stoppedAfterTakeoffRoll = s.GroundSpeedKt <= 25.0 && s.IndicatedAirspeedKt <= 25.0 && MaxEngineN1Percent(s) < 40.0;
            // An RTO needs GS and IAS at or below 25 kt, with the higher N1 below 40 %,
            // continuously for 10 s. For example, slowing to 20 kt at idle at t=0 and staying
            // there gives rejected_takeoff_detected at t=10.
            if (Sustained(s, stoppedAfterTakeoffRoll, RejectedTakeoffRequired, ref _rejectedTakeoffCandidateSinceUtc, out var rtoSeconds))
            {
                _rejectedTakeoffSeen = true;
                _rejectedTakeoffUtc = s.Utc;
                // Clearing the roll flag closes the block above, and _rejectedTakeoffSeen keeps it
                // closed afterwards.
                _takeoffRollStarted = false;
                // Rejected takeoff is a terminal remediation state, not an active flight phase.
                // Shutdown/cold-and-dark after it may still suppress missed_landing, but must never reopen
                // landing detector armour or be coded as a false normal-flight penalty.
                _phase = "rejected_takeoff";
                events.Add(Make(s, "rejected_takeoff_detected", _phase, "warning", "medium", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["reason"] = "takeoff_roll_decelerated_without_liftoff",
                    ["sustained_seconds"] = rtoSeconds,
                    ["groundspeed_kt"] = s.GroundSpeedKt,
                    ["ias_kt"] = s.IndicatedAirspeedKt,
                    ["max_speed_kt"] = _rejectedTakeoffMaxSpeedKt,
                    ["reverse_thrust_observed"] = _rejectedTakeoffReverseObserved || _pendingRejectedTakeoffReverseSuppression,
                    ["no_airborne_transition_recorded"] = true,
                    ["returned_to_taxi_or_stop"] = true,
                    ["max_engine_n1_pct"] = MaxEngineN1Percent(s)
                })));
            }
        }
        else
        {
            _rejectedTakeoffCandidateSinceUtc = null;
        }

        // RTO gate detection. After MSFS rejected takeoff has been confirmed, revert the
        // phase back to taxi_out once the aircraft moves back toward the gate.
        // This keeps titlebar, master log and state detector consistent; missed_landing is suppressed
        // because the aircraft never airborne-transitioned.
        if (_rejectedTakeoffSeen && !_liftoffSeen && string.Equals(_phase, "rejected_takeoff", StringComparison.OrdinalIgnoreCase))
        {
            // For 20 s after detection the phase stays rejected_takeoff whatever the aircraft
            // does. After that, an on-ground, non-reverse snapshot below takeoff power reverts it
            // to taxi_out if the aircraft moves at 3 to 50 kt or is nearly still (GS under 1 kt,
            // IAS under 5 kt); 1 to 3 kt does not. For example, detected at t, rolling at 10 kt at
            // t+15 keeps rejected_takeoff, and the same at t+25 gives taxi_out.
            bool recentRejectedTakeoff = _rejectedTakeoffUtc is not null && s.Utc < _rejectedTakeoffUtc.Value.AddSeconds(20);

            // Normal RTO tug profile: 3-50 kt back toward gate, still with low power.
            bool rtoReturnToGate = s.OnGround
                && !recentRejectedTakeoff
                && !IsReverseActive(s)
                && s.GroundSpeedKt >= 3.0
                && s.GroundSpeedKt <= 50.0
                && s.IndicatedAirspeedKt <= 50.0
                && MaxEngineN1Percent(s) < TakeoffPowerN1Percent;

            // MSFS no-engine tug/slew profile after RTO: speed can penetrate below the 3 kt gate.
            // Only use this after a confirmed rejected takeoff, never before the state has reverted to taxi.
            bool rtoReturnToGateNoEngineSlew = s.OnGround
                && !recentRejectedTakeoff
                && !IsReverseActive(s)
                && s.GroundSpeedKt < 1.0
                && s.IndicatedAirspeedKt < 5.0
                && MaxEngineN1Percent(s) < TakeoffPowerN1Percent;

            if (rtoReturnToGate || rtoReturnToGateNoEngineSlew)
            {
                // Only the phase changes and no event is emitted; _rejectedTakeoffSeen and the RTO
                // record stay.
                _phase = "taxi_out";
            }
        }

        // Liftoff is the first ground-to-air flag change at 60 kt IAS or more. It does not require
        // a prior takeoff roll, so a roll missed by the roll gate still gives a liftoff.
        if (!_liftoffSeen && p.OnGround && !s.OnGround && s.IndicatedAirspeedKt >= 60.0)
        {
            _liftoffSeen = true;
            _liftoffSequence = s.Sequence;
            _liftoffUtc = s.Utc;
            _phase = "airborne";
            events.Add(Make(s, "liftoff", _phase, "info", "high", Evidence(s), SnapshotData(s)));
        }

        // Climb/descent virtual phase recovery: when the user misses the initial airborne or
        // descent window, infer from sustained vertical-speed evidence rather than leaving the
        // phase empty. This is intentionally virtual; raw snapshot values remain unchanged.
        // climb_started means a real climb has begun, not a single brief positive VS sample.
        if (!_climbStarted && _liftoffSeen && !s.OnGround)
        {
            // Climb needs 500 fpm or more on every airborne snapshot for 20 s; one sample under
            // 500 fpm restarts the wait.
            bool climbing = s.VerticalSpeedFpm >= 500.0;
            if (Sustained(s, climbing, ClimbCandidateRequired, ref _climbCandidateSinceUtc, out var climbSeconds))
            {
                _climbStarted = true;
                _phase = "climb";
                events.Add(Make(s, "climb_started", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["stable_seconds"] = climbSeconds,
                    ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
                    ["reason"] = "airborne_positive_vs_sustained"
                })));
            }
        }

        // Seconds since liftoff, never negative, and 0 before liftoff.
        bool airborneNow = _liftoffSeen && !s.OnGround;
        long sequenceSinceLiftoff = _liftoffSeen ? (s.Sequence - _liftoffSequence) : 0;
        double secondsSinceLiftoff = _liftoffUtc is not null ? Math.Max(0, (s.Utc - _liftoffUtc.Value).TotalSeconds) : sequenceSinceLiftoff;

        // Reset and crash screening between liftoff and touchdown, latched after the first
        // suspicion.
        if (_liftoffSeen && !_touchdownSeen && !_resetOrCrashSuspected)
        {
            // VS spikes can happen on gate-release/pushback bumps even without a crash or sim reset.
            // Keep this as diagnostic/backend evidence, not an explicit user penalty.
            bool impossibleSpeed = s.IndicatedAirspeedKt > 450.0 || s.GroundSpeedKt > 620.0;
            // A vertical speed beyond 8,000 fpm either way, with no other reset evidence, emits
            // only the spike event. That event is not latched, so every such snapshot emits one.
            bool impossibleVerticalSpeed = Math.Abs(s.VerticalSpeedFpm) > 8000.0;
            bool crash = s.CrashDetected;
            // Reset-like ground state: on the ground after the altitude maximum has passed 5,000
            // ft, below 5 kt GS and 30 kt IAS, before any touchdown was accepted.
            bool resetLikeGroundState = s.OnGround && _maxAltitudeAmslFt > 5000.0 && s.GroundSpeedKt < 5.0 && s.IndicatedAirspeedKt < 30.0;
            if (impossibleVerticalSpeed && !crash && !impossibleSpeed && !resetLikeGroundState)
            {
                events.Add(Make(s, "excessive_vertical_speed_spike", _phase, "warning", "medium", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
                    ["previous_vertical_speed_fpm"] = p.VerticalSpeedFpm,
                    ["reset_affecting"] = false,
                    ["reason"] = "vs_spike_only_not_reset_proof",
                    ["previous_sequence"] = p.Sequence,
                    ["max_altitude_amsl_ft"] = _maxAltitudeAmslFt,
                    ["max_radio_altitude_ft"] = _maxRadioAltitudeFt
                })));
            }

            if (crash || impossibleSpeed || resetLikeGroundState)
            {
                _resetOrCrashSuspected = true;
                // When several reasons hold, the reported reason follows this order: crash flag,
                // then impossible speed (over 450 kt IAS or 620 kt GS), then reset-like ground
                // state.
                var reason = crash ? "crash_flag" : impossibleSpeed ? "impossible_speed" : "reset_like_ground_state_after_airborne";
                events.Add(Make(s, "sim_or_aircraft_reset_suspected", _phase, "critical", "medium", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["reset_reason"] = reason,
                    ["reason_crash_flag"] = crash,
                    ["reason_impossible_speed"] = impossibleSpeed,
                    ["reason_impossible_vertical_speed"] = false,
                    ["reason_reset_like_ground_state"] = resetLikeGroundState,
                    ["previous_sequence"] = p.Sequence,
                    ["previous_on_ground"] = p.OnGround,
                    ["previous_ias_kt"] = p.IndicatedAirspeedKt,
                    ["previous_groundspeed_kt"] = p.GroundSpeedKt,
                    ["previous_altitude_amsl_ft"] = p.AltitudeAmslFt,
                    ["previous_radio_altitude_ft"] = p.RadioAltitudeFt,
                    ["max_altitude_amsl_ft"] = _maxAltitudeAmslFt,
                    ["max_radio_altitude_ft"] = _maxRadioAltitudeFt
                })));
            }
        }

        if (_liftoffSeen && !_touchdownSeen && !_abnormalContinuitySeen)
        {
            // The abnormal flight is not a crash, reset, or paused snapshot. Keep it as continuity
            // evidence plus an explicit event so backend eligibility can stop without "sim left running".
            bool airborneHighEnough = _maxAltitudeAmslFt >= 5_000.0 || _maxRadioAltitudeFt >= 1_000.0;
            // Raw all-engines-stopped needs three things: the flight reached 5,000 ft MSL or 1,000
            // ft radio altitude at some point, the aircraft is airborne now, and all four running
            // flags are off. The corroborated version also needs low N1 and fuel flow on engines 1
            // and 2.
            bool allEnginesStoppedRaw = airborneHighEnough
                && !s.OnGround
                && !s.Engine1Running
                && !s.Engine2Running
                && !s.Engine3Running
                && !s.Engine4Running;
            bool allEngineStopCorrelated = allEnginesStoppedRaw && IsAllEnginesStoppedCorroborated(s);
            // The corroborated stop must hold for 8 s.
            bool allEnginesStopped = Sustained(s, allEngineStopCorrelated, AbnormalEngineStoppedContinuityRequired, ref _allEnginesStoppedAirborneCandidateSinceUtc, out var allEngineStopSeconds);
            // The parking-brake and lights-off triggers act on a single snapshot with no wait,
            // once the same height has been reached.
            bool parkingBrakeAirborne = s.ParkingBrakeSet && !s.OnGround && airborneHighEnough;
            bool beaconAndStrobeOffAirborne = !s.BeaconLight && !s.StrobeLight && airborneHighEnough && !s.OnGround;

            // The first trigger met latches the event. The reported reason prefers engines, then
            // parking brake, then lights.
            if (allEnginesStopped || parkingBrakeAirborne || beaconAndStrobeOffAirborne)
            {
                _abnormalContinuitySeen = true;
                events.Add(Make(s, "abnormal_continuity_detected", _phase, "critical", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["reason"] = allEnginesStopped ? "all_engines_stopped_after_liftoff_before_landing" : parkingBrakeAirborne ? "parking_brake_set_airborne_after_liftoff" : "beacon_and_strobe_off_airborne_after_liftoff",
                    ["all_engines_stopped"] = allEnginesStopped,
                    ["all_engines_stopped_correlated_seconds"] = allEngineStopSeconds,
                    ["engine1_n1_pct"] = s.Engine1N1Percent,
                    ["engine2_n1_pct"] = s.Engine2N1Percent,
                    ["engine1_fuel_flow_pph"] = s.Engine1FuelFlowPph,
                    ["engine2_fuel_flow_pph"] = s.Engine2FuelFlowPph,
                    ["engine1_fuel_valve_open"] = s.Engine1FuelValveOpen,
                    ["engine2_fuel_valve_open"] = s.Engine2FuelValveOpen,
                    ["parking_brake_airborne"] = parkingBrakeAirborne,
                    ["beacon_and_strobe_off_airborne"] = beaconAndStrobeOffAirborne,
                    ["max_altitude_amsl_ft"] = _maxAltitudeAmslFt,
                    ["max_radio_altitude_ft"] = _maxRadioAltitudeFt
                })));
            }
        }

        // Enroute is deliberately lower confidence. MSFS can jump snapshots and teleports, so require
        // either positive post-liftoff progress or a large climb before we call the flight enroute.
        if (airborneNow && !_enrouteStarted && _climbStarted)
        {
            // Enroute needs a completed climb_started and either 300 s since liftoff or a maximum
            // of 5,000 ft radio altitude or 8,000 ft MSL. For example, 4 minutes after liftoff at
            // 8,200 ft MSL qualifies. _phase is left as is and the event is labelled "climb".
            bool enoughClimb = _maxRadioAltitudeFt >= 5000.0 || _maxAltitudeAmslFt >= 8000.0;
            if (secondsSinceLiftoff >= 300 || enoughClimb)
            {
                _enrouteStarted = true;
                events.Add(Make(s, "enroute_started", "climb", "info", "low", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["airborne_seconds"] = secondsSinceLiftoff,
                    ["airborne_samples_diagnostic"] = sequenceSinceLiftoff,
                    ["max_altitude_amsl_ft"] = _maxAltitudeAmslFt,
                    ["max_radio_altitude_ft"] = _maxRadioAltitudeFt,
                    ["visible_phase"] = "climb"
                })));
            }
        }

        if (airborneNow && _levelFlightStarted && !_cruiseInferred && !_descentStarted && !_approachStarted && !_finalApproachStarted)
        {
            // An intermediate level restriction should not wedge a knowingly low or degraded flight into manual phase hunting.
            // Re-arm climb after a short positive-VS debounce; cruise/descent may infer again later if the new level is sustained.
            bool resumingClimb = s.VerticalSpeedFpm >= 500.0;
            // After an intermediate level-off below the planned band, 20 s at 500 fpm or more
            // reopens climb and clears the level flag and the cruise timer, so the next level
            // segment is judged from scratch.
            if (Sustained(s, resumingClimb, ClimbCandidateRequired, ref _climbResumeCandidateSinceUtc, out var resumeSeconds))
            {
                _phase = "climb";
                _levelFlightStarted = false;
                _stableCruiseSinceUtc = null;
                events.Add(Make(s, "climb_resumed", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["stable_seconds"] = resumeSeconds,
                    ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
                    ["planned_cruise_altitude_ft"] = PlannedCruiseAltitudeFt,
                    ["reason"] = "positive_vs_after_intermediate_level_flight"
                })));
            }
        }

        // Level detection runs after a climb until cruise is inferred or descent or approach
        // begins. |VS| at most 500 fpm for 45 s marks level_flight once if the altitude is below
        // the planned band, and infers cruise otherwise. With a plan of 35,000 ft, 45 s level at
        // 30,000 ft gives level_flight and at 34,000 ft gives cruise.
        if (airborneNow && !_cruiseInferred && _climbStarted && !_descentStarted && !_approachStarted && !_finalApproachStarted)
        {
            // MSFS/VPilot can briefly report 0 or 1 fpm while still climbing.
            // Sustained near-level VS is the cruise/level signal; transient 0-1 fpm samples should not be required to hit the same 2-3s tick twice.
            bool cruiseVs = Math.Abs(s.VerticalSpeedFpm) <= 500.0;
            if (cruiseVs) _stableCruiseSamples++; else _stableCruiseSamples = 0;

            if (Sustained(s, cruiseVs, CruiseStableRequired, ref _stableCruiseSinceUtc, out var cruiseSeconds))
            {
                // Sustained keeps returning true on each level snapshot, so the
                // !_levelFlightStarted guard is what stops level_flight_started from repeating.
                if (BelowPlannedCruiseBand(s))
                {
                    // A mid-climb restriction / stable level segment below planned cruise is not final cruise.
                    if (!_levelFlightStarted)
                    {
                        _levelFlightStarted = true;
                        _phase = "level_flight";
                        events.Add(Make(s, "level_flight_started", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                        {
                            ["stable_seconds"] = cruiseSeconds,
                            ["stable_samples_diagnostic"] = _stableCruiseSamples,
                            ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
                            ["planned_cruise_altitude_ft"] = PlannedCruiseAltitudeFt,
                            ["cruise_altitude_band_ft"] = CruiseAltitudeBandFt,
                            ["reason"] = "near_level_vertical_speed_below_planned_cruise"
                        })));
                    }
                }
                else
                {
                    // cruise_inferred means a real cruise segment: near-level sample after an actual climb, based on stable VS, not one lucky sample.
                    _cruiseInferred = true;
                    // Cruise is one-way: it disables the level-flight and climb-resume branches,
                    // and later climbs are handled as step climbs.
                    _levelFlightStarted = false;
                    _phase = "cruise";
                    events.Add(Make(s, "cruise_inferred", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                    {
                        ["stable_seconds"] = cruiseSeconds,
                        ["stable_samples_diagnostic"] = _stableCruiseSamples,
                        ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
                        ["planned_cruise_altitude_ft"] = PlannedCruiseAltitudeFt,
                        ["cruise_altitude_band_ft"] = CruiseAltitudeBandFt,
                        ["reason"] = PlannedCruiseAltitudeFt.HasValue ? "stable_within_planned_cruise_band" : "near_level_vertical_speed_sustained"
                    })));
                }
            }
        }

        if (airborneNow && _enrouteStarted && !_touchdownSeen && !_approachStarted)
        {
            // Step climbs and mid-flight release of a restriction are common on MSFS and ATC long-haul profiles.
            // The visible-phase detail is optional, while cruise_inferred remains a real cruise marker after a sustained climb.
            double recentGainFt = RecentAltitudeGainFt(s, TimeSpan.FromSeconds(30));
            // Runs from enroute until touchdown or approach. The climb test is 700 fpm or more, or
            // a gain of 500 ft or more against the buffer sample from about 30 s earlier, held for
            // 10 s. For example, 33,000 ft in the reference sample and 33,600 ft now counts even
            // at 400 fpm.
            bool climbingAfterCruise = s.VerticalSpeedFpm >= 700.0 || recentGainFt >= 500.0;
            if (Sustained(s, climbingAfterCruise, StepClimbCandidateRequired, ref _stepClimbCandidateSinceUtc, out var stepClimbSeconds))
            {
                _lastRealStepClimbUtc = s.Utc;
                _lastStepClimbOrAltitudeGainSequence = s.Sequence;
                _stableDescentSamples = 0;
                // A sustained climb clears any pending descent candidate. During the first climb,
                // with neither descent nor cruise set, this is all that happens.
                _descentCandidateSinceUtc = null;

                // With descent active, a climb before cruise and below the planned band undoes the
                // descent and returns to climb; otherwise descent is kept and the climb is logged
                // once. Without a plan the band test is false, so descent is never undone here.
                if (_descentStarted)
                {
                    // Mid-cruise altitude/profile check is not an ILS failure. If the aircraft is climbing again
                    // after only a short accidental VS wobble and we have not entered near-level cruise / approach, fall back to climb.
                    if (!_cruiseInferred && !_approachStarted && !_finalApproachStarted && BelowPlannedCruiseBand(s))
                    {
                        _descentStarted = false;
                        _phase = "climb";
                        _levelFlightStarted = false;
                        _descentCandidateSinceUtc = null;
                        _stableDescentSamples = 0;
                        events.Add(Make(s, "descent_cancelled_climb_resumed", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                        {
                            ["reason"] = "pre_cruise_descent_reclassified_after_sustained_climb_resume",
                            ["descent_phase_preserved"] = false,
                            ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
                            ["recent_altitude_gain_ft"] = recentGainFt,
                            ["sustained_seconds"] = stepClimbSeconds,
                            ["planned_cruise_altitude_ft"] = PlannedCruiseAltitudeFt,
                            ["max_altitude_amsl_ft"] = _maxAltitudeAmslFt,
                            ["current_altitude_amsl_ft"] = s.AltitudeAmslFt
                        })));
                    }
                    else if (!_descentStepClimbLogged)
                    {
                        // Logged once per sustained climb; a new climb after the climb ends is
                        // logged again.
                        _descentStepClimbLogged = true;
                        events.Add(Make(s, "descent_interrupted_step_climb", _phase, "info", "medium", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                        {
                            ["reason"] = "sustained_step_climb_or_level_restriction_after_descent",
                            ["descent_phase_preserved"] = true,
                            ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
                            ["recent_altitude_gain_ft"] = recentGainFt,
                            ["sustained_seconds"] = stepClimbSeconds,
                            ["max_altitude_amsl_ft"] = _maxAltitudeAmslFt,
                            ["current_altitude_amsl_ft"] = s.AltitudeAmslFt
                        })));
                    }
                }
                else if (_cruiseInferred && !_stepClimbStarted)
                {
                    // Step climb starts at most once until it completes; its completion timer is
                    // cleared so the 45 s level wait starts fresh.
                    _stepClimbStarted = true;
                    _phase = "step_climb";
                    _stepClimbCompletionCandidateSinceUtc = null;
                    events.Add(Make(s, "step_climb_started", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                    {
                        ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
                        ["recent_altitude_gain_ft"] = recentGainFt,
                        ["sustained_seconds"] = stepClimbSeconds,
                        ["planned_cruise_altitude_ft"] = PlannedCruiseAltitudeFt,
                        ["reason"] = "sustained_climb_after_cruise"
                    })));
                }
            }
            else
            {
                // Any failing snapshot re-arms the once-per-climb descent log.
                _descentStepClimbLogged = false;
            }
        }

        if (airborneNow && _stepClimbStarted && !_descentStarted && !_approachStarted && !_finalApproachStarted)
        {
            // Step climb ends after |VS| at or below 500 fpm for 45 s and returns to cruise; a
            // later step climb can then start again.
            bool stepClimbCompleteCandidate = Math.Abs(s.VerticalSpeedFpm) <= 500.0;
            if (Sustained(s, stepClimbCompleteCandidate, CruiseStableRequired, ref _stepClimbCompletionCandidateSinceUtc, out var stepClimbCompleteSeconds))
            {
                _stepClimbStarted = false;
                _phase = "cruise";
                events.Add(Make(s, "step_climb_completed", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["stable_seconds"] = stepClimbCompleteSeconds,
                    ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
                    ["altitude_amsl_ft"] = s.AltitudeAmslFt,
                    ["planned_cruise_altitude_ft"] = PlannedCruiseAltitudeFt,
                    ["reason"] = "stable_level_after_step_climb"
                })));
            }
        }

        // Descent detection: negative VS after airborne/climb/cruise or after a real step-climb completion.
        // Repeated climb->descent->climb profiles are normal for low/degraded long-haul operations, so
        // this is intentionally reversible until actual approach/touchdown evidence exists.
        if (airborneNow && !_descentStarted && _climbStarted && !_approachStarted && !_finalApproachStarted)
        {
            // Descent detection runs after a climb until approach; the band and level context
            // computed here feed the candidate test and the event.
            bool belowPlannedCruiseBand = BelowPlannedCruiseBand(s);
            bool preCruiseLevelAdjustment = !_cruiseInferred && _levelFlightStarted && belowPlannedCruiseBand;
            // Without a liftoff time this falls back to 9,999 s, which makes the time clause of
            // the arrival context true.
            double secondsAfterLiftoffForDescent = _liftoffUtc is not null ? (s.Utc - _liftoffUtc.Value).TotalSeconds : 9999.0;
            // Do not turn a brief intermediate VS wobble into "Descent phase reached" before real cruise/arrival/approach profile evidence.
            bool arrivalDescentContext = secondsAfterLiftoffForDescent >= 600.0
                || (s.RadioAltitudeFt > 0 && s.RadioAltitudeFt <= 12000.0)
                || s.AltitudeAmslFt <= 12000.0
                || s.GearHandleDown
                || s.FlapsHandleIndex >= 1;
            // A descent candidate is VS at or below -500 fpm. Only when the flight has levelled
            // below the planned band before cruise does it also need arrival context: 600 s since
            // liftoff, radio altitude above 0 and at most 12,000 ft, MSL at or below 12,000 ft,
            // gear down, or flaps 1 or more. For example, 5 minutes after liftoff, level and clean
            // at 20,000 ft under a 35,000 ft plan with higher radio altitude, a -600 fpm dip is
            // not a candidate.
            bool descentCandidate = s.VerticalSpeedFpm <= -500.0
                && (!preCruiseLevelAdjustment || arrivalDescentContext);
            if (descentCandidate) _stableDescentSamples++; else _stableDescentSamples = 0;

            // Twenty seconds of continuous candidates are needed; descent then stays set unless
            // the step-climb branch cancels it.
            if (Sustained(s, descentCandidate, DescentCandidateRequired, ref _descentCandidateSinceUtc, out var descentSeconds))
            {
                _descentStarted = true;
                _phase = "descent";
                events.Add(Make(s, "descent_started", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["stable_seconds"] = descentSeconds,
                    ["stable_samples_diagnostic"] = _stableDescentSamples,
                    ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
                    ["planned_cruise_altitude_ft"] = PlannedCruiseAltitudeFt,
                    ["below_planned_cruise_band"] = belowPlannedCruiseBand,
                    ["pre_cruise_level_adjustment"] = preCruiseLevelAdjustment,
                    ["arrival_descent_context"] = arrivalDescentContext,
                    ["seconds_after_liftoff"] = secondsAfterLiftoffForDescent,
                    ["max_altitude_amsl_ft"] = _maxAltitudeAmslFt,
                    ["max_radio_altitude_ft"] = _maxRadioAltitudeFt,
                    ["reason"] = preCruiseLevelAdjustment && arrivalDescentContext ? "sustained_descent_after_intermediate_level_flight" : "negative_vertical_speed_sustained_with_cruise_or_arrival_context"
                })));
            }
        }

        if (airborneNow && !_approachStarted && _descentStarted)
        {
            // Approach starts only after descent evidence, gear or flap configuration, or early airborne/arrival context.
            // Normal climb-out flaps are removed in post-flight filtering below.
            double secondsAfterLiftoffForApproach = _liftoffUtc is not null ? (s.Utc - _liftoffUtc.Value).TotalSeconds : 9999.0;
            // Configuration means gear handle down or flaps handle 1 or more.
            bool configuration = s.GearHandleDown || s.FlapsHandleIndex >= 1;
            // Keep approach classification attempt-scoped: enroute, cruise, step_climb, or
            // go-around retreat descent must not immediately re-enter approach on the next retained
            // tick. A one-cycle sensor wobble must not turn level_flight back into approach; require
            // either arrival context, a go-around re-descent rather than a level-flight cancel.
            bool arrivalOrDescentContext = secondsAfterLiftoffForApproach >= 300.0
                || (s.RadioAltitudeFt > 0 && s.RadioAltitudeFt <= 6000.0)
                || s.AltitudeAmslFt <= 9000.0;
            // Before any go-around this is true. After one, the approach re-arms only on a
            // re-descent at -300 fpm or lower, or with gear down and flaps 3 or more below 4,000
            // ft radio altitude. This test, the context test (300 s since liftoff, radio altitude
            // up to 6,000 ft, or MSL at or below 9,000 ft) and configuration must all hold on one
            // snapshot.
            bool missedApproachDescent = !_goAroundActive || s.VerticalSpeedFpm <= -300.0 || (s.GearHandleDown && s.FlapsHandleIndex >= 3 && s.RadioAltitudeFt > 0 && s.RadioAltitudeFt < 4000.0);
            if (arrivalOrDescentContext && configuration && missedApproachDescent)
            {
                _approachStarted = true;
                _goAroundActive = false;
                // Seeds attempt statistics from this snapshot, so a go-around is judged against
                // this attempt only.
                ResetApproachAttemptState(s);
                _phase = "approach";
                events.Add(Make(s, "approach_started", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["seconds_after_liftoff"] = secondsAfterLiftoffForApproach,
                    ["gear_down"] = s.GearHandleDown,
                    ["flaps"] = s.FlapsHandleIndex,
                    ["radio_altitude_ft"] = s.RadioAltitudeFt,
                    ["altitude_amsl_ft"] = s.AltitudeAmslFt,
                    ["after_go_around"] = _goAroundCount > 0,
                    ["reason"] = _goAroundCount > 0 ? "reapproach_after_go_around" : "descent_active_and_flaps_or_gear"
                })));
            }
        }

        // Once per attempt: gear down, flaps 3 or more and IAS at or below 240 kt on an open
        // approach. _phase is not changed and the event is labelled "approach".
        if (airborneNow && !_landingConfigured && _approachStarted && s.GearHandleDown && s.FlapsHandleIndex >= 3 && s.IndicatedAirspeedKt <= 240.0)
        {
            _landingConfigured = true;
            events.Add(Make(s, "landing_configured", "approach", "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["gear_down"] = s.GearHandleDown,
                ["flaps"] = s.FlapsHandleIndex,
                ["ias_kt"] = s.IndicatedAirspeedKt
            })));
        }

        // Multi-provider baseline: MSFS 2024/2020 and X-Plane have different Fenix/Zibo/QPAC
        // variables. Gear + landing-config flaps below ~1900 ft RA is a provider-agnostic final
        // approach indication. Exact touchdown remains ground contact; this event only makes the
        // missing pre-touchdown stage visible in the timeline. Keep this strict: a final approach
        // start requires an actual approach phase, not merely an aircraft-configuration event.
        if (airborneNow && !_finalApproachStarted && _approachStarted && s.GearHandleDown && s.FlapsHandleIndex >= 3 && s.RadioAltitudeFt > 0 && s.RadioAltitudeFt < 1900.0)
        {
            // Needs an open approach plus gear down, flaps 3 or more and radio altitude above 0
            // and below 1,900 ft. A reading of 0 does not count, so a missing radio altitude
            // cannot start final approach.
            _finalApproachStarted = true;
            _phase = "final_approach";
            events.Add(Make(s, "final_approach_started", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["gear_down"] = s.GearHandleDown,
                ["flaps"] = s.FlapsHandleIndex,
                ["radio_altitude_ft"] = s.RadioAltitudeFt,
                ["reason"] = "approach_active_landing_config_below_1900ft_ra"
            })));
        }

        // Real go-around / balked-landing detection. Keep this phase-aware because MSFS gear/flap retraction
        // can happen during descent, a low pass, initial climb, or pattern work. Do not mark a balked approach.
        // Lateral candidate uncertainty is intentional and logged as behaviour, not as a lateral violation map.
        if (airborneNow)
        {
            if (_approachStarted && !_touchdownSeen)
            {
                // Attempt statistics are updated before go-around detection, so the current
                // snapshot's flaps, IAS and gear already count in that comparison.
                UpdateApproachAttemptState(s);
            }

            if (!_touchdownSeen)
            {
                // Go-around detection sees every airborne snapshot before touchdown and returns
                // early unless an approach attempt is open.
                DetectGoAround(events, p, s);
            }
        }

        // Touch-and-go: after a real touchdown/landing rollout, making a significant power-on climback and
        // returning to airborne flight must not be an accepted landing. Preserve analytics as a new
        // approach/landing attempt, but require taxi-in, full stop, or PARKED before flight completion.
        // Slow low-grass reverse movement can look like a small climb; keep in-air frames true in-air only.
        // Introducing a significant climb at >80 kt is a new rejected landing attempt even if sensors report a small climb.
        bool touchAndGoClimb = _touchdownSeen && !_taxiInStarted && p.OnGround && !s.OnGround && s.IndicatedAirspeedKt >= 80.0 && s.RadioAltitudeFt >= 30.0 && s.Utc >= p.Utc;

        // A touch-and-go is an air transition after an accepted touchdown and before taxi-in, at
        // 80 kt IAS or more and 30 ft radio altitude or more, with non-decreasing snapshot time.
        // It counts as a go-around and reopens the touchdown, taxi-in and approach stages. Liftoff
        // data and _descentStarted are kept, so the next touchdown window still measures from the
        // first liftoff and approach can re-arm once configured.
        if (touchAndGoClimb)
        {
            _goAroundCount++;
            _goAroundActive = true;
            _touchdownSeen = false;
            _taxiInStarted = false;
            // The rollout wait is reset so that taxi-in after the next landing waits a full 5 s
            // again.
            _rolloutBelowTaxiLimitSinceUtc = null;
            _rolloutBelowTaxiLimitSamples = 0;
            _approachStarted = false;
            _landingConfigured = false;
            _finalApproachStarted = false;
            _phase = "go_around";
            events.Add(Make(s, "touch_and_go_detected", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["reason"] = "airborne_again_after_touchdown_before_taxi_in",
                ["landing_attempt_number"] = _landingAttemptCount,
                ["previous_touchdown_utc"] = _lastTouchdownUtc,
                ["go_around_count"] = _goAroundCount,
                ["groundspeed_kt"] = s.GroundSpeedKt,
                ["ias_kt"] = s.IndicatedAirspeedKt,
                ["radio_altitude_ft"] = s.RadioAltitudeFt,
                ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
                ["gear_handle_down"] = s.GearHandleDown,
                ["flaps"] = s.FlapsHandleIndex
            })));
        }

        // Touchdown should prefer the last airborne sample before on-ground
        // when liftoff is still known, because MSFS can log the first on-ground snapshot with very low IAS.
        double secondsSinceLiftoffForTouchdown = _liftoffUtc is not null ? (s.Utc - _liftoffUtc.Value).TotalSeconds : 9999.0;
        // Require the aircraft to have become airborne beyond a brief drag/launch pop before accepting touchdown.
        // Some external CSL/launch evidence can make the detector briefly believe it reached liftoff speed
        // and become airborne for a couple of seconds before settling under normal gravity. A genuine
        // touchdown must come after a stabilised post-liftoff window and a real airborne-to-ground transition.
        bool stableAirborneTouchdownWindow = _liftoffSeen
            && !p.OnGround
            && p.IndicatedAirspeedKt > 60.0
            && s.Sequence > _liftoffSequence + 10
            && _liftoffUtc is not null
            && p.Utc >= _liftoffUtc.Value
            && s.Utc > _liftoffUtc.Value.AddSeconds(30);
        // Touchdown is accepted only on the air-to-ground flag change, with the previous sample
        // above 60 kt IAS, more than 10 sequences and 30 s after liftoff. For example, with
        // liftoff at sequence 100 at t0, contact at sequence 108 or at t0+20 s is ignored. The
        // next ground sample no longer has an airborne predecessor, so that contact is not
        // accepted later unless the aircraft becomes airborne again.
        if (!_touchdownSeen && stableAirborneTouchdownWindow && s.OnGround && p.IndicatedAirspeedKt > 60.0 && s.Utc >= p.Utc)
        {
            _touchdownSeen = true;
            _lastTouchdownUtc = s.Utc;
            _landingAttemptCount++;
            // Touchdown sets the phase to rollout and numbers this attempt; the same number
            // appears in a later touch-and-go event.
            _phase = "rollout";
            // MSFS/SimConnect exposes multiple descent-rate vars with different boundary behavior.
            // vertical_speed is our general HUD/VS value; the others are special P3D/MSFS touchdown readings.
            // During pitchup/tail-over/power-on rebound they can switch sign or read 0/positive although the overall
            // landing rate was negative. Therefore take the median of the final low-altitude descent samples from the 2s
            // touchdown window instead of trusting a single transition sample. If no such sample exists, keep s.
            double ringBufferVsFpm = RecentTouchdownVerticalSpeedEvidence(s, out var ringBufferVsSequence);
            // The line above takes the most negative VS over the last 2 s as ring-buffer evidence,
            // reported alongside the plain transition VS for comparison. touchdown_vs_fpm comes
            // from the selection on the next line.
            double transitionVsFpm = s.VerticalSpeedFpm;
            var touchdownVsEvidence = SelectTouchdownVerticalSpeedEvidence(s, out var selectedTouchdownVsSequence, out var windowMinVsFpm, out var windowMedian3VsFpm, out var touchdownVsSampleCount, out var lastAirborneVsFpm, out var representativeMedianVsFpm, out var landingRateConfidence, out var landingRateStandard, out var touchdownVsSelectionReason, out var touchdownVsDetectionMethod);
            var msfsTouchdownNormalVelocityFps = s.PlaneTouchdownNormalVelocityFps;
            // The normal-velocity reading is taken as feet per second and multiplied by 60. The
            // negative-convention value is its magnitude made negative, so 3 fps gives 180 and
            // -180 fpm. These values are reported as diagnostics only.
            var msfsTouchdownNormalVelocityFpm = msfsTouchdownNormalVelocityFps * 60.0;
            var msfsTouchdownNormalVelocityFpmNegativeConvention = Math.Abs(msfsTouchdownNormalVelocityFpm) > 0.01 ? -Math.Abs(msfsTouchdownNormalVelocityFpm) : 0.0;
            var msfsTouchdownNormalVelocityAvailable = Math.Abs(msfsTouchdownNormalVelocityFps) > 0.0001;
            events.Add(Make(s, "touchdown", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["landing_attempt_number"] = _landingAttemptCount,
                ["touchdown_vs_fpm"] = touchdownVsEvidence,
                ["transition_vs_fpm"] = transitionVsFpm,
                ["ring_buffer_vs_fpm"] = ringBufferVsFpm,
                ["ring_buffer_vs_sample_sequence"] = ringBufferVsSequence,
                ["touchdown_window_min_vs_fpm"] = windowMinVsFpm,
                ["touchdown_window_median3_vs_fpm"] = windowMedian3VsFpm,
                ["touchdown_window_sample_count"] = touchdownVsSampleCount,
                ["touchdown_last_airborne_vs_fpm"] = lastAirborneVsFpm,
                ["touchdown_representative_median_vs_fpm"] = representativeMedianVsFpm,
                ["touchdown_landing_rate_confidence"] = landingRateConfidence,
                ["touchdown_landing_rate_standard"] = landingRateStandard,
                ["touchdown_vs_selection_reason"] = touchdownVsSelectionReason,
                ["touchdown_vs_detection_method"] = touchdownVsDetectionMethod,
                ["touchdown_vs_sample_sequence"] = selectedTouchdownVsSequence,
                ["transition_vs_sample_sequence"] = s.Sequence,
                ["msfs_touchdown_normal_velocity_fps_raw"] = msfsTouchdownNormalVelocityFps,
                ["msfs_touchdown_normal_velocity_fpm_raw"] = msfsTouchdownNormalVelocityFpm,
                ["msfs_touchdown_normal_velocity_fpm_negative_convention"] = msfsTouchdownNormalVelocityFpmNegativeConvention,
                ["msfs_touchdown_normal_velocity_available"] = msfsTouchdownNormalVelocityAvailable,
                ["msfs_touchdown_normal_velocity_status"] = msfsTouchdownNormalVelocityAvailable ? "diagnostic_only_available_not_used_for_pirep" : "diagnostic_only_zero_or_unavailable",
                ["msfs_touchdown_pitch_deg"] = s.PlaneTouchdownPitchDeg,
                ["msfs_touchdown_bank_deg"] = s.PlaneTouchdownBankDeg,
                ["msfs_touchdown_heading_true_deg"] = s.PlaneTouchdownHeadingTrueDeg,
                ["msfs_touchdown_heading_mag_deg"] = s.PlaneTouchdownHeadingMagDeg,
                ["msfs_touchdown_latitude_deg"] = s.PlaneTouchdownLatitudeDeg,
                ["msfs_touchdown_longitude_deg"] = s.PlaneTouchdownLongitudeDeg,
                ["msfs_touchdown_diagnostics_used_for_pirep"] = false,
                ["previous_vs_fpm"] = p.VerticalSpeedFpm,
                ["ias_kt"] = s.IndicatedAirspeedKt,
                ["previous_ias_kt"] = p.IndicatedAirspeedKt,
                ["groundspeed_kt"] = s.GroundSpeedKt
            })));
        }

        if (_touchdownSeen && !_taxiInStarted && s.OnGround)
        {
            // Post-landing taxi-in must not start the instant a new MSFS/pushback Simple Taxi Direction
            // produces brief low ground motion. Require a sustained below-limit rollout, then emit a
            // taxi_in_started event with the factual 50 kt radar speed limit.
            bool belowLimit = s.GroundSpeedKt <= TaxiSpeedLimitKt;
            // Taxi-in needs ground speed at or below 50 kt on every ground snapshot for 5 s after
            // touchdown. For example, slowing through 50 kt at t gives taxi_in_started at t+5
            // unless a faster sample intervenes.
            if (belowLimit) _rolloutBelowTaxiLimitSamples++; else _rolloutBelowTaxiLimitSamples = 0;

            if (Sustained(s, belowLimit, RolloutBelowTaxiLimitRequired, ref _rolloutBelowTaxiLimitSinceUtc, out var belowLimitSeconds))
            {
                _taxiInStarted = true;
                _phase = "taxi_in";
                events.Add(Make(s, "taxi_in_started", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
                {
                    ["rollout_below_taxi_limit_seconds"] = belowLimitSeconds,
                    ["rollout_below_taxi_limit_samples_diagnostic"] = _rolloutBelowTaxiLimitSamples,
                    ["taxi_speed_limit_kt"] = TaxiSpeedLimitKt,
                    ["post_landing_taxi_enable_speed_kt"] = PostLandingTaxiEnableSpeedKt,
                    ["groundspeed_kt"] = s.GroundSpeedKt,
                    ["reason"] = "rollout_complete_speed_below_post_landing_taxi_gate_sustained"
                })));
            }
        }

        bool allEnginesOff = !s.Engine1Running && !s.Engine2Running && !s.Engine3Running && !s.Engine4Running;
        // Parked is possible only after touchdown, on the ground below 2 kt, with all four engine
        // running flags off; it does not require taxi-in.
        bool parkedCandidate = _touchdownSeen && s.OnGround && s.GroundSpeedKt < 2.0;
        if (parkedCandidate && allEnginesOff)
        {
            _stableStationarySamples++;
        }
        else
        {
            _stableStationarySamples = 0;
        }

        // Sustained is called with a constant true here, so it never clears its own timer; the
        // else branch below does that whenever the conditions lapse. Short-circuiting means the
        // timer starts only on a qualifying snapshot. For example, engines off and stopped at t
        // gives parked at t+5.
        if (!_parkedSeen && parkedCandidate && allEnginesOff && Sustained(s, true, ParkedStationaryRequired, ref _stationarySinceUtc, out var stationarySeconds))
        {
            _parkedSeen = true;
            _phase = "parked";
            events.Add(Make(s, "parked", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["stationary_seconds"] = stationarySeconds,
                ["stationary_samples_diagnostic"] = _stableStationarySamples,
                ["engines_off"] = allEnginesOff,
                ["parking_brake"] = s.ParkingBrakeSet,
                ["reason"] = "post_landing_stationary_engines_off"
            })));
        }
        else if (!parkedCandidate || !allEnginesOff)
        {
            _stationarySinceUtc = null;
        }

    }

    /// <summary>
    /// Seeds attempt statistics from the snapshot that starts an approach. IAS at or below 30 kt is
    /// treated as no reading and leaves the minimum unset, and a negative flap index counts as 0.
    /// </summary>
    private void ResetApproachAttemptState(SimSnapshot s)
    {
        _approachMaxFlapIndex = Math.Max(0, s.FlapsHandleIndex);
        _approachMinIasKt = s.IndicatedAirspeedKt > 30.0 ? Math.Max(0.0, s.IndicatedAirspeedKt) : null;
        _approachGearWasDown = s.GearHandleDown;
        _goAroundCandidateSinceUtc = null;
    }

    /// <summary>
    /// Extends attempt statistics while an approach is open, and freezes them while a go-around is
    /// active. The gear flag only ever turns on within an attempt.
    /// </summary>
    private void UpdateApproachAttemptState(SimSnapshot s)
    {
        if (_goAroundActive) return;

        _approachMaxFlapIndex = Math.Max(_approachMaxFlapIndex, Math.Max(0, s.FlapsHandleIndex));
        if (s.IndicatedAirspeedKt > 30.0)
        {
            _approachMinIasKt = _approachMinIasKt is null ? s.IndicatedAirspeedKt : Math.Min(_approachMinIasKt.Value, s.IndicatedAirspeedKt);
        }
        if (s.GearHandleDown) _approachGearWasDown = true;
    }

    /// <summary>
    /// Detects a missed approach while an approach or final approach is open, before touchdown.
    /// Every snapshot must show, for 8 s: airborne above 100 ft radio altitude, flaps retracted or
    /// gear raised relative to this attempt, speed recovered, and climb evidence. Any failing
    /// snapshot and every early return clears the timer.
    /// </summary>
    private void DetectGoAround(List<FlightEvent> events, SimSnapshot p, SimSnapshot s)
    {
        // Do not mark a briefed/planned go_around unless a real approach attempt has been started.
        // Final-approach/balked-landing logic: once a landing attempt has started but there is no touchdown yet,
        // flap/gear retraction plus rising trend is a missed-approach signal. This prevents a late flap raise from being misread as banked turbulence.
        if (_goAroundActive || _touchdownSeen || !_liftoffSeen)
        {
            _goAroundCandidateSinceUtc = null;
            return;
        }

        if (!_approachStarted && !_finalApproachStarted)
        {
            _goAroundCandidateSinceUtc = null;
            return;
        }

        // Includes the previous snapshot's flaps, so a setting seen just before the attempt
        // statistics were seeded still counts.
        int approachMaxFlapIndex = Math.Max(_approachMaxFlapIndex, Math.Max(0, p.FlapsHandleIndex));
        // Flap retraction needs the attempt to have reached index 3 and the handle to be at least
        // two steps lower. A maximum of 4 moving to 2 counts, 3 moving to 2 does not, and an
        // attempt that peaked at 2 never counts.
        bool flapsRetracted = approachMaxFlapIndex >= 3 && s.FlapsHandleIndex <= approachMaxFlapIndex - 2;
        // Gear retraction needs the handle to have been down at some point in this attempt and to
        // be up now.
        bool gearRetracted = _approachGearWasDown && !s.GearHandleDown;

        // Energy/climb-out evidence gates:
        // - a track/drift alone is not enough and should not produce gear-up balked-landing confidence;
        // - real climb-out usually recovers speed, gains remaining altitude above the intended approach, and keeps positive vertical profile;
        // - adjacent snapshot altitude gain alone is not enough over MSFS/VPilot.
        double approachReferenceIasKt = _approachMinIasKt ?? p.IndicatedAirspeedKt;
        // Speed recovery means 15 kt above the attempt's lowest IAS, or 10 kt above the previous
        // snapshot; without a recorded minimum, the previous IAS is the reference. For example, a
        // minimum of 138 kt and 154 kt now qualifies.
        bool speedRecovered = s.IndicatedAirspeedKt >= approachReferenceIasKt + 15.0
            || s.IndicatedAirspeedKt >= p.IndicatedAirspeedKt + 10.0;
        // Climb evidence is any of: 500 fpm, 300 ft gained over about 30 s of buffer history, or
        // 100 ft of radio altitude gained since the previous snapshot.
        double recentGainFt = RecentAltitudeGainFt(s, TimeSpan.FromSeconds(30));
        double radioGainFt = s.RadioAltitudeFt - p.RadioAltitudeFt;
        bool climbEvidence = s.VerticalSpeedFpm >= 500.0
            || recentGainFt >= 300.0
            || radioGainFt >= 100.0;

        bool flapOrGearEvidence = flapsRetracted || gearRetracted;
        bool missedApproachCandidate = !s.OnGround
            && s.RadioAltitudeFt > 100.0
            && flapOrGearEvidence
            && speedRecovered
            && climbEvidence;

        if (Sustained(s, missedApproachCandidate, GoAroundCandidateRequired, ref _goAroundCandidateSinceUtc, out var stableSeconds))
        {
            // A go-around closes the attempt: approach stages are cleared and the phase becomes
            // go_around. The statistics are zeroed only after the event is built, so the event
            // reports this attempt's values.
            _goAroundCount++;
            _goAroundActive = true;
            _approachStarted = false;
            _landingConfigured = false;
            _finalApproachStarted = false;
            _phase = "go_around";
            _goAroundCandidateSinceUtc = null;
            events.Add(Make(s, "go_around_detected", _phase, "info", "high", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["reason"] = "approach_abandoned_climb_speed_config_retraction",
                ["go_around_count"] = _goAroundCount,
                ["stable_seconds"] = stableSeconds,
                ["flaps_retracted"] = flapsRetracted,
                ["gear_retracted"] = gearRetracted,
                ["previous_max_flaps"] = approachMaxFlapIndex,
                ["current_flaps"] = s.FlapsHandleIndex,
                ["approach_min_ias_kt"] = _approachMinIasKt,
                ["current_ias_kt"] = s.IndicatedAirspeedKt,
                ["previous_ias_kt"] = p.IndicatedAirspeedKt,
                ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
                ["recent_altitude_gain_ft"] = recentGainFt,
                ["radio_altitude_gain_ft"] = radioGainFt,
                ["radio_altitude_ft"] = s.RadioAltitudeFt
            })));
            _approachMaxFlapIndex = 0;
            _approachMinIasKt = null;
            _approachGearWasDown = false;
        }
    }

    /// <summary>
    /// Higher N1 of engines 1 and 2, with negative readings clamped to 0; engines 3 and 4 are not
    /// considered.
    /// </summary>
    private static double MaxEngineN1Percent(SimSnapshot s)
    {
        return Math.Max(Math.Max(0, s.Engine1N1Percent), Math.Max(0, s.Engine2N1Percent));
    }


    /// <summary>
    /// Engines 1 and 2 need the running flag off, N1 at or below 5 % and fuel flow at or below 100
    /// pph. Engines 3 and 4 need only the flag, and any other index counts as stopped. For example,
    /// engine 1 with its flag off but N1 at 22 % is not corroborated.
    /// </summary>
    private static bool IsEngineStoppedCorroborated(SimSnapshot s, int engineIndex)
    {
        return engineIndex switch
        {
            1 => !s.Engine1Running && s.Engine1N1Percent <= EngineAliveN1ThresholdPercent && s.Engine1FuelFlowPph <= EngineAliveFuelFlowThresholdPph,
            2 => !s.Engine2Running && s.Engine2N1Percent <= EngineAliveN1ThresholdPercent && s.Engine2FuelFlowPph <= EngineAliveFuelFlowThresholdPph,
            3 => !s.Engine3Running,
            4 => !s.Engine4Running,
            _ => true
        };
    }

    /// <summary>
    /// True only when all four engines are corroborated stopped and the aircraft is airborne.
    /// </summary>
    private static bool IsAllEnginesStoppedCorroborated(SimSnapshot s)
    {
        return !s.OnGround
            && IsEngineStoppedCorroborated(s, 1)
            && IsEngineStoppedCorroborated(s, 2)
            && IsEngineStoppedCorroborated(s, 3)
            && IsEngineStoppedCorroborated(s, 4);
    }

    /// <summary>
    /// Starts are always reported. A stop is held back only when airborne above 100 ft radio
    /// altitude or faster than 80 kt IAS or GS, and then only if it is not corroborated. A
    /// held-back stop is not re-examined: the next snapshot pair compares false with false and
    /// emits nothing.
    /// </summary>
    private static bool ShouldEmitEngineTransition(SimSnapshot s, bool oldValue, bool newValue, int engineIndex)
    {
        if (oldValue == newValue) return false;
        if (newValue) return true;
        if (!s.OnGround && (s.RadioAltitudeFt > 100.0 || s.IndicatedAirspeedKt > 80.0 || s.GroundSpeedKt > 80.0))
        {
            return IsEngineStoppedCorroborated(s, engineIndex);
        }
        return true;
    }

    /// <summary>
    /// Shared debounce: returns true once the condition has held on every call since sinceUtc for
    /// at least the required time. A false condition clears sinceUtc; a true one sets it on first
    /// sight and keeps it. It keeps returning true on every later qualifying call, which is why
    /// callers pair it with one-shot flags. For example, with 20 s required and snapshots every 5 s
    /// true from t=0, it returns false at 0, 5, 10 and 15 and true at 20.
    /// </summary>
    private static bool Sustained(SimSnapshot current, bool condition, TimeSpan required, ref DateTime? sinceUtc, out double elapsedSeconds)
    {
        if (!condition)
        {
            sinceUtc = null;
            elapsedSeconds = 0;
            return false;
        }

        sinceUtc ??= current.Utc;
        // A snapshot time earlier than sinceUtc yields 0 elapsed rather than a negative value.
        elapsedSeconds = Math.Max(0, (current.Utc - sinceUtc.Value).TotalSeconds);
        return elapsedSeconds >= required.TotalSeconds;
    }

    /// <summary>
    /// False when no plan is set; otherwise true when the altitude is more than 1,500 ft below the
    /// plan.
    /// </summary>
    private bool BelowPlannedCruiseBand(SimSnapshot s)
    {
        return PlannedCruiseAltitudeFt is not null && s.AltitudeAmslFt < PlannedCruiseAltitudeFt.Value - CruiseAltitudeBandFt;
    }

    /// <summary>
    /// Mirror of RecentAltitudeGainFt: altitude lost against the reference sample, or 0 when
    /// altitude rose or the buffer is empty.
    /// </summary>
    private double RecentAltitudeLossFt(SimSnapshot current, TimeSpan lookback)
    {
        var reference = RecentReferenceSample(current, lookback);
        if (reference is null) return 0.0;
        return Math.Max(0.0, reference.AltitudeAmslFt - current.AltitudeAmslFt);
    }

    /// <summary>
    /// Altitude gained since the buffer reference sample, or 0 when it fell or the buffer is empty.
    /// </summary>
    private double RecentAltitudeGainFt(SimSnapshot current, TimeSpan lookback)
    {
        var reference = RecentReferenceSample(current, lookback);
        if (reference is null) return 0.0;
        return Math.Max(0.0, current.AltitudeAmslFt - reference.AltitudeAmslFt);
    }

    /// <summary>
    /// Picks the newest buffered sample at or before the current time minus the lookback. If the
    /// buffer does not reach that far back, the oldest sample is used, so early in a session the
    /// gain covers a shorter span. For example, with a buffer starting 12 s ago and a 30 s
    /// lookback, the comparison is against the 12-second-old sample. The current snapshot is not in
    /// the buffer.
    /// </summary>
    private SimSnapshot? RecentReferenceSample(SimSnapshot current, TimeSpan lookback)
    {
        if (_recentSamples.Count == 0) return null;
        var cutoff = current.Utc - lookback;
        SimSnapshot? candidate = null;
        for (int i = _recentSamples.Count - 1; i >= 0; i--)
        {
            if (_recentSamples[i].Utc <= cutoff)
            {
                candidate = _recentSamples[i];
                break;
            }
        }
        return candidate ?? _recentSamples[0];
    }

    /// <summary>
    /// Appends the sample and drops samples older than 180 s from the front. Pruning stops at the
    /// first sample inside the window, so it relies on snapshots arriving in time order.
    /// </summary>
    private void AddRecentSample(SimSnapshot s)
    {
        _recentSamples.Add(s);
        var cutoff = s.Utc - RecentSampleRetention;
        while (_recentSamples.Count > 0 && _recentSamples[0].Utc < cutoff)
        {
            _recentSamples.RemoveAt(0);
        }
    }

    /// <summary>
    /// Most negative VS among buffered samples from the last 2 s plus the current one, counting
    /// only those above 50 kt IAS; for example, -420, -610 and -300 give -610. With no qualifying
    /// sample it returns the current VS and sequence.
    /// </summary>
    private double RecentTouchdownVerticalSpeedEvidence(SimSnapshot current, out long sampleSequence)
    {
        var cutoff = current.Utc.AddSeconds(-2.0);
        var strongestNegative = _recentSamples
            .Concat(new[] { current })
            .Where(x => x.Utc >= cutoff && x.IndicatedAirspeedKt > 50.0)
            .OrderBy(x => x.VerticalSpeedFpm)
            .ToList()
            .FirstOrDefault();

        if (strongestNegative is null)
        {
            sampleSequence = current.Sequence;
            return current.VerticalSpeedFpm;
        }

        sampleSequence = strongestNegative.Sequence;
        return strongestNegative.VerticalSpeedFpm;
    }

    /// <summary>
    /// Chooses the landing rate reported as touchdown_vs_fpm. Candidates are samples from 2 s
    /// before to 0.25 s after the current time that are faster than 40 kt IAS or GS, descending,
    /// and at or below 50 ft radio altitude; the current snapshot is exempt from the height test.
    /// Airborne candidates are preferred: the median of the last three is returned, and the sample
    /// closest to it supplies the sequence. Confidence is graded from the spread of related
    /// readings.
    /// </summary>
    private double SelectTouchdownVerticalSpeedEvidence(SimSnapshot current, out long sampleSequence, out double? windowMinVsFpm, out double? windowMedian3VsFpm, out int windowSampleCount, out double? lastAirborneVsFpm, out double? representativeMedianVsFpm, out string landingRateConfidence, out string landingRateStandard, out string selectionReason, out string detectionMethod)
    {
        landingRateStandard = "jettrack_landing_rate_standard_v1_2s_low_altitude_median";
        var windowStart = current.Utc.AddSeconds(-2.0);
        var windowEnd = current.Utc.AddSeconds(0.25);
        // The current snapshot is concatenated because it is not in the buffer yet.
        var windowCandidates = _recentSamples
            .Concat(new[] { current })
            .Where(x => x.Utc >= windowStart && x.Utc <= windowEnd)
            .Where(x => x.IndicatedAirspeedKt > 40.0 || x.GroundSpeedKt > 40.0)
            .Where(x => x.VerticalSpeedFpm < 0.0)
            .Where(x => x.RadioAltitudeFt <= 50.0 || x.Sequence == current.Sequence)
            .OrderBy(x => x.Utc)
            .ToList();

        // Samples still flagged airborne; the touchdown snapshot itself is on the ground, so it
        // falls out here.
        var airborneWindowCandidates = windowCandidates.Where(x => !x.OnGround).OrderBy(x => x.Utc).ToList();

        windowSampleCount = windowCandidates.Count;
        if (windowCandidates.Count > 0)
        {
            windowMinVsFpm = windowCandidates.Min(x => x.VerticalSpeedFpm);
            // Median over every window candidate, not just three.
            windowMedian3VsFpm = Median(windowCandidates.Select(x => x.VerticalSpeedFpm));
        }
        else
        {
            windowMinVsFpm = null;
            windowMedian3VsFpm = null;
        }

        var lastAirborne = airborneWindowCandidates.LastOrDefault();
        lastAirborneVsFpm = lastAirborne?.VerticalSpeedFpm;

        // For example, airborne candidates of -500, -650, -580 and -700 fpm leave -650, -580 and
        // -700 as the last three. Their median, -650, is returned, and the sequence comes from the
        // -650 sample. If no airborne candidate exists, the last three window candidates, ground
        // ones included, are used.
        var representativeCandidates = airborneWindowCandidates.TakeLast(3).ToList();
        if (representativeCandidates.Count == 0 && windowCandidates.Count > 0)
        {
            representativeCandidates = windowCandidates.TakeLast(3).ToList();
        }

        if (representativeCandidates.Count > 0)
        {
            var representativeMedian = Median(representativeCandidates.Select(x => x.VerticalSpeedFpm));
            representativeMedianVsFpm = representativeMedian;
            // Ties in distance to the median go to the newer sample. With two candidates of -600
            // and -700, the median is -650 and the later sample's sequence is reported.
            var selected = representativeCandidates
                .OrderBy(x => Math.Abs(x.VerticalSpeedFpm - representativeMedian))
                .ThenByDescending(x => x.Utc)
                .First();
            sampleSequence = selected.Sequence;
            detectionMethod = "jettrack_lr_v1_2s_low_altitude_representative_median";
            selectionReason = "median_of_final_low_altitude_airborne_samples_post_contact_excluded";
            landingRateConfidence = ClassifyLandingRateConfidence(current, representativeMedianVsFpm, lastAirborneVsFpm, windowMedian3VsFpm, windowMinVsFpm, representativeCandidates.Count);
            return representativeMedian;
        }

        if (lastAirborne is not null)
        {
            sampleSequence = lastAirborne.Sequence;
            representativeMedianVsFpm = lastAirborne.VerticalSpeedFpm;
            detectionMethod = "jettrack_lr_v1_last_airborne_fallback";
            selectionReason = "last_airborne_low_altitude_sample_only";
            landingRateConfidence = "low";
            return lastAirborne.VerticalSpeedFpm;
        }

        // With no window candidate at all, the transition snapshot's own VS is returned with low
        // confidence.
        sampleSequence = current.Sequence;
        representativeMedianVsFpm = current.VerticalSpeedFpm;
        detectionMethod = "jettrack_lr_v1_transition_sample_last_fallback";
        selectionReason = "no_valid_airborne_touchdown_window_candidates";
        landingRateConfidence = "low";
        return current.VerticalSpeedFpm;
    }

    /// <summary>
    /// Middle value, or the mean of the two middle values for an even count: -700, -650, -600 and
    /// -580 give -625. An empty input gives 0.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(x => x).ToList();
        if (sorted.Count == 0) return 0.0;
        int middle = sorted.Count / 2;
        if (sorted.Count % 2 == 1) return sorted[middle];
        return (sorted[middle - 1] + sorted[middle]) / 2.0;
    }

    /// <summary>
    /// Grades agreement by the spread between the representative median, last airborne VS, window
    /// median, window minimum and current VS. For example, -650, -700, -640, -710 and -620 span 90
    /// fpm: high with three representative samples, normal with two (within 175), and low with one,
    /// since 90 exceeds 75.
    /// </summary>
    private static string ClassifyLandingRateConfidence(SimSnapshot current, double? representativeMedianVsFpm, double? lastAirborneVsFpm, double? windowMedianVsFpm, double? windowMinVsFpm, int representativeSampleCount)
    {
        if (representativeMedianVsFpm is null) return "low";

        var values = new List<double>();
        values.Add(representativeMedianVsFpm.Value);
        if (lastAirborneVsFpm is not null) values.Add(lastAirborneVsFpm.Value);
        if (windowMedianVsFpm is not null) values.Add(windowMedianVsFpm.Value);
        if (windowMinVsFpm is not null) values.Add(windowMinVsFpm.Value);
        values.Add(current.VerticalSpeedFpm);

        double spread = values.Count > 1 ? values.Max() - values.Min() : 9999.0;
        if (representativeSampleCount >= 3 && spread <= 90.0) return "high";
        if (spread <= 75.0) return "normal";
        if (representativeSampleCount >= 2 && spread <= 175.0) return "normal";
        return "low";
    }

    /// <summary>
    /// Smallest angle between two directions in degrees, from 0 to 180. For example, 350 and 10
    /// give 340 after the modulo, which folds to 360 - 340 = 20.
    /// </summary>
    private static double AngularDifferenceDeg(double a, double b)
    {
        double delta = Math.Abs((a - b) % 360.0);
        return delta > 180.0 ? 360.0 - delta : delta;
    }

    /// <summary>
    /// Reverse counts as active when engine 1 or 2 reports reverse engaged; engines 3 and 4 are not
    /// read.
    /// </summary>
    private static bool IsReverseActive(SimSnapshot s) => s.ReverseThrust1Engaged || s.ReverseThrust2Engaged;

    /// <summary>
    /// Anything above 1 % of spoiler deployment counts as deployed, so readings at or below 1 %
    /// stay retracted.
    /// </summary>
    private static bool IsSpeedbrakeDeployed(double spoilersPercent) => spoilersPercent > 1.0;

    /// <summary>
    /// Open and closed are defined by crossing 50 %: 30 to 60 % emits opened, 60 to 45 % emits
    /// closed, and 60 to 55 % emits nothing. The label field is the same fixed string for every
    /// door.
    /// </summary>
    private void DoorChanged(List<FlightEvent> events, SimSnapshot s, string doorName, int doorIndex, double oldValue, double newValue)
    {
        if (oldValue < 50.0 && newValue >= 50.0)
        {
            events.Add(Make(s, $"{doorName}_opened", _phase, "info", "medium", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["door_index"] = doorIndex,
                ["from_percent"] = oldValue,
                ["to_percent"] = newValue,
                ["door_label"] = "unknown_fenix_pending_mapping"
            })));
        }
        else if (oldValue >= 50.0 && newValue < 50.0)
        {
            events.Add(Make(s, $"{doorName}_closed", _phase, "info", "medium", Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
            {
                ["door_index"] = doorIndex,
                ["from_percent"] = oldValue,
                ["to_percent"] = newValue,
                ["door_label"] = "unknown_fenix_pending_mapping"
            })));
        }
    }

    /// <summary>
    /// Emits when both values are numbers and differ by at least the threshold. The phase argument
    /// becomes the event phase label, which the radio callers set to "radio" or "nav".
    /// </summary>
    private void NumericChanged(List<FlightEvent> events, SimSnapshot s, string eventType, double oldValue, double newValue, double threshold, string phase, string confidence, string unit)
    {
        if (double.IsNaN(oldValue) || double.IsNaN(newValue)) return;
        if (Math.Abs(oldValue - newValue) < threshold) return;
        events.Add(Make(s, eventType, phase, "info", confidence, Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
        {
            ["from"] = oldValue,
            ["to"] = newValue,
            ["unit"] = unit
        })));
    }

    /// <summary>
    /// Emits one event on any change. severityWhenTrue applies only to the false-to-true direction;
    /// the other direction is always info.
    /// </summary>
    private static void ChangedBool(List<FlightEvent> events, SimSnapshot s, string trueEvent, string falseEvent, bool oldValue, bool newValue, string phase, string confidence, Dictionary<string, object?>? data = null, string severityWhenTrue = "info")
    {
        if (oldValue == newValue) return;
        events.Add(Make(s, newValue ? trueEvent : falseEvent, phase, newValue ? severityWhenTrue : "info", confidence, Evidence(s), MergeSnapshotData(s, data)));
    }

    /// <summary>
    /// Emits an engine change when ShouldEmitEngineTransition allows it. The corroboration field is
    /// filled for stops and null for starts.
    /// </summary>
    private static void ChangedEngineBool(List<FlightEvent> events, SimSnapshot s, string trueEvent, string falseEvent, bool oldValue, bool newValue, int engineIndex, string phase, string confidence)
    {
        if (!ShouldEmitEngineTransition(s, oldValue, newValue, engineIndex)) return;

        events.Add(Make(s, newValue ? trueEvent : falseEvent, phase, "info", confidence, Evidence(s), MergeSnapshotData(s, new Dictionary<string, object?>
        {
            ["engine_index"] = engineIndex,
            ["engine1_n1_pct"] = s.Engine1N1Percent,
            ["engine2_n1_pct"] = s.Engine2N1Percent,
            ["engine1_fuel_flow_pph"] = s.Engine1FuelFlowPph,
            ["engine2_fuel_flow_pph"] = s.Engine2FuelFlowPph,
            ["engine1_fuel_valve_open"] = s.Engine1FuelValveOpen,
            ["engine2_fuel_valve_open"] = s.Engine2FuelValveOpen,
            ["airborne_engine_stop_corroborated"] = !newValue ? IsEngineStoppedCorroborated(s, engineIndex) : null
        })));
    }

    /// <summary>
    /// Every event takes its sequence, time and source from the snapshot; when no data is passed,
    /// the full snapshot dictionary is used.
    /// </summary>
    private static FlightEvent Make(SimSnapshot s, string eventType, string phase, string severity, string confidence, string evidence, Dictionary<string, object?>? data = null) => new()
    {
        Sequence = s.Sequence,
        Utc = s.Utc,
        EventType = eventType,
        Phase = phase,
        Severity = severity,
        Confidence = confidence,
        Source = s.ProviderName,
        Evidence = evidence,
        Data = data ?? SnapshotData(s)
    };

    /// <summary>
    /// Starts from the full snapshot dictionary and overwrites it with the caller's entries, so a
    /// caller key with the same name, such as groundspeed_kt, replaces the snapshot value. A null
    /// dictionary yields the plain snapshot.
    /// </summary>
    private static Dictionary<string, object?> MergeSnapshotData(SimSnapshot s, Dictionary<string, object?>? data)
    {
        var merged = SnapshotData(s);
        if (data is not null)
        {
            foreach (var kv in data) merged[kv.Key] = kv.Value;
        }
        return merged;
    }

    /// <summary>
    /// Flat key/value view of the snapshot, attached to nearly every event. A new dictionary is
    /// built per call, so callers can add keys without affecting other events. Several entries are
    /// constant markers rather than readings, and the normal-velocity entries repeat the fps-to-fpm
    /// conversion used at touchdown.
    /// </summary>
    private static Dictionary<string, object?> SnapshotData(SimSnapshot s) => new()
    {
        ["sequence"] = s.Sequence,
        ["on_ground"] = s.OnGround,
        ["ias_kt"] = s.IndicatedAirspeedKt,
        ["tas_kt"] = s.TrueAirspeedKt,
        ["groundspeed_kt"] = s.GroundSpeedKt,
        ["vertical_speed_fpm"] = s.VerticalSpeedFpm,
        ["altitude_amsl_ft"] = s.AltitudeAmslFt,
        ["radio_altitude_ft"] = s.RadioAltitudeFt,
        ["heading_deg"] = s.HeadingMagDeg,
        ["pitch_deg"] = s.PitchDeg,
        ["bank_deg"] = s.BankDeg,
        ["gear_down"] = s.GearHandleDown,
        ["flaps"] = s.FlapsHandleIndex,
        ["flaps_left_percent"] = s.FlapsLeftPercent,
        ["flaps_right_percent"] = s.FlapsRightPercent,
        ["parking_brake"] = s.ParkingBrakeSet,
        ["spoilers_percent"] = s.SpoilersPercent,
        ["spoilers_handle_percent"] = s.SpoilersHandlePercent,
        ["spoilers_left_percent"] = s.SpoilersLeftPercent,
        ["spoilers_right_percent"] = s.SpoilersRightPercent,
        ["spoilers_armed_raw"] = s.SpoilersArmedRaw,
        ["spoilers_armed"] = s.SpoilersArmed,
        ["spoilers_available"] = s.SpoilerAvailable,
        ["spoilers_armed_reliable"] = false,
        ["speedbrake_axis_tracks_deployment_only"] = true,
        ["speedbrake_deployed"] = IsSpeedbrakeDeployed(s.SpoilersPercent),
        ["reverse_1_engaged"] = s.ReverseThrust1Engaged,
        ["reverse_2_engaged"] = s.ReverseThrust2Engaged,
        ["reverse_throttle_lever_1_percent"] = s.ReverseThrottleLever1Percent,
        ["reverse_throttle_lever_2_percent"] = s.ReverseThrottleLever2Percent,
        ["reverse_nozzle_1_percent"] = s.ReverseNozzle1Percent,
        ["reverse_nozzle_2_percent"] = s.ReverseNozzle2Percent,
        ["fuel_kg"] = s.FuelTotalKg,
        ["ambient_wind_direction_deg"] = s.AmbientWindDirectionDeg,
        ["ambient_wind_velocity_kt"] = s.AmbientWindVelocityKt,
        ["ambient_temperature_c"] = s.AmbientTemperatureC,
        ["total_air_temperature_c"] = s.TotalAirTemperatureC,
        ["sea_level_pressure_mb"] = s.SeaLevelPressureMb,
        ["kohlsman_setting_mb"] = s.KohlsmanSettingMb,
        ["surface_type"] = s.SurfaceType,
        ["msfs_touchdown_normal_velocity_fps_raw"] = s.PlaneTouchdownNormalVelocityFps,
        ["msfs_touchdown_normal_velocity_fpm_raw"] = s.PlaneTouchdownNormalVelocityFps * 60.0,
        ["msfs_touchdown_normal_velocity_fpm_negative_convention"] = Math.Abs(s.PlaneTouchdownNormalVelocityFps * 60.0) > 0.01 ? -Math.Abs(s.PlaneTouchdownNormalVelocityFps * 60.0) : 0.0,
        ["msfs_touchdown_pitch_deg"] = s.PlaneTouchdownPitchDeg,
        ["msfs_touchdown_bank_deg"] = s.PlaneTouchdownBankDeg,
        ["msfs_touchdown_heading_true_deg"] = s.PlaneTouchdownHeadingTrueDeg,
        ["msfs_touchdown_heading_mag_deg"] = s.PlaneTouchdownHeadingMagDeg,
        ["msfs_touchdown_latitude_deg"] = s.PlaneTouchdownLatitudeDeg,
        ["msfs_touchdown_longitude_deg"] = s.PlaneTouchdownLongitudeDeg,
        ["apu_running"] = s.ApuRunning,
        ["apu_pct_rpm"] = s.ApuPctRpm,
        ["seatbelt_sign"] = s.SeatbeltSign,
        ["no_smoking_sign"] = s.NoSmokingSign,
        ["com1_active_frequency"] = s.Com1ActiveFrequency,
        ["com2_active_frequency"] = s.Com2ActiveFrequency,
        ["com1_standby_frequency"] = s.Com1StandbyFrequency,
        ["com2_standby_frequency"] = s.Com2StandbyFrequency,
        ["nav1_active_frequency"] = s.Nav1ActiveFrequency,
        ["nav2_active_frequency"] = s.Nav2ActiveFrequency,
        ["nav1_standby_frequency"] = s.Nav1StandbyFrequency,
        ["nav2_standby_frequency"] = s.Nav2StandbyFrequency,
        ["transponder_code"] = s.TransponderCode,
        ["door_0_percent"] = s.Door0Percent,
        ["door_1_percent"] = s.Door1Percent,
        ["door_2_percent"] = s.Door2Percent,
        ["door_3_percent"] = s.Door3Percent,
        ["door_4_percent"] = s.Door4Percent,
        ["door_5_percent"] = s.Door5Percent,
        ["door_6_percent"] = s.Door6Percent,
        ["door_7_percent"] = s.Door7Percent,
        ["door_8_percent"] = s.Door8Percent,
        ["door_9_percent"] = s.Door9Percent,
        ["door_label_map"] = "unknown_fenix_pending_mapping",
        ["beacon_light"] = s.BeaconLight,
        ["taxi_light"] = s.TaxiLight,
        ["landing_light"] = s.LandingLight,
        ["strobe_light"] = s.StrobeLight,
        ["nav_light"] = s.NavLight,
        ["sim_rate"] = s.SimRate,
        ["slew_active"] = s.SlewActive,
        ["crash_detected"] = s.CrashDetected
    };

    /// <summary>
    /// One-line text summary of key readings, stored as each event's evidence. UTC uses the
    /// round-trip "O" format, most numbers are rounded to whole units, and COM1 is shown to three
    /// decimals.
    /// </summary>
    private static string Evidence(SimSnapshot s) => $"seq={s.Sequence} utc={s.Utc:O} on_ground={s.OnGround} ias={s.IndicatedAirspeedKt:0}kt gs={s.GroundSpeedKt:0}kt vs={s.VerticalSpeedFpm:0}fpm alt={s.AltitudeAmslFt:0}ft radio_alt={s.RadioAltitudeFt:0}ft hdg={s.HeadingMagDeg:0} gear={s.GearHandleDown} flaps={s.FlapsHandleIndex} brake={s.ParkingBrakeSet} fuel={s.FuelTotalKg:0}kg spoilers={s.SpoilersPercent:0}% revcmd1={s.ReverseThrottleLever1Percent:0.#}% revcmd2={s.ReverseThrottleLever2Percent:0.#}% revnoz1={s.ReverseNozzle1Percent:0}% revnoz2={s.ReverseNozzle2Percent:0}% xpdr={s.TransponderCode:0} com1={s.Com1ActiveFrequency:0.000}";
}
