/*
 * Builds two timestamped flight-log line lists from a session summary and recorded simulator
 * samples. BuildBlueSkyPhaseLogLines produces the milestone lines: pushback, taxi, rejected
 * takeoff, takeoff, climb, cruise, descent, approach, go-around, landings and parking.
 * BuildBlueSkyDetailedStateLogLines replays the samples in time order and reports changes in
 * brakes, engines, radios, gear, flaps, lights, signs, reverse thrust, slew, sim rate and
 * overspeed. Each item carries its time, a stamped text, a fixed value (10 for phase lines, 20 for
 * detail lines) and a running sequence number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using JetTrack.Models;

namespace JetTrack;

public sealed partial class ProbeForm : Form
{
    private IEnumerable<BlueSkyLogItem> BuildBlueSkyPhaseLogLines(SessionSummary summary, DateTime fallbackUtc, List<SimSnapshot>? samplesForParkedFallback = null, SimSnapshot? fallbackSnapshot = null)
    {
        var result = new List<BlueSkyLogItem>();
        // The sequence counter starts at zero for each build and is shared by reference with
        // AddBlueSkyEvent, so lines added directly to the result later continue the same
        // numbering.
        long seq = 0; var samples = SelectScopedPirepSamplesForLog(LoadPirepRawSamples(), summary);
        var emitted = new HashSet<string>();
        // Every phase line added through this helper passes the same emitted set, fallback time
        // and counter, so AddBlueSkyEvent sees every key used earlier in this build.
        void Add(List<BlueSkyLogItem> lines, DateTime? utc, string text, string key) => AddBlueSkyEvent(lines, utc, text, key, emitted, fallbackUtc, ref seq);
        if (IsGenuinePushback(summary, samples))
        {
            Add(result, summary?.PushbackStartedUtc, "NOTE: Pushback started", "pushback_started");
            Add(result, summary?.PushbackCompletedUtc, "NOTE: Pushback complete", "pushback_complete");
        }
        Add(result, summary?.TaxiStartedUtc, "NOTE: Taxi started", "taxi_out");
        // A rejected takeoff is logged only when no takeoff follows it or it happened at or before
        // the takeoff. For example, a rejected takeoff at 10:02 with takeoff at 10:05 is logged,
        // but one at 10:07 is not.
        if (summary?.RejectedTakeoffUtc != null && (summary.TakeoffUtc == null || summary.RejectedTakeoffUtc.Value <= summary.TakeoffUtc.Value))
        {
            Add(result, summary.RejectedTakeoffUtc, "----- REJECTED TAKEOFF -----", "rto_phase");
            Add(result, summary.RejectedTakeoffUtc, "NOTE: Rejected takeoff detected", "rto_note");
        }

        DateTime? takeoff = ValidTakeoffUtcForPilotLog(summary, samples);
        // Landing, descent start and go-around anchor are only looked up when a valid takeoff
        // exists, so without a takeoff none of the airborne lines can appear.
        DateTime? landing = takeoff != null ? EffectiveTouchdownUtc(summary, samples) : null;
        SimSnapshot? descentStart = takeoff != null ? FindDescentStartSample(samples, summary) : null;
        var goAroundAnchor = takeoff != null ? ValidGoAroundAnchorWithSampleEvidence(summary, landing, samples) : null;
        Add(result, takeoff, "----- TAKE OFF -----", "takeoff");
        var climbStart = ValidLifecycleAnchor(summary?.ClimbStartedUtc, summary, takeoff, landing);
        // When no valid climb anchor is found, the climb line takes the takeoff time instead.
        Add(result, climbStart ?? takeoff, "Climb started", "climb");
        if (takeoff != null && samples.Count > 0)
        {
            // Only samples between takeoff (inclusive) and landing (exclusive) are walked, in time
            // order. The loop index and count are passed to MapPirepPhase.
            var ordered = samples.OrderBy(s => s.Utc).ToList();
            for (int si = 0; si < ordered.Count; si++)
            {
                var s = ordered[si];
                if (s.Utc < takeoff.Value) continue;
                if (landing != null && s.Utc >= landing.Value) break;
                // Once the walk reaches the detected descent start, the descent line is stamped
                // with that sample's time rather than the current sample's time.
                if (descentStart != null && s.Utc >= descentStart.Utc)
                    Add(result, descentStart.Utc, BuildDescentStartedLine(descentStart, summary), "descent");
                var phase = MapPirepPhase(s, summary, si, ordered.Count);
                if (phase == "Level Flight") Add(result, s.Utc, "NOTE: Level flight", "level_flight");
                else if (phase == "Step Climb") Add(result, s.Utc, "NOTE: Step climb", "step_climb");
                else if (phase == "Cruise") Add(result, s.Utc, "Cruise started", "cruise");
                else if (phase == "Descent") Add(result, s.Utc, BuildDescentStartedLine(s, summary), "descent");
                else if (phase == "Approach" && (descentStart == null || s.Utc >= descentStart.Utc)) Add(result, s.Utc, "NOTE: On approach", "approach");
                else if (phase == "Go-Around")
                {
                    // The go-around lines are stamped at the anchor and start to qualify from 5
                    // seconds before it. With the anchor at 12:00:10, a Go-Around sample at
                    // 12:00:06 qualifies and one at 12:00:04 does not.
                    if (goAroundAnchor != null && s.Utc >= goAroundAnchor.Value.AddSeconds(-5))
                    {
                        Add(result, goAroundAnchor, "----- GO AROUND -----", "go_around_block");
                        Add(result, goAroundAnchor, "NOTE: Missed approach / go-around detected", "go_around_note");
                        Add(result, goAroundAnchor, "Go-around type: airborne_no_touchdown", "go_around_type");
                        Add(result, goAroundAnchor, "No touchdown recorded", "go_around_no_touchdown");
                        Add(result, goAroundAnchor, "Returned to climb", "go_around_returned_to_climb");
                    }
                }
                else if (phase == "Final Approach")
                {
                    // Final approach needs a sample at least 5 minutes after takeoff and, when a
                    // landing exists, no more than 6 minutes before it. With takeoff at 10:00 and
                    // landing at 11:00, a sample at 10:55 qualifies and one at 10:50 does not.
                    if ((descentStart == null || s.Utc >= descentStart.Utc) && (s.Utc - takeoff.Value).TotalMinutes >= 5 && (landing == null || (landing.Value - s.Utc).TotalMinutes <= 6))
                    {
                        Add(result, s.Utc, "NOTE: On approach", "approach");
                        Add(result, s.Utc, "NOTE: Final approach", "final_approach");
                    }
                }
            }
        }

        // The parked time may come from the summary or from the optional fallback samples and
        // snapshot passed by the caller.
        DateTime? parked = EffectivePostLandingParkedUtcForLog(summary, samplesForParkedFallback, fallbackSnapshot);
        // After the sample walk, the go-around block is added again with the same keys. This time
        // it also gets the snapshot lines taken from the evidence sample nearest the anchor.
        if (goAroundAnchor != null)
        {
            Add(result, goAroundAnchor, "----- GO AROUND -----", "go_around_block");
            Add(result, goAroundAnchor, "NOTE: Missed approach / go-around detected", "go_around_note");
            Add(result, goAroundAnchor, "Go-around type: airborne_no_touchdown", "go_around_type");
            Add(result, goAroundAnchor, "No touchdown recorded", "go_around_no_touchdown");
            var goAroundSnap = FindGoAroundEvidenceSample(samples, goAroundAnchor.Value);
            if (goAroundSnap != null)
            {
                Add(result, goAroundAnchor, "Go-around Snapshot", "go_around_snapshot_header");
                // Readings are rounded and clamped to zero or above for AGL and IAS, so a radio
                // altitude of -3.4 ft shows as 0 ft.
                Add(result, goAroundAnchor, $"AGL: {Math.Max(0, (int)Math.Round(goAroundSnap.RadioAltitudeFt))} ft", "go_around_agl");
                Add(result, goAroundAnchor, $"IAS: {Math.Max(0, (int)Math.Round(goAroundSnap.IndicatedAirspeedKt))} knots", "go_around_ias");
                Add(result, goAroundAnchor, $"VS: {FormatDisplayFpm(goAroundSnap.VerticalSpeedFpm)}", "go_around_vs");
                Add(result, goAroundAnchor, $"Pitch: {(int)Math.Round(goAroundSnap.PitchDeg)}°", "go_around_pitch");
                Add(result, goAroundAnchor, $"Bank: {FormatDisplayDeg(goAroundSnap.BankDeg)}", "go_around_bank");
            }
            Add(result, goAroundAnchor, "Returned to climb", "go_around_returned_to_climb");
        }

        // Touchdown attempts are inferred only after a valid takeoff. Otherwise the list is empty
        // and the single-landing branch runs.
        var attempts = takeoff != null ? InferTouchdownAttemptSamples(summary, samples) : new();
        if (attempts.Count > 1)
        {
            for (int i = 0; i < attempts.Count; i++)
            {
                var attempt = attempts[i];
                DateTime? next = i + 1 < attempts.Count ? attempts[i + 1].Utc : null;
                // An attempt counts as separate when the aircraft was airborne again between this
                // touchdown and the next attempt, or the parked time for the last attempt.
                bool separate = HasAirborneAgainAfterTouchdown(samples, attempt.Utc, next ?? parked);
                // Every attempt except the last is logged as a touch-and-go. The last one is too
                // when the aircraft left the ground again after it; otherwise it becomes the
                // landing.
                if (i < attempts.Count - 1 || separate)
                {
                    // These lines are built with their own timestamps and added directly,
                    // bypassing AddBlueSkyEvent and its emitted keys.
                    result.Add(new BlueSkyLogItem(attempt.Utc, $"[{FormatLogStamp(attempt.Utc)}z] ----- LANDING ATTEMPT {(i + 1).ToString(CultureInfo.InvariantCulture)} -----", 10, seq++));
                    result.Add(new BlueSkyLogItem(attempt.Utc, $"[{FormatLogStamp(attempt.Utc)}z] NOTE: Touch-and-go / go-around after touchdown detected", 10, seq++));
                }
                else
                {
                    result.Add(new BlueSkyLogItem(attempt.Utc, $"[{FormatLogStamp(attempt.Utc)}z] ----- LANDED -----", 10, seq++));
                    // The landing rate is estimated for this attempt only, and the line is skipped
                    // when no estimate is available.
                    var rate = EstimateLandingRateForAttempt(samples, attempt.Utc);
                    if (rate != null) result.Add(new BlueSkyLogItem(attempt.Utc, $"[{FormatLogStamp(attempt.Utc)}z] Landing Rate: {rate.Value.ToString("0", CultureInfo.InvariantCulture)} fpm", 10, seq++));
                }
            }
            // The last attempt is the one full stop, unless the aircraft became airborne again
            // after it.
            int fullStops = HasAirborneAgainAfterTouchdown(samples, attempts[^1].Utc, parked) ? 0 : 1;
            // Three attempts where the last stays on the ground give "Landing Count: 3 touchdown
            // attempts / 1 full-stop landing".
            result.Add(new BlueSkyLogItem(attempts[^1].Utc, $"[{FormatLogStamp(attempts[^1].Utc)}z] Landing Count: {attempts.Count.ToString(CultureInfo.InvariantCulture)} touchdown attempts / {fullStops.ToString(CultureInfo.InvariantCulture)} full-stop landing", 10, seq++));
        }
        else
        {
            // With zero or one attempt, a plain landed line is logged at the effective touchdown.
            // That time is null when there was no valid takeoff.
            Add(result, landing, "----- LANDED -----", "landing");
        }
        // The arrival, parking brake and completion lines all share the parked time and are added
        // only when one was found.
        if (parked != null)
        {
            Add(result, parked, "NOTE: Arrived", "arrived");
            Add(result, parked, "Parking Brake: Engaged", "park_brake_after_landing");
            Add(result, parked, "Flight Completed", "completed");
        }
        return result;
    }

    private IEnumerable<BlueSkyLogItem> BuildBlueSkyDetailedStateLogLines(List<SimSnapshot> samples, SessionSummary summary, DateTime fallbackUtc)
    {
        var result = new List<BlueSkyLogItem>();
        long seq = 0;
        // Null or empty input returns an empty list, so the later First, Last and Max calls always
        // have samples.
        if (samples == null || samples.Count == 0) return result;
        // Samples with equal timestamps are ordered by their sequence number so replay order is
        // deterministic.
        var ordered = samples.OrderBy(s => s.Utc).ThenBy(s => s.Sequence).ToList();
        string OnOff(bool value) => value ? "ON" : "OFF";
        string StartedStopped(bool value) => value ? "Started" : "Stopped";
        string GearText(SimSnapshot s) => s.GearHandleDown ? "Extended" : "Retracted";
        string SpeedContext(SimSnapshot s) => $" (IAS: {Math.Max(0, (int)Math.Round(s.IndicatedAirspeedKt)).ToString(CultureInfo.InvariantCulture)} knots, GS: {Math.Max(0, (int)Math.Round(s.GroundSpeedKt)).ToString(CultureInfo.InvariantCulture)} knots, AGL: {Math.Max(0, (int)Math.Round(s.RadioAltitudeFt)).ToString(CultureInfo.InvariantCulture)} ft)";
        string EngineSwitchSpeedLine(SimSnapshot s) => $"GS: {Math.Max(0, (int)Math.Round(s.GroundSpeedKt)).ToString(CultureInfo.InvariantCulture)} knots";
        string AttitudeContext(SimSnapshot s) => $" (HDG: {Math.Max(0, (int)Math.Round(s.HeadingMagDeg)).ToString(CultureInfo.InvariantCulture)}°, Pitch: {((int)Math.Round(s.PitchDeg)).ToString(CultureInfo.InvariantCulture)}°, Bank: {((int)Math.Round(s.BankDeg)).ToString(CultureInfo.InvariantCulture)}°)";
        // Engines 1 and 2 need the running flag off plus N1 at or below 5% and fuel flow at or
        // below 100 pph. Engines 3 and 4 need only the flag off, and any other index is treated as
        // corroborated.
        bool EngineStopCorroborated(SimSnapshot s, int engineIndex) => engineIndex switch
        {
            1 => !s.Engine1Running && s.Engine1N1Percent <= 5.0 && s.Engine1FuelFlowPph <= 100.0,
            2 => !s.Engine2Running && s.Engine2N1Percent <= 5.0 && s.Engine2FuelFlowPph <= 100.0,
            3 => !s.Engine3Running,
            4 => !s.Engine4Running,
            _ => true,
        };
        // Starts are always logged. A stop while airborne above 100 ft, 80 kt IAS or 80 kt GS is
        // logged only when corroborated, and because the previous engine state updates only after
        // logging, an unconfirmed stop is retried on later samples.
        bool ShouldLogEngineTransition(SimSnapshot s, bool oldValue, bool newValue, int engineIndex)
        {
            if (oldValue == newValue) return false;
            if (newValue) return true;
            // Guard against transient false telemetry while aircraft is already in normal flight.
            if (!s.OnGround && (s.RadioAltitudeFt > 100.0 || s.IndicatedAirspeedKt > 80.0 || s.GroundSpeedKt > 80.0))
                return EngineStopCorroborated(s, engineIndex);
            return true;
        }
        // Zero or negative frequencies display as "0.00".
        string Freq(double value) => value > 0 ? value.ToString("0.00", CultureInfo.InvariantCulture) : "0.00";
        // Codes are clamped at zero and padded to four digits, so 7 shows as "0007".
        string Squawk(double value) => Math.Max(0, (int)Math.Round(value)).ToString("0000", CultureInfo.InvariantCulture);
        // Samples that are on the ground, low, nearly stationary yet show more than 150 fpm
        // vertical speed are dropped entirely from the comparison.
        bool IsGroundLoadNoise(SimSnapshot s) => s.OnGround && s.RadioAltitudeFt <= 15.0 && s.GroundSpeedKt <= 5.0 && Math.Abs(s.VerticalSpeedFpm) > 150.0;

        var first = ordered.First();
        // The stability cutoff falls back from tracking start to taxi start to the first sample
        // time.
        DateTime trackingStableUtc = summary?.TrackingStartedUtc ?? summary?.TaxiStartedUtc ?? first.Utc;
        DateTime? touchdownUtc = EffectiveTouchdownUtc(summary, ordered);

        void Add(SimSnapshot s, string text)
        {
            // Detail lines are stamped with the sample's own time and numbered from their own
            // counter, independent of the phase log.
            result.Add(new BlueSkyLogItem(s.Utc, $"[{FormatLogStamp(s.Utc)}z] {text}", 20, seq++));
        }

        int engineCount = (first.Engine1Running ? 1 : 0) + (first.Engine2Running ? 1 : 0) + (first.Engine3Running ? 1 : 0) + (first.Engine4Running ? 1 : 0);
        // The displayed count is at least 2, so a first sample with no engine running still shows
        // "Engines: 2 Jet".
        Add(first, $"Engines: {Math.Max(2, engineCount)} Jet");
        bool prevEngine1 = first.Engine1Running, prevEngine2 = first.Engine2Running, prevEngine3 = first.Engine3Running, prevEngine4 = first.Engine4Running;
        if (first.Engine1Running) { Add(first, "Engine 1: Started"); Add(first, EngineSwitchSpeedLine(first)); }
        if (first.Engine2Running) { Add(first, "Engine 2: Started"); Add(first, EngineSwitchSpeedLine(first)); }
        if (first.Engine3Running) { Add(first, "Engine 3: Started"); Add(first, EngineSwitchSpeedLine(first)); }
        if (first.Engine4Running) { Add(first, "Engine 4: Started"); Add(first, EngineSwitchSpeedLine(first)); }
        // These three lines are emitted for every non-empty log regardless of sample state.
        Add(first, "NOTE: Boarding has started");
        Add(first, "Initial State - Parking Brake: " + (first.ParkingBrakeSet ? "Engaged" : "Released"));
        Add(first, "Main Door Closed");
        Add(first, "COM1: " + Freq(first.Com1ActiveFrequency));
        Add(first, "COM2: " + Freq(first.Com2ActiveFrequency));
        Add(first, "NAV1: " + Freq(first.Nav1ActiveFrequency));
        Add(first, "NAV2: " + Freq(first.Nav2ActiveFrequency));
        Add(first, "Transponder: " + Squawk(first.TransponderCode));
        Add(first, "Seatbelts: " + OnOff(first.SeatbeltSign));
        Add(first, "No Smoking: " + OnOff(first.NoSmokingSign));

        bool activeReverse = first.ReverseThrust1Engaged || first.ReverseThrust2Engaged;
        bool landingReverseEmitted = false;
        DateTime? reverseOffCandidateUtc = null;
        double reverseOffCandidateKts = 0.0;
        DateTime? lastBeaconLightUtc = null;
        DateTime? lastStrobeLightUtc = null;
        DateTime? lastTaxiLightUtc = null;
        DateTime? lastLandingLightUtc = null;
        DateTime? lastPostLandingFlapEventUtc = null;
        bool postLandingFlapCompressionLogged = false;
        // Radio and transponder baselines hold the last logged value, not the last sample. Slow
        // drift therefore accumulates until it crosses the threshold.
        int prevTransponder = (int)Math.Round(first.TransponderCode);
        double prevCom1 = first.Com1ActiveFrequency, prevCom2 = first.Com2ActiveFrequency;
        double prevNav1 = first.Nav1ActiveFrequency, prevNav2 = first.Nav2ActiveFrequency;
        // Each sample is compared with the last sample that passed the filters, so a change that
        // first shows on a skipped sample is logged on the next one.
        var lastChecked = first;
        // Overspeed uses hysteresis: it triggers at 350 kt and clears only below 345 kt. A reading
        // of 348 kt while in overspeed changes nothing.
        bool overspeed = first.IndicatedAirspeedKt >= 350;

        for (int i = 1; i < ordered.Count; i++)
        {
            var prev = lastChecked;
            var s = ordered[i];
            // Skipped samples do not become the comparison baseline.
            if (!IsStableTrackingSample(s, trackingStableUtc))
                continue;
            if (IsGroundLoadNoise(s))
                continue;
            lastChecked = s;

            if (prev.ParkingBrakeSet != s.ParkingBrakeSet) Add(s, "Parking Brake: " + (s.ParkingBrakeSet ? "Engaged" : "Released"));
            if (ShouldLogEngineTransition(s, prevEngine1, s.Engine1Running, 1)) { Add(s, "Engine 1: " + StartedStopped(s.Engine1Running)); Add(s, EngineSwitchSpeedLine(s)); prevEngine1 = s.Engine1Running; }
            if (ShouldLogEngineTransition(s, prevEngine2, s.Engine2Running, 2)) { Add(s, "Engine 2: " + StartedStopped(s.Engine2Running)); Add(s, EngineSwitchSpeedLine(s)); prevEngine2 = s.Engine2Running; }
            if (ShouldLogEngineTransition(s, prevEngine3, s.Engine3Running, 3)) { Add(s, "Engine 3: " + StartedStopped(s.Engine3Running)); Add(s, EngineSwitchSpeedLine(s)); prevEngine3 = s.Engine3Running; }
            if (ShouldLogEngineTransition(s, prevEngine4, s.Engine4Running, 4)) { Add(s, "Engine 4: " + StartedStopped(s.Engine4Running)); Add(s, EngineSwitchSpeedLine(s)); prevEngine4 = s.Engine4Running; }
            if (Math.Abs(prevCom1 - s.Com1ActiveFrequency) >= 0.05) { Add(s, "COM1: " + Freq(s.Com1ActiveFrequency)); prevCom1 = s.Com1ActiveFrequency; }
            if (Math.Abs(prevCom2 - s.Com2ActiveFrequency) >= 0.05) { Add(s, "COM2: " + Freq(s.Com2ActiveFrequency)); prevCom2 = s.Com2ActiveFrequency; }
            if (Math.Abs(prevNav1 - s.Nav1ActiveFrequency) >= 0.05) { Add(s, "NAV1: " + Freq(s.Nav1ActiveFrequency)); prevNav1 = s.Nav1ActiveFrequency; }
            if (Math.Abs(prevNav2 - s.Nav2ActiveFrequency) >= 0.05) { Add(s, "NAV2: " + Freq(s.Nav2ActiveFrequency)); prevNav2 = s.Nav2ActiveFrequency; }
            int transponder = (int)Math.Round(s.TransponderCode);
            // Only code changes of at least 10 are logged, so 1200 to 1201 is ignored while 1200
            // to 2000 is reported.
            if (transponder != prevTransponder && Math.Abs(transponder - prevTransponder) >= 10) { Add(s, "Transponder: " + Squawk(s.TransponderCode)); prevTransponder = transponder; }
            if (prev.GearHandleDown != s.GearHandleDown)
            {
                // Gear changes on the ground below 20 ft and 10 kt within 30 seconds of taxi
                // start, or of the tracking cutoff, are not logged.
                bool takeoffHighDragGearDrop = s.OnGround
                    && s.RadioAltitudeFt <= 20.0
                    && s.GroundSpeedKt <= 10.0
                    && s.Utc < (summary?.TaxiStartedUtc ?? trackingStableUtc).AddSeconds(30);

                // A gear-up seen from 10 seconds before approach start until touchdown is
                // suppressed, unless the summary records a go-around.
                bool postLandingFlapSideEffectGearRetract = !s.GearHandleDown
                    && summary?.ApproachStartedUtc != null
                    && s.Utc >= summary.ApproachStartedUtc.Value.AddSeconds(-10)
                    && (touchdownUtc == null || s.Utc < touchdownUtc.Value)
                    // go-around started — genuine GA retraction must survive
                    && summary?.GoAroundStartedUtc == null;

                if (!takeoffHighDragGearDrop && !postLandingFlapSideEffectGearRetract)
                    Add(s, $"{GearLabel(s, i, summary, ordered.Count)}: {GearText(s)}{SpeedContext(s)}{AttitudeContext(s)}");
            }
            if (prev.FlapsHandleIndex != s.FlapsHandleIndex)
            {
                // On the ground after touchdown, flap changes within 15 seconds of the last logged
                // post-landing flap line are collapsed. The collapse notice is written at most
                // once per log.
                bool postLandingFlapEvent = touchdownUtc != null && s.Utc >= touchdownUtc.Value && s.OnGround;
                if (postLandingFlapEvent && lastPostLandingFlapEventUtc != null
                    && (s.Utc - lastPostLandingFlapEventUtc.Value).TotalSeconds < 15.0)
                {
                    if (!postLandingFlapCompressionLogged)
                    {
                        Add(s, "Flaps: post-landing flap changes compressed in display log");
                        postLandingFlapCompressionLogged = true;
                    }
                }
                else
                {
                    Add(s, $"Flaps: Position {s.FlapsHandleIndex.ToString(CultureInfo.InvariantCulture)}{SpeedContext(s)}{AttitudeContext(s)}");
                    // The 15-second window restarts only when a line is actually logged. With a
                    // line at t=0, changes at t=10 and t=16 are collapsed and logged respectively.
                    if (postLandingFlapEvent) lastPostLandingFlapEventUtc = s.Utc;
                }
            }
            bool postLandingDetail = touchdownUtc != null && s.Utc >= touchdownUtc.Value && s.OnGround;
            // Each light keeps its own last-emit time, passed by reference, along with whether the
            // aircraft is on the ground after touchdown.
            if (prev.BeaconLight != s.BeaconLight && LocalBlueSkyShouldEmitSnapshot(ref lastBeaconLightUtc, s, postLandingDetail)) Add(s, "Light Data: Beacon lights " + OnOff(s.BeaconLight));
            if (prev.TaxiLight != s.TaxiLight && LocalBlueSkyShouldEmitSnapshot(ref lastTaxiLightUtc, s, postLandingDetail)) Add(s, "Light Data: Taxi lights " + OnOff(s.TaxiLight));
            if (prev.LandingLight != s.LandingLight && LocalBlueSkyShouldEmitSnapshot(ref lastLandingLightUtc, s, postLandingDetail)) Add(s, "Light Data: " + LandingLightsLabel(s, i, summary, ordered.Count) + " " + OnOff(s.LandingLight));
            if (prev.StrobeLight != s.StrobeLight && LocalBlueSkyShouldEmitSnapshot(ref lastStrobeLightUtc, s, postLandingDetail)) Add(s, "Light Data: Strobe lights " + OnOff(s.StrobeLight));
            if (prev.SeatbeltSign != s.SeatbeltSign) Add(s, "Seatbelts: " + OnOff(s.SeatbeltSign));
            if (prev.NoSmokingSign != s.NoSmokingSign) Add(s, "No Smoking: " + OnOff(s.NoSmokingSign));
            bool reverseNow = s.ReverseThrust1Engaged || s.ReverseThrust2Engaged;
            bool onGroundAfterTouchdown = touchdownUtc != null && s.Utc >= touchdownUtc.Value && s.OnGround;
            bool ignoreRepeatReverseStart = landingReverseEmitted && onGroundAfterTouchdown;
            // A reverse start is logged only on the ground after touchdown above 10 kt, and only
            // until one landing reverse cycle has been closed.
            if (activeReverse == false && reverseNow && onGroundAfterTouchdown && s.GroundSpeedKt > 10.0 && !ignoreRepeatReverseStart)
            {
                activeReverse = true;
                reverseOffCandidateUtc = null;
                reverseOffCandidateKts = 0.0;
                Add(s, "Reverse Thrust Started: " + Math.Max(0, (int)Math.Round(s.GroundSpeedKt)).ToString() + " knots");
            }
            else if (activeReverse)
            {
                // While reverse is active, the first sample with reverse off becomes a stop
                // candidate, and reverse returning clears that candidate.
                if (reverseNow)
                {
                    reverseOffCandidateUtc = null;
                    reverseOffCandidateKts = 0.0;
                }
                else if (reverseOffCandidateUtc == null)
                {
                    reverseOffCandidateUtc = s.Utc;
                    reverseOffCandidateKts = Math.Max(0.0, s.GroundSpeedKt);
                }
                bool stable = reverseOffCandidateUtc != null && (s.Utc - reverseOffCandidateUtc.Value).TotalSeconds >= 1.0;
                bool groundSpeedCollapsed = onGroundAfterTouchdown && s.GroundSpeedKt <= 2.0 && prev.GroundSpeedKt <= 5.0;
                // The stop is logged once reverse has been off for at least a second, or ground
                // speed has collapsed. With reverse off at 12:00:00 at 60 kt and a sample at
                // 12:00:01, the stop shows 60 knots, while a collapse shows 0.
                if (groundSpeedCollapsed || stable)
                {
                    activeReverse = false;
                    double displayKts = groundSpeedCollapsed ? 0.0 : Math.Max(0.0, reverseOffCandidateKts);
                    Add(s, "Reverse Thrust Stopped: " + Math.Max(0, (int)Math.Round(displayKts)).ToString() + " knots");
                    // Only a stop on the ground after touchdown marks the landing reverse as done
                    // and blocks further start lines.
                    if (onGroundAfterTouchdown)
                        landingReverseEmitted = true;
                }
            }
            if (prev.SlewActive != s.SlewActive) Add(s, "Slew Mode: " + (s.SlewActive ? "Activated" : "Deactivated"));
            // Sim rate changes of at least 0.05 against the previous compared sample are logged
            // with up to two decimals.
            if (Math.Abs(prev.SimRate - s.SimRate) >= 0.05) Add(s, $"Sim Rate: {s.SimRate.ToString("0.##", CultureInfo.InvariantCulture)}x");
            if (!overspeed && s.IndicatedAirspeedKt >= 350) { Add(s, "Overspeed: Encountered"); overspeed = true; }
            else if (overspeed && s.IndicatedAirspeedKt < 345) { Add(s, "Overspeed: Corrected"); overspeed = false; }
        }
        var last = ordered.Last();
        // The summary's aircraft title is preferred over the last sample's title.
        Add(last, "FS Aircraft: " + FirstNonEmpty(summary?.AircraftTitle, last.AircraftTitle));
        Add(last, "FOB: " + Math.Max(0, (int)Math.Round(last.FuelTotalKg)).ToString() + " kgs");
        // The maximum sim rate is taken over all ordered samples, including those skipped by the
        // filters above.
        Add(last, "MaxSim Rate: " + Math.Max(0, (int)Math.Round(ordered.Max(s => s.SimRate))).ToString() + "x");
        return result;
    }
}
