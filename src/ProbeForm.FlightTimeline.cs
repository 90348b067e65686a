/*
 * Decides which flight-phase timestamps (takeoff, go-around, touchdown, parked) from a
 * SessionSummary can be trusted, and infers some of them from recorded SimSnapshot samples when
 * the summary value is missing or rejected. Each check returns null when a timestamp falls before
 * tracking or session start or contradicts a neighbouring phase. The sample fallbacks run only
 * after the summary-based check fails. EffectiveTouchdownUtc feeds
 * EffectivePostLandingParkedUtcForLog, and ValidTouchdownUtc is reused by
 * ValidPostLandingParkedUtc. Samples are walked in Utc order, with Sequence breaking ties.
 */
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using JetTrack.Models;

namespace JetTrack;

public sealed partial class ProbeForm : Form
{
    /// <summary>
    /// Returns the anchor only if it is inside every bound that is supplied. A null summary skips
    /// the tracking and session checks. Example: with notBeforeUtc 12:00:10, an anchor at 12:00:06
    /// passes because the bound is moved back to 12:00:05, but 12:00:04 is rejected.
    /// </summary>
    private static DateTime? ValidLifecycleAnchor(DateTime? anchorUtc, SessionSummary summary, DateTime? notBeforeUtc, DateTime? notAfterUtc)
    {
        if (!anchorUtc.HasValue)
            return null;

        var anchor = anchorUtc.Value;

        if (summary?.TrackingStartedUtc is DateTime trackingStarted && anchor < trackingStarted)
            return null;
        if (summary != null && anchor < summary.StartedUtc)
            return null;
        if (notBeforeUtc.HasValue && anchor < notBeforeUtc.Value.AddSeconds(-5))
            return null;
        // The upper bound is exclusive, so an anchor equal to notAfterUtc is dropped.
        if (notAfterUtc.HasValue && anchor >= notAfterUtc.Value)
            return null;

        return anchor;
    }

    /// <summary>
    /// Accepts the go-around only when there is an airborne time and an approach time. It must be
    /// at least 30 s after becoming airborne, not before the approach started, and strictly before
    /// touchdown.
    /// </summary>
    private static DateTime? ValidGoAroundAnchor(SessionSummary summary, DateTime? touchdownUtc)
    {
        if (summary?.GoAroundStartedUtc is not DateTime goAround)
            return null;

        // LiftoffUtc is preferred to TakeoffUtc, and final approach is preferred to general
        // approach below.
        var airborne = summary.LiftoffUtc ?? summary.TakeoffUtc;
        if (!airborne.HasValue)
            return null;

        var approach = summary.FinalApproachStartedUtc ?? summary.ApproachStartedUtc;
        if (!approach.HasValue)
            return null;

        if (summary.TrackingStartedUtc is DateTime trackingStarted && goAround < trackingStarted)
            return null;
        if (goAround < summary.StartedUtc)
            return null;
        if (goAround < airborne.Value.AddSeconds(30))
            return null;
        if (goAround < approach.Value)
            return null;
        if (touchdownUtc.HasValue && goAround >= touchdownUtc.Value)
            return null;

        return goAround;
    }

