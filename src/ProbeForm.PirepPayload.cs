/*
 * Files a finished flight report and gathers the flight data that goes into it. SubmitPirepAsync
 * checks the form's submit flags, seals the recording, builds the payload with
 * BuildPirepPreviewPayload and posts it. It stores both the payload and the server's reply in the
 * session folder. It then either hands off to MarkPirepSubmittedAsync, reopens the button after a
 * login rejection, or saves the flight to the local logbook. BuildPirepPreviewPayload merges form
 * fields, the session summary, the resolved arrival and the evidence from
 * BuildServerFlightEvidence into one anonymous object, while the remaining helpers scan the
 * recorded raw samples for extremes.
 */
#pragma warning disable WFO1000

using System.Net.Http;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using JetTrack.Models;
using Microsoft.Web.WebView2.Core;

namespace JetTrack;

public sealed partial class ProbeForm : Form
{
    /// <summary>
    /// Every early return below leaves all flags untouched. Only after the optional Yes/No dialog
    /// (skipped when requireConfirmation is false) does the method lock the button and set
    /// _pirepSubmitting.
    /// </summary>
    private async Task SubmitPirepAsync(bool requireConfirmation = true)
    {
        // A flight already filed is never posted again; the locked UI is only reapplied.
        if (_pirepSubmitted)
        {
            ApplyPirepSubmittedUiState();
            return;
        }

        if (_pirepSubmitting)
        {
            _loginStatusLabel.Text = "PIREP submit already in progress";
            return;
        }

        if (_lastSnapshot is null)
        {
            _loginStatusLabel.Text = "No simulator data for PIREP submit";
            return;
        }

        // All three flags must be true, which only happens after a preview has been shown and
        // accepted.
        if (!_pirepPreviewAccepted || !_pirepPreviewShown || !_pirepSubmitEnabled)
        {
            _loginStatusLabel.Text = "View PIREP preview before sending";
            return;
        }

        if (requireConfirmation)
        {
            var confirm = MessageBox.Show(
                "Send this Jet Track PIREP to VelraTec?\r\n\r\nThis is the final filing step. The button will lock immediately to prevent duplicate filing.",
                "Send PIREP",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }
        }

        // The flags and button change before the first await, so a second click during the request
        // stops at the _pirepSubmitting guard instead of posting a duplicate.
        _pirepSubmitUiResetCompleted = false;
        _pirepSubmitting = true;
        _pirepSubmitted = false;
        _pirepSubmitEnabled = false;
        _pirepPreviewButton.Enabled = false;
        _pirepPreviewButton.Text = "Submitting...";
        SetTrackingStrip("Submitting PIREP...", false, Color.FromArgb(34, 197, 94), Color.White);
        _loginStatusLabel.Text = "Submitting PIREP...";
        RenderCurrentStatus();

        try
        {
            // The recording is sealed before the summary is loaded, so the payload describes the
            // final session rather than a moving one.
            _recorder.StopRecordingAndSeal();
            var summary = LoadCurrentSessionSummary();
            object payload = BuildPirepPreviewPayload(_lastSnapshot, summary);
            // The same object is serialized twice: an indented copy for the session folder and a
            // compact one for the request body.
            string payloadJson = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            string payloadPath = Path.Combine(_recorder.SessionDirectory, "pirep_submit_payload.json");
            File.WriteAllText(payloadPath, payloadJson, Encoding.UTF8);
            _recorder.ProtectExistingFile("pirep_submit_payload.json", "pirep_submit_payload");

            string url = GetVelraTecBaseUrl() + "/index.php/JetTrack/pirep_submit";
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // ConfigureAwait(true) resumes on the UI thread, which the following label, button and
            // MessageBox calls need.
            using var response = await Http.PostAsync(url, content).ConfigureAwait(true);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(true);

            // The raw body is written to disk before any parsing, so the server's reply is kept
            // even when a later step throws into the catch.
            string responsePath = Path.Combine(_recorder.SessionDirectory, "pirep_submit_server_response.json");
            File.WriteAllText(responsePath, body, Encoding.UTF8);
            _recorder.ProtectExistingFile("pirep_submit_server_response.json", "pirep_submit_server_response");
            _recorder.StopRecordingAndSeal();

            // On a login or session rejection the flight is saved locally, but the button comes
            // back as "Send PIREP" with submit enabled, so after logging in again the user can
            // resend without viewing the preview a second time.
            if (IsExplicitSubmitAuthFailure(response, body))
            {
                SaveCurrentFlightToLocalLogbook(0, "submit rejected - login/session problem", false);
                _pirepSubmitted = false;
                _pirepSubmitting = false;
                _pirepPreviewShown = true;
                _pirepSubmitEnabled = true;
                _pirepPreviewButton.Enabled = true;
                _pirepPreviewButton.Text = "Send PIREP";
                _loginStatusLabel.Text = "PIREP submit rejected: login/session problem - saved locally";
                _lastProviderMessage = "PIREP submit rejected and saved locally. Server response: " + TrimForStatus(body, 220);
                UpdateTrackingStrip();
                RenderCurrentStatus();
                return;
            }

            string acceptedText = "";
            string scoringText = "";
            string message = "Explicit Send PIREP completed; client locked to prevent duplicate filing";
            // The id starts from the body extractor. The alternate acceptance check may replace it
            // only with a positive id, and replaces the default message only with a non-empty one.
            int parsedPirepId = ExtractPirepIdFromSubmitBody(body);
            if (IsBlueSkyStylePirepAccepted(response, body, out int blueSkyPirepId, out string blueSkyMessage))
            {
                if (blueSkyPirepId > 0)
                {
                    parsedPirepId = blueSkyPirepId;
                }

                if (blueSkyMessage.Length > 0)
                {
                    message = blueSkyMessage;
                }
            }

            // When the body is JSON, its fields win over the values above: "message" replaces the
            // text, and "pirepid" then "pirepID" set the id, so "pirepID" wins if both are
            // numbers. "accepted" is appended only when numeric, e.g. " | accepted=1".
            if (TryParseJsonDocument(body, out JsonDocument? document, out _) && document is not null)
            {
                using (document)
                {
                    JsonElement root = document.RootElement;
                    if (root.TryGetProperty("message", out JsonElement responseMessage))
                    {
                        message = responseMessage.GetString() ?? message;
                    }

                    if (root.TryGetProperty("pirepid", out JsonElement pirepidElement) && pirepidElement.ValueKind == JsonValueKind.Number)
                    {
                        parsedPirepId = pirepidElement.GetInt32();
                    }

                    if (root.TryGetProperty("pirepID", out JsonElement pirepIdElement) && pirepIdElement.ValueKind == JsonValueKind.Number)
                    {
                        parsedPirepId = pirepIdElement.GetInt32();
                    }

                    if (root.TryGetProperty("accepted", out JsonElement acceptedElement) && acceptedElement.ValueKind == JsonValueKind.Number)
                    {
                        acceptedText = " | accepted=" + acceptedElement.GetInt32().ToString();
                    }

                    scoringText = BuildServerScoringStatusText(root);

                    // A numeric "status" other than 1 on HTTP success is the site's word that
                    // nothing was filed; the catch keeps the flight locally.
                    if (response.IsSuccessStatusCode && root.TryGetProperty("status", out JsonElement statusElement) && statusElement.ValueKind == JsonValueKind.Number && statusElement.TryGetInt32(out int status) && status != 1)
                    {
                        throw new InvalidOperationException("PIREP submit failed: " + TrimForStatus(body, 220));
                    }
                }
            }

            // This last id fallback runs only when no positive id has come from any source so far.
            if (parsedPirepId <= 0 && LooksLikeSuccessfulPirepSubmit(response, body, out int successfulSubmitPirepId))
            {
                parsedPirepId = successfulSubmitPirepId;
            }

            // Any 2xx status counts as accepted even without an id. A non-2xx reply still counts
            // if either body check recognises a filed report, e.g. an HTTP 500 whose body the
            // alternate check accepts.
            bool localAccept = response.IsSuccessStatusCode
                || IsBlueSkyStylePirepAccepted(response, body, out _, out _)
                || LooksLikeSuccessfulPirepSubmit(response, body, out _);

            if (!localAccept)
            {
                // A reply nobody accepted is not treated as failed yet: the server logbook is
                // searched first, because the report may have been filed despite the error.
                _loginStatusLabel.Text = "PIREP submit uncertain - checking VelraTec logbook...";
                _lastProviderMessage = "PIREP submit returned HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + "; verifying against VelraTec logbook before local resend queue.";
                UpdateTrackingStrip();
                RenderCurrentStatus();

                    (bool verified, int verifiedPirepId, string verifiedMessage, string verifiedScoringText) verification = await FindVelraTecPirepOutcomeAfterUncertainSubmitAsync().ConfigureAwait(true);
                // No matching report on the server means the outcome is unknown, so control goes
                // to the catch, which keeps the flight locally.
                if (!verification.verified)
                {
                    throw new InvalidOperationException("PIREP submit returned HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + " and VelraTec logbook verification did not find a matching filed PIREP. Server response: " + TrimForStatus(body, 220));
                }

                // A verified match replaces the id and message wholesale; scoring text is replaced
                // only when the lookup produced some.
                parsedPirepId = verification.verifiedPirepId;
                message = verification.verifiedMessage;
                if (!string.IsNullOrWhiteSpace(verification.verifiedScoringText))
                {
                    scoringText = verification.verifiedScoringText;
                }
            }

            // Each accepted outcome, direct or verified, ends here with the id and texts gathered
            // above.
            await MarkPirepSubmittedAsync(parsedPirepId, acceptedText, message, scoringText).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Unlike the login-rejection branch, submit stays disabled and the button reads "View
            // PIREP". A resend therefore needs a fresh preview, after the user has checked the
            // server logbook for a copy.
            SaveCurrentFlightToLocalLogbook(0, "submit failed or uncertain - refresh VelraTec before resend", false);
            _pirepSubmitted = false;
            _pirepSubmitting = false;
            _pirepPreviewShown = true;
            _pirepSubmitEnabled = false;
            _pirepPreviewButton.Enabled = true;
            _pirepPreviewButton.Text = "View PIREP";
            _loginStatusLabel.Text = "PIREP not confirmed filed - saved locally for logbook resend";
            _lastProviderMessage = "PIREP submit failed/uncertain and was saved locally. Open Logbook, refresh VelraTec, then Send Selected if no server PIREP exists. " + ex.Message;
            UpdateTrackingStrip();
            RenderCurrentStatus();
            MessageBox.Show(
                "PIREP was not confirmed as filed to VelraTec.\r\n\r\nThe completed flight has been saved locally. Open Logbook / My PIREPs, refresh VelraTec, then use Send Selected to VelraTec only if the flight is not already on the server.\r\n\r\n" + TrimForStatus(ex.Message, 260),
                "PIREP Saved Locally",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Takes the samples from 3 s before to 1 s after the given touchdown and returns their lowest
    /// vertical speed, i.e. the steepest descent. Samples of -450, -620 and -300 fpm in that window
    /// give -620. It returns null for no samples or an empty window.
    /// </summary>
    private static double? EstimateLandingRateForAttempt(List<SimSnapshot> samples, DateTime touchdownUtc)
    {
        if (samples is null || samples.Count == 0)
        {
            return null;
        }

        List<SimSnapshot> window = samples
            .Where(s => s.Utc >= touchdownUtc.AddSeconds(-3) && s.Utc <= touchdownUtc.AddSeconds(1))
            .OrderBy(s => s.Utc)
            .ThenBy(s => s.Sequence)
            .ToList();
        if (window.Count == 0)
        {
            return null;
        }

        return window.Min(s => s.VerticalSpeedFpm);
    }

    /// <summary>
    /// Recomputes the rate around the last touchdown only when more than one touchdown attempt is
    /// inferred, such as after a bounce, so the final landing is reported. If that window yields
    /// nothing, or there is at most one attempt, the summary's touchdown rate is used, which is
    /// null when the summary is.
    /// </summary>
    private static double? EffectivePirepLandingRateFpm(SessionSummary? summary, List<SimSnapshot>? samples)
    {
        List<SimSnapshot> touchdowns = InferTouchdownAttemptSamples(summary, samples);
        if (touchdowns.Count > 1)
        {
            double? lastTouchdownRate = EstimateLandingRateForAttempt(samples!, touchdowns[^1].Utc);
            if (lastTouchdownRate.HasValue)
            {
                return lastTouchdownRate.Value;
            }
        }

        return summary?.TouchdownVsFpm;
    }

    /// <summary>
    /// pirepArrival may be passed in by a caller that has already resolved it. Otherwise it is
    /// resolved here from the snapshot and summary.
    /// </summary>
    private object BuildPirepPreviewPayload(SimSnapshot snapshot, SessionSummary? summary, PirepArrivalResolution? pirepArrival = null)
    {
        // Typed values win: an empty aircraft-type box falls back to the assigned type, and an
        // empty override box falls back to the assigned registration.
        string aircraftType = _aircraftTypeCombo.Text.Trim().ToUpperInvariant();
        if (aircraftType.Length == 0)
        {
            aircraftType = _velratecAircraftType;
        }

        string registration = _aircraftOverrideText.Text.Trim();
        if (registration.Length == 0)
        {
            registration = _velratecAircraftRegistration;
        }

        string flightTime = BuildPirepFlightTime(summary);
        double? fuelUsed = summary?.BlueSkyComparableFuelUsedKg;
        List<SimSnapshot> rawSamples = LoadPirepRawSamples();
        double? landingRate = EffectivePirepLandingRateFpm(summary, rawSamples);
        double? landingRateValue = null;
        if (landingRate.HasValue)
        {
            // Rounding is away from zero, so -512.5 becomes -513 rather than the banker's -512.
            landingRateValue = Math.Round(landingRate.Value, 0, MidpointRounding.AwayFromZero);
        }

        // Without a summary the flight is reported as not valid, as needing review, and with
        // invalid reason "summary_unavailable". A summary whose reason is null gives an empty
        // string instead.
        bool validForPirep = summary?.SessionValidForPirep ?? false;
        bool requiresReview = summary?.RequiresReview ?? true;
        string invalidReason = summary?.InvalidReason ?? (summary is null ? "summary_unavailable" : "");
        string resetReason = summary?.ResetReason ?? "";
        List<string> reviewReasons = summary?.ReviewReasons is null ? new List<string>() : new List<string>(summary.ReviewReasons);
        // A departure-mismatch reason is added once to a copy of the summary's review list and
        // always forces requires_review, even if the summary said no review was needed.
        string departureMismatchReviewReason = BuildDepartureMismatchReviewReason(summary, rawSamples);
        if (!string.IsNullOrWhiteSpace(departureMismatchReviewReason) && !reviewReasons.Contains(departureMismatchReviewReason))
        {
            reviewReasons.Add(departureMismatchReviewReason);
        }

        if (!string.IsNullOrWhiteSpace(departureMismatchReviewReason))
        {
            requiresReview = true;
        }

        List<Dictionary<string, string>> rawDataPoints = BuildPirepRawDataPoints(summary);
        pirepArrival ??= ResolvePirepArrivalForSubmission(snapshot, summary);
        string previewLog = BuildBlueSkyStylePreviewLog(snapshot, summary, pirepArrival);
        ServerFlightEvidence serverEvidence = BuildServerFlightEvidence(snapshot, summary);

        // System.Text.Json writes these anonymous properties under their names as written, giving
        // snake_case keys. Several values go out under two keys: bank, overspeed, flight time and
        // arrival ICAO. Times use the "O" round-trip format and are null when absent. The
        // cruise-altitude source prefers a manual entry over the planned one.
        return new
        {
            payload_version = "jettrack_pirep_preview_v3",
            pilot_id = _velratecPilotId,
            session_key = _velratecSessionKey,
            session_id = _recorder.SessionId,
            app_version = AppVersion,
            build_channel = BuildChannel,
            build_id = BuildId,
            flight = new
            {
                pilot_id = _velratecPilotId,
                flight_code = _velratecFlightCode,
                flight_num = _velratecFlightNum,
                dep_icao = _velratecDepIcao,
                arr_icao = pirepArrival.SubmissionIcao,
                aircraft_id = registration.Length > 0 ? registration : aircraftType,
                aircraft_type = aircraftType,
                sim_aircraft_type = aircraftType,
                aircraft_title = FirstNonEmpty(summary?.AircraftTitle, snapshot.AircraftTitle),
                flaps_speed_max_by_position = serverEvidence.FlapSpeedMaxByPosition,
                gear_speed_max_kias = serverEvidence.GearSpeedMaxKias,
                max_taxi_speed_kt = serverEvidence.MaxTaxiSpeedKt,
                fuel_landing_kg = serverEvidence.FuelLandingKg,
                fuel_landing_lbs = serverEvidence.FuelLandingLbs,
                landing_lights_on_max_altitude_ft = serverEvidence.LandingLightsOnMaxAltitudeFt,
                landing_lights_off_min_altitude_ft = serverEvidence.LandingLightsOffMinAltitudeFt,
                reverse_thrust_misuse = serverEvidence.ReverseThrustMisuse,
                reverse_thrust_min_altitude_ft = serverEvidence.ReverseThrustMinAltitudeFt,
                max_abs_bank_deg = serverEvidence.MaxAbsBankDeg,
                max_abs_bank_angle = serverEvidence.MaxAbsBankDeg,
                max_left_bank_deg = serverEvidence.MaxLeftBankDeg,
                max_right_bank_deg = serverEvidence.MaxRightBankDeg,
                bank_exceedance_count = serverEvidence.BankExceedanceCount,
                overspeed_encountered = serverEvidence.OverspeedEncountered,
                overspeed = serverEvidence.OverspeedEncountered,
                max_overspeed_ias_kt = serverEvidence.MaxOverspeedIasKt,
                flight_time = flightTime,
                fuel_used_lb = fuelUsed,
                route = EffectiveRoute(),
                network = "JetTrack",
                status = 0,
                landing_rate_fpm = landingRateValue,
                comment = BuildPreviewComment(summary),
                log = previewLog,
                raw_data_points = new { points = rawDataPoints },
                valid_for_pirep = validForPirep,
                requires_review = requiresReview,
                invalid_reason = invalidReason,
                reset_reason = resetReason,
                review_reasons = reviewReasons,
                sim_interrupted = summary?.SimInterrupted ?? false,
                resumed_after_sim_crash = summary?.ResumedAfterSimCrash ?? false,
                sim_interruption_count = summary?.SimInterruptionCount ?? 0,
                sim_interruption_total_seconds = summary?.SimInterruptionTotalSeconds ?? 0.0,
                first_sim_interruption_start_utc = summary?.FirstSimInterruptionStartUtc?.ToString("O"),
                last_sim_interruption_end_utc = summary?.LastSimInterruptionEndUtc?.ToString("O"),
                last_sim_interruption_reason = summary?.LastSimInterruptionReason ?? "",
                same_flight_previous_file_may_exist = false,
                diversion = pirepArrival.IsDiversion,
                scheduled_arr_icao = pirepArrival.ScheduledIcao,
                actual_arr_icao = pirepArrival.SubmissionIcao,
                landing_airport_icao = pirepArrival.LandingIcao,
                diversion_source = pirepArrival.Source,
                diversion_within_limit = pirepArrival.ResolvedWithinLimit,
                diversion_used_resolved_landing_airport = pirepArrival.UsedResolvedLandingAirport,
                diversion_used_declared_fallback = pirepArrival.UsedDeclaredDiversionFallback,
                diversion_note = pirepArrival.Note,
                diversion_declared_utc = _velratecDiversionDeclaredUtc?.ToString("O"),
                flight_duration = flightTime,
                blocks = "00:00:00",
                ftime = "00:00:00",
                flight_time_value = "00:00:00",
                selector = "*",
                server_submit_mode = "bluesky_compatible_preview"
            },
            simbrief = new
            {
                linked = _simbriefRoute.Length > 0,
                origin_icao = _simbriefOrigin,
                destination_icao = _simbriefDestination,
                flight_number = _simbriefFlightNumber,
                aircraft_type = _simbriefAircraftType,
                planned_cruise_altitude_ft = EffectiveCruiseAltitudeFt(),
                planned_cruise_altitude_source = _manualCruiseAltitudeFt.HasValue ? "manual" : (_simbriefCruiseAltitudeFt.HasValue ? "simbrief" : "none"),
                planned_distance_nm = _simbriefPlannedDistanceNm,
                planned_block_fuel_kg = _simbriefPlannedBlockFuelKg,
                planned_trip_fuel_kg = _simbriefPlannedTripFuelKg,
                route = EffectiveRoute(),
                matched_selected_flight = _simbriefMatchedSelectedFlight
            },
            summary = summary,
            snapshot = snapshot,
            server_flight_evidence = serverEvidence
        };
    }

    /// <summary>
    /// Folds every recorded sample, or just the live snapshot when none are loaded, into one
    /// evidence object in a single pass. It then rounds the results, merges in the summary's bank
    /// figures and derives the fuel and reverse-thrust fields.
    /// </summary>
    private ServerFlightEvidence BuildServerFlightEvidence(SimSnapshot? snapshot, SessionSummary? summary)
    {
        ServerFlightEvidence evidence = new ServerFlightEvidence();
        List<SimSnapshot> samples = LoadPirepRawSamples();
        if (samples.Count == 0 && snapshot is not null)
        {
            samples.Add(snapshot);
        }

        foreach (SimSnapshot s in samples)
        {
            // Flap speeds are tracked per handle position with a two-digit key: index 3 gives
            // "03". Flaps-up samples (index 0) and zero airspeed are ignored.
            if (s.IndicatedAirspeedKt > 0 && s.FlapsHandleIndex > 0)
            {
                string key = s.FlapsHandleIndex.ToString("00", CultureInfo.InvariantCulture);
                if (!evidence.FlapSpeedMaxByPosition.TryGetValue(key, out double previous) || s.IndicatedAirspeedKt > previous)
                {
                    evidence.FlapSpeedMaxByPosition[key] = Math.Round(s.IndicatedAirspeedKt, 1);
                }
            }

            if (s.GearHandleDown && s.IndicatedAirspeedKt > 0)
            {
                evidence.GearSpeedMaxKias = evidence.GearSpeedMaxKias.HasValue
                    ? Math.Max(evidence.GearSpeedMaxKias.Value, s.IndicatedAirspeedKt)
                    : s.IndicatedAirspeedKt;
            }

            // The overspeed flag uses a fixed 350 kt IAS threshold for every aircraft type.
            if (s.IndicatedAirspeedKt >= 350)
            {
                evidence.OverspeedEncountered = true;
                evidence.MaxOverspeedIasKt = evidence.MaxOverspeedIasKt.HasValue
                    ? Math.Max(evidence.MaxOverspeedIasKt.Value, s.IndicatedAirspeedKt)
                    : s.IndicatedAirspeedKt;
            }

            // Lit samples give the highest altitude seen with landing lights on. Unlit airborne
            // samples give the lowest altitude seen with them off; unlit ground samples count for
            // neither.
            if (s.LandingLight)
            {
                evidence.LandingLightsOnMaxAltitudeFt = evidence.LandingLightsOnMaxAltitudeFt.HasValue
                    ? Math.Max(evidence.LandingLightsOnMaxAltitudeFt.Value, s.AltitudeAmslFt)
                    : s.AltitudeAmslFt;
            }
            else if (!s.OnGround)
            {
                evidence.LandingLightsOffMinAltitudeFt = evidence.LandingLightsOffMinAltitudeFt.HasValue
                    ? Math.Min(evidence.LandingLightsOffMinAltitudeFt.Value, s.AltitudeAmslFt)
                    : s.AltitudeAmslFt;
            }

            if (s.ReverseThrust1Engaged || s.ReverseThrust2Engaged)
            {
                // Radio altitude is clamped at zero, so reverse thrust on the runway records 0 ft
                // rather than a small negative reading.
                double raAlt = Math.Max(0, s.RadioAltitudeFt);
                evidence.ReverseThrustMinAltitudeFt = evidence.ReverseThrustMinAltitudeFt.HasValue
                    ? Math.Min(evidence.ReverseThrustMinAltitudeFt.Value, raAlt)
                    : raAlt;
            }

            // Bank is only measured when airborne above 50 ft radio altitude, so ground rolls and
            // the flare are excluded. Left bank is negative and kept as the most negative value,
            // right bank as the largest positive.
            if (!s.OnGround && s.RadioAltitudeFt > 50)
            {
                double bank = s.BankDeg;
                double absBank = Math.Abs(bank);
                evidence.MaxAbsBankDeg = evidence.MaxAbsBankDeg.HasValue
                    ? Math.Max(evidence.MaxAbsBankDeg.Value, absBank)
                    : absBank;
                if (bank < 0)
                {
                    evidence.MaxLeftBankDeg = evidence.MaxLeftBankDeg.HasValue
                        ? Math.Min(evidence.MaxLeftBankDeg.Value, bank)
                        : bank;
                }

                if (bank > 0)
                {
                    evidence.MaxRightBankDeg = evidence.MaxRightBankDeg.HasValue
                        ? Math.Max(evidence.MaxRightBankDeg.Value, bank)
                        : bank;
                }

                // This counts samples, not episodes: a turn held at 35° across five samples adds
                // 5.
                if (absBank > 30)
                {
                    evidence.BankExceedanceCount++;
                }
            }
        }

        // The taxi maximum is computed over the same sample list. All extremes then go through
        // RoundNullable, which leaves nulls as null.
        evidence.MaxTaxiSpeedKt = ComputeMaxEligibleTaxiSpeed(samples, summary);
        evidence.GearSpeedMaxKias = RoundNullable(evidence.GearSpeedMaxKias);
        evidence.MaxTaxiSpeedKt = RoundNullable(evidence.MaxTaxiSpeedKt);
        evidence.LandingLightsOnMaxAltitudeFt = RoundNullable(evidence.LandingLightsOnMaxAltitudeFt);
        evidence.LandingLightsOffMinAltitudeFt = RoundNullable(evidence.LandingLightsOffMinAltitudeFt);
        evidence.ReverseThrustMinAltitudeFt = RoundNullable(evidence.ReverseThrustMinAltitudeFt);
        evidence.MaxAbsBankDeg = RoundNullable(evidence.MaxAbsBankDeg);
        evidence.MaxLeftBankDeg = RoundNullable(evidence.MaxLeftBankDeg);
        evidence.MaxRightBankDeg = RoundNullable(evidence.MaxRightBankDeg);
        evidence.MaxOverspeedIasKt = RoundNullable(evidence.MaxOverspeedIasKt);

        if (summary is not null)
        {
            // The summary can only raise the bank figures, never lower them. The larger of the
            // sample-based and summary values is kept for both the maximum bank and the exceedance
            // count.
            if (summary.MaxAbsBankDeg > 0)
            {
                evidence.MaxAbsBankDeg = evidence.MaxAbsBankDeg.HasValue
                    ? Math.Max(evidence.MaxAbsBankDeg.Value, Math.Round(summary.MaxAbsBankDeg, 1))
                    : Math.Round(summary.MaxAbsBankDeg, 1);
            }

            if (summary.BankExceedanceCount > evidence.BankExceedanceCount)
            {
                evidence.BankExceedanceCount = summary.BankExceedanceCount;
            }
        }

        // Landing fuel prefers the touchdown reading, then the parked reading, then the live
        // snapshot. A zero or negative result is dropped to null rather than sent.
        evidence.FuelLandingKg = summary?.FuelAtTouchdownKg ?? summary?.FuelAtParkedKg ?? snapshot?.FuelTotalKg;
        if (evidence.FuelLandingKg.HasValue && evidence.FuelLandingKg.Value <= 0)
        {
            evidence.FuelLandingKg = null;
        }

        // Converts kilograms to pounds at one decimal: 1000 kg gives 2204.6 lbs.
        evidence.FuelLandingLbs = evidence.FuelLandingKg.HasValue
            ? Math.Round(evidence.FuelLandingKg.Value * 2.20462262185, 1)
            : null;
        // Reverse-thrust misuse is reported only when the summary flagged it and no rejected
        // takeoff was recorded, so reversing during an aborted takeoff is not counted.
        evidence.ReverseThrustMisuse = summary?.ReverseThrustMisuseDetected == true
                                       && summary?.RejectedTakeoffUtc is null;
        return evidence;
    }

    /// <summary>
    /// Returns the highest ground speed during taxi that could be a taxi violation, or null when no
    /// sample qualifies. Ordinary taxiing at 55 kt or less therefore yields null.
    /// </summary>
    private static double? ComputeMaxEligibleTaxiSpeed(List<SimSnapshot>? samples, SessionSummary? summary)
    {
        if (samples is null || samples.Count == 0)
        {
            return null;
        }

        // Without both a taxi-start and a takeoff time there is no taxi interval to test, so
        // nothing is reported.
        if (summary?.TaxiStartedUtc is null || summary?.TakeoffUtc is null)
        {
            return null;
        }

        double? maxTaxiSpeed = null;
        List<SimSnapshot> sorted = samples.OrderBy(s => s.Utc).ToList();
        DateTime taxiStart = summary.TaxiStartedUtc.Value;
        DateTime takeoff = summary.TakeoffUtc.Value;
        DateTime? touchdown = ValidTouchdownUtc(summary);
        foreach (SimSnapshot s in sorted)
        {
            // Only ground samples faster than 55 kt with no reverser engaged are considered.
            // Samples at or after a valid touchdown are skipped, so the landing roll never counts.
            if (!s.OnGround || s.GroundSpeedKt <= 55 || IsReverseActive(s))
            {
                continue;
            }

            DateTime utc = s.Utc;
            if (touchdown.HasValue && utc >= touchdown.Value)
            {
                continue;
            }

            // A qualifying sample lies between taxi start (inclusive) and takeoff (exclusive),
            // below 55% N1, below the takeoff-roll IAS gate, and under 80 kt ground speed. For
            // example, 62 kt ground speed at 40% N1 counts, provided its IAS is below the gate.
            if (utc >= taxiStart && utc < takeoff && !IsTakeoffPowerSample(s) && !(s.IndicatedAirspeedKt >= TakeoffRollRawdataIasGateKt) && !(s.GroundSpeedKt >= 80))
            {
                maxTaxiSpeed = maxTaxiSpeed.HasValue ? Math.Max(maxTaxiSpeed.Value, s.GroundSpeedKt) : s.GroundSpeedKt;
            }
        }

        return maxTaxiSpeed;
    }

    /// <summary>
    /// This threshold mirrors IsTakeoffPowerSample exactly, so every sample is classed as one or
    /// the other at the 55% N1 boundary.
    /// </summary>
    private static bool IsTaxiPowerSample(SimSnapshot sample)
    {
        return MaxEngineN1Percent(sample) < 55;
    }

    private static bool IsTakeoffPowerSample(SimSnapshot sample)
    {
        return MaxEngineN1Percent(sample) >= 55;
    }

    private static bool IsReverseActive(SimSnapshot sample)
    {
        return sample.ReverseThrust1Engaged || sample.ReverseThrust2Engaged;
    }

    /// <summary>
    /// Only engines 1 and 2 are read. Negative N1 readings are treated as 0, so two negatives give
    /// 0.
    /// </summary>
    private static double MaxEngineN1Percent(SimSnapshot sample)
    {
        return Math.Max(Math.Max(0, sample.Engine1N1Percent), Math.Max(0, sample.Engine2N1Percent));
    }
}
