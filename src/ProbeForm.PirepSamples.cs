/*
 * Turns a session's recorded simulator samples into the RawData rows of a flight report.
 * BuildPirepRawDataPoints loads the samples from the session's samples.jsonl file.
 * SelectPirepRawSamples then trims them to the tracked time window, drops position jumps, keeps
 * points near each recorded lifecycle timestamp plus an evenly spaced thinning, and caps the set
 * through LimitPirepRawCandidateSamples. MapPirepPhase labels each kept sample with a flight phase
 * from the session summary's timestamps and the detector state, and the row is formatted as
 * invariant-culture strings. The airport lookups read the known airport table or the selected
 * flight's departure and arrival fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json;
using JetTrack.Models;
using JetTrack.Recording;
using JetTrack.Detection;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JetTrack;

public sealed partial class ProbeForm : Form
{
    /// <summary>
    /// Rounds to one decimal place and passes null through, so 12.34 becomes 12.3 and a missing
    /// value stays missing.
    /// </summary>
    private static double? RoundNullable(double? value) => value.HasValue ? Math.Round(value.Value, 1) : null;

    /// <summary>
    /// Returns an empty list when no usable samples were loaded. Otherwise it returns one row per
    /// selected sample, in time order, named point0, point1 and so on.
    /// </summary>
    private List<Dictionary<string, string>> BuildPirepRawDataPoints(SessionSummary summary)
    {
        var samples = LoadPirepRawSamples();
        var rows = new List<Dictionary<string, string>>();
        if (samples.Count == 0) return rows;

        var selected = SelectPirepRawSamples(samples, summary);
        int index = 0;
        foreach (var item in selected)
        {
            // The running index and total count are passed so that the first row can be labelled
            // Preflight before tracking has started.
            var phase = MapPirepPhase(item, summary, index, selected.Count);
            // A sample without a timestamp is stamped with the current time, so every row still
            // gets readable clock fields.
            var utc = item.Utc == DateTime.MinValue ? DateTime.UtcNow : item.Utc;
            var local = utc.ToLocalTime();
            // FOB must come from the actual simulator fuel totals. Never use altitude as fallback.
            double fobLb = item.FuelTotalLb > 0 ? item.FuelTotalLb : item.FuelTotalKg * 2.20462262185;
            // A magnetic heading of exactly zero is treated as missing, so the true heading is
            // used instead.
            var headingValue = ((int)Math.Round(NormalizeHeading(item.HeadingMagDeg > 0 ? item.HeadingMagDeg : item.HeadingTrueDeg))).ToString(CultureInfo.InvariantCulture);

            rows.Add(new Dictionary<string, string>
            {
                ["name"] = "point" + index,
                ["time"] = "[" + local.ToString("HH:mm", CultureInfo.InvariantCulture) + "l]",
                ["jettrack_utc"] = utc.ToString("O", CultureInfo.InvariantCulture),
                ["jettrack_sequence"] = item.Sequence.ToString(CultureInfo.InvariantCulture),
                ["lat"] = item.LatitudeDeg.ToString("0.###############", CultureInfo.InvariantCulture),
                ["lng"] = item.LongitudeDeg.ToString("0.###############", CultureInfo.InvariantCulture),
                ["alt"] = Math.Max(0, (int)Math.Round(item.AltitudeAmslFt)).ToString(CultureInfo.InvariantCulture),
                // Aircraft heading, magnetic when available, otherwise true.
                ["head"] = headingValue,
                // Ground speed in knots, never true airspeed and never IAS, as an integer.
                ["gs"] = Math.Max(0, (int)Math.Round(item.GroundSpeedKt)).ToString(CultureInfo.InvariantCulture),
                ["phase"] = phase,
                ["warning"] = "0",
                ["warningdetail"] = "",
                ["fob"] = fobLb.ToString("0.00", CultureInfo.InvariantCulture),
                ["time_fs_zulu"] = "FS[" + utc.ToString("HH:mm", CultureInfo.InvariantCulture) + "z]",
                ["time_fs_local"] = "FS[" + local.ToString("HH:mm", CultureInfo.InvariantCulture) + "l]",
                ["time_rw_zulu"] = "FS[" + utc.ToString("HH:mm", CultureInfo.InvariantCulture) + "z]",
                ["time_rw_local"] = "FS[" + local.ToString("HH:mm", CultureInfo.InvariantCulture) + "l]"
            });
            // The index only advances for rows actually added, so point names stay contiguous.
            index++;
        }

        return rows;
    }

    /// <summary>
    /// Reads one JSON object per line from the recorder's session directory, matching property
    /// names without regard to case. A missing file yields an empty list.
    /// </summary>
    private List<SimSnapshot> LoadPirepRawSamples()
    {
        var path = Path.Combine(_recorder.SessionDirectory, "samples.jsonl");
        var result = new List<SimSnapshot>();
        if (!File.Exists(path)) return result;

        foreach (var line in File.ReadLines(path))
        {
            // Blank lines are skipped, and a line that fails to deserialize is dropped by the
            // empty catch, so one corrupt line cannot abort the whole load.
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var sample = JsonSerializer.Deserialize<SimSnapshot>(line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // The simulator can expose the first session/shutdown samples with
                // 0,0 lat/lon. Never let those samples become RawData rows.
                if (sample != null && !(Math.Abs(sample.LatitudeDeg) < 1e-6 && Math.Abs(sample.LongitudeDeg) < 1e-6))
                    result.Add(sample);
            }
            catch
            {
            }
        }

        // The result is sorted by UTC, which the selection below assumes when it compares
        // neighbouring samples.
        return result.OrderBy(s => s.Utc).ToList();
    }

    private static IEnumerable<(string icao,double lat,double lon)> KnownAirportPositions()
    {
        return KnownAirportTable.Value;
    }

    /// <summary>
    /// The code is trimmed and upper-cased before a linear search, so " egll " matches "EGLL". The
    /// first match wins, and a miss returns false with both outputs set to zero.
    /// </summary>
    private static bool TryKnownAirportPosition(string icao,out double lat,out double lon)
    {
        var key=(icao??"").Trim().ToUpperInvariant();
        foreach(var a in KnownAirportPositions()) if(a.icao==key){lat=a.lat;lon=a.lon;return true;}
        lat=0;lon=0;return false;
    }

    /// <summary>
    /// Only four-character codes can match. Departure is checked before arrival, so when both
    /// fields hold the same code, the departure coordinates are returned.
    /// </summary>
    private bool TrySelectedFlightAirportPosition(string icao, out double lat, out double lon)
    {
        var key = (icao ?? "").Trim().ToUpperInvariant();

        if (key.Length == 4
            && key == (_velratecDepIcao ?? "").Trim().ToUpperInvariant()
            && _velratecDepLat.HasValue
            && _velratecDepLon.HasValue
            && IsUsableCoordinate(_velratecDepLat.Value, _velratecDepLon.Value))
        {
            lat = _velratecDepLat.Value;
            lon = _velratecDepLon.Value;
            return true;
        }

        if (key.Length == 4
            && key == (_velratecArrIcao ?? "").Trim().ToUpperInvariant()
            && _velratecArrLat.HasValue
            && _velratecArrLon.HasValue
            && IsUsableCoordinate(_velratecArrLat.Value, _velratecArrLon.Value))
        {
            lat = _velratecArrLat.Value;
            lon = _velratecArrLon.Value;
            return true;
        }

        lat = 0;
        lon = 0;
        return false;
    }

    /// <summary>
    /// Rejects NaN, infinity, any point within 1e-6 degrees of 0,0, and anything outside ±90
    /// latitude or ±180 longitude.
    /// </summary>
    private static bool IsUsableCoordinate(double lat, double lon)
    {
        if (double.IsNaN(lat) || double.IsNaN(lon) || double.IsInfinity(lat) || double.IsInfinity(lon)) return false;
        if (Math.Abs(lat) < 1e-6 && Math.Abs(lon) < 1e-6) return false;
        return lat >= -90.0 && lat <= 90.0 && lon >= -180.0 && lon <= 180.0;
    }

    /// <summary>
    /// Worked example: two points one degree of latitude apart give a ≈ sin²(0.5°), and 6880.13 ×
    /// 0.008727 rad ≈ 60.04 nm.
    /// </summary>
    private static double DistanceNm(double lat1,double lon1,double lat2,double lon2)
    {
        // Haversine distance; 6880.13 is twice the earth's radius in nautical miles, so the result
        // comes out in nautical miles.
        double ToRadians(double d)=>d*Math.PI/180.0;double a=Math.Sin(ToRadians(lat2-lat1)/2)*Math.Sin(ToRadians(lat2-lat1)/2)+Math.Cos(ToRadians(lat1))*Math.Cos(ToRadians(lat2))*Math.Sin(ToRadians(lon2-lon1)/2)*Math.Sin(ToRadians(lon2-lon1)/2);return 6880.13*Math.Atan2(Math.Sqrt(a),Math.Sqrt(1-a));
    }

    private bool IsSampleWithinRouteCorridor(SimSnapshot sample)
    {
        return true;
    }

    /// <summary>
    /// Applies the same time window and jump filter as the first half of SelectPirepRawSamples, but
    /// returns every surviving sample without anchoring or thinning.
    /// </summary>
    private List<SimSnapshot> SelectScopedPirepSamplesForLog(List<SimSnapshot> samples, SessionSummary summary)
    {
        if (samples.Count == 0) return new List<SimSnapshot>();

        // The window starts at tracking start, else taxi start, else the first sample. The end
        // falls back from post-landing parked, to ended, to touchdown, to the last sample.
        DateTime startUtc = summary?.TrackingStartedUtc ?? summary?.TaxiStartedUtc ?? samples.First().Utc;
        DateTime endUtc = ValidPostLandingParkedUtc(summary) ?? summary?.EndedUtc ?? EffectiveTouchdownUtc(summary, samples) ?? samples.Last().Utc;
        if (endUtc < startUtc) endUtc = samples.Last().Utc;

        var timeWindow = samples
            .Where(s => s.Utc >= startUtc.AddSeconds(-10) && s.Utc <= endUtc.AddMinutes(2))
            .Where(IsSampleWithinRouteCorridor)
            .OrderBy(s => s.Utc)
            .ToList();

        // When nothing falls inside the window, every sample from ten seconds before the start
        // onwards is used instead.
        if (timeWindow.Count == 0)
            timeWindow = samples.Where(s => s.Utc >= startUtc.AddSeconds(-10)).OrderBy(s => s.Utc).ToList();

        // Remove impossible bridge points between neighbouring samples.
        var filtered = new List<SimSnapshot>();
        foreach (var sample in timeWindow)
        {
            if (filtered.Count == 0) { filtered.Add(sample); continue; }
            var previous = filtered[filtered.Count - 1];
            // Elapsed time is floored at one second, expressed in hours, so samples with equal
            // timestamps never divide by zero.
            double elapsed = Math.Max(1.0 / 3600.0, (sample.Utc - previous.Utc).TotalHours);
            double distanceNm = DistanceNm(previous.LatitudeDeg, previous.LongitudeDeg, sample.LatitudeDeg, sample.LongitudeDeg);
            // 900 kt is above normal airliner jet speed.
            if (!(distanceNm > 120) || !(distanceNm / elapsed > 900)) filtered.Add(sample);
        }

        // A sample is dropped only when it is over 120 nm from the last kept sample and implies
        // over 900 kt. For example, 200 nm in 5 minutes implies 2400 kt and is dropped, while 130
        // nm in 10 minutes implies 780 kt and is kept.
        return filtered.Count != 0 ? filtered : timeWindow;
    }

    private List<SimSnapshot> SelectPirepRawSamples(List<SimSnapshot> samples, SessionSummary summary)
    {
        if (samples.Count == 0) return new List<SimSnapshot>();

        DateTime startUtc = summary?.TrackingStartedUtc ?? summary?.TaxiStartedUtc ?? samples.First().Utc;
        DateTime endUtc = ValidPostLandingParkedUtc(summary) ?? summary?.EndedUtc ?? EffectiveTouchdownUtc(summary, samples) ?? samples.Last().Utc;
        // An end earlier than the start would make the window empty, so the last sample's time is
        // used as the end instead.
        if (endUtc < startUtc) endUtc = samples.Last().Utc;

        var timeWindow = samples
            .Where(s => s.Utc >= startUtc.AddSeconds(-10) && s.Utc <= endUtc.AddMinutes(2))
            .Where(IsSampleWithinRouteCorridor)
            .OrderBy(s => s.Utc)
            .ToList();

        if (timeWindow.Count == 0)
            timeWindow = samples.Where(s => s.Utc >= startUtc.AddSeconds(-10)).OrderBy(s => s.Utc).ToList();

        // Remove impossible bridge points between neighbouring samples.
        var filtered = new List<SimSnapshot>();
        foreach (var sample in timeWindow)
        {
            // Each sample is compared with the last kept sample rather than its raw neighbour, so
            // a run of jumped points is measured against the last good position.
            if (filtered.Count == 0) { filtered.Add(sample); continue; }
            var previous = filtered[filtered.Count - 1];
            double elapsed = Math.Max(1.0 / 3600.0, (sample.Utc - previous.Utc).TotalHours);
            double distanceNm = DistanceNm(previous.LatitudeDeg, previous.LongitudeDeg, sample.LatitudeDeg, sample.LongitudeDeg);
            // 900 kt is above normal airliner jet speed.
            if (!(distanceNm > 120) || !(distanceNm / elapsed > 900)) filtered.Add(sample);
        }
        // If filtering leaves nothing, the unfiltered window is used so the report is never empty
        // while the window has samples. With no sample from the tracking start on, there is none.
        if (filtered.Count == 0) filtered = timeWindow;
        if (filtered.Count == 0) return new List<SimSnapshot>();

        // Keep at least one point around the main phase boundaries so every phase can be assigned.
        var selected = new List<SimSnapshot>();
        // Adds the filtered sample closest to a lifecycle timestamp, but only if it lies within
        // 150 seconds. A missing timestamp adds nothing.
        void AddNearest(DateTime? utc)
        {
            if (!utc.HasValue || filtered.Count == 0) return;
            var nearest = filtered.OrderBy(s => Math.Abs((s.Utc - utc.Value).TotalSeconds)).First();
            if (Math.Abs((nearest.Utc - utc.Value).TotalSeconds) <= 150) selected.Add(nearest);
        }
        void AddSample(SimSnapshot s)
        {
            selected.Add(s);
        }
        AddNearest(summary?.TrackingStartedUtc);
        AddNearest(summary?.PushbackStartedUtc);
        AddNearest(summary?.PushbackCompletedUtc);
        AddNearest(summary?.TaxiStartedUtc);
        AddNearest(summary?.TakeoffRollStartedUtc);
        AddNearest(summary?.LiftoffUtc ?? summary?.TakeoffUtc);
        AddNearest(summary?.ClimbStartedUtc);
        AddNearest(summary?.LevelFlightStartedUtc);
        AddNearest(summary?.StepClimbStartedUtc);
        AddNearest(summary?.CruiseStartedUtc);
        AddNearest(summary?.DescentStartedUtc);
        AddNearest(summary?.ApproachStartedUtc);
        AddNearest(summary?.FinalApproachStartedUtc);
        AddNearest(summary?.GoAroundStartedUtc);
        // Touchdown is resolved against the filtered samples here, whereas the phase mapper
        // resolves it without samples.
        AddNearest(EffectiveTouchdownUtc(summary, filtered));
        AddNearest(summary?.TaxiInStartedUtc);
        AddNearest(ValidPostLandingParkedUtc(summary));

        // Windows longer than 180 minutes are thinned to one point per 60 seconds, and shorter
        // ones to one point per 30 seconds. An eight-hour window therefore yields about 480
        // thinned points.
        TimeSpan minGap = Math.Max(0, (endUtc - startUtc).TotalMinutes) > 180 ? TimeSpan.FromSeconds(60) : TimeSpan.FromSeconds(30);
        // Starting from DateTime.MinValue guarantees that the first filtered sample passes the gap
        // test. Anchor points never move lastAddedUtc, so the spacing ignores them.
        DateTime lastAddedUtc = DateTime.MinValue;
        foreach (var sample in filtered)
        {
            if (selected.Count == 0 || sample.Utc - lastAddedUtc >= minGap)
            {
                AddSample(sample);
                lastAddedUtc = sample.Utc;
            }
        }

        // The last filtered sample is always included so the track reaches the end of the window.
        AddSample(filtered.Last());

        // Anchors and thinned points can repeat a sample. Sorting by time and then keeping the
        // first sample per sequence number removes repeats while keeping time order, and the
        // result is capped at 1000 points.
        return LimitPirepRawCandidateSamples(selected
            .OrderBy(s => s.Utc)
            .GroupBy(s => s.Sequence)
            .Select(g => g.First())
            .ToList(), 1000);
    }

    /// <summary>
    /// Lists within the cap are returned as the same instance. A cap below two simply takes that
    /// many samples from the front.
    /// </summary>
    private static List<SimSnapshot> LimitPirepRawCandidateSamples(List<SimSnapshot> samples, int maxCandidatePoints)
    {
        if (samples.Count <= maxCandidatePoints) return samples;
        if (maxCandidatePoints < 2) return samples.Take(Math.Max(0, maxCandidatePoints)).ToList();

        // Keyed by sequence number, so a sample picked twice is stored once.
        var output = new Dictionary<long, SimSnapshot>();
        void Add(SimSnapshot s)
        {
            if (!output.ContainsKey(s.Sequence)) output[s.Sequence] = s;
        }

        Add(samples.First());
        Add(samples.Last());

        // Evenly distribute the remaining candidate anchors across the actual selected operational
        // log. This keeps a full flight narrative while removing duplicate 1 Hz points.
        for (int i = 0; i < maxCandidatePoints; i++)
        {
            // The evenly spaced index runs from 0 to Count-1. With 2500 samples and a cap of 1000
            // the step is 2499/999 ≈ 2.50, so i=1 picks index 3, i=2 picks index 5, and i=999
            // picks 2499.
            int sourceIndex = (int)Math.Round(i * (samples.Count - 1) / Math.Max(1.0, maxCandidatePoints - 1));
            Add(samples[Math.Max(0, Math.Min(samples.Count - 1, sourceIndex))]);
        }

        // If de-duplicated sequences leave a short sample, fill from the start.
        if (output.Count < maxCandidatePoints)
        {
            // Any shortfall left by duplicate sequence numbers is filled with the earliest samples
            // not yet taken, so the extras cluster at the start.
            foreach (var sample in samples)
            {
                Add(sample);
                if (output.Count >= maxCandidatePoints) break;
            }
        }

        // The dictionary's enumeration order is not time order, so the result is sorted again by
        // UTC.
        return output.Values.OrderBy(s => s.Utc).ToList();
    }

    /// <summary>
    /// Checks are ordered from the latest phase back to the earliest, so a sample takes the latest
    /// phase whose start it has reached. Reordering the checks changes the labels.
    /// </summary>
    private string MapPirepPhase(SimSnapshot sample, SessionSummary summary, int index, int count)
    {
        var sampleUtc = sample.Utc;

        if (index == 0 && !_detector.IsTrackingStarted) return "Preflight";

        // Each lifecycle timestamp is passed to ValidLifecycleAnchor together with a lower and an
        // upper bounding timestamp, and the result is used as that phase's start.
        DateTime? touchdownUtc = EffectiveTouchdownUtc(summary, null);
        DateTime? postLandingParkedUtc = ValidPostLandingParkedUtc(summary);

        DateTime? taxiInStartedUtc = ValidLifecycleAnchor(summary?.TaxiInStartedUtc, summary, touchdownUtc, postLandingParkedUtc);

        DateTime? finalApproachStartedUtc = ValidLifecycleAnchor(summary?.FinalApproachStartedUtc, summary, summary?.TakeoffUtc, touchdownUtc);
        DateTime? goAroundStartedUtc = ValidGoAroundAnchor(summary, touchdownUtc);
        DateTime? approachStartedUtc = ValidLifecycleAnchor(summary?.ApproachStartedUtc, summary, summary?.TakeoffUtc, touchdownUtc);
        DateTime? descentStartedUtc = ValidLifecycleAnchor(summary?.DescentStartedUtc, summary, summary?.TakeoffUtc, touchdownUtc);
        DateTime? stepClimbStartedUtc = ValidLifecycleAnchor(summary?.StepClimbStartedUtc, summary, summary?.TakeoffUtc, touchdownUtc);
        DateTime? stepClimbCompletedUtc = ValidLifecycleAnchor(summary?.StepClimbCompletedUtc, summary, stepClimbStartedUtc, touchdownUtc);
        DateTime? cruiseStartedUtc = ValidLifecycleAnchor(summary?.CruiseStartedUtc, summary, summary?.TakeoffUtc, touchdownUtc);
        DateTime? levelFlightStartedUtc = ValidLifecycleAnchor(summary?.LevelFlightStartedUtc, summary, summary?.TakeoffUtc, touchdownUtc);
        DateTime? climbStartedUtc = ValidLifecycleAnchor(summary?.ClimbStartedUtc, summary, summary?.TakeoffUtc, touchdownUtc);
        DateTime? takeoffRollStartedUtc = ValidLifecycleAnchor(summary?.TakeoffRollStartedUtc, summary, summary?.TaxiStartedUtc, summary?.TakeoffUtc);
        DateTime? liftoffUtc = ValidLifecycleAnchor(summary?.LiftoffUtc ?? summary?.TakeoffUtc, summary, takeoffRollStartedUtc ?? summary?.TaxiStartedUtc, touchdownUtc);

        if (postLandingParkedUtc.HasValue && sampleUtc >= postLandingParkedUtc.Value) return "Parked";
        // A rejected-takeoff label lasts until liftoff, takeoff or touchdown. If none of these
        // exist, it ends after PostLandingTaxiEnableDelaySeconds from the rejection.
        if (summary?.RejectedTakeoffUtc != null
            && sampleUtc >= summary.RejectedTakeoffUtc.Value
            && sampleUtc < (liftoffUtc ?? summary.TakeoffUtc ?? touchdownUtc ?? summary.RejectedTakeoffUtc.Value.AddSeconds(PostLandingTaxiEnableDelaySeconds)))
            return "Rejected Takeoff";

        // After touchdown only Landing or Taxi In are possible. A recorded taxi-in start wins;
        // otherwise low speed, elapsed delay and no reverse thrust must all hold.
        if (touchdownUtc.HasValue && sampleUtc >= touchdownUtc.Value)
        {
            if (taxiInStartedUtc.HasValue && sampleUtc >= taxiInStartedUtc.Value) return "Taxi In";
            // During rollout, reverse/deceleration is still Landing.
            // Taxi is deliberately gated by BOTH time and low speed.
            double postLandingSeconds = (sampleUtc - touchdownUtc.Value).TotalSeconds;
            bool laterTaxiGateReached = sample.GroundSpeedKt <= PostLandingTaxiEnableSpeedKt && postLandingSeconds >= PostLandingTaxiEnableDelaySeconds;
            return laterTaxiGateReached && !IsReverseActive(sample)
                ? "Taxi In"
                : "Landing";
        }
        // Final approach is checked before go-around, and go-around only lasts until an approach
        // start. A go-around followed by a new approach is therefore labelled Approach again.
        if (finalApproachStartedUtc.HasValue && sampleUtc >= finalApproachStartedUtc.Value) return "Final Approach";
        if (goAroundStartedUtc.HasValue && sampleUtc >= goAroundStartedUtc.Value && (!approachStartedUtc.HasValue || sampleUtc < approachStartedUtc.Value)) return "Go-Around";
        if (approachStartedUtc.HasValue && sampleUtc >= approachStartedUtc.Value) return "Approach";
        if (descentStartedUtc.HasValue && sampleUtc >= descentStartedUtc.Value)
        {
            // Without a takeoff time the age is set to 9999 seconds, which passes every age test
            // below.
            double ageAfterTakeoffSeconds = summary?.TakeoffUtc == null ? 9999.0 : (sampleUtc - summary.TakeoffUtc.Value).TotalSeconds;
            // A radio altitude of zero or less counts as unknown, so neither altitude test passes
            // on it.
            bool lowAgl = sample.RadioAltitudeFt > 0 && sample.RadioAltitudeFt <= 6000;
            bool trueFinalAgl = sample.RadioAltitudeFt > 0 && sample.RadioAltitudeFt < 1900;
            bool approachConfiguration = sample.GearHandleDown || sample.FlapsHandleIndex >= 1;
            bool finalConfiguration = sample.GearHandleDown && sample.FlapsHandleIndex >= 3;
            // Infers final approach when no recorded start exists. For example, a descending
            // sample at 1500 ft radio altitude with gear down and flaps index 3, twenty minutes
            // after takeoff, is labelled Final Approach.
            if (!finalApproachStartedUtc.HasValue
                && trueFinalAgl
                && finalConfiguration
                && (ageAfterTakeoffSeconds >= 300 || !touchdownUtc.HasValue || (touchdownUtc.Value - sampleUtc).TotalMinutes <= 8))
            {
                return "Final Approach";
            }
            // Infers approach from gear or flaps when no approach start exists, provided the
            // sample is five minutes past takeoff, at or below 6000 ft radio altitude, or at or
            // below 9000 ft AMSL.
            if (!approachStartedUtc.HasValue && approachConfiguration && (ageAfterTakeoffSeconds >= 300 || lowAgl || sample.AltitudeAmslFt <= 9000))
            {
                return "Approach";
            }
            return "Descent";
        }
        // Step climb only applies until its completion time, after which cruise or level flight
        // take over.
        if (stepClimbStartedUtc.HasValue && sampleUtc >= stepClimbStartedUtc.Value && (!stepClimbCompletedUtc.HasValue || sampleUtc < stepClimbCompletedUtc.Value)) return "Step Climb";
        if (cruiseStartedUtc.HasValue && sampleUtc >= cruiseStartedUtc.Value) return "Cruise";
        if (levelFlightStartedUtc.HasValue && sampleUtc >= levelFlightStartedUtc.Value) return "Level Flight";
        if (climbStartedUtc.HasValue && sampleUtc >= climbStartedUtc.Value) return "Climb";
        if (liftoffUtc.HasValue && sampleUtc >= liftoffUtc.Value) return "Climb";
        if (takeoffRollStartedUtc.HasValue && sampleUtc >= takeoffRollStartedUtc.Value) return "Takeoff";
        if (summary?.TaxiStartedUtc != null && sampleUtc >= summary.TaxiStartedUtc.Value)
        {
            // Between taxi start and any takeoff-roll anchor, speed or power gates promote a
            // sample to Takeoff; otherwise it is Taxi Out.
            if (sample.GroundSpeedKt >= TakeoffRollRawdataSpeedGateKt || sample.IndicatedAirspeedKt >= TakeoffRollRawdataIasGateKt || IsTakeoffPowerSample(sample))
                return "Takeoff";
            return "Taxi Out";
        }
        if (summary?.PushbackStartedUtc != null && sampleUtc >= summary.PushbackStartedUtc.Value)
        {
            // After pushback completes, a sample on the ground reads Preflight, and one in the air
            // reads Climb.
            return summary.PushbackCompletedUtc != null && sampleUtc >= summary.PushbackCompletedUtc.Value ? (sample.OnGround ? "Preflight" : "Climb") : "Pushback";
        }

        // With a takeoff time but no later anchors, the phase comes from configuration and
        // vertical speed. For example, a clean aircraft at -800 fpm gives Descent, 200 fpm gives
        // Cruise, and 1500 fpm gives Climb, while flaps index 1 at 200 fpm gives Approach.
        if (summary?.TakeoffUtc != null && sampleUtc >= summary.TakeoffUtc.Value)
        {
            if (sample.GearHandleDown && sample.FlapsHandleIndex >= 3 && sample.RadioAltitudeFt is > 0 and < 1900)
                return "Final Approach";
            if ((sample.GearHandleDown || sample.FlapsHandleIndex >= 1) && sample.VerticalSpeedFpm <= 300)
                return "Approach";
            if (sample.VerticalSpeedFpm <= -500)
                return "Descent";
            if (Math.Abs(sample.VerticalSpeedFpm) <= 500)
                return "Cruise";
            return "Climb";
        }

        // With no usable anchor at all, ground state alone decides between Preflight and Climb.
        return sample.OnGround ? "Preflight" : "Climb";
    }
}