    /// <summary>
    /// Uses the strict check first. If that fails, it drops the need for a recorded approach phase
    /// and instead needs one sample showing approach behaviour in the five minutes up to the
    /// go-around.
    /// </summary>
    private static DateTime? ValidGoAroundAnchorWithSampleEvidence(SessionSummary summary, DateTime? touchdownUtc, List<SimSnapshot> samples)
    {
        var strict = ValidGoAroundAnchor(summary, touchdownUtc);
        if (strict.HasValue)
            return strict;

        if (summary?.GoAroundStartedUtc is not DateTime goAround || samples == null || samples.Count == 0)
            return null;

        var airborne = summary.LiftoffUtc ?? summary.TakeoffUtc;
        if (!airborne.HasValue)
            return null;

        if (summary.TrackingStartedUtc is DateTime trackingStarted && goAround < trackingStarted)
            return null;
        if (goAround < summary.StartedUtc)
            return null;
        if (goAround < airborne.Value.AddSeconds(30))
            return null;
        if (touchdownUtc.HasValue && goAround >= touchdownUtc.Value)
            return null;

        var windowStart = goAround.AddMinutes(-5);
        foreach (var sample in samples.OrderBy(s => s.Utc).ThenBy(s => s.Sequence))
        {
            if (sample.Utc < windowStart || sample.Utc > goAround)
                continue;
            // Samples on the ground, or within 30 s of becoming airborne, cannot count as approach
            // evidence.
            if (sample.Utc < airborne.Value.AddSeconds(30) || sample.OnGround)
                continue;

            // Example: a sample at 1200 ft radio altitude with gear down, flaps 1 and climbing at
            // 800 fpm fails, because it is neither level nor in landing configuration. With flaps
            // 3 the same sample passes through landingConfig.
            bool inApproachAltitude = sample.RadioAltitudeFt > 50 && sample.RadioAltitudeFt <= 4000;
            bool configured = sample.GearHandleDown || sample.FlapsHandleIndex >= 1;
            bool landingConfig = sample.GearHandleDown && sample.FlapsHandleIndex >= 3;
            bool notClimbing = sample.VerticalSpeedFpm <= 300;

            if (inApproachAltitude && configured && (notClimbing || landingConfig))
                return goAround;
        }

        return null;
    }

