using System.Globalization;
using JetTrack.Models;

namespace JetTrack;

// Simulator connection and polling, tracking start (button and safety net), stop and seal, and
// simulator interruptions during a tracked flight.
public sealed partial class ProbeForm
{
    private const double ConnectRetrySeconds = 5.0;
    // Ground speed that counts as the aircraft moving by itself; slower creeping and tug pushes
    // stay below it.
    private const double SafetyNetMovementSpeedKt = 5.0;
    private const double EngineStartBlockedMessageSeconds = 60.0;
    private const double ResumePromptDeferSeconds = 60.0;

    private bool _pollInProgress;
    private string _capabilitiesSessionId = "";
    // The safety net may only start a flight whose engines it has seen stopped first.
    private bool _enginesOffSeenBeforeTracking;
    private DateTime? _simInterruptionStartedUtc;
    private int _simInterruptionCount;

    /// <summary>
    /// Runs every second: connects when disconnected (at most every ConnectRetrySeconds), writes
    /// the provider's capabilities once per session, then asks for one sample. The sample itself
    /// arrives later through SnapshotReceived.
    /// </summary>
    private async Task PollOrConnectAsync()
    {
        if (_cts.IsCancellationRequested || _pollInProgress) return;

        _pollInProgress = true;
        try
        {
            if (!_provider.IsConnected)
            {
                if (DateTime.UtcNow < _nextConnectAttemptUtc) return;
                _nextConnectAttemptUtc = DateTime.UtcNow.AddSeconds(ConnectRetrySeconds);

                try
                {
                    await _provider.ConnectAsync(_cts.Token);
                }
                catch (Exception ex)
                {
                    _lastStatus = "Simulator not connected";
                    _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss") + " Simulator not found - retrying every "
                        + ConnectRetrySeconds.ToString("0", CultureInfo.InvariantCulture) + " s (" + ex.GetType().Name + ")";
                    RenderWaitingStatus();
                    return;
                }

                _lastStatus = "Simulator connected";
                RenderWaitingStatus();
            }

            // Written once per recorder, so a new session after a filed PIREP gets its own copy.
            if (_capabilitiesSessionId != _recorder.SessionId)
            {
                var capabilities = await _provider.GetCapabilitiesAsync(_cts.Token);
                _recorder.WriteCapabilities(capabilities);
                _capabilitiesSessionId = _recorder.SessionId;
            }

            await _provider.RequestSnapshotAsync(_cts.Token);
        }
        catch (Exception ex)
        {
            // A failed request has already disconnected the provider and raised ConnectionLost;
            // the next tick reconnects.
            _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss") + " Simulator poll failed: " + ex.GetType().Name + " - " + ex.Message;
            RenderWaitingStatus();
        }
        finally
        {
            _pollInProgress = false;
        }
    }

    /// <summary>
    /// A sample is usable once the aircraft is loaded and placed: a title, and a finite position
    /// inside the globe that is not 0,0 (what the simulator reports while loading).
    /// </summary>
    private bool IsSimulatorDataStable(SimSnapshot snapshot)
    {
        if (snapshot is null) return false;
        if (string.IsNullOrWhiteSpace(snapshot.AircraftTitle)) return false;

        double lat = snapshot.LatitudeDeg;
        double lon = snapshot.LongitudeDeg;
        if (double.IsNaN(lat) || double.IsInfinity(lat) || double.IsNaN(lon) || double.IsInfinity(lon)) return false;
        if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180) return false;
        if (Math.Abs(lat) < 0.000001 && Math.Abs(lon) < 0.000001) return false;

