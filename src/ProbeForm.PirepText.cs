/*
 * Turns a recorded session summary and its raw samples into PIREP text. It builds log lines for
 * rejected takeoffs, departure mismatches and fuel anchors, sorts the log by time, flattens it to
 * a star-delimited string, and works out flight time, review status and the preview status and
 * comment strings. It also throttles and posts live position updates to the site. Counters and
 * status text are kept in shared form fields that RenderCurrentStatus later shows.
 * LoadCurrentSessionSummary reads summary.json from the recorder's session directory, so _recorder
 * must be set before it is called. The "[HH:mmz]" stamps written here are the format that
 * SortPirepLogChronologically parses back.
 */
using System.Net.Http;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Drawing.Drawing2D;
using JetTrack.Detection;
using JetTrack.Models;
using JetTrack.Recording;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Web.WebView2.WinForms;

namespace JetTrack;

public sealed partial class ProbeForm : Form
{
    /// <summary>
    /// Writes lines only when the summary has a RejectedTakeoffUtc, and every line is stamped with
    /// that one time rather than with the time of each sample.
    /// </summary>
    private void AppendRejectedTakeoffLogLines(StringBuilder sb, SessionSummary? summary, List<SimSnapshot>? samples)
    {
        if (summary?.RejectedTakeoffUtc is null)
        {
            return;
        }
        var ts = summary.RejectedTakeoffUtc.Value;
        double? maxGs = null;
        double? maxIas = null;
        if (samples is not null && samples.Count > 0)
        {
            // The window runs from the takeoff roll start, or from 60 s before the rejection if
            // that is unknown, widened by 5 s at each end; e.g. a rejection at 12:00:00 with no
            // roll start scans 11:58:55 to 12:00:05.
            var start = summary.TakeoffRollStartedUtc ?? ts.AddSeconds(-60);
            var window = samples
                .Where(s => s.Utc >= start.AddSeconds(-5) && s.Utc <= ts.AddSeconds(5))
                .ToList();
            if (window.Count > 0)
            {
                // Negative speeds are clamped to 0 before the maximum is taken.
                maxGs = window.Select(s => Math.Max(0, s.GroundSpeedKt)).DefaultIfEmpty(0).Max();
                maxIas = window.Select(s => Math.Max(0, s.IndicatedAirspeedKt)).DefaultIfEmpty(0).Max();
            }
        }
        // Only ground speed falls back to the summary's recorded maximum; IAS has no fallback, so
        // its line is skipped when no sample falls in the window.
        maxGs ??= summary.RejectedTakeoffMaxSpeedKt;
        if (maxGs.HasValue)
        {
            sb.AppendLine($"[{ts:HH:mm}z] Max GS during rejected roll: {maxGs.Value:0} kt");
        }
        if (maxIas.HasValue)
        {
            sb.AppendLine($"[{ts:HH:mm}z] Max IAS during rejected roll: {maxIas.Value:0} kt");
        }
        sb.AppendLine($"[{ts:HH:mm}z] No airborne transition recorded");
        sb.AppendLine($"[{ts:HH:mm}z] Returned to taxi/stop");
        // Reverse lines appear when either the rejected-takeoff reverse flag or the general
        // reverse-used flag is set; the speeds are rounded and clamped at 0.
        if (summary.RejectedTakeoffReverseObserved || summary.ReverseThrustUsed == true)
        {
            if (summary.ReverseThrustStartGroundspeedKt is not null)
            {
                sb.AppendLine($"[{ts:HH:mm}z] Reverse Thrust Started: {Math.Max(0, (int)Math.Round(summary.ReverseThrustStartGroundspeedKt.Value))} knots");
            }
            if (summary.ReverseThrustStopGroundspeedKt is not null)
            {
                sb.AppendLine($"[{ts:HH:mm}z] Reverse Thrust Stopped: {Math.Max(0, (int)Math.Round(summary.ReverseThrustStopGroundspeedKt.Value))} knots");
            }
            // When reverse is flagged but neither speed was captured, a note still records it.
            if (summary.ReverseThrustStartGroundspeedKt is null && summary.ReverseThrustStopGroundspeedKt is null)
            {
                sb.AppendLine($"[{ts:HH:mm}z] NOTE: Reverse thrust recorded as rejected-takeoff evidence");
            }
        }
    }


