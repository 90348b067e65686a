/*
 * Builds a timestamped text flight log for a PIREP from a session summary, the live snapshot,
 * recorded samples and the session's events.jsonl, plus helpers for takeoff-airport lookup, line
 * time stamps and line priorities. BuildBlueSkyStylePreviewLog writes opening lines at the
 * tracking start, then merges operational lines from several builders, including
 * simulator-interruption lines read from events.jsonl, and sorts them by time, priority and
 * sequence. It then appends rejected-takeoff and departure-mismatch lines, closing notes and live
 * readings, and passes the whole text through SortPirepLogChronologically and
 * ToPirepStarDelimitedLog. Form state is shared throughout: the _velratec flight fields,
 * _recorder.SessionDirectory and _autoStartedAfterEngineMovement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using JetTrack.Models;

namespace JetTrack
{
    public sealed partial class ProbeForm : Form
    {
        /// <summary>
        /// Returns the ICAO of the known airport nearest the fastest sample around the takeoff, or
        /// an empty string when there are no samples, no usable sample or coordinate, or the
        /// nearest airport is more than 40 km away.
        /// </summary>
        private string ResolveActualTakeoffAirport(SessionSummary summary, List<SimSnapshot> samples)
        {
            if (samples == null || samples.Count == 0) return "";
            // The anchor prefers takeoff-roll start, then takeoff, then liftoff; a null summary
            // leaves it null and sends the search straight to the ground-speed fallback.
            DateTime? anchor = summary?.TakeoffRollStartedUtc
                ?? summary?.TakeoffUtc
                ?? summary?.LiftoffUtc;
            SimSnapshot best = null;
            if (anchor.HasValue)
            {
                // The window runs from 20 s before the anchor to PostLandingTaxiEnableDelaySeconds
                // after it; the fastest sample in it wins, and equal speeds go to the one closest
                // to the anchor, e.g. two 140 kt samples at anchor−5 s and anchor+12 s pick the −5
                // s one.
                best = samples
                    .Where(s => s.Utc >= anchor.Value.AddSeconds(-20)
                             && s.Utc <= anchor.Value.AddSeconds(PostLandingTaxiEnableDelaySeconds))
                    .OrderByDescending(s => s.GroundSpeedKt)
                    .ThenBy(s => Math.Abs((s.Utc - anchor.Value).TotalSeconds))
                    .FirstOrDefault();
            }
            // Reached when there is no anchor or no sample falls in the window; only on-ground
            // samples with ground speed or IAS of at least 40 kt qualify, and the highest ground
            // speed wins.
            if (best == null)
            {
                // Last resort: the peak-speed ground sample.
                best = samples
                    .Where(s => s.OnGround && Math.Max(s.GroundSpeedKt, s.IndicatedAirspeedKt) >= 40)
                    .OrderByDescending(s => s.GroundSpeedKt)
                    .FirstOrDefault();
            }
            if (best == null || !IsUsableCoordinate(best.LatitudeDeg, best.LongitudeDeg)) return "";
            // The scheduled departure ICAO is passed along with the sample; only the returned Icao
            // and DistanceKm are used here.
            var nearest = NearestKnownAirport(best, _velratecDepIcao);
            // Use the nearest airport only when it lies within 40 km of the takeoff sample.
            return nearest.DistanceKm <= 40 ? nearest.Icao : "";
        }

        /// <summary>
        /// Turns a log line's leading "[HH:mm]z" or "[HH:mm:ss]z" stamp into a DateTime on
        /// fallbackUtc's calendar date; any line without a parseable stamp gets fallbackUtc itself.
        /// </summary>
        private static DateTime BlueSkyPreviewLogLineSortMinute(string line, DateTime fallbackUtc)
        {
            // Eight characters is the shortest stamped line, "[14:05z]".
            if (string.IsNullOrWhiteSpace(line) || line.Length < 8 || line[0] != '[') return fallbackUtc;
            // The first lowercase 'z' anywhere in the line closes the stamp; a missing 'z' gives
            // −1 and "[z" gives 1, both rejected.
            int close = line.IndexOf('z');
            if (close <= 1) return fallbackUtc;
            string stamp = line.Substring(1, close - 1);
            // For "[14:05:30z] text" the stamp is "14:05:30", so the result is fallbackUtc's date
            // at 14:05:30; the date is always taken from the fallback.
            if (DateTime.TryParseExact(
                    stamp,
                    new[] { "HH:mm:ss", "HH:mm" },
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out DateTime timeOfDay))
                return fallbackUtc.Date.Add(timeOfDay.TimeOfDay);
            return fallbackUtc;
        }
        /// <summary>
        /// Assigns a sort priority from the line's text; checks run in order and the first match
        /// wins, so a line matching several rules gets the earliest one.
        /// </summary>
        private static int BlueSkyPreviewLogLinePriority(string line, int defaultPriority)
        {
            if (string.IsNullOrWhiteSpace(line)) return defaultPriority;
            if (line.Contains("NOTE: On approach", StringComparison.OrdinalIgnoreCase)) return 10;
            if (line.Contains("NOTE: Final approach", StringComparison.OrdinalIgnoreCase)) return 30;
            // A "Landing Gear:" line that also mentions Snapshot skips this rule and may land on
            // 31 or 40 below.
            if (line.Contains("Landing Gear:", StringComparison.OrdinalIgnoreCase) && !line.Contains("Snapshot", StringComparison.OrdinalIgnoreCase)) return 28;
            // Checked before the generic flight-data rule, so a Flaps 5 line carrying "Pitch:"
            // gets 29 rather than 31.
            if (line.Contains("Flaps: Position 5", StringComparison.OrdinalIgnoreCase)
                && line.Contains("Pitch:", StringComparison.OrdinalIgnoreCase)
                && !line.Contains("Snapshot", StringComparison.OrdinalIgnoreCase)) return 29;
            // Flight-data lines never drop below 31 but keep a higher default, e.g. default 50
            // stays 50 and default 20 becomes 31.
            if (line.Contains("AGL:", StringComparison.OrdinalIgnoreCase)
                || line.Contains("IAS:", StringComparison.OrdinalIgnoreCase)
                || line.Contains("VS:", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Pitch:", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Bank:", StringComparison.OrdinalIgnoreCase)) return Math.Max(defaultPriority, 31);
            // Reached only if none of the earlier keywords matched, so a "Flight Completed" line
            // that also carries IAS: gets 31 or more instead.
            if (line.Contains("Flight Completed", StringComparison.OrdinalIgnoreCase)) return 95;
            if (line.Contains("Snapshot", StringComparison.OrdinalIgnoreCase)) return 40;
            return defaultPriority;
        }

        /// <summary>
        /// Converts interruption events from the session's events.jsonl into log items at priority
        /// 15, falling back to the summary's interruption fields when the file yields none.
        /// </summary>
        private IEnumerable<BlueSkyLogItem> BuildSimInterruptionLogLines(SessionSummary summary)
        {
            var lines = new List<BlueSkyLogItem>();
            string eventsPath = Path.Combine(_recorder.SessionDirectory, "events.jsonl");
            // One counter across all events, so items with the same timestamp and priority keep
            // file order when sorted by Sequence.
            long sequence = 0;
            if (File.Exists(eventsPath))
            {
                // Each non-blank line is parsed as its own JSON document; the catch below skips
                // any line that fails to parse or read.
                foreach (string rawLine in File.ReadLines(eventsPath, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(rawLine)) continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(rawLine);
                        var root = doc.RootElement;
                        string eventType = GetJsonString(root, "EventType").Trim();
                        if (!IsSimInterruptionEventType(eventType)) continue;
                        // A missing or unparseable Utc places the event at the time the log is
                        // built.
                        DateTime utc = DateTime.UtcNow;
                        // Stamps without an offset are read as UTC and stamps with one are
                        // converted to UTC.
                        if (DateTime.TryParse(GetJsonString(root, "Utc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed))
                            utc = parsed.ToUniversalTime();
                        JsonElement data = default;
                        // Duration, reason detail and telemetry come only from a Data value that
                        // is a JSON object.
                        bool hasData = TryGetJsonObject(root, "Data", out data) && data.ValueKind == JsonValueKind.Object;
                        double? durationSec = null;
                        if (hasData && TryGetJsonDouble(data, "interruption_duration_seconds", out double durationValue)) durationSec = durationValue;
                        // The Data reason is preferred over the root Evidence field, which is the
                        // only source when Data is absent.
                        string reason = hasData ? FirstNonEmpty(GetJsonString(data, "reason"), GetJsonString(root, "Evidence")) : GetJsonString(root, "Evidence");

                        if (eventType.Equals("sim_interrupted", StringComparison.OrdinalIgnoreCase))
                        {
                            lines.Add(new BlueSkyLogItem(utc, $"[{utc:HH:mm}z] WARNING: Simulator connection lost during active flight", 15, sequence++));
                            lines.Add(new BlueSkyLogItem(utc, $"[{utc:HH:mm}z] Session marked SIM_INTERRUPTED", 15, sequence++));
                            // Telemetry keys are read with the last_valid prefix, e.g.
                            // last_valid_altitude_ft.
                            string before = hasData ? FormatInterruptionEventTelemetry(data, "last_valid") : "";
                            if (before.Length > 0) lines.Add(new BlueSkyLogItem(utc, $"[{utc:HH:mm}z] Last valid telemetry before interruption: {before}", 15, sequence++));
                            if (!string.IsNullOrWhiteSpace(reason)) lines.Add(new BlueSkyLogItem(utc, $"[{utc:HH:mm}z] Interruption reason: {TrimForStatus(reason, 180)}", 15, sequence++));
                        }
                        else if (eventType.Equals("resumed_after_sim_crash", StringComparison.OrdinalIgnoreCase))
                        {
                            lines.Add(new BlueSkyLogItem(utc, $"[{utc:HH:mm}z] Simulator connection restored", 15, sequence++));
                            lines.Add(new BlueSkyLogItem(utc, $"[{utc:HH:mm}z] Session continued as RESUMED_AFTER_SIM_CRASH", 15, sequence++));
                            if (durationSec.HasValue) lines.Add(new BlueSkyLogItem(utc, $"[{utc:HH:mm}z] Telemetry gap preserved: {FormatDurationSecondsForLog(durationSec.Value)}", 15, sequence++));
                            // Same formatting as above, read with the resume prefix.
                            string resume = hasData ? FormatInterruptionEventTelemetry(data, "resume") : "";
                            if (resume.Length > 0) lines.Add(new BlueSkyLogItem(utc, $"[{utc:HH:mm}z] First valid telemetry after resume: {resume}", 15, sequence++));
                        }
                        else if (eventType.Equals("flight_ended_interrupted", StringComparison.OrdinalIgnoreCase))
                        {
                            lines.Add(new BlueSkyLogItem(utc, $"[{utc:HH:mm}z] Flight ended as SIM_INTERRUPTED", 15, sequence++));
                            if (durationSec.HasValue) lines.Add(new BlueSkyLogItem(utc, $"[{utc:HH:mm}z] Final interruption gap preserved: {FormatDurationSecondsForLog(durationSec.Value)}", 15, sequence++));
                        }
                    }
                    catch
                    {
                        // Bad diagnostic rows should never block PIREP generation.
                    }
                }
            }

            // Fallback when no interruption events were found: use the summary.
            if (lines.Count == 0 && summary?.SimInterrupted == true)
            {
                // The summary path stamps every line with the first interruption start, or the
                // session start when that is unset.
                DateTime stamp = summary.FirstSimInterruptionStartUtc ?? summary.StartedUtc;
                lines.Add(new BlueSkyLogItem(stamp, $"[{stamp:HH:mm}z] WARNING: Simulator interruption recorded", 15, sequence++));
                if (summary.ResumedAfterSimCrash)
                    lines.Add(new BlueSkyLogItem(stamp, $"[{stamp:HH:mm}z] Session continued as RESUMED_AFTER_SIM_CRASH", 15, sequence++));
                if (summary.SimInterruptionTotalSeconds > 0)
                    lines.Add(new BlueSkyLogItem(stamp, $"[{stamp:HH:mm}z] Telemetry gap preserved: {FormatDurationSecondsForLog(summary.SimInterruptionTotalSeconds)}", 15, sequence++));
            }
            return lines;
        }

        private static bool IsSimInterruptionEventType(string eventType) =>
            eventType.Equals("sim_interrupted", StringComparison.OrdinalIgnoreCase)
            || eventType.Equals("resumed_after_sim_crash", StringComparison.OrdinalIgnoreCase)
            || eventType.Equals("flight_ended_interrupted", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Joins whichever prefixed readings exist with " · "; e.g. altitude 35012.4 and ground
        /// speed 452.6 give "ALT 35012 ft · GS 453 kt", and no readings give an empty string.
        /// </summary>
        private static string FormatInterruptionEventTelemetry(JsonElement data, string prefix)
        {
            var bits = new List<string>();
            if (TryGetJsonDouble(data, prefix + "_altitude_ft", out double alt)) bits.Add("ALT " + alt.ToString("0", CultureInfo.InvariantCulture) + " ft");
            if (TryGetJsonDouble(data, prefix + "_groundspeed_kt", out double gs)) bits.Add("GS " + gs.ToString("0", CultureInfo.InvariantCulture) + " kt");
            if (TryGetJsonDouble(data, prefix + "_ias_kt", out double ias)) bits.Add("IAS " + ias.ToString("0", CultureInfo.InvariantCulture) + " kt");
            // The format forces a sign on non-zero values: 1200 becomes "+1200", −850 "-850", 0
            // "0".
            if (TryGetJsonDouble(data, prefix + "_vertical_speed_fpm", out double vs)) bits.Add("VS " + vs.ToString("+0;-0;0", CultureInfo.InvariantCulture) + " fpm");
            // Pads to three digits, so 7° prints as "007".
            if (TryGetJsonDouble(data, prefix + "_heading_deg", out double hdg)) bits.Add("HDG " + hdg.ToString("000", CultureInfo.InvariantCulture));
            // Position is added only when both latitude and longitude are present.
            if (TryGetJsonDouble(data, prefix + "_lat", out double lat) && TryGetJsonDouble(data, prefix + "_lon", out double lon))
                bits.Add("POS " + lat.ToString("0.000000", CultureInfo.InvariantCulture) + "/" + lon.ToString("0.000000", CultureInfo.InvariantCulture));
            return string.Join(" · ", bits);
        }

        /// <summary>
        /// Formats seconds as hours:minutes:seconds with hours not wrapped at 24, e.g. 3725 gives
        /// "01:02:05" and 90000 gives "25:00:00".
        /// </summary>
        private static string FormatDurationSecondsForLog(double seconds)
        {
            // NaN, infinities and negative values are shown as "00:00:00".
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) seconds = 0;
            var ts = TimeSpan.FromSeconds(seconds);
            return ((int)Math.Floor(ts.TotalHours)).ToString("00", CultureInfo.InvariantCulture) + ":" + ts.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + ts.Seconds.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Assembles the full log text: opening lines at the tracking start, the sorted operational
        /// lines, appended rejected-takeoff and mismatch lines, then closing lines at the end time.
        /// </summary>
        private string BuildBlueSkyStylePreviewLog(SimSnapshot snapshot, SessionSummary summary, PirepArrivalResolution pirepArrival = null)
        {
            // Start prefers tracking start, then taxi start, then session start, then the live
            // snapshot time.
            DateTime startUtc = summary?.TrackingStartedUtc ?? summary?.TaxiStartedUtc ?? summary?.StartedUtc ?? snapshot.Utc;
            var pirepSamples = LoadPirepRawSamples();
            DateTime? touchdownUtc = EffectiveTouchdownUtc(summary, pirepSamples);
            // End prefers the summary end, then a valid post-landing parked time, then touchdown,
            // then the snapshot time.
            DateTime endUtc = summary?.EndedUtc
                ?? ValidPostLandingParkedUtc(summary)
                ?? touchdownUtc
                ?? snapshot.Utc;
            // Keeps the end from preceding the start: with start 10:00 and end 09:58, a snapshot
            // at 10:30 becomes the end, while a snapshot at 09:50 makes the end 10:00.
            if (endUtc < startUtc) endUtc = snapshot.Utc >= startUtc ? snapshot.Utc : startUtc;
            string blueSkyFlightTime = BuildPirepFlightTime(summary);
            double? blueSkyFuel = summary?.BlueSkyComparableFuelUsedKg;
            // Closing fuel on board prefers fuel at parking, then at the last engine stop, then
            // the live reading.
            double currentFob = summary?.FuelAtParkedKg ?? summary?.FuelAtLastEngineStopKg ?? snapshot.FuelTotalKg;
            string aircraftTitle = FirstNonEmpty(summary?.AircraftTitle, snapshot.AircraftTitle);
            string reviewStatus = BuildReviewStatus(summary);
            // A caller-supplied arrival resolution is reused; otherwise it is resolved here, and
            // the submitted ICAO falls back to the scheduled arrival field.
            pirepArrival = pirepArrival ?? ResolvePirepArrivalForSubmission(snapshot, summary);
            string arrivalIcao = FirstNonEmpty(pirepArrival.SubmissionIcao, _velratecArrIcao);

            DateTime logStart = startUtc;
            DateTime logEnd = endUtc;
            if (logEnd < logStart) logEnd = logStart;

            var sb = new StringBuilder();
            sb.AppendLine($"[{logStart:HH:mm}z] ----- Flight Opened -----");
            sb.AppendLine($"[{logStart:HH:mm}z] Jet Track - {AppVersion}");
            sb.AppendLine($"[{logStart:HH:mm}z] Flight Number: {_velratecFlightCode}{_velratecFlightNum}");
            sb.AppendLine($"[{logStart:HH:mm}z] FS Aircraft: {aircraftTitle}");
            sb.AppendLine($"[{logStart:HH:mm}z] Departure: {_velratecDepIcao}");
            sb.AppendLine($"[{logStart:HH:mm}z] Arrival: {arrivalIcao}");
            // The filed flight level line appears only when a cruise altitude is available.
            int? cruiseAlt = EffectiveCruiseAltitudeFt();
            if (cruiseAlt.HasValue) sb.AppendLine($"[{logStart:HH:mm}z] Filed Flight Level: {FormatFlightLevel(cruiseAlt.Value)}");
            sb.AppendLine($"[{logStart:HH:mm}z] Flight Type: P");
            // FOB at departure: fuel anchor, then the pre-engine maximum, then the live reading.
            double atdFob = summary?.DepartureFuelAnchorKg ?? summary?.MaxPreEngineFuelKg ?? snapshot.FuelTotalKg;
            sb.AppendLine($"[{logStart:HH:mm}z] FOB: {atdFob:0} kgs");
            AppendFuelAnchorOpeningLines(sb, logStart, summary);
            sb.AppendLine($"[{logStart:HH:mm}z] Distance to Departure: 0.00 miles");
            sb.AppendLine($"[{logStart:HH:mm}z] Gate: n/a");
            sb.AppendLine($"[{logStart:HH:mm}z] Crash Detection Aircraft: Disabled");
            sb.AppendLine($"[{logStart:HH:mm}z] Aircraft Type: {DetectAircraftFamilyForEvidence(aircraftTitle)}");
            // Either the resolution or the form's diversion flag opens this block.
            if (pirepArrival.IsDiversion || _velratecDiverted)
            {
                sb.AppendLine($"[{logStart:HH:mm}z] NOTE: Diversion detected for final PIREP arrival");
                if (pirepArrival.ScheduledIcao.Length == 4) sb.AppendLine($"[{logStart:HH:mm}z] Scheduled Arrival: {pirepArrival.ScheduledIcao}");
                // The selected arrival is listed only when it is a four-character code that
                // differs from the arrival actually submitted.
                if (pirepArrival.CurrentIcao.Length == 4 && !string.Equals(pirepArrival.CurrentIcao, arrivalIcao, StringComparison.OrdinalIgnoreCase))
                    sb.AppendLine($"[{logStart:HH:mm}z] Selected/Declared Arrival: {pirepArrival.CurrentIcao}");
                sb.AppendLine($"[{logStart:HH:mm}z] Actual PIREP Arrival: {arrivalIcao}");
                if (pirepArrival.UsedResolvedLandingAirport) sb.AppendLine($"[{logStart:HH:mm}z] NOTE: PIREP arrival set from landed airfield resolver");
                else if (pirepArrival.UsedDeclaredDiversionFallback) sb.AppendLine($"[{logStart:HH:mm}z] NOTE: PIREP arrival set from declared diversion fallback");
            }
            sb.AppendLine($"[{logStart:HH:mm}z] Route: {EffectiveRoute()}");

            // These scoped samples feed all three sample-based builders and the two blocks
            // appended after the sort.
            var pirepSamplesForLog = SelectScopedPirepSamplesForLog(LoadPirepRawSamples(), summary);
            var mergedOperationalLines = new List<BlueSkyLogItem>();
            // Drops null items and blank lines so the sort sees only printable entries.
            void AddMergedLines(IEnumerable<BlueSkyLogItem> lines)
            {
                foreach (var item in lines)
                    if (item != null && !string.IsNullOrWhiteSpace(item.Line)) mergedOperationalLines.Add(item);
            }

            AddMergedLines(BuildBlueSkyPhaseLogLines(summary, logStart, pirepSamplesForLog, snapshot));
            AddMergedLines(BuildBlueSkyDetailedStateLogLines(pirepSamplesForLog, summary, logStart));
            AddMergedLines(BuildBlueSkyEventSnapshotLogLines(pirepSamplesForLog, summary, snapshot));
            AddMergedLines(BuildSimInterruptionLogLines(summary));
            // Items are ordered by time, then lower priority first within equal times, then
            // Sequence; interruption items, at priority 15, precede any same-time item with a
            // higher number.
            foreach (var item in mergedOperationalLines.OrderBy(x => x.Utc).ThenBy(x => x.Priority).ThenBy(x => x.Sequence))
                sb.AppendLine(item.Line);
            // These two blocks are appended after the sorted block and are not part of that
            // ordering.
            AppendRejectedTakeoffLogLines(sb, summary, pirepSamplesForLog);
            AppendDepartureMismatchLogLine(sb, summary, pirepSamplesForLog);

            sb.AppendLine($"[{logEnd:HH:mm}z] NOTE: Jet Track captured flight log");
            if (_autoStartedAfterEngineMovement)
            {
                // The safety-net note carries the tracking or taxi start time, not logEnd, even
                // though it is appended among the closing lines.
                DateTime safetyStart = summary?.TrackingStartedUtc ?? summary?.TaxiStartedUtc ?? logEnd;
                sb.AppendLine($"[{safetyStart:HH:mm}z] NOTE: Tracking auto-started by safety net after aircraft moved under engine power");
            }
            string notes = GetPilotNotes();
            if (notes.Length > 0) sb.AppendLine($"[{logEnd:HH:mm}z] Pilot Notes: {notes}");
            // The closing wording depends on whether the session resumed after the interruption.
            if (summary?.SimInterrupted == true)
            {
                string closureText = summary.ResumedAfterSimCrash
                    ? "Flight completed with simulator interruption; session resumed after MSFS2024/SimConnect loss"
                    : "Flight ended with simulator interruption";
                sb.AppendLine($"[{logEnd:HH:mm}z] NOTE: {closureText}");
                if (summary.SimInterruptionTotalSeconds > 0)
                    sb.AppendLine($"[{logEnd:HH:mm}z] NOTE: Total telemetry interruption gap: {FormatDurationSecondsForLog(summary.SimInterruptionTotalSeconds)}");
            }
            sb.AppendLine($"[{logEnd:HH:mm}z] NOTE: {reviewStatus}");
            // A recorded rejected takeoff relabels the duration as Tracked Time.
            string durationLabel = summary?.RejectedTakeoffUtc.HasValue == true ? "Tracked Time" : "Flight Time";
            sb.AppendLine($"[{logEnd:HH:mm}z] {durationLabel}: {blueSkyFlightTime}");
            AppendFuelAnchorClosingLines(sb, logEnd, summary);
            // When no comparable fuel figure exists, the summary's rejection reason, if any, is
            // logged in its place.
            if (blueSkyFuel.HasValue) sb.AppendLine($"[{logEnd:HH:mm}z] Fuel Used: {blueSkyFuel.Value:0} kgs");
            else if (!string.IsNullOrWhiteSpace(summary?.FuelUsedRejectedReason)) sb.AppendLine($"[{logEnd:HH:mm}z] NOTE: Fuel calculation unavailable - {summary.FuelUsedRejectedReason}");
            // These closing readings come from the live snapshot, not from recorded samples.
            sb.AppendLine($"[{logEnd:HH:mm}z] GS: {FormatDisplaySpeedKt(snapshot.GroundSpeedKt)} knots");
            sb.AppendLine($"[{logEnd:HH:mm}z] TAS: {FormatDisplaySpeedKt(snapshot.TrueAirspeedKt)} knots");
            sb.AppendLine($"[{logEnd:HH:mm}z] IAS: {FormatDisplaySpeedKt(snapshot.IndicatedAirspeedKt)} knots");
            sb.AppendLine($"[{logEnd:HH:mm}z] VS: {FormatDisplayFpm(snapshot.VerticalSpeedFpm)}");
            sb.AppendLine($"[{logEnd:HH:mm}z] FOB: {currentFob:0} kgs");
            sb.AppendLine($"[{logEnd:HH:mm}z] Heading: {snapshot.HeadingMagDeg:0}°");
            sb.AppendLine($"[{logEnd:HH:mm}z] Pitch: {FormatDisplayDeg(snapshot.PitchDeg)}");
            sb.AppendLine($"[{logEnd:HH:mm}z] Bank: {FormatDisplayDeg(snapshot.BankDeg)}");
            // Maxima are written only when a summary exists; Max VS Descent reports the minimum
            // vertical speed.
            if (summary != null)
            {
                sb.AppendLine($"[{logEnd:HH:mm}z] Max IAS: {summary.MaxIasKt:0} knots");
                sb.AppendLine($"[{logEnd:HH:mm}z] Max GS: {summary.MaxGsKt:0} knots");
                sb.AppendLine($"[{logEnd:HH:mm}z] Max Altitude: {summary.MaxAltitudeAmslFt:0} ft");
                sb.AppendLine($"[{logEnd:HH:mm}z] Max VS Climb: {summary.MaxVerticalSpeedFpm:0} fpm");
                sb.AppendLine($"[{logEnd:HH:mm}z] Max VS Descent: {summary.MinVerticalSpeedFpm:0} fpm");
                sb.AppendLine($"[{logEnd:HH:mm}z] Max Bank: {summary.MaxAbsBankDeg:0}°");
            }
            // endUtc equals logEnd here, because it was already kept at or after startUtc.
            sb.AppendLine($"[{endUtc:HH:mm}z] Jet Track - {AppVersion}");
            sb.AppendLine($"[{endUtc:HH:mm}z] ----- Flight Closed -----");
            // The assembled text goes through SortPirepLogChronologically and then
            // ToPirepStarDelimitedLog before it is returned.
            return ToPirepStarDelimitedLog(SortPirepLogChronologically(sb.ToString()));
        }
    }
}