    /// <summary>
    /// Picks the airborne sample closest in time to the go-around, within 15 s before to 20 s
    /// after, with Sequence breaking ties. Returns null when no sample qualifies.
    /// </summary>
    private static SimSnapshot FindGoAroundEvidenceSample(List<SimSnapshot> samples, DateTime goAroundUtc)
    {
        if (samples == null || samples.Count == 0)
            return null;

        var start = goAroundUtc.AddSeconds(-15);
        var end = goAroundUtc.AddSeconds(20);

        return samples
            .Where(s => s.Utc >= start && s.Utc <= end && !s.OnGround)
            .OrderBy(s => Math.Abs((s.Utc - goAroundUtc).TotalSeconds))
            .ThenBy(s => s.Sequence)
            .FirstOrDefault();
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so -30 becomes -30 and is then shifted to 330. 725
    /// becomes 5, and 360 becomes 0.
    /// </summary>
    private static double NormalizeHeading(double heading)
    {
        heading %= 360;
        if (heading < 0)
            heading += 360;
        return heading;
    }

    /// <summary>
    /// Gives the takeoff time for the pilot log, using liftoff if present. It is rejected if it is
    /// before tracking or session start, less than 5 s after the roll began, or before taxi.
    /// </summary>
    private static DateTime? ValidTakeoffUtcForPilotLog(SessionSummary summary, List<SimSnapshot> samples)
    {
        if (summary == null)
            return null;

        var takeoff = summary.LiftoffUtc ?? summary.TakeoffUtc;
        if (!takeoff.HasValue)
            return null;

        var takeoffUtc = takeoff.Value;

        if (summary.TrackingStartedUtc is DateTime trackingStarted && takeoffUtc < trackingStarted)
            return null;
        if (takeoffUtc < summary.StartedUtc)
            return null;
        if (summary.TakeoffRollStartedUtc is DateTime rollStarted && takeoffUtc < rollStarted.AddSeconds(5))
            return null;
        if (summary.TaxiStartedUtc is DateTime taxiStarted && takeoffUtc < taxiStarted)
            return null;

        // After a rejected takeoff, only a real LiftoffUtc counts, and the rejection must come
        // more than 30 s after it.
        if (summary.RejectedTakeoffUtc.HasValue)
        {
            if (!summary.LiftoffUtc.HasValue)
                return null;
            if (summary.RejectedTakeoffUtc.Value <= takeoffUtc.AddSeconds(30))
                return null;
        }

        if (samples != null && samples.Count > 0)
        {
            // Looks for a sample near takeoff, using the 8 and 12 second windows passed to the
            // helpers.
            var sample = FindNearestSampleWithin(samples, takeoffUtc, 8) ?? FindFirstSampleAtOrAfterWithin(samples, takeoffUtc, 12);
            if (sample != null)
            {
                double speed = Math.Max(sample.IndicatedAirspeedKt, sample.GroundSpeedKt);
                // Either test confirms flight. One is off the ground at 5 ft or more at the gate
                // speed, using the higher of IAS and ground speed. The other is 20 ft or more at
                // 80 kt or faster with nose-up pitch.
                bool airborneAtSpeed = !sample.OnGround && sample.RadioAltitudeFt >= 5 && speed >= TakeoffRollRawdataIasGateKt;
                bool climbingOut = sample.RadioAltitudeFt >= 20 && speed >= 80 && sample.PitchDeg > 0;
                if (airborneAtSpeed || climbingOut)
                    return takeoffUtc;
            }
        }

        // Without sample proof, takeoff is still accepted when no rejection was logged and the
        // flight plainly went on. The ?? chain takes the first phase in this order that is set,
        // not the earliest one. It must be more than 10 s after takeoff, or touchdown must be more
        // than a minute after it.
        if (!summary.RejectedTakeoffUtc.HasValue)
        {
            var laterPhase = summary.ClimbStartedUtc
                ?? summary.EnrouteStartedUtc
                ?? summary.CruiseStartedUtc
                ?? summary.DescentStartedUtc
                ?? summary.ApproachStartedUtc
                ?? summary.FinalApproachStartedUtc;

            if (laterPhase.HasValue && laterPhase.Value > takeoffUtc.AddSeconds(10))
                return takeoffUtc;

            if (summary.TouchdownUtc.HasValue && summary.TouchdownUtc.Value > takeoffUtc.AddMinutes(1))
                return takeoffUtc;
        }

        return null;
    }

    /// <summary>
    /// Compares against TakeoffUtc, not LiftoffUtc. A touchdown 30 s or less after takeoff is
    /// rejected.
    /// </summary>
    private static DateTime? ValidTouchdownUtc(SessionSummary summary)
    {
        if (summary?.TouchdownUtc is not DateTime touchdown)
            return null;

        if (summary.TakeoffUtc is DateTime takeoff && touchdown <= takeoff.AddSeconds(30))
            return null;
        if (summary.TrackingStartedUtc is DateTime trackingStarted && touchdown < trackingStarted)
            return null;
        if (touchdown < summary.StartedUtc)
            return null;

        return touchdown;
    }

    /// <summary>
    /// Finds the first step where one sample is airborne and the next is on the ground, looking
    /// only from 30 s after takeoff. The airborne sample must be above the IAS gate, so slow ground
    /// movement is ignored. Needs at least two samples.
    /// </summary>
    private static DateTime? InferTouchdownUtcFromSamples(SessionSummary summary, List<SimSnapshot> samples)
    {
        if (summary?.TakeoffUtc is not DateTime takeoffUtc || samples == null || samples.Count < 2)
            return null;

        var ordered = samples
            .Where(s => s.Utc >= takeoffUtc.AddSeconds(30))
            .OrderBy(s => s.Utc)
            .ThenBy(s => s.Sequence)
            .ToList();

        for (int i = 1; i < ordered.Count; i++)
        {
            var previous = ordered[i - 1];
            var current = ordered[i];
            if (current.Utc < previous.Utc)
                continue;
            if (!previous.OnGround && current.OnGround && previous.IndicatedAirspeedKt > TakeoffRollRawdataIasGateKt)
                return current.Utc;
        }

        return null;
    }

    /// <summary>
    /// Collects every air-to-ground step, but ignores one within 20 s of the last recorded attempt.
    /// Example: steps at 10:00:00, 10:00:12 and 10:00:45 give attempts at 10:00:00 and 10:00:45.
    /// Returns an empty list, not null, when there is no data.
    /// </summary>
    private static List<SimSnapshot> InferTouchdownAttemptSamples(SessionSummary summary, List<SimSnapshot> samples)
    {
        var attempts = new List<SimSnapshot>();
        if (summary?.TakeoffUtc is not DateTime takeoffUtc || samples == null || samples.Count < 2)
            return attempts;

        var ordered = samples
            .Where(s => s.Utc >= takeoffUtc.AddSeconds(30))
            .OrderBy(s => s.Utc)
            .ThenBy(s => s.Sequence)
            .ToList();

        for (int i = 1; i < ordered.Count; i++)
        {
            var previous = ordered[i - 1];
            var current = ordered[i];
            if (current.Utc < previous.Utc)
                continue;
            if (previous.OnGround || !current.OnGround || previous.IndicatedAirspeedKt <= TakeoffRollRawdataIasGateKt)
                continue;
            if (attempts.Count != 0 && (current.Utc - attempts[attempts.Count - 1].Utc).TotalSeconds <= 20)
                continue;
            attempts.Add(current);
        }

        return attempts;
    }

    /// <summary>
    /// Reports whether the aircraft flew again after touchdown, meaning off the ground at 30 ft or
    /// more and at least 80 kt. Only samples strictly after touchdown and before beforeUtc are
    /// checked. samples must be non-null because it is enumerated without a check.
    /// </summary>
    private static bool HasAirborneAgainAfterTouchdown(List<SimSnapshot> samples, DateTime touchdownUtc, DateTime? beforeUtc)
    {
        foreach (var sample in samples.OrderBy(s => s.Utc).ThenBy(s => s.Sequence))
        {
            if (sample.Utc <= touchdownUtc)
                continue;
            if (beforeUtc.HasValue && sample.Utc >= beforeUtc.Value)
                break;
            if (!sample.OnGround && sample.RadioAltitudeFt >= 30 && sample.IndicatedAirspeedKt >= 80)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Sample inference runs only when samples are passed in; otherwise a rejected summary
    /// touchdown gives null.
    /// </summary>
    private static DateTime? EffectiveTouchdownUtc(SessionSummary summary, List<SimSnapshot> samples = null)
    {
        var touchdown = ValidTouchdownUtc(summary);
        if (touchdown.HasValue)
            return touchdown;

        return samples != null ? InferTouchdownUtcFromSamples(summary, samples) : null;
    }

    /// <summary>
    /// A parked time must be more than 30 s after a valid touchdown, strictly after TakeoffUtc, and
    /// not before tracking start.
    /// </summary>
    private static DateTime? ValidPostLandingParkedUtc(SessionSummary summary)
    {
        if (summary?.ParkedUtc is not DateTime parked)
            return null;

        var touchdown = ValidTouchdownUtc(summary);
        if (touchdown.HasValue && parked <= touchdown.Value.AddSeconds(30))
            return null;
        if (summary.TakeoffUtc is DateTime takeoff && parked <= takeoff)
            return null;
        if (summary.TrackingStartedUtc is DateTime trackingStarted && parked < trackingStarted)
            return null;

        return parked;
    }

    /// <summary>
    /// A snapshot counts as parked when it is on the ground and nearly still (2 kt or less, 150 fpm
    /// or less either way, 80 ft or less radio altitude). The parking brake must be set and all
    /// four engines off.
    /// </summary>
    private static bool IsParkedLogFallbackSample(SimSnapshot s)
    {
        if (s == null)
            return false;
        if (!s.OnGround)
            return false;
        if (s.GroundSpeedKt > 2)
            return false;
        if (Math.Abs(s.VerticalSpeedFpm) > 150)
            return false;
        if (s.RadioAltitudeFt > 80)
            return false;

        bool enginesOff = !s.Engine1Running && !s.Engine2Running && !s.Engine3Running && !s.Engine4Running;
        return s.ParkingBrakeSet && enginesOff;
    }

    /// <summary>
    /// Fallback order is the summary parked time, then the earliest parked sample, then the single
    /// fallback snapshot. Each candidate must be more than 30 s after the touchdown found by
    /// EffectiveTouchdownUtc. Without a touchdown, nothing is returned.
    /// </summary>
    private static DateTime? EffectivePostLandingParkedUtcForLog(SessionSummary summary, List<SimSnapshot> samples = null, SimSnapshot fallback = null)
    {
        var parked = ValidPostLandingParkedUtc(summary);
        if (parked.HasValue)
            return parked;

        var touchdownUtc = EffectiveTouchdownUtc(summary, samples);
        if (!touchdownUtc.HasValue)
            return null;

        if (samples != null && samples.Count > 0)
        {
            var parkedSample = samples
                .Where(s => s.Utc > touchdownUtc.Value.AddSeconds(30))
                .Where(IsParkedLogFallbackSample)
                .OrderBy(s => s.Utc)
                .FirstOrDefault();
            if (parkedSample != null)
                return parkedSample.Utc;
        }

        if (fallback != null && fallback.Utc > touchdownUtc.Value.AddSeconds(30) && IsParkedLogFallbackSample(fallback))
            return fallback.Utc;

        return null;
    }
}