    /// <summary>
    /// Writes nothing unless BuildDepartureMismatchReviewReason returns a non-blank reason.
    /// </summary>
    private void AppendDepartureMismatchLogLine(StringBuilder sb, SessionSummary? summary, List<SimSnapshot>? samples)
    {
        var reason = BuildDepartureMismatchReviewReason(summary, samples);
        if (string.IsNullOrWhiteSpace(reason))
        {
            return;
        }
        // The stamp prefers roll start, then takeoff, then tracking start, and uses the current
        // UTC time only when the summary or all three are missing.
        var ts = summary?.TakeoffRollStartedUtc ?? summary?.TakeoffUtc ?? summary?.TrackingStartedUtc ?? DateTime.UtcNow;
        var actual = ResolveActualTakeoffAirport(summary, samples);
        if (!string.IsNullOrWhiteSpace(actual))
        {
            sb.AppendLine($"[{ts:HH:mm}z] Actual Departure Airport: {actual}");
        }
        sb.AppendLine($"[{ts:HH:mm}z] Review Required - {reason}");
    }
    /// <summary>
    /// Both fuel anchor methods stamp every line with the caller's ts, and a blank anchor source is
    /// printed as "unknown".
    /// </summary>
    private static void AppendFuelAnchorOpeningLines(StringBuilder sb, DateTime ts, SessionSummary? summary)
    {
        if (summary is null)
        {
            return;
        }
        if (summary.MaxPreEngineFuelKg is not null)
        {
            sb.AppendLine($"[{ts:HH:mm}z] NOTE: Pre-engine total fuel observed: {summary.MaxPreEngineFuelKg.Value:0} kgs");
        }
        if (summary.DepartureFuelAnchorKg is not null)
        {
            var src = string.IsNullOrWhiteSpace(summary.DepartureFuelAnchorSource) ? "unknown" : summary.DepartureFuelAnchorSource;
            sb.AppendLine($"[{ts:HH:mm}z] NOTE: Departure fuel locked: {summary.DepartureFuelAnchorKg.Value:0} kgs ({src})");
        }
    }

    private static void AppendFuelAnchorClosingLines(StringBuilder sb, DateTime ts, SessionSummary? summary)
    {
        if (summary is null)
        {
            return;
        }
        if (summary.FinalFuelAnchorKg is not null)
        {
            var src = string.IsNullOrWhiteSpace(summary.FinalFuelAnchorSource) ? "unknown" : summary.FinalFuelAnchorSource;
            sb.AppendLine($"[{ts:HH:mm}z] NOTE: Final fuel locked: {summary.FinalFuelAnchorKg.Value:0} kgs ({src})");
        }
        // The rejected candidate is printed only when both an amount and a reason are present.
        if (summary.FuelUsedRejectedKg is not null && !string.IsNullOrWhiteSpace(summary.FuelUsedRejectedReason))
        {
            sb.AppendLine($"[{ts:HH:mm}z] NOTE: Rejected fuel used candidate: {summary.FuelUsedRejectedKg.Value:0} kgs ({summary.FuelUsedRejectedReason})");
        }
    }

