/*
 * Builds a phase-by-phase log of labelled snapshot blocks from recorded simulator samples, plus a
 * descent-start line and a booked-versus-actual departure check. The entry method sorts the
 * samples once, then for each phase picks one sample: it prefers the sample nearest a timestamp
 * from the session summary and otherwise scans for the first sample whose mapped phase name
 * matches. Each picked sample is handed to AppendBlueSkySnapshotBlock, which writes one line per
 * value, all stamped with the sample's time. Takeoff and landing blocks go on to an airport and
 * weather block. NearestKnownAirport and the mismatch check both read the booked departure ICAO
 * held in _velratecDepIcao.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using JetTrack.Models;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JetTrack;

public sealed partial class ProbeForm : Form
{
    /// <summary>
    /// Blocks come out in a fixed phase order rather than in time order, and each key in emitted
    /// can produce at most one block. A null or empty sample list returns an empty list before the
    /// summary is touched.
    /// </summary>
    private IEnumerable<BlueSkyLogItem> BuildBlueSkyEventSnapshotLogLines(List<SimSnapshot> samples, SessionSummary summary, SimSnapshot fallback)
    {
        var lines = new List<BlueSkyLogItem>();
        if (samples == null || samples.Count == 0) return lines;
        // The sort makes a new list, so the caller's list is left as it was. Ties on time fall
        // back to Sequence. FirstPhaseSample stops at its upper bound with break, and the
        // nearest-sample helpers keep the earlier of two equally close samples, so both rely on
        // this order.
        samples = samples.OrderBy(s => s.Utc).ThenBy(s => s.Sequence).ToList();
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The key is reserved only after a sample inside the window has been found, so a phase
        // whose anchor has no nearby sample does not block a later attempt under the same key.
        void TryAppendAnchoredSnapshot(string key, DateTime? anchorUtc, string label, bool includeAirport, double maxGapSeconds)
        {
            if (summary == null || !anchorUtc.HasValue || string.IsNullOrWhiteSpace(key)) return;
            var anchor = anchorUtc.Value;
            var sample = FindNearestSampleWithin(samples, anchor, maxGapSeconds);
            if (sample == null) return;
            if (!emitted.Add(key)) return;
            AppendBlueSkySnapshotBlock(lines, sample, summary, label, includeAirport);
        }

        // Pushback is logged only if it lasted at least 6 seconds and began before taxi, or if
        // there is no taxi time. For example, a start at 10:00:00 with completion at 10:00:04
        // lasts 4 s and is skipped.
        if ((summary?.PushbackStartedUtc != null)
            && (summary.PushbackCompletedUtc != null)
            && (((summary.PushbackCompletedUtc.Value - summary.PushbackStartedUtc.Value).TotalSeconds) >= 6)
            && ((summary.TaxiStartedUtc == null) || (summary.PushbackStartedUtc.Value < summary.TaxiStartedUtc.Value)))
        {
            TryAppendAnchoredSnapshot("pushback", summary?.PushbackStartedUtc, "Pushback Snapshot", false, 90);
        }

        TryAppendAnchoredSnapshot("taxi", summary?.TaxiStartedUtc, "Taxi Out Snapshot", false, 90);
        TryAppendAnchoredSnapshot("takeoff_roll", summary?.TakeoffRollStartedUtc, "Takeoff Roll Snapshot", true, 90);

        var takeoffUtc = ValidTakeoffUtcForPilotLog(summary, samples);
        TryAppendAnchoredSnapshot("takeoff", takeoffUtc, "Takeoff Snapshot", true, 90);
        // Touchdown is looked up only when a valid takeoff exists. Without a takeoff it stays
        // null, so no landing block is written and the phase scans below get no upper bound.
        var touchdownUtc = takeoffUtc == null ? null : EffectiveTouchdownUtc(summary, samples);

        // The sample must lie within 120 s of the summary's level-flight start. Failing that, the
        // first sample mapped to "Level Flight" is used, taken from at least 20 s after takeoff
        // and before touchdown.
        SimSnapshot levelSample = (summary?.LevelFlightStartedUtc != null ? FindNearestSampleWithin(samples, summary.LevelFlightStartedUtc.Value, 120) : null)
                                  ?? FirstPhaseSample(samples, summary, "Level Flight", takeoffUtc, touchdownUtc);
        if (levelSample != null && emitted.Add("level_flight"))
        {
            AppendBlueSkySnapshotBlock(lines, levelSample, summary, "Level Flight Snapshot", false);
        }

        SimSnapshot stepClimbSample = (summary?.StepClimbStartedUtc != null ? FindNearestSampleWithin(samples, summary.StepClimbStartedUtc.Value, 120) : null)
                                      ?? FirstPhaseSample(samples, summary, "Step Climb", takeoffUtc, touchdownUtc);
        if (stepClimbSample != null && emitted.Add("step_climb"))
        {
            AppendBlueSkySnapshotBlock(lines, stepClimbSample, summary, "Step Climb Snapshot", false);
        }

        SimSnapshot cruiseSample = (summary?.CruiseStartedUtc != null ? FindNearestSampleWithin(samples, summary.CruiseStartedUtc.Value, 120) : null)
                                   ?? FirstPhaseSample(samples, summary, "Cruise", takeoffUtc, touchdownUtc);
        if (cruiseSample != null && emitted.Add("cruise"))
        {
            AppendBlueSkySnapshotBlock(lines, cruiseSample, summary, "Cruise Snapshot", false);
        }

        // Descent is considered only after a valid takeoff. FindDescentStartSample already applies
        // its own three-minute and vertical-speed rules before the phase scan is tried.
        SimSnapshot descentSample = takeoffUtc == null
            ? null
            : FindDescentStartSample(samples, summary) ?? FirstPhaseSample(samples, summary, "Descent", takeoffUtc, touchdownUtc);
        if (descentSample != null && emitted.Add("descent"))
        {
            AppendBlueSkySnapshotBlock(lines, descentSample, summary, "Descent Snapshot", false);
        }

        SimSnapshot approachSample = (summary?.ApproachStartedUtc != null ? FindNearestSampleWithin(samples, summary.ApproachStartedUtc.Value, 120) : null)
                                     ?? FirstPhaseSample(samples, summary, "Approach", takeoffUtc, touchdownUtc);
        if (approachSample != null && emitted.Add("approach"))
        {
            AppendBlueSkySnapshotBlock(lines, approachSample, summary, "Approach Snapshot", false);
        }

        // For final approach, the first sample at or after the start within 30 s is tried first.
        // Next comes the nearest sample within 10 s, which may lie slightly before the start, and
        // last the phase scan.
        SimSnapshot finalSample = (summary?.FinalApproachStartedUtc != null
                                  ? (FindFirstSampleAtOrAfterWithin(samples, summary.FinalApproachStartedUtc.Value, 30)
                                     ?? FindNearestSampleWithin(samples, summary.FinalApproachStartedUtc.Value, 10))
                                  : null)
                                  ?? FirstPhaseSample(samples, summary, "Final Approach", takeoffUtc, touchdownUtc);
        // The go-around sample is chosen here, but it is written after the final-approach block,
        // so the final block always comes first in the output.
        var goAroundAnchorUtc = ValidGoAroundAnchor(summary, touchdownUtc);
        SimSnapshot goAroundSample = (goAroundAnchorUtc != null ? FindNearestSampleWithin(samples, goAroundAnchorUtc.Value, 120) : null)
                                     ?? FirstPhaseSample(samples, summary, "Go-Around", takeoffUtc, touchdownUtc);
        if (finalSample != null && emitted.Add("final"))
        {
            AppendBlueSkySnapshotBlock(lines, finalSample, summary, "Final Approach Snapshot", false);
        }
        if (goAroundSample != null && emitted.Add("goaround"))
        {
            AppendBlueSkySnapshotBlock(lines, goAroundSample, summary, "Go-Around Snapshot", false);
        }

        if (touchdownUtc.HasValue
            && !emitted.Contains("landing"))
        {
            // The landing sample must fall within PostLandingTaxiEnableDelaySeconds of touchdown
            // on either side. The key is added only when such a sample exists.
            var landingSample = FindNearestSampleWithin(samples, touchdownUtc.Value, PostLandingTaxiEnableDelaySeconds);
            if (landingSample != null)
            {
                emitted.Add("landing");
                AppendBlueSkySnapshotBlock(lines, landingSample, summary, "Landing Snapshot", includeAirportBlock: true);
            }
        }

        // The parked anchor may also use the fallback snapshot, and its window of 120 s is wider
        // than the 90 s used for the ground phases.
        TryAppendAnchoredSnapshot("parked", EffectivePostLandingParkedUtcForLog(summary, samples, fallback), "Parked Snapshot", false, 120);

        return lines;
    }

    /// <summary>
    /// Finds the first clear descent after a valid takeoff. The summary's descent start is accepted
    /// only when its nearest sample within 120 s is at least 3 minutes after takeoff. For example,
    /// with takeoff at 12:00 and a recorded descent start at 12:02, that start is rejected and the
    /// scan begins at 12:03. The scan takes the first airborne sample before touchdown with
    /// vertical speed of -500 fpm or lower.
    /// </summary>
    private SimSnapshot FindDescentStartSample(List<SimSnapshot> samples, SessionSummary summary)
    {
        if (samples == null || samples.Count == 0) return null;
        var takeoffUtc = ValidTakeoffUtcForPilotLog(summary, samples);
        if (takeoffUtc == null) return null;

        // Existing phase start is optional; fallback always scans the selected range.
        if (summary != null && summary.DescentStartedUtc != null)
        {
            var fromPhase = FindNearestSampleWithin(samples, summary.DescentStartedUtc.Value, 120);
            if (fromPhase != null && fromPhase.Utc >= takeoffUtc.Value.AddMinutes(3)) return fromPhase;
        }

        var touchdownUtc = EffectiveTouchdownUtc(summary, samples);
        return samples
            .Where(s => s.Utc >= takeoffUtc.Value.AddMinutes(3))
            .Where(s => !touchdownUtc.HasValue || s.Utc < touchdownUtc.Value)
            .Where(s => !s.OnGround)
            .OrderBy(s => s.Utc)
            .ThenBy(s => s.Sequence)
            .FirstOrDefault(s => s.VerticalSpeedFpm <= -500);
    }

    /// <summary>
    /// Formats a one-line descent report. Altitudes and speeds are clamped at zero, but vertical
    /// speed keeps its sign. Math.Round rounds halves to even by default, so 2.5 fpm prints as 2.
    /// </summary>
    private string BuildDescentStartedLine(SimSnapshot sample, SessionSummary summary)
    {
        var cruise = EffectiveCruiseAltitudeFt();
        var filedLevel = cruise.HasValue ? FormatFlightLevel(cruise.Value) : "N/A";
        // A null maximum altitude compares as false against 0, so both a missing value and a
        // non-positive one print "N/A".
        var actualMax = summary?.MaxAltitudeAmslFt > 0
            ? $"{FormatFlightLevel(summary.MaxAltitudeAmslFt)} / {Math.Round(summary.MaxAltitudeAmslFt).ToString(CultureInfo.InvariantCulture)} ft"
            : "N/A";
        var agl = Math.Max(0, (int)Math.Round(sample.RadioAltitudeFt));
        var amsl = Math.Max(0, (int)Math.Round(sample.AltitudeAmslFt));
        var vs = (int)Math.Round(sample.VerticalSpeedFpm);
        var ias = Math.Max(0, (int)Math.Round(sample.IndicatedAirspeedKt));
        var gs = Math.Max(0, (int)Math.Round(sample.GroundSpeedKt));
        return "Descent started (VS: " + vs.ToString(CultureInfo.InvariantCulture)
            + " fpm, AMSL: " + amsl.ToString(CultureInfo.InvariantCulture)
            + " ft, AGL: " + agl.ToString(CultureInfo.InvariantCulture)
            + " ft, IAS: " + ias.ToString(CultureInfo.InvariantCulture)
            + " knots, GS: " + gs.ToString(CultureInfo.InvariantCulture)
            + " knots, filed/planned level: " + filedLevel
            + ", actual max altitude: " + actualMax + ")";
    }

    /// <summary>
    /// Sorts the whole list by absolute time gap, which costs O(n log n) per call. OrderBy is
    /// stable, so when two samples are equally close the one earlier in the list wins.
    /// </summary>
    private static SimSnapshot FindNearestSample(List<SimSnapshot> samples, DateTime utc)
    {
        if (samples == null || samples.Count == 0) return null;
        return samples
            .OrderBy(s => Math.Abs((s.Utc - utc).TotalSeconds))
            .FirstOrDefault();
    }

    private static SimSnapshot FindNearestSampleWithin(List<SimSnapshot> samples, DateTime utc, double maxSeconds)
    {
        var sample = FindNearestSample(samples, utc);
        if (sample == null) return null;
        // The bound is inclusive: a sample exactly 90.0 s from the anchor passes a 90-second
        // window.
        return Math.Abs((sample.Utc - utc).TotalSeconds) <= maxSeconds ? sample : null;
    }

    /// <summary>
    /// Looks only forward from the anchor, with an inclusive window. A sample 0.5 s before the
    /// anchor is never returned, even if it is the closest one.
    /// </summary>
    private static SimSnapshot FindFirstSampleAtOrAfterWithin(List<SimSnapshot> samples, DateTime utc, double maxSeconds)
    {
        if (samples == null || samples.Count == 0) return null;
        return samples
            .Where(s => s.Utc >= utc && (s.Utc - utc).TotalSeconds <= maxSeconds)
            .OrderBy(s => s.Utc)
            .ThenBy(s => s.Sequence)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the first sample, in list order, that MapPirepPhase labels with phaseName. It skips
    /// the first 20 s after afterUtc and stops at the first sample at or past beforeUtc. That break
    /// is correct only for a list sorted by time. The index and count passed on refer to this list.
    /// </summary>
    private SimSnapshot FirstPhaseSample(List<SimSnapshot> samples, SessionSummary summary, string phaseName, DateTime? afterUtc, DateTime? beforeUtc)
    {
        if (samples == null || samples.Count == 0) return null;
        for (int i = 0; i < samples.Count; i++)
        {
            var sample = samples[i];
            if (afterUtc != null && sample.Utc < afterUtc.Value.AddSeconds(20)) continue;
            if (beforeUtc != null && sample.Utc >= beforeUtc.Value) break;
            if (string.Equals(MapPirepPhase(sample, summary, i, samples.Count), phaseName, StringComparison.OrdinalIgnoreCase))
                return sample;
        }
        return null;
    }

    /// <summary>
    /// Every line shares the sample's timestamp, so the block stays together when it is ordered by
    /// time. Which optional lines appear depends both on the sample state and on how the label
    /// begins.
    /// </summary>
    private void AppendBlueSkySnapshotBlock(List<BlueSkyLogItem> lines, SimSnapshot sample, SessionSummary summary, string label, bool includeAirportBlock)
    {
        if (sample == null) return;
        var ts = sample.Utc;
        AddBlueSkyRawNoSample($"NOTE: {label}", lines, ts);
        if (IsUsableCoordinate(sample.LatitudeDeg, sample.LongitudeDeg))
        {
            AddBlueSkyRawNoSample($"Aircraft Position: {sample.LatitudeDeg.ToString("0.000000", CultureInfo.InvariantCulture)}, {sample.LongitudeDeg.ToString("0.000000", CultureInfo.InvariantCulture)}", lines, ts);
        }
        // The landing rate comes from the summary's touchdown value, not from the sample's own
        // vertical speed.
        if ((label.StartsWith("Landing", StringComparison.OrdinalIgnoreCase))
            && summary != null
            && summary.TouchdownVsFpm != null)
        {
            AddBlueSkyRawNoSample($"Landing Rate: {FormatLandingRateForLog(summary.TouchdownVsFpm.Value)}", lines, ts);
        }
        AddBlueSkyRawNoSample($"GS: {Math.Max(0, (int)Math.Round(sample.GroundSpeedKt)).ToString(CultureInfo.InvariantCulture)} knots", lines, ts);
        AddBlueSkyRawNoSample($"TAS: {Math.Max(0, (int)Math.Round(sample.TrueAirspeedKt)).ToString(CultureInfo.InvariantCulture)} knots", lines, ts);
        AddBlueSkyRawNoSample($"IAS: {Math.Max(0, (int)Math.Round(sample.IndicatedAirspeedKt)).ToString(CultureInfo.InvariantCulture)} knots", lines, ts);
        AddBlueSkyRawNoSample($"VS: {FormatDisplayFpm(sample.VerticalSpeedFpm)}", lines, ts);
        AddBlueSkyRawNoSample($"AGL: {Math.Max(0, (int)Math.Round(sample.RadioAltitudeFt)).ToString(CultureInfo.InvariantCulture)} ft", lines, ts);
        // AMSL is not clamped, unlike AGL, so a sample below sea level prints a negative altitude.
        AddBlueSkyRawNoSample($"AMSL: {((int)Math.Round(sample.AltitudeAmslFt)).ToString(CultureInfo.InvariantCulture)} ft", lines, ts);
        AddBlueSkyRawNoSample($"FOB: {Math.Max(0, (int)Math.Round(sample.FuelTotalKg)).ToString(CultureInfo.InvariantCulture)} kgs", lines, ts);
        // Fuel used is printed only when a departure anchor exists and the current fuel is
        // positive and not above it, so the figure cannot go negative. For example, an anchor of
        // 12000 kg and 9500.4 kg on board gives 2499.6, which prints as 2500 kgs.
        if (summary?.DepartureFuelAnchorKg is double fuelUsedAnchor && sample.FuelTotalKg > 0 && sample.FuelTotalKg <= fuelUsedAnchor)
        {
            AddBlueSkyRawNoSample(
                $"Fuel Used: {Math.Max(0, (int)Math.Round(fuelUsedAnchor - sample.FuelTotalKg)).ToString(CultureInfo.InvariantCulture)} kgs",
                lines,
                ts);
        }
        AddBlueSkyRawNoSample($"Heading: {Math.Max(0, (int)Math.Round(sample.HeadingMagDeg)).ToString(CultureInfo.InvariantCulture)}°", lines, ts);
        AddBlueSkyRawNoSample($"Pitch: {FormatDisplayDeg(sample.PitchDeg)}", lines, ts);
        AddBlueSkyRawNoSample($"Bank: {FormatDisplayDeg(sample.BankDeg)}", lines, ts);
        AddBlueSkyRawNoSample($"Flaps: Position {sample.FlapsHandleIndex.ToString(CultureInfo.InvariantCulture)}", lines, ts);
        // Approach, final and landing blocks use the wording "Landing Gear". All other blocks
        // report the same handle state as "Gear Handle".
        var gearLabel = label.StartsWith("Approach", StringComparison.OrdinalIgnoreCase)
            || label.StartsWith("Final", StringComparison.OrdinalIgnoreCase)
            || label.StartsWith("Landing", StringComparison.OrdinalIgnoreCase)
            ? "Landing Gear" : "Gear Handle";
        AddBlueSkyRawNoSample($"Snapshot State - {gearLabel}: {(sample.GearHandleDown ? "Extended" : "Retracted")}", lines, ts);
        if (sample.OnGround
            || label.StartsWith("Taxi", StringComparison.OrdinalIgnoreCase)
            || label.StartsWith("Parked", StringComparison.OrdinalIgnoreCase)
            || label.StartsWith("Landing", StringComparison.OrdinalIgnoreCase))
        {
            AddBlueSkyRawNoSample($"Snapshot State - Parking Brake: {(sample.ParkingBrakeSet ? "Engaged" : "Released")}", lines, ts);
        }
        var spoilerPercent = Math.Max(0, (int)Math.Round(sample.SpoilersPercent));
        // The threshold applies after rounding: 1.4% rounds to 1 and is omitted, while 1.6% rounds
        // to 2 and is printed.
        if (spoilerPercent > 1)
        {
            AddBlueSkyRawNoSample($"Speedbrake: {spoilerPercent.ToString(CultureInfo.InvariantCulture)}%", lines, ts);
        }
        if (sample.ReverseThrust1Engaged || sample.ReverseThrust2Engaged)
        {
            AddBlueSkyRawNoSample("Reverse Thrust: Active", lines, ts);
        }
        AddBlueSkyRawNoSample($"Aircraft Weight: {EstimateAircraftWeightKg(sample, summary).ToString("0.##", CultureInfo.InvariantCulture)} kgs", lines, ts);

        if (includeAirportBlock)
        {
            // Both "Takeoff Roll" and "Takeoff" labels start with "Takeoff", so both take the
            // departure branch. Landing takes the other branch.
            AppendRunwayWeatherSnapshotBlock(lines, ts, sample, summary, departure: label.StartsWith("Takeoff", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Adds fuel on board, with negative values treated as zero, to a base chosen by whether the
    /// detected family string contains "A321" or "A320". For example, an A320 carrying 8000 kg
    /// gives 61000 + 8000 = 69000 kg.
    /// </summary>
    private double EstimateAircraftWeightKg(SimSnapshot sample, SessionSummary summary)
    {
        var family = DetectAircraftFamilyForEvidence(FirstNonEmpty(summary?.AircraftTitle, sample.AircraftTitle));
        var emptyOperatingEstimateKg = family.Contains("A321")
            ? 64200d
            : (family.Contains("A320") ? 61000d : 60000d);
        return Math.Max(0, emptyOperatingEstimateKg + Math.Max(0, sample.FuelTotalKg));
    }

    private void AppendRunwayWeatherSnapshotBlock(List<BlueSkyLogItem> lines, DateTime ts, SimSnapshot sample, SessionSummary summary, bool departure)
    {
        if (departure)
        {
            var nearestAirport = NearestKnownAirport(sample, _velratecDepIcao);
            var depAirport = nearestAirport.Icao;
            var runway = InferDepartureRunwayDesignator(sample, depAirport);
            AddBlueSkyRawNoSample($"Nearest Airport: {depAirport}", lines, ts);
            AddBlueSkyRawNoSample($"Distance: {nearestAirport.DistanceKm.ToString("0.00", CultureInfo.InvariantCulture)} kms", lines, ts);
            AddBlueSkyRawNoSample($"Runway: {runway} - {depAirport}", lines, ts);
            AddBlueSkyRawNoSample($"Ground Surface: {DecodeSurfaceType(sample.SurfaceType)}", lines, ts);
            AddBlueSkyRawNoSample("Ground Condition: Normal", lines, ts);
            AddBlueSkyRawNoSample("NOTE: Weather Report", lines, ts);
            AddBlueSkyRawNoSample($"Wind Heading: {Math.Max(0, (int)Math.Round(sample.AmbientWindDirectionDeg)).ToString(CultureInfo.InvariantCulture)}°", lines, ts);
            AddBlueSkyRawNoSample($"Wind Speed: {Math.Max(0, (int)Math.Round(sample.AmbientWindVelocityKt)).ToString(CultureInfo.InvariantCulture)} knots", lines, ts);
            AddBlueSkyRawNoSample($"OAT: {((int)Math.Round(sample.AmbientTemperatureC)).ToString(CultureInfo.InvariantCulture)}° C", lines, ts);
            AddBlueSkyRawNoSample($"TAT: {((int)Math.Round(sample.TotalAirTemperatureC)).ToString(CultureInfo.InvariantCulture)}° C", lines, ts);
            // The Kohlsman setting is used when it is positive; otherwise sea-level pressure is
            // used.
            AddBlueSkyRawNoSample($"QNH: {Math.Max(0, (int)Math.Round(sample.KohlsmanSettingMb > 0 ? sample.KohlsmanSettingMb : sample.SeaLevelPressureMb)).ToString(CultureInfo.InvariantCulture)} mb", lines, ts);
            // Precipitation, dew point, visibility and ground condition are fixed text and do not
            // come from the sample.
            AddBlueSkyRawNoSample("Precipitation: None", lines, ts);
            AddBlueSkyRawNoSample("Dew Point: 0° C", lines, ts);
            AddBlueSkyRawNoSample("Visibility: 10 kms", lines, ts);
        }
        else
        {
            var weatherBlock = new StringBuilder();
            AppendBlueSkyWeatherBlock(weatherBlock, ts, sample, summary);
            // The weather text is split after turning CRLF into LF, so either line ending gives
            // the same lines. Blank lines are dropped, and each remaining line is added directly
            // with the same timestamp.
            foreach (var rawLine in weatherBlock.ToString().Replace("\r\n", "\n").Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.Length > 0) lines.Add(new BlueSkyLogItem(ts, line, 45, 0));
            }
        }
    }

    /// <summary>
    /// Returns an ICAO code and a distance in kilometres, converting nautical miles at 1.852 km per
    /// nm. The booked code, or "----" when there is none, is returned with distance 0 when the
    /// coordinates are unusable.
    /// </summary>
    private (string Icao, double DistanceKm) NearestKnownAirport(SimSnapshot sample, string fallbackIcao)
    {
        var fallback = FirstNonEmpty(fallbackIcao, "----").ToUpperInvariant();
        if (!IsUsableCoordinate(sample.LatitudeDeg, sample.LongitudeDeg))
        {
            return (fallback, 0);
        }

        // Check the selected booking directly before scanning the full regional fallback table.
        // This pins multi-departure bookings to the booked origin ICAO.
        if (TrySelectedFlightAirportPosition(fallback, out var selectedLat, out var selectedLon))
        {
            // 25 km is about 13.5 nm. Inside that radius the booked airport wins even if another
            // known airport is closer.
            var selectedKm = DistanceNm(sample.LatitudeDeg, sample.LongitudeDeg, selectedLat, selectedLon) * 1.852;
            if (selectedKm <= 25.0) return (fallback, selectedKm);
        }

        if (TryKnownAirportPosition(fallback, out var fallbackLat, out var fallbackLon))
        {
            var fallbackKm = DistanceNm(sample.LatitudeDeg, sample.LongitudeDeg, fallbackLat, fallbackLon) * 1.852;
            if (fallbackKm <= 25.0) return (fallback, fallbackKm);
        }

        var best = fallback;
        var bestNm = double.MaxValue;
        foreach (var item in KnownAirportPositions())
        {
            // This value is in nautical miles. It becomes kilometres only after the loop, so
            // comparisons inside the loop are all in the same unit.
            var nm = DistanceNm(sample.LatitudeDeg, sample.LongitudeDeg, item.lat, item.lon);
            if (nm < bestNm)
            {
                bestNm = nm;
                best = item.icao;
            }
        }
        // An empty airport table leaves bestNm at MaxValue. In that case the fallback ICAO is
        // returned with a zero distance rather than an overflowed one.
        if (bestNm == double.MaxValue) return (fallback, 0);

        var bestKm = bestNm * 1.852;
        // A scan result farther than 75 km is replaced by the booked airport when one is set. For
        // example, 40 nm is 74.08 km and keeps the scan result, while 41 nm is 75.93 km and falls
        // back. The distance is 0 if the booked airport's position is unknown.
        if (bestKm > 75.0 && fallback != "----")
        {
            if (TrySelectedFlightAirportPosition(fallback, out var lat, out var lon))
            {
                return (fallback, DistanceNm(sample.LatitudeDeg, sample.LongitudeDeg, lat, lon) * 1.852);
            }
            if (TryKnownAirportPosition(fallback, out lat, out lon))
            {
                return (fallback, DistanceNm(sample.LatitudeDeg, sample.LongitudeDeg, lat, lon) * 1.852);
            }
            return (fallback, 0);
        }

        return (best, bestKm);
    }

    /// <summary>
    /// Returns null unless both codes are four characters long and differ. Otherwise it returns a
    /// tag string: booked "AAAA" with actual "BBBB" gives
    /// "departure_airport_mismatch:booked_AAAA_actual_BBBB".
    /// </summary>
    private string BuildDepartureMismatchReviewReason(SessionSummary summary, List<SimSnapshot> samples)
    {
        var bookedDeparture = (_velratecDepIcao ?? "").Trim().ToUpperInvariant();
        if (bookedDeparture.Length != 4) return null;

        var actualDeparture = ResolveActualTakeoffAirport(summary, samples);
        if (actualDeparture.Length != 4) return null;
        return string.Equals(bookedDeparture, actualDeparture, StringComparison.OrdinalIgnoreCase)
            ? null
            : "departure_airport_mismatch:booked_" + bookedDeparture + "_actual_" + actualDeparture;
    }
}