        double alt = snapshot.AltitudeAmslFt;
        return !double.IsNaN(alt) && !double.IsInfinity(alt);
    }

    private bool IsSessionRouteFlightLevelLocked() => _sessionRouteFlightLevelLocked;

    /// <summary>
    /// Starts tracking by itself when a loaded flight's aircraft moves under engine power. When
    /// the engines were already running the first time they were seen, it does not start and says
    /// so; Start Tracking is then the only way in.
    /// </summary>
    private void TryStartTrackingSafetyNet(SimSnapshot snapshot)
    {
        if (_detector.IsTrackingStarted || _trackingStoppedAndSealed) return;

        bool anyEngineRunning = snapshot.Engine1Running || snapshot.Engine2Running || snapshot.Engine3Running || snapshot.Engine4Running;
        if (!anyEngineRunning)
        {
            _enginesOffSeenBeforeTracking = true;
            _engineStartBlockedAutoTracking = false;
            return;
        }

        if (_velratecFlightNum.Length == 0) return;

        if (!_enginesOffSeenBeforeTracking)
        {
            _engineStartBlockedAutoTracking = true;
            var now = DateTime.UtcNow;
            if ((now - _lastEngineStartBlockedMessageUtc).TotalSeconds >= EngineStartBlockedMessageSeconds)
            {
                _lastEngineStartBlockedMessageUtc = now;
                BeginInvoke(new Action(() =>
                {
                    _loginStatusLabel.Text = "Engines were already running - auto-start is off; press Start Tracking to record this flight";
                }));
            }
            return;
        }

        if (snapshot.GroundSpeedKt < SafetyNetMovementSpeedKt) return;

        var events = _detector.StartTrackingSafetyNet(snapshot, "engine_powered_movement");
        _autoStartedAfterEngineMovement = true;
        BeginTrackingSession(snapshot, events);

        BeginInvoke(new Action(() =>
        {
            _loginStatusLabel.Text = "Tracking auto-started: aircraft moving under engine power";
            ApplyFlightFieldLockState();
            UpdateTrackingStrip();
            RenderCurrentStatus();
            _ = AutoSyncSayIntentionsOnTrackingStartAsync("safety-net auto start");
        }));
    }

    /// <summary>
    /// The action button: asks for a flight when none is loaded, starts tracking a loaded flight
    /// on the last stable sample, and stops and seals a running one.
    /// </summary>
    private async Task HandleTrackingButtonClickAsync()
    {
        if (_detector.IsTrackingStarted && !_trackingStoppedAndSealed)
        {
            StopTrackingAndSeal(writeStopEvent: true);
            return;
        }

        if (_velratecFlightNum.Length == 0)
        {
            _loginStatusLabel.Text = "Select a booked flight and press Fly This before starting tracking";
            if (_flightCombo.Enabled) _flightCombo.Focus();
            RenderCurrentStatus();
            return;
        }

        var snapshot = _lastSnapshot;
        if (snapshot is null)
        {
            _loginStatusLabel.Text = "No stable simulator data yet - load the aircraft in the simulator, then press Start Tracking";
            RenderCurrentStatus();
            return;
        }

        var events = _detector.StartTrackingManual(snapshot);
        _autoStartedAfterEngineMovement = false;
        BeginTrackingSession(snapshot, events);

        _loginStatusLabel.Text = "Tracking started - " + _velratecFlightCode + _velratecFlightNum;
        ApplyFlightFieldLockState();
        UpdateTrackingStrip();
        RenderCurrentStatus();
        await AutoSyncSayIntentionsOnTrackingStartAsync("Start Tracking");
    }

    /// <summary>
    /// What both starts share: the route and flight level in force now are locked for the session
    /// (taken before the lock is set), the start time is kept, and the start events are recorded.
    /// </summary>
    private void BeginTrackingSession(SimSnapshot snapshot, IReadOnlyList<FlightEvent> events)
    {
        _lockedSessionRoute = EffectiveRoute();
        _lockedSessionCruiseAltitudeFt = EffectiveCruiseAltitudeFt();
        _sessionRouteFlightLevelLocked = true;
        _detector.PlannedCruiseAltitudeFt = _lockedSessionCruiseAltitudeFt;

        _activeTrackingStartedUtc = snapshot.Utc;
        _engineStartBlockedAutoTracking = false;
        _enginesOffSeenBeforeTracking = false;

        foreach (var evt in events)
        {
            _recorder.WriteEvent(evt);
            ApplyTransientVisualState(evt);
        }
        _recorder.Flush();
    }

    /// <summary>
    /// Seals the recorder (summary and seal written, nothing more recorded). Only a flight that was
    /// tracked becomes sealed, which is what unlocks filing. writeStopEvent is false when the
    /// window closes or an interrupted flight is ended, so those are not logged as a pilot stop.
    /// </summary>
    private void StopTrackingAndSeal(bool writeStopEvent)
    {
        if (_trackingStoppedAndSealed) return;

        bool wasTracking = _detector.IsTrackingStarted;
        if (wasTracking)
        {
            // Stopped while the simulator is away: the interruption ends with the flight.
            if (_simInterruptedDuringActiveFlight)
                EndInterruptedFlight(null, "tracking_stopped_while_simulator_disconnected");

            if (writeStopEvent)
            {
                var s = _lastSnapshot;
                var data = new Dictionary<string, object?>
                {
                    ["mode"] = "manual",
                    ["reason"] = "pilot_button"
                };
                AddInterruptionTelemetry(data, "last_valid", s);
                _recorder.WriteEvent(new FlightEvent
                {
                    Sequence = s?.Sequence ?? 0,
                    Utc = DateTime.UtcNow,
                    EventType = "tracking_stopped_manual",
                    Phase = _detector.CurrentPhase,
                    Severity = "info",
                    Confidence = "high",
                    Source = s?.ProviderName ?? _provider.Name,
                    Evidence = "Pilot pressed Stop Tracking.",
                    Data = data
                });
            }
        }

        _recorder.StopRecordingAndSeal();
        if (!wasTracking) return;

        _trackingStoppedAndSealed = true;

        // On window close the form is going away; nothing left to show.
        if (_cts.IsCancellationRequested) return;

        _loginStatusLabel.Text = "Tracking stopped and sealed - open the Flight Debrief to file the PIREP";
        _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss") + " Session sealed: " + _recorder.SessionId;
        ApplyFlightFieldLockState();
        UpdateTrackingStrip();
        RenderCurrentStatus();
    }

    /// <summary>
    /// The simulator went away (or a dispatch failed). During a tracked, unsealed flight the
    /// session is kept and the interruption recorded once, with the last valid telemetry; the
    /// resume question comes with the next stable sample. Reconnecting is left to the poll timer.
    /// </summary>
    private void MarkSimInterrupted(string reason)
    {
        reason = string.IsNullOrWhiteSpace(reason) ? "SimConnect connection lost" : reason.Trim();
        _lastSimInterruptionReason = reason;
        _lastStatus = "Simulator disconnected";
        _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss") + " " + reason;

        if (_detector.IsTrackingStarted && !_trackingStoppedAndSealed && !_simInterruptedDuringActiveFlight)
        {
            var now = DateTime.UtcNow;
            _simInterruptedDuringActiveFlight = true;
            _simInterruptionStartedUtc = now;
            _simInterruptionCount++;
            _resumePromptDeferredUntilUtc = DateTime.MinValue;

            var s = _lastSnapshot;
            var data = new Dictionary<string, object?>
            {
                ["reason"] = reason,
                ["interruption_count"] = _simInterruptionCount
            };
            AddInterruptionTelemetry(data, "last_valid", s);
            _recorder.WriteEvent(new FlightEvent
            {
                Sequence = s?.Sequence ?? 0,
                Utc = now,
                EventType = "sim_interrupted",
                Phase = _detector.CurrentPhase,
                Severity = "warning",
                Confidence = "high",
                Source = s?.ProviderName ?? _provider.Name,
                Evidence = reason,
                Data = data
            });
            _recorder.Flush();

            _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss")
                + " Simulator connection lost during active flight - session preserved, waiting for the simulator (" + reason + ")";
            _loginStatusLabel.Text = "Simulator interrupted - flight preserved; restart the simulator to resume";
        }

        RenderWaitingStatus();
    }

    /// <summary>
    /// Asked on a stable sample after a mid-flight interruption. Yes resumes recording (true);
    /// No ends the flight as interrupted and seals it; Cancel asks again later. Both of those
    /// return false, as does any sample while the question is open or deferred.
    /// stableAfterReconnect tells that the caller has already checked the sample's stability.
    /// </summary>
    private bool PromptForInterruptedFlightContinuation(SimSnapshot snapshot, bool stableAfterReconnect)
    {
        if (!_simInterruptedDuringActiveFlight) return true;
        if (!stableAfterReconnect && !IsSimulatorDataStable(snapshot)) return false;
        if (DateTime.UtcNow < _resumePromptDeferredUntilUtc) return false;

        // Holds off further prompts from samples that arrive while the question is open.
        _resumePromptDeferredUntilUtc = DateTime.MaxValue;
        DialogResult choice;
        try
        {
            var gap = snapshot.Utc - (_simInterruptionStartedUtc ?? snapshot.Utc);
            choice = MessageBox.Show(
                "The simulator connection was lost during this flight and is back after "
                    + FormatDurationSecondsForLog(Math.Max(0, gap.TotalSeconds)) + ".\r\n"
                    + "Reason: " + TrimForStatus(_lastSimInterruptionReason, 160) + "\r\n\r\n"
                    + "Yes: resume recording this flight (the gap stays in the log).\r\n"
                    + "No: end the flight as interrupted and seal it.\r\n"
                    + "Cancel: decide later.",
                "Jet Track - simulator reconnected",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);
        }
        finally
        {
            _resumePromptDeferredUntilUtc = DateTime.MinValue;
        }

        if (choice == DialogResult.Cancel)
        {
            _resumePromptDeferredUntilUtc = DateTime.UtcNow.AddSeconds(ResumePromptDeferSeconds);
            _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss") + " Resume question deferred - interrupted session is still preserved.";
            return false;
        }

        if (choice == DialogResult.No)
        {
            EndInterruptedFlight(snapshot, "pilot_ended_after_reconnect");
            StopTrackingAndSeal(writeStopEvent: false);
            return false;
        }

        double durationSeconds = CloseSimInterruption(snapshot.Utc);
        var data = new Dictionary<string, object?>
        {
            ["reason"] = _lastSimInterruptionReason,
            ["interruption_count"] = _simInterruptionCount,
            ["interruption_duration_seconds"] = durationSeconds
        };
        AddInterruptionTelemetry(data, "resume", snapshot);
        _recorder.WriteEvent(new FlightEvent
        {
            Sequence = snapshot.Sequence,
            Utc = snapshot.Utc,
            EventType = "resumed_after_sim_crash",
            Phase = _detector.CurrentPhase,
            Severity = "warning",
            Confidence = "high",
            Source = snapshot.ProviderName,
            Evidence = "Pilot resumed the flight after the simulator reconnected.",
            Data = data
        });
        _recorder.Flush();

        _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss") + " Flight resumed after simulator interruption.";
        _loginStatusLabel.Text = "Flight resumed after simulator interruption";
        return true;
    }

    /// <summary>
    /// Records flight_ended_interrupted and closes the open interruption. snapshot is the first
    /// sample after reconnecting, or null when the simulator is still away.
    /// </summary>
    private void EndInterruptedFlight(SimSnapshot? snapshot, string reason)
    {
        var endUtc = snapshot?.Utc ?? DateTime.UtcNow;
        double durationSeconds = CloseSimInterruption(endUtc);
        var data = new Dictionary<string, object?>
        {
            ["reason"] = reason,
            ["interruption_count"] = _simInterruptionCount,
            ["interruption_duration_seconds"] = durationSeconds
        };
        if (snapshot is not null) AddInterruptionTelemetry(data, "resume", snapshot);
        _recorder.WriteEvent(new FlightEvent
        {
            Sequence = snapshot?.Sequence ?? _lastSnapshot?.Sequence ?? 0,
            Utc = endUtc,
            EventType = "flight_ended_interrupted",
            Phase = _detector.CurrentPhase,
            Severity = "warning",
            Confidence = "high",
            Source = snapshot?.ProviderName ?? _provider.Name,
            Evidence = "Flight ended after a simulator interruption: " + reason,
            Data = data
        });
    }

    /// <summary>
    /// Ends the open interruption at endUtc, adds it to the total and returns its length in
    /// seconds (never negative).
    /// </summary>
    private double CloseSimInterruption(DateTime endUtc)
    {
        var gap = endUtc - (_simInterruptionStartedUtc ?? endUtc);
        if (gap < TimeSpan.Zero) gap = TimeSpan.Zero;
        _simInterruptionTotalDuration += gap;
        _simInterruptedDuringActiveFlight = false;
        _simInterruptionStartedUtc = null;
        return Math.Round(gap.TotalSeconds, 1);
    }

    /// <summary>
    /// Adds the telemetry keys the flight log reads (FormatInterruptionEventTelemetry), named
    /// prefix_altitude_ft, prefix_groundspeed_kt and so on. Nothing is added without a sample.
    /// </summary>
    private static void AddInterruptionTelemetry(Dictionary<string, object?> data, string prefix, SimSnapshot? s)
    {
        if (s is null) return;
        data[prefix + "_altitude_ft"] = s.AltitudeAmslFt;
        data[prefix + "_groundspeed_kt"] = s.GroundSpeedKt;
        data[prefix + "_ias_kt"] = s.IndicatedAirspeedKt;
        data[prefix + "_vertical_speed_fpm"] = s.VerticalSpeedFpm;
        data[prefix + "_heading_deg"] = s.HeadingMagDeg;
        data[prefix + "_lat"] = s.LatitudeDeg;
        data[prefix + "_lon"] = s.LongitudeDeg;
    }

    private void ResetSimInterruptionState()
    {
        _simInterruptedDuringActiveFlight = false;
        _simInterruptionStartedUtc = null;
        _simInterruptionCount = 0;
        _simInterruptionTotalDuration = TimeSpan.Zero;
        _lastSimInterruptionReason = "";
        _resumePromptDeferredUntilUtc = DateTime.MinValue;
    }
}