    /// <summary>
    /// Line endings are normalized to \n, lines are trimmed and blank ones dropped, then joined
    /// with '*' plus a trailing '*'; e.g. "A\r\n\r\nB" gives "A*B*".
    /// </summary>
    private static string ToPirepStarDelimitedLog(string? log)
    {
        if (string.IsNullOrWhiteSpace(log))
        {
            return "";
        }
        var lines = log.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0);
        return string.Join("*", lines) + "*";
    }

    private static string SortPirepLogChronologically(string? log)
    {
        if (string.IsNullOrWhiteSpace(log))
        {
            return "";
        }
        var rawLines = log.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n')
            .Select((text, index) => new { Text = text.Trim(), Index = index })
            .Where(x => x.Text.Length > 0)
            .ToList();

        // Each entry holds the sort key in minutes, the original line index and the text.
        var parsed = new List<Tuple<int, int, string>>();
        int dayOffset = 0;
        int? previousMinutes = null;
        foreach (var line in rawLines)
        {
            var m = Regex.Match(line.Text, @"^\[(\d{2}):(\d{2})z\]");
            if (!m.Success)
            {
                // A line without a leading "[HH:mmz]" gets a key far past any timed line, so such
                // lines sink to the end and keep their original order.
                parsed.Add(Tuple.Create(int.MaxValue / 2, line.Index, line.Text));
                continue;
            }
            int minutes = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 60 + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // A backward jump of more than 12 hours from the previous stamp is taken as a midnight
            // crossing; e.g. 23:50 then 00:05 is 1430 to 5, a drop of 1425, so 1440 is added from
            // then on. A smaller drop stays on the same day and sorts earlier.
            if (previousMinutes is not null && previousMinutes.Value - minutes > 720)
            {
                dayOffset += 1440;
            }
            previousMinutes = minutes;
            parsed.Add(Tuple.Create(dayOffset + minutes, line.Index, line.Text));
        }

        // Lines with equal keys keep their original order through the index.
        var ordered = parsed
            .OrderBy(x => x.Item1)
            .ThenBy(x => x.Item2)
            .Select(x => x.Item3);
        // A non-empty result always ends with a newline.
        return string.Join(Environment.NewLine, ordered) + Environment.NewLine;
    }

    /// <summary>
    /// A read or parse failure returns null just as a missing file does, so callers cannot tell the
    /// two apart.
    /// </summary>
    private SessionSummary? LoadCurrentSessionSummary()
    {
        string summaryPath = Path.Combine(_recorder!.SessionDirectory, "summary.json");
        if (!File.Exists(summaryPath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(summaryPath, Encoding.UTF8);
            return JsonSerializer.Deserialize<SessionSummary>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch
        {
            return null;
        }
    }

    private string BuildPirepFlightTime(SessionSummary? summary)
    {
        if (summary is null)
        {
            return "00:00:00";
        }

        // Start prefers taxi start, then takeoff, then tracking start. End prefers a valid parked
        // time after landing, then the effective touchdown from the raw samples, then session end.
        // A missing end or a span that is not positive gives "00:00:00".
        var start = summary.TaxiStartedUtc ?? summary.TakeoffUtc ?? summary.TrackingStartedUtc;
        var end = ValidPostLandingParkedUtc(summary)
            ?? (EffectiveTouchdownUtc(summary, LoadPirepRawSamples()) ?? summary.EndedUtc);
        if (start is null || end is null || end.Value <= start.Value)
        {
            return "00:00:00";
        }

        return FormatDuration(end.Value - start.Value);
    }

    private static string FormatDuration(TimeSpan value)
    {
        if (value < TimeSpan.Zero)
        {
            value = TimeSpan.Zero;
        }
        // Hours are floored total hours, so spans over a day keep counting; e.g. 26 h 5 m 9 s
        // prints "26:05:09".
        int hours = (int)Math.Floor(value.TotalHours);
        return $"{hours:00}:{value.Minutes:00}:{value.Seconds:00}";
    }


    private static int DisplayRoundedInt(double value)
    {
        // Midpoints round away from zero, so -2.5 becomes -3 and 2.5 becomes 3.
        // Converts a rounded result of zero to a plain 0; e.g. -0.4 rounds to 0 and prints as "0".
        return (int)Math.Round(value, 0, MidpointRounding.AwayFromZero);
    }

    private static string FormatDisplayFpm(double value)
        => DisplayRoundedInt(value).ToString(CultureInfo.InvariantCulture) + " fpm";

    private static string FormatDisplayDeg(double value)
        => DisplayRoundedInt(value).ToString(CultureInfo.InvariantCulture) + "°";

    /// <summary>
    /// Only a positive rounded rate gets the bounce-evidence note; e.g. 3.4 rounds to 3 and is
    /// flagged, while -180 prints plainly.
    /// </summary>
    private static string FormatLandingRateForLog(double value)
    {
        int rounded = DisplayRoundedInt(value);
        string text = rounded.ToString(CultureInfo.InvariantCulture) + " fpm";
        if (rounded > 0)
        {
            text += " (positive/possible bounce evidence)";
        }
        return text;
    }

    /// <summary>
    /// Merges vertical-speed spike reasons into one entry and drops other duplicates
    /// case-insensitively, keeping first-seen order; e.g. "excessive_vertical_speed_spike: -2500
    /// fpm", "excessive_vertical_speed_spike: 3100 fpm", "x", "X" give
    /// "excessive_vertical_speed_spike: max 3100 fpm, 2 samples,x".
    /// </summary>
    private static string CompressReviewReasons(IEnumerable<string?>? reasons)
    {
        if (reasons is null)
        {
            return "";
        }

        var output = new List<string>();
        var vsSpikes = new List<int>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var raw in reasons)
        {
            var item = (raw ?? string.Empty).Trim();
            if (item.Length == 0)
            {
                continue;
            }
            var m = Regex.Match(item, @"^excessive_vertical_speed_spike\s*:\s*([+-]?\d+)\s*fpm$", RegexOptions.IgnoreCase);
            if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                vsSpikes.Add(value);
                continue;
            }
            if (seen.Add(item))
            {
                output.Add(item);
            }
        }

        if (vsSpikes.Count > 0)
        {
            // The largest magnitude wins and keeps its sign; on equal magnitudes the first one
            // listed stays, because OrderByDescending is stable.
            int maxSpike = vsSpikes.OrderByDescending(v => Math.Abs(v)).First();
            // The merged spike entry always goes first.
            output.Insert(0, "excessive_vertical_speed_spike: max " + maxSpike.ToString(CultureInfo.InvariantCulture) + " fpm, " + vsSpikes.Count.ToString(CultureInfo.InvariantCulture) + " samples");
        }

        return string.Join(",", output);
    }

    private static string BuildReviewStatus(SessionSummary? summary)
    {
        if (summary is null)
        {
            return "Review Required - summary unavailable";
        }

        if (!summary.SessionValidForPirep)
        {
            // For invalid sessions the candidates go to FirstNonEmpty in this order: invalid
            // reason, reset reason, compressed review reasons. An empty result leaves just "Review
            // Required".
            string invalidReason = FirstNonEmpty(new[] { summary.InvalidReason, summary.ResetReason, CompressReviewReasons(summary.ReviewReasons) });
            return "Review Required" + (invalidReason.Length > 0 ? " - " + invalidReason : "");
        }
        if (summary.RequiresReview)
        {
            // For valid but flagged sessions the review reasons come ahead of the reset reason.
            string reviewReason = FirstNonEmpty(new[] { CompressReviewReasons(summary.ReviewReasons), summary.ResetReason });
            return "Review Required" + (reviewReason.Length > 0 ? " - " + reviewReason : "");
        }
        return "Flight captured";
    }

    private string BuildPreviewStatusText(SessionSummary? summary, bool submitEnabled)
    {
        string time = BuildPirepFlightTime(summary);
        double? fuel = summary?.BlueSkyComparableFuelUsedKg;
        // The landing rate is shown only when ValidTouchdownUtc finds a touchdown.
        double? landingFpm = ValidTouchdownUtc(summary) is null ? null : summary?.TouchdownVsFpm;
        // submitEnabled only changes the wording of the first part.
        string mode = submitEnabled ? "PIREP preview accepted" : "PIREP preview accepted - not filed";
        string validity = BuildReviewStatus(summary);
        var parts = new List<string>
        {
            mode,
            validity,
            "Time " + time
        };
        if (summary?.SimInterrupted == true)
        {
            parts.Add(summary.ResumedAfterSimCrash ? "Resumed after sim crash" : "Interrupted sim session");
        }
        if (fuel is not null)
        {
            parts.Add("Fuel " + fuel.Value.ToString("0") + " kg");
        }
        if (landingFpm is not null)
        {
            parts.Add("Ldg " + landingFpm.Value.ToString("0") + " fpm");
        }
        return string.Join(" | ", parts);
    }

    private string BuildPreviewComment(SessionSummary? summary)
    {
        string validity = BuildReviewStatus(summary);
        string pilotNotes = GetPilotNotes();
        string interruption = summary?.SimInterrupted == true
            ? (summary.ResumedAfterSimCrash ? " Resumed after simulator crash; telemetry gap marked." : " Simulator interruption marked.")
            : "";
        if (pilotNotes.Length == 0)
        {
            return "Jet Track PIREP. " + validity + interruption;
        }
        return "Jet Track PIREP. " + validity + interruption + " Pilot notes: " + pilotNotes;
    }

    /// <summary>
    /// Flattens the notes to one line: line breaks and '*' become spaces ('*' is the separator used
    /// by ToPirepStarDelimitedLog), repeated spaces collapse, and the text is cut to 1000
    /// characters.
    /// </summary>
    private string GetPilotNotes()
    {
        string text = _pilotNotesText.Text.Trim();
        if (text.Length == 0)
        {
            return "";
        }
        text = text.Replace("\r", " ").Replace("\n", " ").Replace("*", " ");
        while (text.Contains("  ", StringComparison.Ordinal))
        {
            text = text.Replace("  ", " ");
        }
        if (text.Length > 1000)
        {
            text = text[..1000];
        }
        return text;
    }

    private void ApplyTransientVisualState(FlightEvent? evt)
    {
        if (evt is null || string.IsNullOrWhiteSpace(evt.EventType))
        {
            return;
        }

        // Both rejected-takeoff events hold the label for 75 s, touch-and-go and go-around hold
        // theirs for PostLandingTaxiEnableDelaySeconds, and any other event leaves the display
        // unchanged.
        switch (evt.EventType.Trim().ToLowerInvariant())
        {
            case "reverse_thrust_started_during_rejected_takeoff_candidate":
            case "rejected_takeoff_detected":
                SetTransientPhaseOverride("Rejected Takeoff", TimeSpan.FromSeconds(75));
                break;
            case "touch_and_go_detected":
                SetTransientPhaseOverride("Touch-and-Go", TimeSpan.FromSeconds(PostLandingTaxiEnableDelaySeconds));
                break;
            case "go_around_detected":
                SetTransientPhaseOverride("Go-Around", TimeSpan.FromSeconds(PostLandingTaxiEnableDelaySeconds));
                break;
        }
    }

    private void MaybeQueueLiveUpdate(SimSnapshot snapshot)
    {
        if (_trackingStoppedAndSealed) return;
        if (_simInterruptedDuringActiveFlight)
        {
            _liveStatus = "Live: suspended - simulator interrupted";
            return;
        }
        if (_trackingStoppedAndSealed) return;
        if (!_liveUpdatesEnabled)
        {
            return;
        }

        // While tracking has not started, these resets make sure the first update after tracking
        // starts is sent at once.
        if (!_detector.IsTrackingStarted)
        {
            _sentInitialLiveForTracking = false;
            _lastLiveSentPhase = "";
            if (_engineStartBlockedAutoTracking)
            {
                _liveStatus = "Live: not tracking - engines already running at start";
            }
            return;
        }

        if (_velratecPilotId <= 0 || _velratecSessionKey.Length == 0)
        {
            _liveStatus = "Live: login required";
            return;
        }

        if (_velratecFlightNum.Length == 0 || _velratecDepIcao.Length == 0 || _velratecArrIcao.Length == 0)
        {
            _liveStatus = "Live: flight context required";
            return;
        }

        if (_liveUpdateInFlight)
        {
            return;
        }

        var now = DateTime.UtcNow;
        string phase = _detector.CurrentPhase ?? "";
        bool phaseChanged = phase.Length > 0 && !string.Equals(phase, _lastLiveSentPhase, StringComparison.OrdinalIgnoreCase);
        // A send is due on the first update of a tracking run, on any change to a non-empty phase,
        // or once the interval has elapsed.
        bool due = !_sentInitialLiveForTracking || phaseChanged || now >= _nextLiveUpdateUtc;
        if (!due)
        {
            return;
        }

        // Scheduling state is updated before the send starts, so a failed send still waits for the
        // next interval or phase change.
        _sentInitialLiveForTracking = true;
        _lastLiveSentPhase = phase;
        _nextLiveUpdateUtc = now.AddSeconds(GetLiveUpdateIntervalSeconds(snapshot));
        // Not awaited; SendLiveUpdateAsync catches its own exceptions.
        _ = SendLiveUpdateAsync(snapshot, online: 1, message: "");
    }

    private int GetLiveUpdateIntervalSeconds(SimSnapshot snapshot)
    {
        // On the ground or below FL180 every 10 minutes; at or above FL180 every 15 minutes.
        if (snapshot.OnGround || !(snapshot.AltitudeAmslFt >= 18000))
        {
            return 600;
        }
        return 900;
    }

    private async Task SendLiveUpdateAsync(SimSnapshot snapshot, int online, string message)
    {
        if (_liveUpdateInFlight)
        {
            return;
        }

        // This flag stops overlapping posts, and the finally block clears it whatever the outcome.
        _liveUpdateInFlight = true;
        try
        {
            string url = GetVelraTecBaseUrl() + "/index.php/JetTrack/liveupdate";
            string json = JsonSerializer.Serialize(BuildLiveUpdatePayload(snapshot, online, message));
            using var response = await Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
            string text = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            // A missing "status" counts as 0, a failure; a non-success HTTP code also fails even
            // when status is 1.
            int status = doc.RootElement.TryGetProperty("status", out var statusEl) ? statusEl.GetInt32() : 0;
            if (!response.IsSuccessStatusCode || status != 1)
            {
                // Error text comes from the response's "message" field, or else the HTTP status
                // code. A body that is not JSON throws in JsonDocument.Parse and is handled by the
                // catch.
                string messageText = doc.RootElement.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? "" : "HTTP " + (int)response.StatusCode;
                _liveFailCount++;
                _liveStatus = "Live: failed - " + messageText;
                return;
            }

            _liveOkCount++;
            _lastLiveUpdateUtc = DateTime.UtcNow;
            _lastLiveSentSequence = snapshot.Sequence;
            string dist = doc.RootElement.TryGetProperty("distRemain", out var distEl) ? distEl.ToString() : "";
            string time = doc.RootElement.TryGetProperty("timeRemain", out var timeEl) ? timeEl.ToString() : "";
            // The previous distance text is kept when the response has none.
            _liveDistanceText = string.IsNullOrWhiteSpace(dist) ? _liveDistanceText : dist + " NM";
            // A "00:00" time remaining is treated as absent and replaced by an estimate from the
            // snapshot when one is produced.
            if (!string.IsNullOrWhiteSpace(time) && time != "00:00")
            {
                _liveEtaText = time;
            }
            else
            {
                string eta = EstimateEtaFromSnapshot(snapshot, dist);
                if (eta.Length > 0) _liveEtaText = eta;
            }
            _liveStatus = $"Live: OK throttled seq {snapshot.Sequence} dist {dist}nm ETA {time} ({_liveOkCount} ok/{_liveFailCount} fail)";
        }
        catch (Exception ex)
        {
            _liveFailCount++;
            _liveStatus = "Live: error - " + ex.Message;
        }
        finally
        {
            _liveUpdateInFlight = false;
            // Queues a status redraw through BeginInvoke only while the form still has a handle,
            // and ignores any exception from it.
            if (!IsDisposed && IsHandleCreated)
            {
                try { BeginInvoke(new Action(RenderCurrentStatus)); } catch { }
            }
        }
    }

    private string BoardStatusLabel(SimSnapshot snapshot, int online)
    {
        if (online == 0)
        {
            return "Parked";
        }
        string phase = (_detector.CurrentPhase ?? "").Trim().ToLowerInvariant();
        // Climb and enroute both show "Climb". An unknown phase shows "Taxi" on the ground above 1
        // kt, "Preflight" on the ground otherwise, and "Cruise" in the air.
        return phase switch
        {
            "preflight" => "Preflight",
            "pushback" => "Pushback",
            "taxi_out" => "Taxi",
            "takeoff_roll" => "Takeoff",
            "climb" => "Climb",
            "enroute" => "Climb",
            "level_flight" => "Level Flight",
            "step_climb" => "Step Climb",
            "cruise" => "Cruise",
            "descent" => "Descent",
            "approach" => "Approach",
            "final_approach" => "Final Approach",
            "go_around" => "Go-Around",
            "rejected_takeoff" => "Rejected Takeoff",
            "rollout" => "Landing",
            "taxi_in" => "Taxi In",
            "parked" => "Parked",
            _ => snapshot.OnGround ? (snapshot.GroundSpeedKt > 1 ? "Taxi" : "Preflight") : "Cruise"
        };
    }
}
