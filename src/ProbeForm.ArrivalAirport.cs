/*
 * Works out where a flight actually landed and turns that into report lines and submission data.
 * The report block and the submission resolver both call ResolveActualLandingAirport. It picks a
 * touchdown coordinate (MSFS touchdown, then the live snapshot, then the nearest stored sample)
 * and asks a remote endpoint for the nearest airport within 5 miles. When it has no coordinate or
 * gets no usable reply, it falls back to the planned arrival. Scheduled and current arrival codes
 * come from the shared fields _velratecScheduledArrIcao and _velratecArrIcao. Smaller helpers turn
 * headings into runway numbers, altitudes into flight levels, surface codes into labels and
 * aircraft titles into family tags.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using JetTrack.Models;
using Microsoft.FlightSimulator.SimConnect;

namespace JetTrack
{
    public sealed partial class ProbeForm : Form
    {
        /// <summary>
        /// Appends the arrival, landing-airport and weather lines to sb, each stamped with ts as
        /// HH:mm. Weather and surface values prefer the landing figures from summary, then the
        /// takeoff figures, then the live snapshot, so a null summary uses the snapshot alone.
        /// </summary>
        private void AppendBlueSkyWeatherBlock(StringBuilder sb, DateTime ts, SimSnapshot snapshot, SessionSummary? summary)
        {
            // Example: with LandingWindDirectionDeg null and TakeoffWindDirectionDeg 270, the
            // heading is 270 whatever the snapshot says.
            var windHeading = summary?.LandingWindDirectionDeg ?? summary?.TakeoffWindDirectionDeg ?? snapshot.AmbientWindDirectionDeg;
            var windSpeed = summary?.LandingWindVelocityKt ?? summary?.TakeoffWindVelocityKt ?? snapshot.AmbientWindVelocityKt;
            var oat = summary?.LandingAmbientTemperatureC ?? summary?.TakeoffAmbientTemperatureC ?? snapshot.AmbientTemperatureC;
            var tat = summary?.LandingTotalAirTemperatureC ?? summary?.TakeoffTotalAirTemperatureC ?? snapshot.TotalAirTemperatureC;
            var surfaceType = summary?.LandingSurfaceType ?? summary?.TakeoffSurfaceType ?? snapshot.SurfaceType;
            // A stored label wins over decoding the numeric surface code, so the label and the
            // code can disagree.
            var surfaceLabel = FirstNonEmpty(summary?.LandingSurfaceTypeLabel, summary?.TakeoffSurfaceTypeLabel, DecodeSurfaceType(surfaceType));
            // Planned prefers the scheduled code, while the event prefers the current code. When
            // they differ, the resolver is given the current code as its fallback. Without either
            // code there is no planned arrival, so no diversion and no planned line.
            var plannedArrivalIcao = FirstNonEmpty(_velratecScheduledArrIcao, _velratecArrIcao).ToUpperInvariant();
            var eventArrivalIcao = FirstNonEmpty(_velratecArrIcao, _velratecScheduledArrIcao, "----").ToUpperInvariant();
            // The distance comes back in kilometres, and landingResolved is the resolver's
            // within-limit flag. Both fallback paths set that flag to false.
            var (eventLandingIcao, resolvedDistanceKm, landingSource, landingResolved, landingResolverNote) = ResolveActualLandingAirport(snapshot, summary, eventArrivalIcao);
            // The runway is derived from the touchdown heading, not looked up. The ICAO is passed
            // through only for a per-airport override.
            var runwayDesignator = InferRunwayDesignator(snapshot, summary, eventLandingIcao);
            // A diversion needs a resolver hit within the limit and two different four-character
            // codes. Example: planned EGLL, resolved EGKK within 5 miles gives true; an unresolved
            // landing never counts.
            var diversionDetected = landingResolved && plannedArrivalIcao.Length == 4 && eventLandingIcao.Length == 4 && !string.Equals(plannedArrivalIcao, eventLandingIcao, StringComparison.OrdinalIgnoreCase);

            if (plannedArrivalIcao.Length == 4)
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] Planned Arrival: {1}", ts, plannedArrivalIcao));
            // This prints the resolver's code, or the fallback code when no airport was resolved,
            // so it can equal the planned arrival or the "----" placeholder.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] Nearest Airport: {1}", ts, eventLandingIcao));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] Distance: {1:0.00} kms", ts, resolvedDistanceKm));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] Runway: {1} - {2}", ts, runwayDesignator, eventLandingIcao));
            if (diversionDetected)
            {
                // This measures from the snapshot position to the planned airport. It yields 0
                // when that airport's position is unknown, and the line below suppresses output in
                // that case.
                var distanceToArrivalKm = EstimateDistanceToArrivalKm(snapshot, plannedArrivalIcao);
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] NOTE: Diversion detected - planned arrival {1}, actual landing {2}", ts, plannedArrivalIcao, eventLandingIcao));
                if (distanceToArrivalKm > 0)
                {
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] Distance From Planned Arrival: {1:0.00} kms", ts, distanceToArrivalKm));
                }
            }
            // Only one NOTE about resolution is written, and the resolver's message takes priority
            // over the bare source name.
            if (!string.IsNullOrWhiteSpace(landingResolverNote))
            {
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] NOTE: {1}", ts, landingResolverNote));
            }
            else if (!string.IsNullOrWhiteSpace(landingSource))
            {
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] NOTE: Landing airport resolved from {1}", ts, landingSource));
            }
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] Ground Surface: {1}", ts, surfaceLabel));
            // Ground condition, precipitation, dew point and visibility are fixed text and do not
            // come from sim data.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] Ground Condition: Normal", ts));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] NOTE: Weather Report", ts));
            // The "0" format rounds to whole units, so 268.6 prints as 269.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] Wind Heading: {1:0}°", ts, windHeading));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] Wind Speed: {1:0} knots", ts, windSpeed));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] OAT: {1:0}° C", ts, oat));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] TAT: {1:0}° C", ts, tat));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] Precipitation: None", ts));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] Dew Point: 0° C", ts));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0:HH:mm}z] Visibility: 10 kms", ts));
        }

        /// <summary>
        /// Accepts only four ASCII letters after trimming and upper-casing. " egll " becomes
        /// "EGLL", while "EG1L", "----" and null all become "".
        /// </summary>
        private static string NormaliseIcaoCandidate(string? value)
        {
            var text = (value ?? "").Trim().ToUpperInvariant();
            return text.Length == 4 && text.All(c => c >= 'A' && c <= 'Z') ? text : "";
        }

        /// <summary>
        /// Decides which arrival airport goes into a submission. It tries a resolved landing within
        /// the limit first, then a declared diversion to a different current code, then the current
        /// code when no scheduled code is valid. The result records which path was taken.
        /// </summary>
        private PirepArrivalResolution ResolvePirepArrivalForSubmission(SimSnapshot snapshot, SessionSummary? summary)
        {
            // FirstNonEmpty picks the raw field before normalising. A malformed scheduled value
            // therefore yields "" here even when a valid current code exists, and the line below
            // repairs that.
            var scheduledIcao = NormaliseIcaoCandidate(FirstNonEmpty(_velratecScheduledArrIcao, _velratecArrIcao));
            // When only one of the two fields holds a valid code, both locals end up equal to it.
            var currentIcao = NormaliseIcaoCandidate(FirstNonEmpty(_velratecArrIcao, scheduledIcao));
            if (scheduledIcao.Length == 0)
                scheduledIcao = currentIcao;

            var plannedArrivalIcao = scheduledIcao.Length == 4 ? scheduledIcao : currentIcao;
            // plannedArrivalIcao may be "". The resolver then falls back to the same fields and
            // finally to "----".
            var landingResult = ResolveActualLandingAirport(snapshot, summary, plannedArrivalIcao);
            // Normalising drops the "----" placeholder, so it can never become the submission or
            // landing code.
            var resolvedIcao = NormaliseIcaoCandidate(landingResult.Icao);
            var submissionIcao = scheduledIcao.Length == 4 ? scheduledIcao : currentIcao;
            var usedResolvedLandingAirport = false;
            var usedDeclaredDiversionFallback = false;

            // A resolver hit within the limit overrides both the schedule and any declared
            // diversion.
            if (landingResult.WithinLimit && resolvedIcao.Length == 4)
            {
                submissionIcao = resolvedIcao;
                usedResolvedLandingAirport = true;
            }
            else if (_velratecDiverted && currentIcao.Length == 4 && scheduledIcao.Length == 4 &&
                     !string.Equals(currentIcao, scheduledIcao, StringComparison.OrdinalIgnoreCase))
            {
                // The current code is trusted only when the diverted flag is set and it differs
                // from the scheduled code. Example: scheduled EGLL, current EGKK, diverted set,
                // resolver miss gives EGKK.
                submissionIcao = currentIcao;
                usedDeclaredDiversionFallback = true;
            }
            else if (submissionIcao.Length != 4 && currentIcao.Length == 4)
            {
                // This is reached only when no scheduled code was valid. Because scheduledIcao
                // already falls back to currentIcao, it applies when both codes are empty or
                // invalid.
                submissionIcao = currentIcao;
            }

            // A diversion is judged against the schedule, so a resolved EGKK against a scheduled
            // EGLL counts, even when the pilot never declared one.
            var isDiversion = scheduledIcao.Length == 4 &&
                              submissionIcao.Length == 4 &&
                              !string.Equals(scheduledIcao, submissionIcao, StringComparison.OrdinalIgnoreCase);

            // LandingIcao takes any valid resolver code, even one outside the limit, whereas
            // SubmissionIcao takes it only within the limit.
            return new PirepArrivalResolution
            {
                ScheduledIcao = scheduledIcao,
                CurrentIcao = currentIcao,
                LandingIcao = resolvedIcao.Length == 4 ? resolvedIcao : submissionIcao,
                SubmissionIcao = submissionIcao,
                DistanceKm = landingResult.DistanceKm,
                Source = landingResult.Source,
                ResolvedWithinLimit = landingResult.WithinLimit,
                UsedResolvedLandingAirport = usedResolvedLandingAirport,
                UsedDeclaredDiversionFallback = usedDeclaredDiversionFallback,
                IsDiversion = isDiversion,
                Note = landingResult.Note,
            };
        }

        /// <summary>
        /// Returns the landing ICAO, its distance in kilometres, a source label, whether the
        /// airport was resolved within the limit, and a human-readable note. Every path returns a
        /// value, and failures turn into the planned-arrival fallback with distance 0.
        /// </summary>
        private (string Icao, double DistanceKm, string Source, bool WithinLimit, string Note) ResolveActualLandingAirport(
            SimSnapshot snapshot,
            SessionSummary? summary,
            string fallbackIcao)
        {
            var coordinateSource = "landing sample coordinate";
            var latitude = snapshot.LatitudeDeg;
            var longitude = snapshot.LongitudeDeg;
            // The "----" placeholder guarantees a non-empty fallback even when no arrival code is
            // known.
            var fallbackArrivalIcao = FirstNonEmpty(fallbackIcao, _velratecScheduledArrIcao, _velratecArrIcao, "----").Trim().ToUpperInvariant();

            // MSFS touchdown coordinates win whenever they are usable, even if the snapshot
            // coordinate is also usable.
            if (summary?.MsfsTouchdownLatitudeDeg is double msfsLat &&
                summary?.MsfsTouchdownLongitudeDeg is double msfsLon &&
                IsUsableCoordinate(msfsLat, msfsLon))
            {
                latitude = msfsLat;
                longitude = msfsLon;
                coordinateSource = "MSFS touchdown coordinate";
            }
            else if (!IsUsableCoordinate(latitude, longitude))
            {
                // Stored samples are loaded only when the snapshot coordinate is unusable.
                var rawSamples = LoadPirepRawSamples();
                // The target time is the effective touchdown, else the parked time, else the
                // session end. When none of these exists, the last stored sample is used.
                var target = EffectiveTouchdownUtc(summary, rawSamples) ?? ValidPostLandingParkedUtc(summary) ?? summary?.EndedUtc;
                // This takes the sample closest in absolute seconds with no time window, so a
                // distant sample can still supply the coordinate.
                var sample = target.HasValue
                    ? rawSamples.OrderBy(s => Math.Abs((s.Utc - target.Value).TotalSeconds)).FirstOrDefault()
                    : rawSamples.LastOrDefault();
                if (sample != null && IsUsableCoordinate(sample.LatitudeDeg, sample.LongitudeDeg))
                {
                    latitude = sample.LatitudeDeg;
                    longitude = sample.LongitudeDeg;
                    coordinateSource = "session sample coordinate";
                }
            }

            // Without a coordinate, the server is never called.
            if (!IsUsableCoordinate(latitude, longitude))
            {
                return (
                    fallbackArrivalIcao,
                    0,
                    "planned_arrival_fallback",
                    false,
                    $"Landing resolver had no usable coordinate; using planned arrival {fallbackArrivalIcao} from schedule");
            }

            // The 5-mile limit here matches the limit quoted in the synthesized miss message
            // below.
            var resolver = TryResolveAirportViaSecureServer(latitude, longitude, fallbackArrivalIcao, 5.0d);
            if (resolver != null)
            {
                var message = resolver.Message;
                // The server's own message wins. A message is built locally only when the server
                // sent none.
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = resolver.ResolvedWithinLimit
                        ? string.Format(CultureInfo.InvariantCulture, "Landing resolver input {0:0.000000}, {1:0.000000} -> {2} ({3:0.00} miles)",
                            latitude, longitude, resolver.Icao, resolver.DistanceMiles)
                        : string.Format(CultureInfo.InvariantCulture, "No airport resolved within {0:0.00} miles; using planned arrival {1} from schedule",
                            5.0d, fallbackArrivalIcao);
                }
                // The server reports miles and this tuple carries kilometres. Callers print it as
                // "kms".
                return (
                    resolver.Icao,
                    resolver.DistanceMiles * MilesToKm,
                    FirstNonEmpty(resolver.Source, coordinateSource),
                    resolver.ResolvedWithinLimit,
                    message);
            }

            // A null result covers every resolver failure, including missing credentials, HTTP
            // errors, bad JSON and timeouts.
            return (
                fallbackArrivalIcao,
                0,
                "planned_arrival_fallback",
                false,
                string.Format(CultureInfo.InvariantCulture,
                    "Airport resolver unavailable for {0:0.000000}, {1:0.000000}; using planned arrival {2} from schedule",
                    latitude,
                    longitude,
                    fallbackArrivalIcao));
        }

        /// <summary>
        /// Posts the coordinate and planned code to the VelraTec endpoint and parses the JSON
        /// reply. It returns null on missing credentials, an unusable coordinate, an HTTP failure,
        /// an empty body, an absent or unsuccessful status, or any exception. The call blocks the
        /// calling thread for up to 8 seconds.
        /// </summary>
        private SecureAirportResolveResult? TryResolveAirportViaSecureServer(double lat, double lon, string plannedArrivalIcao, double maxMiles)
        {
            try
            {
                if (_velratecPilotId <= 0 || string.IsNullOrWhiteSpace(_velratecSessionKey) || !IsUsableCoordinate(lat, lon))
                    return null;

                // Anything other than exactly four characters is sent as "----".
                var plannedIcao = FirstNonEmpty(plannedArrivalIcao, _velratecScheduledArrIcao, _velratecArrIcao, "----").Trim().ToUpperInvariant();
                if (plannedIcao.Length != 4)
                    plannedIcao = "----";

                var body = JsonSerializer.Serialize(new
                {
                    pilot_id = _velratecPilotId,
                    session_key = _velratecSessionKey,
                    lat,
                    lon,
                    planned_arrival_icao = plannedIcao,
                    max_miles = maxMiles,
                    version = AppVersion,
                    channel = BuildChannel,
                    build_id = BuildId
                });

                using var request = new HttpRequestMessage(HttpMethod.Post, GetVelraTecBaseUrl() + "/core/modules/JetTrack/api_resolveAirport.php")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };

                // A single token covers both the send and the body read. On cancellation an
                // exception is thrown, which the catch turns into null.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                using var response = Http.Send(request, cts.Token);
                var responseText = response.Content.ReadAsStringAsync(cts.Token).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(responseText))
                    return null;

                using var doc = JsonDocument.Parse(responseText);
                var root = doc.RootElement;

                // These readers tolerate loosely typed JSON. A missing field reads as "", 0 or
                // false instead of failing.
                string ReadString(string name)
                {
                    if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
                        return "";
                    return el.GetString() ?? "";
                }
                double ReadDouble(string name)
                {
                    if (!root.TryGetProperty(name, out var el))
                        return 0;
                    if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var num))
                        return num;
                    // Numeric strings are parsed with the invariant culture, so "3.25" reads as
                    // 3.25 regardless of the machine's locale.
                    if (el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                        return parsed;
                    return 0;
                }
                bool ReadBool(string name)
                {
                    if (!root.TryGetProperty(name, out var el))
                        return false;
                    if (el.ValueKind == JsonValueKind.True) return true;
                    if (el.ValueKind == JsonValueKind.False) return false;
                    // A numeric flag is true when non-zero, so 1 means true and 0 means false.
                    if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var intVal)) return intVal != 0;
                    if (el.ValueKind == JsonValueKind.String && bool.TryParse(el.GetString(), out var boolVal)) return boolVal;
                    return false;
                }

                if (!root.TryGetProperty("status", out var statusEl))
                    return null;
                // Success is status 1 or the string "success" in any case. Anything else is
                // treated as no answer.
                var success = (statusEl.ValueKind == JsonValueKind.Number && statusEl.GetInt32() == 1) ||
                              (statusEl.ValueKind == JsonValueKind.String && string.Equals(statusEl.GetString(), "success", StringComparison.OrdinalIgnoreCase));
                if (!success)
                    return null;

                var resolvedIcao = ReadString("icao").Trim().ToUpperInvariant();
                // A missing or malformed icao falls back to the planned code, which may be "----".
                if (resolvedIcao.Length != 4)
                    resolvedIcao = plannedIcao;

                return new SecureAirportResolveResult
                {
                    Icao = resolvedIcao,
                    Name = ReadString("name"),
                    DistanceMiles = Math.Max(0, ReadDouble("distance_miles")),
                    ResolvedWithinLimit = ReadBool("resolved") && ReadBool("within_limit"),
                    Source = ReadString("source"),
                    Message = ReadString("message"),
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Picks the stored sample closest to the touchdown time, but only within two minutes
        /// either side. It returns fallback when there are no samples or none fall in that window.
        /// </summary>
        private SimSnapshot? SelectLandingWeatherSnapshot(SessionSummary? summary, SimSnapshot? fallback)
        {
            var rawSamples = LoadPirepRawSamples();
            if (rawSamples.Count == 0)
                return fallback;

            var target = EffectiveTouchdownUtc(summary, rawSamples)
                ?? ValidPostLandingParkedUtc(summary)
                ?? summary?.EndedUtc
                ?? fallback!.Utc;

            // Example: with a target of 12:00:00, a sample at 12:01:30 qualifies and one at
            // 12:02:30 does not. The closest qualifying sample wins.
            return rawSamples
                .Where(s => s.Utc >= target.AddMinutes(-2) && s.Utc <= target.AddMinutes(2))
                .OrderBy(s => Math.Abs((s.Utc - target).TotalSeconds))
                .FirstOrDefault()
                ?? fallback;
        }

        /// <summary>
        /// Headings of 0.1 degrees or less are treated as missing. The fallback order is the
        /// touchdown magnetic heading, the snapshot magnetic heading, the touchdown true heading,
        /// then the snapshot true heading.
        /// </summary>
        private static string InferRunwayDesignator(SimSnapshot snapshot, SessionSummary? summary, string arrivalIcao)
        {
            var headingDeg = summary?.MsfsTouchdownHeadingMagDeg ?? snapshot.HeadingMagDeg;
            if (headingDeg <= 0.1 && summary?.MsfsTouchdownHeadingTrueDeg is double trueHeading)
                headingDeg = trueHeading;
            else if (headingDeg <= 0.1)
                headingDeg = snapshot.HeadingTrueDeg;
            return InferRunwayDesignatorFromHeading(arrivalIcao, headingDeg);
        }

        /// <summary>
        /// The departure runway falls back from the magnetic heading to the true track, then to the
        /// true heading, using the same 0.1-degree threshold.
        /// </summary>
        private static string InferDepartureRunwayDesignator(SimSnapshot snapshot, string departureIcao)
        {
            var headingDeg = snapshot.HeadingMagDeg;
            if (headingDeg <= 0.1)
                headingDeg = snapshot.TrackTrueDeg;
            if (headingDeg <= 0.1)
                headingDeg = snapshot.HeadingTrueDeg;
            return InferRunwayDesignatorFromHeading(departureIcao, headingDeg);
        }

        /// <summary>
        /// The runway number is the heading divided by ten, rounded with halves away from zero.
        /// Example: 264 gives 26, 355 gives 35.5 and then 36, and 3 gives 0, which is mapped to 36.
        /// Anything above 36 is capped at 36.
        /// </summary>
        private static string InferRunwayDesignatorFromHeading(string icao, double headingDeg)
        {
            var heading = NormalizeHeading(headingDeg);
            var runway = (int)Math.Round(heading / 10.0d, MidpointRounding.AwayFromZero);
            if (runway <= 0) runway = 36;
            if (runway > 36) runway = 36;

            var fallback = runway.ToString(CultureInfo.InvariantCulture);
            var known = KnownRunwayDesignator(icao, runway, heading);
            // The "__UNKNOWN__" sentinel yields "Unknown", and an empty override yields the
            // numeric designator. As written, the override method returns empty for every input,
            // so the number is always used.
            if (known == "__UNKNOWN__")
                return "Unknown";
            return string.IsNullOrWhiteSpace(known) ? fallback : known;
        }

        /// <summary>
        /// Returns an empty string for every input, which the caller reads as no airport-specific
        /// designator.
        /// </summary>
        private static string KnownRunwayDesignator(string icao, int runway, double headingDeg)
        {
            return string.Empty;
        }

        /// <summary>
        /// DistanceNm gives nautical miles, and multiplying by 1.852 converts to kilometres, so 10
        /// nm becomes 18.52 km. It returns 0 when the airport's position cannot be found.
        /// </summary>
        private double EstimateDistanceToArrivalKm(SimSnapshot snapshot, string arrivalIcao)
        {
            if (!TrySelectedFlightAirportPosition(arrivalIcao, out var lat, out var lon))
                return 0;

            return DistanceNm(snapshot.LatitudeDeg, snapshot.LongitudeDeg, lat, lon) * 1.852d;
        }

        /// <summary>
        /// Altitudes that round to 1000 ft or more become a flight level in hundreds of feet, and
        /// lower ones stay as plain feet. Example: 35,020 gives FL350, 999.6 gives FL10, and 950
        /// gives "950".
        /// </summary>
        private static string FormatFlightLevel(double altitudeFt)
        {
            var alt = (int)Math.Round(altitudeFt);
            if (alt >= 1000)
                return "FL" + ((int)Math.Round(alt / 100.0d)).ToString(CultureInfo.InvariantCulture);
            return alt.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The code is rounded before lookup, so 3.6 reads as 4. Any value outside the listed cases
        /// gives "Unknown".
        /// </summary>
        private static string DecodeSurfaceType(double surfaceType)
        {
            return (int)Math.Round(surfaceType) switch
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
                _ => "Unknown",
            };
        }


        /// <summary>
        /// Returns the first match in a fixed order of substring checks on the upper-cased title,
        /// so the order decides ties. "Fenix A321neo" gives A321FENIX before the A21N rule is
        /// reached. "Boeing 737-800" gives B738, and a title matching nothing gives GENERIC_JET.
        /// </summary>
        private static string DetectAircraftFamilyForEvidence(string? aircraftTitle)
        {
            var upper = (aircraftTitle ?? string.Empty).ToUpperInvariant();
            if (upper.Contains("FENIX") && upper.Contains("A321")) return "A321FENIX";
            if (upper.Contains("FENIX") && upper.Contains("A320")) return "A320FENIX";
            if ((upper.Contains("FSL") || upper.Contains("FSLABS")) && upper.Contains("A321")) return "A321FSL";
            if ((upper.Contains("FSL") || upper.Contains("FSLABS")) && upper.Contains("A320")) return "A320FSL";
            if ((upper.Contains("FSL") || upper.Contains("FSLABS")) && upper.Contains("A319")) return "A319FSL";
            if (upper.Contains("A21N") || (upper.Contains("A321") && upper.Contains("NEO"))) return "A21N";
            if (upper.Contains("A20N") || (upper.Contains("A320") && upper.Contains("NEO"))) return "A20N";
            if (upper.Contains("A321")) return "A321";
            if (upper.Contains("A320")) return "A320";
            if (upper.Contains("A319")) return "A319";
            if (upper.Contains("B738") || (upper.Contains("737") && upper.Contains("800"))) return "B738";
            if (upper.Contains("B737")) return "B737";
            if (upper.Contains("E190")) return "E190";
            return "GENERIC_JET";
        }
    }
}
