/*
 * Records one flight session to disk as two line-per-record JSON files, one of telemetry samples
 * and one of flight events, and keeps running aggregates from both so it can write a summary.json.
 * WriteSnapshot updates extremes, timing-gap records and the departure fuel anchor from each
 * sample. WriteEvent updates phase timestamps, touchdown figures, exceedance counters and the
 * review and invalid flags from each event. Every written line and file is also handed to a
 * ProtectedSessionStore. Flush rewrites the summary and seal while recording goes on, and
 * StopRecordingAndSeal writes the final summary and closes the writers. After a stop or Dispose,
 * sample and event writes return without doing anything.
 */
using System.Text.Json;
using JetTrack.Models;

namespace JetTrack.Recording;

/// <summary>
/// No member takes a lock, and WriteSnapshot and WriteEvent change the counters and timestamps
/// below in place.
/// </summary>
public sealed class JsonlRecorder : IDisposable
{
    /// <summary>
    /// Used only as a constructor argument to the protected store.
    /// </summary>
    private const string AppVersion = "2.74";
    /// <summary>
    /// Writer for samples.jsonl. It is opened in the constructor and disposed once, in
    /// StopRecordingAndSeal, with _writersClosed guarding against a second close.
    /// </summary>
    private readonly StreamWriter _samples;
    /// <summary>
    /// Writer for events.jsonl. It has the same lifetime rules as _samples.
    /// </summary>
    private readonly StreamWriter _events;
    private readonly string _sessionId;
    private readonly ProtectedSessionStore _protected;
    /// <summary>
    /// Compact output keeps each serialized snapshot or event on a single line, which the JSONL
    /// files need. Indented output would spread one record over many lines and break
    /// line-per-record reading.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = false
    };
    /// <summary>
    /// Indented output is used only for whole-file documents, the summary and the capabilities
    /// file.
    /// </summary>
    private readonly JsonSerializerOptions _summaryJsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Set from the first and the latest snapshot. WriteSummary writes nothing until both snapshot
    /// fields are non-null.
    /// </summary>
    private DateTime? _firstSnapshotUtc;
    private DateTime? _lastSnapshotUtc;
    private SimSnapshot? _firstSnapshot;
    private SimSnapshot? _lastSnapshot;
    /// <summary>
    /// Counts snapshots. The summary divides the accumulated intervals by _sampleCount - 1, because
    /// n samples have n - 1 gaps between them.
    /// </summary>
    private long _sampleCount;
    private double _totalIntervalSeconds;
    private double _maxIntervalSeconds;
    /// <summary>
    /// Incremented for every inter-sample delta over 1.5 s. Each such gap also gets a detailed
    /// record in _timingGaps.
    /// </summary>
    private long _gapsOver1500Ms;
    /// <summary>
    /// These four maxima start at the default 0 and only ever grow through Math.Max, so a value
    /// below zero is never reported. An all-negative reading leaves them at 0.
    /// </summary>
    private double _maxAltitudeAmslFt;
    private double _maxRadioAltitudeFt;
    private double _maxIasKt;
    private double _maxGsKt;
    /// <summary>
    /// Vertical speed, bank and pitch extremes are seeded from the first snapshot rather than from
    /// 0. Without that, a session that only climbed would report a minimum vertical speed of 0.
    /// </summary>
    private double _minVerticalSpeedFpm;
    private double _maxVerticalSpeedFpm;
    private double _maxAbsBankDeg;
    private double _maxPitchUpDeg;
    private double _maxPitchDownDeg;
    /// <summary>
    /// Counted by event-name patterns in WriteEvent, not by checking snapshot values.
    /// </summary>
    private int _bankExceedanceCount;
    private int _pitchExceedanceCount;
    private int _verticalSpeedExceedanceCount;
    private double _maxSpeedbrakePercent;
    /// <summary>
    /// Interruption state, filled only from the sim_interrupted, resumed_after_sim_crash and
    /// flight_ended_interrupted events.
    /// </summary>
    private bool _simInterrupted;
    private bool _resumedAfterSimCrash;
    private int _simInterruptionCount;
    private DateTime? _firstSimInterruptionStartUtc;
    private DateTime? _lastSimInterruptionStartUtc;
    private DateTime? _lastSimInterruptionEndUtc;
    private double _simInterruptionTotalSeconds;
    private string _lastSimInterruptionReason = "";
    /// <summary>
    /// Stays "not_started" and "none" unless a tracking_started_* event arrives.
    /// </summary>
    private DateTime? _trackingStartedUtc;
    private string _trackingStartMode = "not_started";
    private string _trackingStartReason = "none";
    private double? _fuelAtTrackingStartKg;
    /// <summary>
    /// The most recent valid fuel reading taken while no engine was running, recorded only before
    /// the first engine start. A later refuel on the ramp therefore replaces an earlier reading.
    /// </summary>
    private double? _preEngineFuelKg;
    private DateTime? _preEngineFuelUtc;
    private long? _preEngineFuelSequence;
    /// <summary>
    /// Flips to true once and never resets. After that, neither pre-engine fuel nor the departure
    /// anchor changes.
    /// </summary>
    private bool _firstEngineStartObserved;
    /// <summary>
    /// Locked at the first engine start. _departureFuelAnchorSource names which reading was used.
    /// </summary>
    private double? _departureFuelAnchorKg;
    private DateTime? _departureFuelAnchorUtc;
    private string _departureFuelAnchorSource = "not_locked";
    /// <summary>
    /// Phase timestamps copied from event Utc values. Most take the latest event of their type,
    /// while cruise keeps the first. ClassifyGapPhase and the summary read them.
    /// </summary>
    private DateTime? _pushbackStartedUtc;
    private DateTime? _pushbackCompletedUtc;
    private DateTime? _taxiStartedUtc;
    private DateTime? _takeoffRollStartedUtc;
    private DateTime? _liftoffUtc;
    private DateTime? _climbStartedUtc;
    private DateTime? _enrouteStartedUtc;
    private DateTime? _levelFlightStartedUtc;
    private DateTime? _stepClimbStartedUtc;
    private DateTime? _stepClimbCompletedUtc;
    private DateTime? _cruiseStartedUtc;
    private DateTime? _descentStartedUtc;
    private DateTime? _approachStartedUtc;
    private DateTime? _landingConfiguredUtc;
    private DateTime? _finalApproachStartedUtc;
    private DateTime? _goAroundStartedUtc;
    private DateTime? _rejectedTakeoffUtc;
    private double? _rejectedTakeoffMaxSpeedKt;
    private bool _rejectedTakeoffReverseObserved;
    private DateTime? _taxiInStartedUtc;
    private double? _fuelAtTaxiStartKg;
    private DateTime? _takeoffUtc;
    private double? _fuelAtTakeoffKg;
    /// <summary>
    /// Touchdown figures are copied verbatim from the accepted touchdown event's data. A key the
    /// event lacks leaves its field null.
    /// </summary>
    private DateTime? _touchdownUtc;
    private double? _touchdownVsFpm;
    private double? _msfsTouchdownNormalVelocityFpsRaw;
    private double? _msfsTouchdownNormalVelocityFpmRaw;
    private double? _msfsTouchdownNormalVelocityFpmNegativeConvention;
    private bool _msfsTouchdownNormalVelocityAvailable;
    private string _msfsTouchdownNormalVelocityStatus = "not_checked";
    private double? _msfsTouchdownPitchDeg;
    private double? _msfsTouchdownBankDeg;
    private double? _msfsTouchdownHeadingTrueDeg;
    private double? _msfsTouchdownHeadingMagDeg;
    private double? _msfsTouchdownLatitudeDeg;
    private double? _msfsTouchdownLongitudeDeg;
    private double? _touchdownTransitionVsFpm;
    private double? _touchdownRingBufferVsFpm;
    private double? _touchdownWindowMinVsFpm;
    private double? _touchdownWindowMedian3VsFpm;
    private int? _touchdownWindowSampleCount;
    private double? _touchdownLastAirborneVsFpm;
    private double? _touchdownRepresentativeMedianVsFpm;
    private string? _touchdownLandingRateConfidence;
    private string? _touchdownLandingRateStandard;
    private string? _touchdownVsSelectionReason;
    private string? _touchdownVsDetectionMethod;
    private long? _touchdownVsSampleSequence;
    private double? _fuelAtTouchdownKg;
    private DateTime? _parkedUtc;
    private double? _fuelAtParkedKg;
    private double? _fuelAtLastEngineStopKg;
    /// <summary>
    /// Weather and surface data captured from the liftoff and touchdown events through
    /// FlightEnvironment.FromEvent.
    /// </summary>
    private FlightEnvironment? _takeoffEnvironment;
    private FlightEnvironment? _landingEnvironment;
    private bool? _spoilersArmedAtTakeoff;
    private bool? _spoilersArmedAtTouchdown;
    private double? _speedbrakePercentAtTakeoff;
    private double? _speedbrakePercentAtTouchdown;
    private bool? _speedbrakeArmedCandidateAtTakeoff;
    private bool? _speedbrakeArmedCandidateAtTouchdown;
    /// <summary>
    /// Set only by ground_spoilers_deployed_after_touchdown and never cleared.
    /// </summary>
    private bool _groundSpoilersDeployedAfterTouchdown;
    private double? _groundSpoilersDeployGroundspeedKt;
    private bool? _reverseThrustUsed;
    /// <summary>
    /// Cleared again when a rejected takeoff is detected, along with _reverseThrustMisuseReasons.
    /// </summary>
    private bool _reverseThrustMisuseDetected;
    private DateTime? _reverseThrustStartUtc;
    private double? _reverseThrustStartGroundspeedKt;
    private double? _reverseThrustStopGroundspeedKt;
    private double? _reverseThrustDurationSeconds;
    /// <summary>
    /// _requiresReview is set by both MarkReview and MarkInvalid. _invalidReason keeps only the
    /// first invalidating reason.
    /// </summary>
    private bool _requiresReview;
    private string? _invalidReason;
    private bool _resetSuspected;
    private string? _resetReason;
    /// <summary>
    /// Built from the data of the first tracking-start event and never replaced. It feeds the
    /// StableInitial* summary fields.
    /// </summary>
    private SimSnapshot? _stableInitialCockpitSnapshot;
    /// <summary>
    /// Lifecycle flags. _recordingStopped stops further summary rewrites, _writersClosed marks the
    /// two StreamWriters as disposed, and _disposed stops everything.
    /// </summary>
    private bool _disposed;
    private bool _recordingStopped;
    private bool _writersClosed;
    private readonly List<string> _eventTypes = [];
    /// <summary>
    /// One slot per door, matching the ten values DoorPercents returns in door order.
    /// </summary>
    private readonly double[] _maxDoorPercents = new double[10];
    /// <summary>
    /// Event names compared ignoring case, so "door_open" and "DOOR_OPEN" count once.
    /// </summary>
    private readonly HashSet<string> _doorEventsObserved = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<RawTimingGap> _timingGaps = [];
    private readonly List<string> _reverseThrustMisuseReasons = [];
    /// <summary>
    /// Starts true, and only MarkInvalid sets it to false. Nothing sets it back.
    /// </summary>
    private bool _sessionValidForPirep = true;
    /// <summary>
    /// Kept in insertion order without duplicates by MarkReview. RemoveReviewPrefix can delete
    /// entries again.
    /// </summary>
    private readonly List<string> _reviewReasons = [];

    /// <summary>
    /// Creates the session folder and opens both JSONL files. A directory that already exists is
    /// reused.
    /// </summary>
    public JsonlRecorder(string baseDirectory, string sessionId)
    {
        _sessionId = sessionId;
        SessionId = sessionId;
        SessionDirectory = Path.Combine(baseDirectory, sessionId);
        // Directory.CreateDirectory does nothing if the folder already exists, so reopening a
        // session id does not fail here.
        Directory.CreateDirectory(SessionDirectory);
        _protected = new ProtectedSessionStore(SessionDirectory, sessionId, AppVersion);
        // FileMode.Create truncates any earlier samples.jsonl under the same session id.
        // FileShare.Read lets other processes read the file while it is being written. UTF-8
        // without a byte-order mark keeps the first line parseable as plain JSON.
        _samples = new StreamWriter(new FileStream(Path.Combine(SessionDirectory, "samples.jsonl"), FileMode.Create, FileAccess.Write, FileShare.Read), new System.Text.UTF8Encoding(false), 1024, leaveOpen: false)
        {
            // With AutoFlush off, lines stay in the writer's buffer until Flush,
            // StopRecordingAndSeal or a full buffer pushes them to disk.
            AutoFlush = false
        };
        // Same settings as the samples file, applied to events.jsonl.
        _events = new StreamWriter(new FileStream(Path.Combine(SessionDirectory, "events.jsonl"), FileMode.Create, FileAccess.Write, FileShare.Read), new System.Text.UTF8Encoding(false), 1024, leaveOpen: false)
        {
            AutoFlush = false
        };
    }

    public string SessionDirectory { get; }
    public string SessionId { get; }

    /// <summary>
    /// Takes one telemetry sample: it updates all sample-derived aggregates, then appends the
    /// snapshot as one JSON line and passes the same line to the protected store.
    /// </summary>
    public void WriteSnapshot(SimSnapshot snapshot)
    {
        // After a stop or dispose the sample is dropped silently, without an exception.
        if (!CanWrite)
        {
            return;
        }

        // Runs only for the first accepted snapshot. For example, a first pitch of -2 gives a
        // maximum pitch-up of 0 and a maximum pitch-down of -2.
        if (_firstSnapshot is null)
        {
            _firstSnapshot = snapshot;
            _firstSnapshotUtc = snapshot.Utc;
            _minVerticalSpeedFpm = snapshot.VerticalSpeedFpm;
            _maxVerticalSpeedFpm = snapshot.VerticalSpeedFpm;
            _maxAbsBankDeg = Math.Abs(snapshot.BankDeg);
            _maxPitchUpDeg = Math.Max(0, snapshot.PitchDeg);
            _maxPitchDownDeg = Math.Min(0, snapshot.PitchDeg);
        }

        // Skipped for the first sample, which has no predecessor. The delta is clamped at 0, so a
        // timestamp that goes backwards neither lowers the total nor counts as a gap.
        if (_lastSnapshotUtc is not null)
        {
            var delta = Math.Max(0, (snapshot.Utc - _lastSnapshotUtc.Value).TotalSeconds);
            _totalIntervalSeconds += delta;
            _maxIntervalSeconds = Math.Max(_maxIntervalSeconds, delta);
            // The threshold is strict. Samples at t and t+2.0 s make a 2.0 s gap, while samples
            // exactly 1.5 s apart do not count.
            if (delta > 1.5)
            {
                _gapsOver1500Ms++;
                // The gap record takes its "from" values from the previous snapshot, so it has to
                // be built before _lastSnapshot is replaced below.
                if (_lastSnapshot is not null)
                {
                    _timingGaps.Add(new RawTimingGap(
                        _lastSnapshot.Utc,
                        snapshot.Utc,
                        delta,
                        _lastSnapshot.Sequence,
                        snapshot.Sequence,
                        _lastSnapshot.OnGround,
                        snapshot.OnGround,
                        _lastSnapshot.AltitudeAmslFt,
                        snapshot.AltitudeAmslFt,
                        _lastSnapshot.GroundSpeedKt,
                        snapshot.GroundSpeedKt));
                }
            }
        }

        // The last-sample fields are updated only after the gap check above, which needs the
        // previous sample's time.
        _sampleCount++;
        _lastSnapshot = snapshot;
        _lastSnapshotUtc = snapshot.Utc;
        _maxAltitudeAmslFt = Math.Max(_maxAltitudeAmslFt, snapshot.AltitudeAmslFt);
        _maxRadioAltitudeFt = Math.Max(_maxRadioAltitudeFt, snapshot.RadioAltitudeFt);
        _maxIasKt = Math.Max(_maxIasKt, snapshot.IndicatedAirspeedKt);
        _maxGsKt = Math.Max(_maxGsKt, snapshot.GroundSpeedKt);
        _minVerticalSpeedFpm = Math.Min(_minVerticalSpeedFpm, snapshot.VerticalSpeedFpm);
        _maxVerticalSpeedFpm = Math.Max(_maxVerticalSpeedFpm, snapshot.VerticalSpeedFpm);
        _maxAbsBankDeg = Math.Max(_maxAbsBankDeg, Math.Abs(snapshot.BankDeg));
        _maxPitchUpDeg = Math.Max(_maxPitchUpDeg, snapshot.PitchDeg);
        _maxPitchDownDeg = Math.Min(_maxPitchDownDeg, snapshot.PitchDeg);
        _maxSpeedbrakePercent = Math.Max(_maxSpeedbrakePercent, snapshot.SpoilersPercent);
        // Keeps the largest opening seen per door index across the whole session.
        var doors = DoorPercents(snapshot);
        for (var i = 0; i < doors.Length; i++)
        {
            _maxDoorPercents[i] = Math.Max(_maxDoorPercents[i], doors[i]);
        }
        // Fuel anchoring depends on the order of samples, so it runs here once per sample rather
        // than at summary time.
        ObserveFuelAnchorCandidate(snapshot);

        // The same serialized string goes to the file and to the protected store, so the two
        // copies match line for line.
        var json = JsonSerializer.Serialize(snapshot, _jsonOptions);
        _samples.WriteLine(json);
        _protected.WriteProtectedRecord("samples", json);
    }

    /// <summary>
    /// Tracks total fuel up to the first engine start and locks the departure anchor at that
    /// moment. For example, readings of 5000 kg and then 5200 kg with engines off, followed by an
    /// engine start at 5195 kg, give an anchor of 5200 kg with source "pre_engine_total_fuel".
    /// </summary>
    private void ObserveFuelAnchorCandidate(SimSnapshot snapshot)
    {
        var fuelCandidateKg = NormaliseFuelCandidate(snapshot.FuelTotalKg);
        var anyEngineRunning = IsAnyEngineRunning(snapshot);

        // Invalid readings such as zero or NaN are skipped, so they never overwrite a good
        // pre-engine value.
        if (!_firstEngineStartObserved && !anyEngineRunning && fuelCandidateKg is not null)
        {
            _preEngineFuelKg = fuelCandidateKg.Value;
            _preEngineFuelUtc = snapshot.Utc;
            _preEngineFuelSequence = snapshot.Sequence;
        }

        // The first snapshot that counts as running locks the anchor. After this,
        // _firstEngineStartObserved stops both branches from running again.
        if (!_firstEngineStartObserved && anyEngineRunning)
        {
            _firstEngineStartObserved = true;

            if (!_departureFuelAnchorKg.HasValue)
            {
                // A reading taken before the start is preferred. The reading at the start snapshot
                // itself is used only when no valid engines-off reading came earlier.
                if (_preEngineFuelKg.HasValue)
                {
                    _departureFuelAnchorKg = _preEngineFuelKg.Value;
                    _departureFuelAnchorUtc = _preEngineFuelUtc ?? snapshot.Utc;
                    _departureFuelAnchorSource = "pre_engine_total_fuel";
                }
                else if (fuelCandidateKg is not null)
                {
                    _departureFuelAnchorKg = fuelCandidateKg.Value;
                    _departureFuelAnchorUtc = snapshot.Utc;
                    _departureFuelAnchorSource = "first_engine_start_total_fuel";
                }
            }
        }
    }

    /// <summary>
    /// Treats the aircraft as running only when the fuel valve of engine 1 or engine 2 is open. If
    /// both are closed it returns false whatever the running flags, N1 or fuel-flow values say.
    /// </summary>
    private static bool IsAnyEngineRunning(SimSnapshot snapshot)
    {
        var valvesOpen = snapshot.Engine1FuelValveOpen || snapshot.Engine2FuelValveOpen;
        if (!valvesOpen)
        {
            return false;
        }

        // Any one signal is enough: the running flag of any of four engines, N1 above 5 % on
        // engine 1 or 2, or fuel flow above 100 pph on engine 1 or 2.
        return snapshot.Engine1Running ||
               snapshot.Engine2Running ||
               snapshot.Engine3Running ||
               snapshot.Engine4Running ||
               snapshot.Engine1N1Percent > 5 ||
               snapshot.Engine2N1Percent > 5 ||
               snapshot.Engine1FuelFlowPph > 100 ||
               snapshot.Engine2FuelFlowPph > 100;
    }

    /// <summary>
    /// Returns null for readings that cannot be a fuel quantity, so they never become anchors. For
    /// example, 0 gives null, NaN gives null, 250000 gives null and 8000 gives 8000.
    /// </summary>
    private static double? NormaliseFuelCandidate(double fuelKg)
    {
        if (double.IsNaN(fuelKg) || double.IsInfinity(fuelKg))
        {
            return null;
        }

        if (fuelKg <= 0)
        {
            return null;
        }

        if (fuelKg > 200000)
        {
            return null;
        }

        return fuelKg;
    }

    /// <summary>
    /// Takes one flight event, updates every piece of derived state its type matches, and then
    /// appends it to events.jsonl and the protected store. Each check below is independent, so a
    /// single event can match several of them.
    /// </summary>
    public void WriteEvent(FlightEvent evt)
    {
        if (!CanWrite)
        {
            return;
        }

        // Every event's type is recorded here before any filtering, including touchdown events
        // that are later rejected. The summary removes duplicates.
        _eventTypes.Add(evt.EventType);
        // Prefix checks ignore case, while the exact event-type comparisons further down use
        // ordinal, case-sensitive equality.
        if (evt.EventType.StartsWith("door_", StringComparison.OrdinalIgnoreCase))
        {
            _doorEventsObserved.Add(evt.EventType);
        }
        if (evt.EventType.StartsWith("bank_angle_exceeded_", StringComparison.OrdinalIgnoreCase))
        {
            _bankExceedanceCount++;
        }
        // A pitch event counts only if its name also contains "_exceeded_". The same two-part test
        // is used for vertical speed below.
        if (evt.EventType.StartsWith("pitch_", StringComparison.OrdinalIgnoreCase) &&
            evt.EventType.Contains("_exceeded_", StringComparison.OrdinalIgnoreCase))
        {
            _pitchExceedanceCount++;
        }
        if (evt.EventType.StartsWith("vertical_speed_", StringComparison.OrdinalIgnoreCase) &&
            evt.EventType.Contains("_exceeded_", StringComparison.OrdinalIgnoreCase))
        {
            _verticalSpeedExceedanceCount++;
        }
        // A suspected reset invalidates the session. A missing reset_reason is recorded as
        // "unknown".
        if (evt.EventType == "sim_or_aircraft_reset_suspected")
        {
            _resetSuspected = true;
            _resetReason = GetString(evt, "reset_reason") ?? "unknown";
            MarkInvalid("sim_or_aircraft_reset_suspected", _resetReason);
        }
        if (evt.EventType == "sim_interrupted")
        {
            _simInterrupted = true;
            // The count always rises by at least one, and it jumps ahead if the event reports a
            // higher count. For example, with a count of 0 and a reported 3, the result is 3. With
            // a count of 2 and a reported 1, the result is 3.
            _simInterruptionCount = Math.Max(_simInterruptionCount + 1, GetInt(evt, "interruption_count") ?? _simInterruptionCount + 1);
            // Only the first interruption sets the first start time. Later ones move only the last
            // start time.
            _firstSimInterruptionStartUtc ??= evt.Utc;
            _lastSimInterruptionStartUtc = evt.Utc;
            _lastSimInterruptionReason = GetString(evt, "reason") ?? "sim_interrupted";
            MarkReview("sim_interrupted:" + _lastSimInterruptionReason);
        }
        if (evt.EventType == "resumed_after_sim_crash")
        {
            _simInterrupted = true;
            _resumedAfterSimCrash = true;
            _lastSimInterruptionEndUtc = evt.Utc;
            // The reported duration is added only when it is positive, because the `is > 0`
            // pattern also rejects null.
            var gapSeconds = GetDouble(evt, "interruption_duration_seconds");
            if (gapSeconds is > 0)
            {
                _simInterruptionTotalSeconds += gapSeconds.Value;
            }
            // The duration is rounded to whole seconds in the reason text. For example, 12.6
            // becomes "resumed_after_sim_crash:telemetry_gap_13s", and a missing duration leaves
            // just the event name.
            MarkReview("resumed_after_sim_crash" + (gapSeconds is not null ? ":telemetry_gap_" + gapSeconds.Value.ToString("0") + "s" : ""));
        }
        if (evt.EventType == "flight_ended_interrupted")
        {
            _simInterrupted = true;
            _lastSimInterruptionEndUtc = evt.Utc;
            var gapSeconds = GetDouble(evt, "interruption_duration_seconds");
            if (gapSeconds is > 0)
            {
                _simInterruptionTotalSeconds += gapSeconds.Value;
            }
            MarkReview("flight_ended_interrupted:" + (GetString(evt, "reason") ?? "simulator_connection_lost"));
        }
        // Both event types produce a review reason of the form "type:reason", falling back to the
        // type itself when the event has no reason.
        if (evt.EventType == "abnormal_continuity_detected" || evt.EventType == "emergency_transponder_detected")
        {
            var reason = GetString(evt, "reason") ?? evt.EventType;
            MarkReview(evt.EventType + ":" + reason);
        }
        if (evt.EventType == "excessive_vertical_speed_spike")
        {
            var spikeFpm = GetDouble(evt, "vertical_speed_fpm");
            MarkReview("excessive_vertical_speed_spike" + (spikeFpm is not null ? ":" + spikeFpm.Value.ToString("0") + "fpm" : ""));
        }
        // A misuse reason is stored once even if it repeats, and it is also added to the review
        // reasons under the "reverse_thrust_misuse:" prefix.
        if (evt.EventType == "reverse_thrust_used_before_touchdown" || evt.EventType == "reverse_thrust_used_on_stand")
        {
            _reverseThrustMisuseDetected = true;
            var reason = GetString(evt, "reason") ?? evt.EventType;
            if (!_reverseThrustMisuseReasons.Contains(reason))
            {
                _reverseThrustMisuseReasons.Add(reason);
            }
            MarkReview("reverse_thrust_misuse:" + reason);
        }
        if (evt.EventType == "slew_started")
        {
            MarkInvalid("slew_detected", "slew_started");
        }
        // Only a rate that differs from 1.0 by more than 0.01 needs review. For example, to=2
        // gives "sim_rate_changed:2.00", while to=1.005 or a missing "to" is ignored.
        if (evt.EventType == "sim_rate_changed")
        {
            var to = GetDouble(evt, "to");
            if (to is not null && Math.Abs(to.Value - 1.0) > 0.01)
            {
                MarkReview("sim_rate_changed:" + to.Value.ToString("0.00"));
            }
        }
        // A later tracking-start event overwrites the time, mode, reason and fuel. The stable
        // cockpit snapshot keeps the first one through ??=.
        if (evt.EventType == "tracking_started_manual" || evt.EventType == "tracking_started_auto")
        {
            _trackingStartedUtc = evt.Utc;
            _trackingStartMode = GetString(evt, "mode") ?? (evt.EventType == "tracking_started_manual" ? "manual" : "auto");
            _trackingStartReason = GetString(evt, "reason") ?? "unknown";
            _fuelAtTrackingStartKg = GetDouble(evt, "fuel_kg");
            // Builds the snapshot from the event's own data, not from the latest sample. Keys the
            // event lacks default to 0 or false.
            _stableInitialCockpitSnapshot ??= SnapshotFromEventData(evt);
        }
        if (evt.EventType == "pushback_started")
        {
            _pushbackStartedUtc = evt.Utc;
        }
        if (evt.EventType == "pushback_completed")
        {
            _pushbackCompletedUtc = evt.Utc;
        }
        if (evt.EventType == "taxi_started")
        {
            _taxiStartedUtc = evt.Utc;
            _fuelAtTaxiStartKg = GetDouble(evt, "fuel_kg");
        }
        if (evt.EventType == "takeoff_roll_started")
        {
            _takeoffRollStartedUtc = evt.Utc;
        }
        if (evt.EventType == "climb_started")
        {
            _climbStartedUtc = evt.Utc;
        }
        if (evt.EventType == "enroute_started")
        {
            _enrouteStartedUtc = evt.Utc;
        }
        if (evt.EventType == "level_flight_started")
        {
            _levelFlightStartedUtc = evt.Utc;
        }
        if (evt.EventType == "step_climb_started")
        {
            _stepClimbStartedUtc = evt.Utc;
        }
        if (evt.EventType == "step_climb_completed")
        {
            _stepClimbCompletedUtc = evt.Utc;
        }
        // Unlike the other phase markers, cruise keeps its first occurrence.
        if (evt.EventType == "cruise_inferred")
        {
            _cruiseStartedUtc ??= evt.Utc;
        }
        if (evt.EventType == "descent_started")
        {
            _descentStartedUtc = evt.Utc;
        }
        if (evt.EventType == "approach_started")
        {
            _approachStartedUtc = evt.Utc;
        }
        if (evt.EventType == "landing_configured")
        {
            _landingConfiguredUtc = evt.Utc;
        }
        if (evt.EventType == "final_approach_started")
        {
            _finalApproachStartedUtc = evt.Utc;
        }
        // A go-around is recorded only once liftoff has been seen and only before the recorded
        // touchdown. Any go-around event before takeoff is ignored.
        if (evt.EventType == "go_around_detected")
        {
            var wasAirborne = _takeoffUtc is not null || _liftoffUtc is not null;
            var occurredBeforeTouchdown = _touchdownUtc is null || evt.Utc < _touchdownUtc.Value;
            if (wasAirborne && occurredBeforeTouchdown)
            {
                _goAroundStartedUtc = evt.Utc;
            }
        }
        if (evt.EventType == "taxi_in_started")
        {
            _taxiInStartedUtc = evt.Utc;
        }
        // The taxi-in and parked markers are cleared, so the next landing's markers decide how the
        // session ends and how the final fuel anchor is chosen.
        if (evt.EventType == "touch_and_go_detected")
        {
            _goAroundStartedUtc = evt.Utc;
            _taxiInStartedUtc = null;
            _parkedUtc = null;
            _fuelAtParkedKg = null;
            MarkReview("touch_and_go_or_go_around_after_touchdown_detected");
        }
        // Reverse thrust reported before this point stops counting as misuse in the summary. The
        // flag, the reasons and their review entries are all cleared. Misuse events that arrive
        // after this one set them again.
        if (evt.EventType == "rejected_takeoff_detected")
        {
            _rejectedTakeoffUtc = evt.Utc;
            _rejectedTakeoffMaxSpeedKt = GetDouble(evt, "max_speed_kt");
            // Sticky once true. A missing or false reverse_thrust_observed value cannot clear an
            // earlier observation.
            _rejectedTakeoffReverseObserved = _rejectedTakeoffReverseObserved || GetBool(evt, "reverse_thrust_observed") == true;
            _reverseThrustMisuseDetected = false;
            _reverseThrustMisuseReasons.Clear();
            RemoveReviewPrefix("reverse_thrust_misuse:");
            MarkReview("rejected_takeoff_detected");
        }
        // Liftoff sets both the liftoff and takeoff timestamps. Touchdown, go-around and gap
        // classification all test _takeoffUtc.
        if (evt.EventType == "liftoff")
        {
            _liftoffUtc = evt.Utc;
            _takeoffUtc = evt.Utc;
            _fuelAtTakeoffKg = GetDouble(evt, "fuel_kg");
            _takeoffEnvironment = FlightEnvironment.FromEvent(evt);
            _spoilersArmedAtTakeoff = GetBool(evt, "spoilers_armed");
            _speedbrakePercentAtTakeoff = GetDouble(evt, "spoilers_percent");
            _speedbrakeArmedCandidateAtTakeoff = null;
        }
        // A touchdown within 30 s of takeoff, inclusive, is rejected. For a takeoff at t, a
        // touchdown at t+20 s is ignored and one at t+31 s is accepted.
        if (evt.EventType == "touchdown")
        {
            if (_takeoffUtc is not null && evt.Utc <= _takeoffUtc.Value.AddSeconds(30))
            {
                MarkReview("ignored_invalid_touchdown_marker_before_takeoff_or_too_early");
                // This early return skips the serialization at the end of the method, so a
                // rejected touchdown is not written to events.jsonl or the protected store.
                return;
            }
            _touchdownUtc = evt.Utc;
            // Any parked marker earlier than 30 s after this touchdown is discarded, so parking
            // recorded after an earlier landing cannot stand as the end of a later one.
            if (_parkedUtc is not null && _parkedUtc.Value <= evt.Utc.AddSeconds(30))
            {
                _parkedUtc = null;
                _fuelAtParkedKg = null;
                MarkReview("discarded_pre_touchdown_parked_marker");
            }
            _touchdownVsFpm = GetDouble(evt, "touchdown_vs_fpm");
            _touchdownTransitionVsFpm = GetDouble(evt, "transition_vs_fpm");
            _touchdownRingBufferVsFpm = GetDouble(evt, "ring_buffer_vs_fpm");
            _touchdownWindowMinVsFpm = GetDouble(evt, "touchdown_window_min_vs_fpm");
            _touchdownWindowMedian3VsFpm = GetDouble(evt, "touchdown_window_median3_vs_fpm");
            _touchdownWindowSampleCount = GetInt(evt, "touchdown_window_sample_count");
            _touchdownLastAirborneVsFpm = GetDouble(evt, "touchdown_last_airborne_vs_fpm");
            _touchdownRepresentativeMedianVsFpm = GetDouble(evt, "touchdown_representative_median_vs_fpm");
            _touchdownLandingRateConfidence = GetString(evt, "touchdown_landing_rate_confidence");
            _touchdownLandingRateStandard = GetString(evt, "touchdown_landing_rate_standard");
            _touchdownVsSelectionReason = GetString(evt, "touchdown_vs_selection_reason");
            _touchdownVsDetectionMethod = GetString(evt, "touchdown_vs_detection_method");
            _touchdownVsSampleSequence = GetLong(evt, "touchdown_vs_sample_sequence");
            _msfsTouchdownNormalVelocityFpsRaw = GetDouble(evt, "msfs_touchdown_normal_velocity_fps_raw");
            _msfsTouchdownNormalVelocityFpmRaw = GetDouble(evt, "msfs_touchdown_normal_velocity_fpm_raw");
            _msfsTouchdownNormalVelocityFpmNegativeConvention = GetDouble(evt, "msfs_touchdown_normal_velocity_fpm_negative_convention");
            // Comparing with true turns a missing or non-boolean value into false.
            _msfsTouchdownNormalVelocityAvailable = GetBool(evt, "msfs_touchdown_normal_velocity_available") == true;
            // When the event carries no status of its own, a default status is chosen from the
            // availability flag.
            _msfsTouchdownNormalVelocityStatus = GetString(evt, "msfs_touchdown_normal_velocity_status") ?? (_msfsTouchdownNormalVelocityAvailable ? "diagnostic_only_available_not_used_for_pirep" : "diagnostic_only_zero_or_unavailable");
            _msfsTouchdownPitchDeg = GetDouble(evt, "msfs_touchdown_pitch_deg");
            _msfsTouchdownBankDeg = GetDouble(evt, "msfs_touchdown_bank_deg");
            _msfsTouchdownHeadingTrueDeg = GetDouble(evt, "msfs_touchdown_heading_true_deg");
            _msfsTouchdownHeadingMagDeg = GetDouble(evt, "msfs_touchdown_heading_mag_deg");
            _msfsTouchdownLatitudeDeg = GetDouble(evt, "msfs_touchdown_latitude_deg");
            _msfsTouchdownLongitudeDeg = GetDouble(evt, "msfs_touchdown_longitude_deg");
            _fuelAtTouchdownKg = GetDouble(evt, "fuel_kg");
            _landingEnvironment = FlightEnvironment.FromEvent(evt);
            _spoilersArmedAtTouchdown = GetBool(evt, "spoilers_armed");
            _speedbrakePercentAtTouchdown = GetDouble(evt, "spoilers_percent");
            _speedbrakeArmedCandidateAtTouchdown = null;
        }
        if (evt.EventType == "ground_spoilers_deployed_after_touchdown")
        {
            _groundSpoilersDeployedAfterTouchdown = true;
            _groundSpoilersDeployGroundspeedKt = GetDouble(evt, "groundspeed_kt");
        }
        // A later reverse-thrust start overwrites the earlier start time and speed, so the stop
        // event pairs with the most recent start.
        if (evt.EventType == "reverse_thrust_started" || evt.EventType == "reverse_thrust_started_during_rejected_takeoff_candidate")
        {
            _reverseThrustUsed = true;
            _reverseThrustStartUtc = evt.Utc;
            _reverseThrustStartGroundspeedKt = GetDouble(evt, "groundspeed_kt");
            if (evt.EventType == "reverse_thrust_started_during_rejected_takeoff_candidate")
            {
                _rejectedTakeoffReverseObserved = true;
            }
        }
        if (evt.EventType == "reverse_thrust_stopped")
        {
            _reverseThrustStopGroundspeedKt = GetDouble(evt, "groundspeed_kt");
            // The event's own duration is preferred. Otherwise the duration is computed from the
            // last start and clamped at 0, so a start at t and a stop at t+14.2 s gives 14.2.
            _reverseThrustDurationSeconds = GetDouble(evt, "duration_seconds") ??
                (_reverseThrustStartUtc is null ? null : Math.Max(0, (evt.Utc - _reverseThrustStartUtc.Value).TotalSeconds));
        }
        // Parking is accepted only more than 30 s after an accepted touchdown. Without a
        // touchdown, every parked event only adds a review reason.
        if (evt.EventType == "parked")
        {
            if (_touchdownUtc is not null && evt.Utc > _touchdownUtc.Value.AddSeconds(30))
            {
                _parkedUtc = evt.Utc;
                _fuelAtParkedKg = GetDouble(evt, "fuel_kg");
            }
            else
            {
                MarkReview("ignored_invalid_parked_marker_before_touchdown");
            }
        }
        // Each engine stop overwrites the value, so the field ends up holding the fuel reported by
        // the last stop event of any engine.
        if (evt.EventType == "engine_1_stopped" ||
            evt.EventType == "engine_2_stopped" ||
            evt.EventType == "engine_3_stopped" ||
            evt.EventType == "engine_4_stopped")
        {
            _fuelAtLastEngineStopKg = GetDouble(evt, "fuel_kg");
        }

        var json = JsonSerializer.Serialize(evt, _jsonOptions);
        _events.WriteLine(json);
        _protected.WriteProtectedRecord("events", json);
    }

    /// <summary>
    /// Not guarded by CanWrite. Each call overwrites capabilities.json and passes the file to the
    /// protected store.
    /// </summary>
    public void WriteCapabilities(ProviderCapabilities capabilities)
    {
        var path = Path.Combine(SessionDirectory, "capabilities.json");
        File.WriteAllText(path, JsonSerializer.Serialize(capabilities, _summaryJsonOptions));
        _protected.ProtectExistingFile(path, "capabilities");
    }

    /// <summary>
    /// The file name is resolved inside the session folder before it is handed to the protected
    /// store.
    /// </summary>
    public void ProtectExistingFile(string fileName, string category)
    {
        var path = Path.Combine(SessionDirectory, fileName);
        _protected.ProtectExistingFile(path, category);
    }

    /// <summary>
    /// A checkpoint that can be called repeatedly during recording. It flushes the buffered lines,
    /// rewrites the summary from the current aggregates and writes a seal. After a stop it only
    /// writes a new seal, and after dispose it does nothing.
    /// </summary>
    public void Flush()
    {
        if (_disposed)
        {
            return;
        }

        if (!_writersClosed)
        {
            _samples.Flush();
            _events.Flush();
        }
        if (!_recordingStopped)
        {
            WriteSummary();
        }
        _protected.WriteSeal();
    }

    /// <summary>
    /// True only while the writers are open and recording has not stopped. WriteSnapshot and
    /// WriteEvent check it first.
    /// </summary>
    private bool CanWrite => !_disposed && !_recordingStopped && !_writersClosed;

    /// <summary>
    /// Ends recording. Both stages are guarded by flags, so a second call only writes a new seal.
    /// Flushing before the summary and seal puts every counted line on disk before the seal is
    /// written.
    /// </summary>
    public void StopRecordingAndSeal()
    {
        if (_disposed)
        {
            return;
        }

        if (!_recordingStopped)
        {
            // Set before the summary is written, so later Flush calls no longer rewrite it and the
            // summary stays as it was at stop time.
            _recordingStopped = true;
            if (!_writersClosed)
            {
                _samples.Flush();
                _events.Flush();
            }
            WriteSummary();
        }

        // After this, CanWrite is false for good and later Flush calls skip the writers.
        if (!_writersClosed)
        {
            _samples.Dispose();
            _events.Dispose();
            _writersClosed = true;
        }
        _protected.WriteSeal();
    }

    /// <summary>
    /// Builds the SessionSummary from all accumulated state and writes it as indented JSON. At
    /// least one snapshot is needed. A session that received only events writes no summary.
    /// </summary>
    private void WriteSummary()
    {
        if (_firstSnapshot is null || _lastSnapshot is null)
        {
            return;
        }

        // Each anchor and its source are resolved by parallel methods with the same priority
        // order, so a value and its label always describe the same reading.
        var departureAnchor = ResolveDepartureFuelAnchor();
        var departureAnchorSource = ResolveDepartureFuelAnchorSource();
        var finalAnchor = ResolveFinalFuelAnchor();
        var finalAnchorSource = ResolveFinalFuelAnchorSource();
        // Only this call keeps the rejected value and reason for the summary. The other fuel
        // differences discard them.
        var blockFuelUsed = SafeFuelDifference(departureAnchor, finalAnchor, out var blockRejectedReason, out var blockRejectedValue);
        // The diagnostics are ordered by start time, so FirstOrDefault is the earliest gap.
        // OrderByDescending is stable, so among gaps of equal length the largest chosen is the
        // earliest.
        var timingGaps = BuildTimingGapDiagnostics();
        var firstGapForSummary = timingGaps.FirstOrDefault();
        var largestGapForSummary = timingGaps.OrderByDescending(g => g.DurationSeconds).FirstOrDefault();

        // Averages divide by sample count minus one. For example, 3 samples spanning 2.0 s give
        // 1.0 s, and a single sample gives 0. Only the 25 longest timing gaps are listed, and
        // review reasons and event types are deduplicated.
        var summary = new SessionSummary
        {
            SessionId = _sessionId,
            StartedUtc = _firstSnapshotUtc ?? _firstSnapshot.Utc,
            EndedUtc = _lastSnapshotUtc,
            ProviderName = _lastSnapshot.ProviderName,
            ProviderVersion = _lastSnapshot.ProviderVersion,
            SimulatorName = _lastSnapshot.SimulatorName,
            AircraftTitle = _lastSnapshot.AircraftTitle,
            SampleCount = _sampleCount,
            AverageIntervalSeconds = _sampleCount > 1 ? _totalIntervalSeconds / (_sampleCount - 1) : 0,
            MaxIntervalSeconds = _maxIntervalSeconds,
            GapsOver1500Ms = _gapsOver1500Ms,
            TimingGapDetected = _gapsOver1500Ms > 0,
            TimingGapPolicy = "diagnostic_only_until_repeated_or_severe",
            SimInterrupted = _simInterrupted || _simInterruptionCount > 0,
            ResumedAfterSimCrash = _resumedAfterSimCrash,
            SimInterruptionCount = _simInterruptionCount,
            FirstSimInterruptionStartUtc = _firstSimInterruptionStartUtc,
            LastSimInterruptionStartUtc = _lastSimInterruptionStartUtc,
            LastSimInterruptionEndUtc = _lastSimInterruptionEndUtc,
            SimInterruptionTotalSeconds = Math.Round(_simInterruptionTotalSeconds, 0, MidpointRounding.AwayFromZero),
            LastSimInterruptionReason = _lastSimInterruptionReason,
            FirstTimingGapStartUtc = firstGapForSummary?.StartUtc,
            FirstTimingGapEndUtc = firstGapForSummary?.EndUtc,
            LargestTimingGapStartUtc = largestGapForSummary?.StartUtc,
            LargestTimingGapEndUtc = largestGapForSummary?.EndUtc,
            LargestTimingGapFromSequence = largestGapForSummary?.FromSequence,
            LargestTimingGapToSequence = largestGapForSummary?.ToSequence,
            LargestTimingGapDuringTracking = largestGapForSummary?.DuringTracking ?? false,
            LargestTimingGapDuringAirborne = largestGapForSummary?.DuringAirborne ?? false,
            LargestTimingGapPhase = largestGapForSummary?.Phase ?? "none",
            TimingGapDiagnostics = timingGaps.OrderByDescending(g => g.DurationSeconds).Take(25).ToList(),
            MaxAltitudeAmslFt = _maxAltitudeAmslFt,
            MaxRadioAltitudeFt = _maxRadioAltitudeFt,
            MaxIasKt = _maxIasKt,
            MaxGsKt = _maxGsKt,
            MinVerticalSpeedFpm = _minVerticalSpeedFpm,
            MaxVerticalSpeedFpm = _maxVerticalSpeedFpm,
            MaxAbsBankDeg = _maxAbsBankDeg,
            MaxPitchUpDeg = _maxPitchUpDeg,
            MaxPitchDownDeg = _maxPitchDownDeg,
            BankExceedanceCount = _bankExceedanceCount,
            PitchExceedanceCount = _pitchExceedanceCount,
            VerticalSpeedExceedanceCount = _verticalSpeedExceedanceCount,
            InitialCom1ActiveFrequency = _firstSnapshot.Com1ActiveFrequency,
            InitialCom2ActiveFrequency = _firstSnapshot.Com2ActiveFrequency,
            InitialNav1ActiveFrequency = _firstSnapshot.Nav1ActiveFrequency,
            InitialNav2ActiveFrequency = _firstSnapshot.Nav2ActiveFrequency,
            InitialTransponderCode = _firstSnapshot.TransponderCode,
            StableInitialCom1ActiveFrequency = _stableInitialCockpitSnapshot?.Com1ActiveFrequency,
            StableInitialCom2ActiveFrequency = _stableInitialCockpitSnapshot?.Com2ActiveFrequency,
            StableInitialCom1StandbyFrequency = _stableInitialCockpitSnapshot?.Com1StandbyFrequency,
            StableInitialCom2StandbyFrequency = _stableInitialCockpitSnapshot?.Com2StandbyFrequency,
            StableInitialNav1ActiveFrequency = _stableInitialCockpitSnapshot?.Nav1ActiveFrequency,
            StableInitialNav2ActiveFrequency = _stableInitialCockpitSnapshot?.Nav2ActiveFrequency,
            StableInitialNav1StandbyFrequency = _stableInitialCockpitSnapshot?.Nav1StandbyFrequency,
            StableInitialNav2StandbyFrequency = _stableInitialCockpitSnapshot?.Nav2StandbyFrequency,
            StableInitialTransponderCode = _stableInitialCockpitSnapshot?.TransponderCode,
            StableInitialSeatbeltSign = _stableInitialCockpitSnapshot?.SeatbeltSign,
            StableInitialNoSmokingSign = _stableInitialCockpitSnapshot?.NoSmokingSign,
            StableInitialBeaconLight = _stableInitialCockpitSnapshot?.BeaconLight,
            StableInitialTaxiLight = _stableInitialCockpitSnapshot?.TaxiLight,
            StableInitialLandingLight = _stableInitialCockpitSnapshot?.LandingLight,
            StableInitialStrobeLight = _stableInitialCockpitSnapshot?.StrobeLight,
            StableInitialNavLight = _stableInitialCockpitSnapshot?.NavLight,
            StableInitialGearHandleDown = _stableInitialCockpitSnapshot?.GearHandleDown,
            StableInitialFlapsHandleIndex = _stableInitialCockpitSnapshot?.FlapsHandleIndex,
            StableInitialParkingBrakeSet = _stableInitialCockpitSnapshot?.ParkingBrakeSet,
            StableInitialDoorPercents = _stableInitialCockpitSnapshot is null ? [] : DoorDictionary(_stableInitialCockpitSnapshot),
            TakeoffWindDirectionDeg = _takeoffEnvironment?.WindDirectionDeg,
            TakeoffWindVelocityKt = _takeoffEnvironment?.WindVelocityKt,
            TakeoffAmbientTemperatureC = _takeoffEnvironment?.AmbientTemperatureC,
            TakeoffTotalAirTemperatureC = _takeoffEnvironment?.TotalAirTemperatureC,
            TakeoffSeaLevelPressureMb = _takeoffEnvironment?.SeaLevelPressureMb,
            TakeoffKohlsmanSettingMb = _takeoffEnvironment?.KohlsmanSettingMb,
            TakeoffSurfaceType = _takeoffEnvironment?.SurfaceType,
            TakeoffSurfaceTypeLabel = SurfaceTypeLabel(_takeoffEnvironment?.SurfaceType),
            LandingWindDirectionDeg = _landingEnvironment?.WindDirectionDeg,
            LandingWindVelocityKt = _landingEnvironment?.WindVelocityKt,
            LandingAmbientTemperatureC = _landingEnvironment?.AmbientTemperatureC,
            LandingTotalAirTemperatureC = _landingEnvironment?.TotalAirTemperatureC,
            LandingSeaLevelPressureMb = _landingEnvironment?.SeaLevelPressureMb,
            LandingKohlsmanSettingMb = _landingEnvironment?.KohlsmanSettingMb,
            LandingSurfaceType = _landingEnvironment?.SurfaceType,
            LandingSurfaceTypeLabel = SurfaceTypeLabel(_landingEnvironment?.SurfaceType),
            SpoilersArmedAtTakeoff = _spoilersArmedAtTakeoff,
            SpoilersArmedAtTouchdown = _spoilersArmedAtTouchdown,
            GroundSpoilersDeployedAfterTouchdown = _groundSpoilersDeployedAfterTouchdown,
            GroundSpoilersDeployGroundspeedKt = _groundSpoilersDeployGroundspeedKt,
            ReverseThrustUsed = _reverseThrustUsed,
            ReverseThrustStartGroundspeedKt = _reverseThrustStartGroundspeedKt,
            ReverseThrustStopGroundspeedKt = _reverseThrustStopGroundspeedKt,
            ReverseThrustDurationSeconds = _reverseThrustDurationSeconds,
            MaxSpeedbrakePercent = _maxSpeedbrakePercent,
            SpeedbrakePercentAtTakeoff = _speedbrakePercentAtTakeoff,
            SpeedbrakePercentAtTouchdown = _speedbrakePercentAtTouchdown,
            SpeedbrakeArmedCandidateAtTakeoff = _speedbrakeArmedCandidateAtTakeoff,
            SpeedbrakeArmedCandidateAtTouchdown = _speedbrakeArmedCandidateAtTouchdown,
            SpoilersArmedReliable = false,
            SpoilersArmedDetectionMode = "not_detected_current_provider_speedbrake_axis_tracks_deployment_only",
            SpeedbrakeAxisTracksDeploymentOnly = true,
            InitialDoorPercents = DoorDictionary(_firstSnapshot),
            FinalDoorPercents = DoorDictionary(_lastSnapshot),
            MaxDoorPercents = MaxDoorDictionary(),
            DoorEventsObserved = _doorEventsObserved.OrderBy(x => x).ToList(),
            DoorLabelMap = "unknown_fenix_pending_mapping",
            ReverseThrustMisuseDetected = _reverseThrustMisuseDetected,
            ReverseThrustMisuseReasons = _reverseThrustMisuseReasons.Distinct().ToList(),
            SessionValidForPirep = _sessionValidForPirep,
            RequiresReview = _requiresReview,
            InvalidReason = _invalidReason,
            ResetSuspected = _resetSuspected,
            ResetReason = _resetReason,
            ReviewReasons = _reviewReasons.Distinct().ToList(),
            TrackingStartedUtc = _trackingStartedUtc,
            TrackingStartMode = _trackingStartMode,
            TrackingStartReason = _trackingStartReason,
            SessionStartFuelKg = _firstSnapshot.FuelTotalKg,
            SessionEndFuelKg = _lastSnapshot.FuelTotalKg,
            SessionFuelDeltaKg = _lastSnapshot.FuelTotalKg - _firstSnapshot.FuelTotalKg,
            FuelStartKg = _firstSnapshot.FuelTotalKg,
            FuelEndKg = _lastSnapshot.FuelTotalKg,
            FuelDeltaKg = _lastSnapshot.FuelTotalKg - _firstSnapshot.FuelTotalKg,
            FuelAtTrackingStartKg = _fuelAtTrackingStartKg,
            MaxPreEngineFuelKg = _preEngineFuelKg,
            MaxPreEngineFuelUtc = _preEngineFuelUtc,
            MaxPreEngineFuelSequence = _preEngineFuelSequence,
            DepartureFuelAnchorKg = departureAnchor,
            DepartureFuelAnchorUtc = _departureFuelAnchorUtc,
            DepartureFuelAnchorSource = departureAnchorSource,
            FinalFuelAnchorKg = finalAnchor,
            FinalFuelAnchorSource = finalAnchorSource,
            FuelUsedRejectedKg = blockRejectedValue,
            FuelUsedRejectedReason = blockRejectedReason,
            FuelAtTaxiStartKg = _fuelAtTaxiStartKg,
            FuelAtTakeoffKg = _fuelAtTakeoffKg,
            FuelAtTouchdownKg = _fuelAtTouchdownKg,
            FuelAtParkedKg = _fuelAtParkedKg,
            FuelAtLastEngineStopKg = _fuelAtLastEngineStopKg,
            TrackingFuelUsedKg = SafeFuelDifference(_fuelAtTrackingStartKg, finalAnchor, out _),
            BlockFuelUsedKg = blockFuelUsed,
            AirborneFuelUsedKg = SafeFuelDifference(_fuelAtTakeoffKg, _fuelAtTouchdownKg, out _),
            BlueSkyComparableFuelUsedKg = blockFuelUsed,
            BlueSkyComparableFuelUsedSource = departureAnchorSource,
            PushbackStartedUtc = _pushbackStartedUtc,
            PushbackCompletedUtc = _pushbackCompletedUtc,
            TaxiStartedUtc = _taxiStartedUtc,
            TakeoffRollStartedUtc = _takeoffRollStartedUtc,
            LiftoffUtc = _liftoffUtc,
            TakeoffUtc = _takeoffUtc,
            ClimbStartedUtc = _climbStartedUtc,
            EnrouteStartedUtc = _enrouteStartedUtc,
            LevelFlightStartedUtc = _levelFlightStartedUtc,
            StepClimbStartedUtc = _stepClimbStartedUtc,
            StepClimbCompletedUtc = _stepClimbCompletedUtc,
            CruiseStartedUtc = _cruiseStartedUtc,
            DescentStartedUtc = _descentStartedUtc,
            ApproachStartedUtc = _approachStartedUtc,
            LandingConfiguredUtc = _landingConfiguredUtc,
            FinalApproachStartedUtc = _finalApproachStartedUtc,
            GoAroundStartedUtc = _goAroundStartedUtc,
            RejectedTakeoffUtc = _rejectedTakeoffUtc,
            RejectedTakeoffMaxSpeedKt = _rejectedTakeoffMaxSpeedKt,
            RejectedTakeoffReverseObserved = _rejectedTakeoffReverseObserved,
            TouchdownUtc = _touchdownUtc,
            TaxiInStartedUtc = _taxiInStartedUtc,
            ParkedUtc = _parkedUtc,
            RecordingStoppedUtc = _lastSnapshotUtc,
            TouchdownVsFpm = _touchdownVsFpm,
            TouchdownTransitionVsFpm = _touchdownTransitionVsFpm,
            TouchdownRingBufferVsFpm = _touchdownRingBufferVsFpm,
            TouchdownWindowMinVsFpm = _touchdownWindowMinVsFpm,
            TouchdownWindowMedian3VsFpm = _touchdownWindowMedian3VsFpm,
            TouchdownWindowSampleCount = _touchdownWindowSampleCount,
            TouchdownLastAirborneVsFpm = _touchdownLastAirborneVsFpm,
            TouchdownRepresentativeMedianVsFpm = _touchdownRepresentativeMedianVsFpm,
            TouchdownLandingRateConfidence = _touchdownLandingRateConfidence,
            TouchdownLandingRateStandard = _touchdownLandingRateStandard,
            TouchdownVsSelectionReason = _touchdownVsSelectionReason,
            TouchdownVsDetectionMethod = _touchdownVsDetectionMethod,
            TouchdownVsSampleSequence = _touchdownVsSampleSequence,
            MsfsTouchdownNormalVelocityFpsRaw = _msfsTouchdownNormalVelocityFpsRaw,
            MsfsTouchdownNormalVelocityFpmRaw = _msfsTouchdownNormalVelocityFpmRaw,
            MsfsTouchdownNormalVelocityFpmNegativeConvention = _msfsTouchdownNormalVelocityFpmNegativeConvention,
            MsfsTouchdownNormalVelocityAvailable = _msfsTouchdownNormalVelocityAvailable,
            MsfsTouchdownNormalVelocityStatus = _msfsTouchdownNormalVelocityStatus,
            MsfsTouchdownPitchDeg = _msfsTouchdownPitchDeg,
            MsfsTouchdownBankDeg = _msfsTouchdownBankDeg,
            MsfsTouchdownHeadingTrueDeg = _msfsTouchdownHeadingTrueDeg,
            MsfsTouchdownHeadingMagDeg = _msfsTouchdownHeadingMagDeg,
            MsfsTouchdownLatitudeDeg = _msfsTouchdownLatitudeDeg,
            MsfsTouchdownLongitudeDeg = _msfsTouchdownLongitudeDeg,
            EventTypes = _eventTypes.Distinct().ToList()
        };

        // summary.json is fully rewritten on every call, so it always reflects the latest Flush or
        // the stop.
        var path = Path.Combine(SessionDirectory, "summary.json");
        File.WriteAllText(path, JsonSerializer.Serialize(summary, _summaryJsonOptions));
        _protected.ProtectExistingFile(path, "summary");
    }

    /// <summary>
    /// Rebuilds a SimSnapshot from an event's key-value data. Missing keys give 0 or false, except
    /// sim rate, which defaults to 1. The sequence falls back to the event's own Sequence. Flaps
    /// are rounded to the nearest whole index.
    /// </summary>
    private static SimSnapshot SnapshotFromEventData(FlightEvent evt)
    {
        return new SimSnapshot
        {
            Sequence = (long)(GetDouble(evt, "sequence") ?? evt.Sequence),
            Utc = evt.Utc,
            OnGround = GetBool(evt, "on_ground") ?? false,
            IndicatedAirspeedKt = GetDouble(evt, "ias_kt") ?? 0,
            TrueAirspeedKt = GetDouble(evt, "tas_kt") ?? 0,
            GroundSpeedKt = GetDouble(evt, "groundspeed_kt") ?? 0,
            VerticalSpeedFpm = GetDouble(evt, "vertical_speed_fpm") ?? 0,
            AltitudeAmslFt = GetDouble(evt, "altitude_amsl_ft") ?? 0,
            RadioAltitudeFt = GetDouble(evt, "radio_altitude_ft") ?? 0,
            HeadingMagDeg = GetDouble(evt, "heading_deg") ?? 0,
            PitchDeg = GetDouble(evt, "pitch_deg") ?? 0,
            BankDeg = GetDouble(evt, "bank_deg") ?? 0,
            GearHandleDown = GetBool(evt, "gear_down") ?? false,
            FlapsHandleIndex = (int)Math.Round(GetDouble(evt, "flaps") ?? 0),
            ParkingBrakeSet = GetBool(evt, "parking_brake") ?? false,
            SpoilersPercent = GetDouble(evt, "spoilers_percent") ?? 0,
            SpoilersArmed = GetBool(evt, "spoilers_armed") ?? false,
            FuelTotalKg = GetDouble(evt, "fuel_kg") ?? 0,
            SeatbeltSign = GetBool(evt, "seatbelt_sign") ?? false,
            NoSmokingSign = GetBool(evt, "no_smoking_sign") ?? false,
            Com1ActiveFrequency = GetDouble(evt, "com1_active_frequency") ?? 0,
            Com2ActiveFrequency = GetDouble(evt, "com2_active_frequency") ?? 0,
            Com1StandbyFrequency = GetDouble(evt, "com1_standby_frequency") ?? 0,
            Com2StandbyFrequency = GetDouble(evt, "com2_standby_frequency") ?? 0,
            Nav1ActiveFrequency = GetDouble(evt, "nav1_active_frequency") ?? 0,
            Nav2ActiveFrequency = GetDouble(evt, "nav2_active_frequency") ?? 0,
            Nav1StandbyFrequency = GetDouble(evt, "nav1_standby_frequency") ?? 0,
            Nav2StandbyFrequency = GetDouble(evt, "nav2_standby_frequency") ?? 0,
            TransponderCode = GetDouble(evt, "transponder_code") ?? 0,
            Door0Percent = GetDouble(evt, "door_0_percent") ?? 0,
            Door1Percent = GetDouble(evt, "door_1_percent") ?? 0,
            Door2Percent = GetDouble(evt, "door_2_percent") ?? 0,
            Door3Percent = GetDouble(evt, "door_3_percent") ?? 0,
            Door4Percent = GetDouble(evt, "door_4_percent") ?? 0,
            Door5Percent = GetDouble(evt, "door_5_percent") ?? 0,
            Door6Percent = GetDouble(evt, "door_6_percent") ?? 0,
            Door7Percent = GetDouble(evt, "door_7_percent") ?? 0,
            Door8Percent = GetDouble(evt, "door_8_percent") ?? 0,
            Door9Percent = GetDouble(evt, "door_9_percent") ?? 0,
            BeaconLight = GetBool(evt, "beacon_light") ?? false,
            TaxiLight = GetBool(evt, "taxi_light") ?? false,
            LandingLight = GetBool(evt, "landing_light") ?? false,
            StrobeLight = GetBool(evt, "strobe_light") ?? false,
            NavLight = GetBool(evt, "nav_light") ?? false,
            SimRate = GetDouble(evt, "sim_rate") ?? 1,
            SlewActive = GetBool(evt, "slew_active") ?? false,
            CrashDetected = GetBool(evt, "crash_detected") ?? false,
            PlaneTouchdownNormalVelocityFps = GetDouble(evt, "msfs_touchdown_normal_velocity_fps_raw") ?? 0,
            PlaneTouchdownPitchDeg = GetDouble(evt, "msfs_touchdown_pitch_deg") ?? 0,
            PlaneTouchdownBankDeg = GetDouble(evt, "msfs_touchdown_bank_deg") ?? 0,
            PlaneTouchdownHeadingTrueDeg = GetDouble(evt, "msfs_touchdown_heading_true_deg") ?? 0,
            PlaneTouchdownHeadingMagDeg = GetDouble(evt, "msfs_touchdown_heading_mag_deg") ?? 0,
            PlaneTouchdownLatitudeDeg = GetDouble(evt, "msfs_touchdown_latitude_deg") ?? 0,
            PlaneTouchdownLongitudeDeg = GetDouble(evt, "msfs_touchdown_longitude_deg") ?? 0
        };
    }

    /// <summary>
    /// Door values in index order 0 to 9. _maxDoorPercents and the door dictionaries depend on this
    /// order.
    /// </summary>
    private static double[] DoorPercents(SimSnapshot s) =>
    [
        s.Door0Percent, s.Door1Percent, s.Door2Percent, s.Door3Percent, s.Door4Percent,
        s.Door5Percent, s.Door6Percent, s.Door7Percent, s.Door8Percent, s.Door9Percent
    ];

    /// <summary>
    /// Produces keys "door_0" to "door_9" mapped to the snapshot's door values.
    /// </summary>
    private static Dictionary<string, double> DoorDictionary(SimSnapshot s)
    {
        var values = DoorPercents(s);
        var dict = new Dictionary<string, double>();
        for (var i = 0; i < values.Length; i++)
        {
            dict["door_" + i] = values[i];
        }
        return dict;
    }

    /// <summary>
    /// Same key scheme as DoorDictionary, but filled from the per-door maxima gathered in
    /// WriteSnapshot.
    /// </summary>
    private Dictionary<string, double> MaxDoorDictionary()
    {
        var dict = new Dictionary<string, double>();
        for (var i = 0; i < _maxDoorPercents.Length; i++)
        {
            dict["door_" + i] = _maxDoorPercents[i];
        }
        return dict;
    }

    /// <summary>
    /// Turns the raw gaps into diagnostics using the phase timestamps known at summary time, so a
    /// gap's labels can change between Flush calls as more events arrive.
    /// </summary>
    private List<TimingGapDiagnostic> BuildTimingGapDiagnostics()
    {
        return _timingGaps
            .Select(g => new TimingGapDiagnostic
            {
                StartUtc = g.StartUtc,
                EndUtc = g.EndUtc,
                DurationSeconds = g.DurationSeconds,
                FromSequence = g.FromSequence,
                ToSequence = g.ToSequence,
                DuringTracking = _trackingStartedUtc is not null && g.EndUtc >= _trackingStartedUtc.Value,
                DuringAirborne = _takeoffUtc is not null && g.EndUtc >= _takeoffUtc.Value && (_touchdownUtc is null || g.StartUtc <= _touchdownUtc.Value),
                Phase = ClassifyGapPhase(g),
                FromOnGround = g.FromOnGround,
                ToOnGround = g.ToOnGround,
                FromAltitudeAmslFt = g.FromAltitudeAmslFt,
                ToAltitudeAmslFt = g.ToAltitudeAmslFt,
                FromGroundSpeedKt = g.FromGroundSpeedKt,
                ToGroundSpeedKt = g.ToGroundSpeedKt
            })
            .OrderBy(g => g.StartUtc)
            .ToList();
    }

    /// <summary>
    /// Checks the latest phases first and returns the first match. For example, with descent
    /// starting at T and no approach yet, a gap ending at T+5 s is "descent". Parked uses the gap's
    /// start time, a touchdown window is a gap that straddles touchdown, and the other phases test
    /// the gap's end.
    /// </summary>
    private string ClassifyGapPhase(RawTimingGap g)
    {
        if (_trackingStartedUtc is null || g.EndUtc < _trackingStartedUtc.Value)
        {
            return "pre_tracking";
        }
        if (_parkedUtc is not null && g.StartUtc >= _parkedUtc.Value)
        {
            return "parked_or_shutdown";
        }
        if (_taxiInStartedUtc is not null && g.EndUtc >= _taxiInStartedUtc.Value)
        {
            return "taxi_in";
        }
        if (_touchdownUtc is not null && g.StartUtc <= _touchdownUtc.Value && g.EndUtc >= _touchdownUtc.Value)
        {
            return "touchdown_window";
        }
        if (_touchdownUtc is not null && g.EndUtc >= _touchdownUtc.Value)
        {
            return "landing_roll";
        }
        if (_finalApproachStartedUtc is not null && g.EndUtc >= _finalApproachStartedUtc.Value)
        {
            return "final_approach";
        }
        if (_approachStartedUtc is not null && g.EndUtc >= _approachStartedUtc.Value)
        {
            return "approach";
        }
        if (_descentStartedUtc is not null && g.EndUtc >= _descentStartedUtc.Value)
        {
            return "descent";
        }
        if (_cruiseStartedUtc is not null && g.EndUtc >= _cruiseStartedUtc.Value)
        {
            return "cruise";
        }
        if (_climbStartedUtc is not null && g.EndUtc >= _climbStartedUtc.Value)
        {
            return "climb";
        }
        if (_takeoffRollStartedUtc is not null && g.EndUtc >= _takeoffRollStartedUtc.Value)
        {
            return "takeoff_roll";
        }
        if (_taxiStartedUtc is not null && g.EndUtc >= _taxiStartedUtc.Value)
        {
            return "taxi_out";
        }
        if (_pushbackStartedUtc is not null && g.EndUtc >= _pushbackStartedUtc.Value)
        {
            return "pushback";
        }
        return "preflight";
    }

    /// <summary>
    /// Fallback order for the departure fuel: the locked engine-start anchor first, then taxi-start
    /// fuel, takeoff fuel, and finally the last pre-engine reading.
    /// </summary>
    private double? ResolveDepartureFuelAnchor()
    {
        if (_departureFuelAnchorKg.HasValue)
        {
            return _departureFuelAnchorKg.Value;
        }
        if (_fuelAtTaxiStartKg.HasValue)
        {
            return _fuelAtTaxiStartKg.Value;
        }
        if (_fuelAtTakeoffKg.HasValue)
        {
            return _fuelAtTakeoffKg.Value;
        }
        if (_preEngineFuelKg.HasValue)
        {
            return _preEngineFuelKg.Value;
        }
        return null;
    }

    /// <summary>
    /// Must list its cases in the same order as ResolveDepartureFuelAnchor, or the reported source
    /// will not match the value.
    /// </summary>
    private string ResolveDepartureFuelAnchorSource()
    {
        if (_departureFuelAnchorKg.HasValue)
        {
            return _departureFuelAnchorSource;
        }
        if (_fuelAtTaxiStartKg.HasValue)
        {
            return "taxi_start_fallback";
        }
        if (_fuelAtTakeoffKg.HasValue)
        {
            return "takeoff_fallback";
        }
        if (_preEngineFuelKg.HasValue)
        {
            return "pre_engine_total_fuel_fallback";
        }
        return "not_available";
    }

    /// <summary>
    /// Fallback order for the final fuel: parked fuel first, then fuel at the last engine stop,
    /// then the last sample. An invalid last-sample reading gives null.
    /// </summary>
    private double? ResolveFinalFuelAnchor()
    {
        if (_fuelAtParkedKg.HasValue)
        {
            return _fuelAtParkedKg.Value;
        }
        if (_fuelAtLastEngineStopKg.HasValue)
        {
            return _fuelAtLastEngineStopKg.Value;
        }
        if (_lastSnapshot is not null)
        {
            return NormaliseFuelCandidate(_lastSnapshot.FuelTotalKg);
        }
        return null;
    }

    /// <summary>
    /// Mirrors ResolveFinalFuelAnchor case by case. "last_sample" is reported only when that
    /// reading passes NormaliseFuelCandidate.
    /// </summary>
    private string ResolveFinalFuelAnchorSource()
    {
        if (_fuelAtParkedKg.HasValue)
        {
            return "parked";
        }
        if (_fuelAtLastEngineStopKg.HasValue)
        {
            return "last_engine_stop";
        }
        if (_lastSnapshot is not null && NormaliseFuelCandidate(_lastSnapshot.FuelTotalKg) is not null)
        {
            return "last_sample";
        }
        return "not_available";
    }

    /// <summary>
    /// Convenience overload for callers that do not need the rejected raw value.
    /// </summary>
    private static double? SafeFuelDifference(double? start, double? end, out string? rejectedReason)
    {
        return SafeFuelDifference(start, end, out rejectedReason, out _);
    }

    /// <summary>
    /// Works out fuel burned as start minus end and screens the result. For example, with a start
    /// of 5000 kg, an end of 1200 kg gives 3800, an end of 5030 kg gives 0, and an end of 5060 kg
    /// gives null with "final_fuel_exceeds_departure_anchor". The rejected value holds the raw
    /// difference whenever both ends exist, even if the result is accepted.
    /// </summary>
    private static double? SafeFuelDifference(double? start, double? end, out string? rejectedReason, out double? rejectedValue)
    {
        rejectedReason = null;
        rejectedValue = null;
        if (start is null || end is null)
        {
            rejectedReason = "fuel_anchor_missing";
            return null;
        }

        var raw = start.Value - end.Value;
        rejectedValue = raw;
        if (double.IsNaN(raw) || double.IsInfinity(raw))
        {
            rejectedReason = "fuel_burn_not_numeric";
            return null;
        }
        // A gain of more than 50 kg is rejected. Smaller gains are treated as measurement noise
        // and reported as zero burn.
        if (raw < -50)
        {
            rejectedReason = "final_fuel_exceeds_departure_anchor";
            return null;
        }
        if (raw < 0)
        {
            return 0;
        }

        // The burn can exceed start + 50 only when the end reading is below -50 kg.
        if (raw > start.Value + 50)
        {
            rejectedReason = "fuel_burn_exceeds_departure_anchor";
            return null;
        }

        if (raw > 100000)
        {
            rejectedReason = "fuel_burn_implausibly_high";
            return null;
        }

        return raw;
    }

    /// <summary>
    /// Plain subtraction with no screening. The result is null if either side is missing.
    /// </summary>
    private static double? Difference(double? start, double? end)
    {
        if (start is null || end is null)
        {
            return null;
        }

        return start.Value - end.Value;
    }

    /// <summary>
    /// Numeric types are widened directly. Anything else is parsed as text with a dot decimal
    /// whatever the machine's culture, and unparseable text gives null.
    /// </summary>
    private static double? GetDouble(FlightEvent evt, string key)
    {
        // A missing key and a null value both give null.
        if (!evt.Data.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }
        if (value is double d)
        {
            return d;
        }
        if (value is float f)
        {
            return f;
        }
        if (value is int i)
        {
            return i;
        }
        if (value is long l)
        {
            return l;
        }
        // For example, the text "12.5" gives 12.5 in any culture, while "12,5" gives null.
        return double.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Values outside the int range are clamped rather than wrapped, so 3e9 becomes int.MaxValue.
    /// </summary>
    private static int? GetInt(FlightEvent evt, string key)
    {
        var value = GetLong(evt, key);
        return value is null
            ? null
            : value.Value > int.MaxValue
                ? int.MaxValue
                : value.Value < int.MinValue
                    ? int.MinValue
                    : (int)value.Value;
    }

    private static long? GetLong(FlightEvent evt, string key)
    {
        var value = GetDouble(evt, key);
        // Math.Round with no mode rounds a half to the nearest even number, so 2.5 gives 2 and 3.5
        // gives 4.
        return value is null ? null : (long)Math.Round(value.Value);
    }

    private static string? GetString(FlightEvent evt, string key)
    {
        // Uses the current culture, unlike GetDouble, so a number stored under a string key is
        // rendered with the machine's culture settings.
        return evt.Data.TryGetValue(key, out var value) && value is not null
            ? Convert.ToString(value)
            : null;
    }

    /// <summary>
    /// Accepts several representations of a flag. Non-zero int or long values are true. A double
    /// counts as true only when its magnitude is above 0.5, so 0.4 is false and -1 is true. Text
    /// must be "true" or "false" in any case, so the string "1" or a float value gives null.
    /// </summary>
    private static bool? GetBool(FlightEvent evt, string key)
    {
        if (!evt.Data.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }

        if (value is bool b)
        {
            return b;
        }
        if (value is int i)
        {
            return i != 0;
        }
        if (value is long l)
        {
            return l != 0;
        }
        if (value is double d)
        {
            return Math.Abs(d) > 0.5;
        }

        return bool.TryParse(Convert.ToString(value), out var parsed) ? parsed : null;
    }

    /// <summary>
    /// The surface code is rounded before lookup, so 3.6 reads as 4, "Asphalt". A code outside 0 to
    /// 24 gives "Unknown (n)".
    /// </summary>
    private static string? SurfaceTypeLabel(double? surfaceType)
    {
        if (surfaceType is null)
        {
            return null;
        }

        var value = (int)Math.Round(surfaceType.Value);
        return value switch
        {
            0 => "Concrete",
            1 => "Grass",
            2 => "Water",
            3 => "Grass bumpy",
            4 => "Asphalt",
            5 => "Short grass",
            6 => "Long grass",
            7 => "Hard turf",
            8 => "Snow",
            9 => "Ice",
            10 => "Urban",
            11 => "Forest",
            12 => "Dirt",
            13 => "Coral",
            14 => "Gravel",
            15 => "Oil treated",
            16 => "Steel mats",
            17 => "Bituminous",
            18 => "Brick",
            19 => "Macadam",
            20 => "Planks",
            21 => "Sand",
            22 => "Shale",
            23 => "Tarmac",
            24 => "Wright flyer track",
            _ => "Unknown (" + surfaceType.Value.ToString("0") + ")"
        };
    }

    /// <summary>
    /// Invalidates the session and flags it for review. Only the first invalid reason is kept,
    /// while every review reason is added.
    /// </summary>
    private void MarkInvalid(string invalidReason, string reviewReason)
    {
        _sessionValidForPirep = false;
        _requiresReview = true;
        _invalidReason ??= invalidReason;
        MarkReview(reviewReason);
    }

    /// <summary>
    /// Duplicate reasons are dropped by exact, case-sensitive string equality, so the list keeps
    /// the order in which reasons first appeared.
    /// </summary>
    private void MarkReview(string reason)
    {
        _requiresReview = true;
        if (!_reviewReasons.Contains(reason))
        {
            _reviewReasons.Add(reason);
        }
    }

    /// <summary>
    /// Removal ignores case, unlike the duplicate check in MarkReview.
    /// </summary>
    private void RemoveReviewPrefix(string prefix)
    {
        _reviewReasons.RemoveAll(r => r.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Can be called more than once. It stops and seals first, so the final summary and seal are
    /// written while the protected store is still open. The store is disposed next, and _disposed
    /// is set last.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        StopRecordingAndSeal();
        _protected.Dispose();
        _disposed = true;
    }
}
