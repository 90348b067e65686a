using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using JetTrack.Models;

namespace JetTrack;

// The PIREP helpers the preview, debrief and filing flow share: log stamps, the filed-state UI,
// the local logbook entry, the event list and the airport table.
public sealed partial class ProbeForm
{
    private static readonly Lazy<List<(string icao, double lat, double lon)>> KnownAirportTable = new(LoadKnownAirportTable);

    /// <summary>
    /// The "HH:mm" stamp of a log line; the chronological sort reads it back from "[HH:mmz]".
    /// </summary>
    private static string FormatLogStamp(DateTime utc) => utc.ToString("HH:mm", CultureInfo.InvariantCulture);

    private string PirepSubmittedButtonText()
        => _submittedPirepId > 0 ? "PIREP Filed #" + _submittedPirepId.ToString(CultureInfo.InvariantCulture) : "PIREP Filed";

    /// <summary>
    /// Locks the PIREP button while a submit runs or after it succeeded, so nothing can file twice.
    /// </summary>
    private void ApplyPirepSubmittedUiState()
    {
        _pirepPreviewButton.Enabled = false;
        _divertButton.Enabled = false;
        if (_pirepSubmitted)
        {
            _pirepPreviewButton.Text = PirepSubmittedButtonText();
            SetTrackingStrip(PirepSubmittedButtonText(), false, Color.FromArgb(22, 163, 74), Color.White);
        }
        else
        {
            _pirepPreviewButton.Text = "Submitting...";
            SetTrackingStrip("Submitting PIREP...", false, Color.FromArgb(34, 197, 94), Color.White);
        }
    }

    /// <summary>
    /// Clears every PIREP flag, so the next flight starts with no preview and nothing filed.
    /// </summary>
    private void ResetPirepSubmitState()
    {
        _pirepSubmitted = false;
        _pirepSubmitting = false;
        _pirepPreviewAccepted = false;
        _pirepPreviewShown = false;
        _pirepSubmitEnabled = false;
        _submittedPirepId = 0;
    }

    /// <summary>
    /// Writes this session to the local logbook (one record per session id, so a later call for
    /// the same flight replaces the earlier one). Unfiled records keep the note in their status;
    /// filed ones keep the server's scoring text.
    /// </summary>
    private void SaveCurrentFlightToLocalLogbook(int pirepId, string note, bool submitted)
    {
        try
        {
            var summary = LoadCurrentSessionSummary();
            var samples = LoadPirepRawSamples();
            var record = new LocalLogbookRecord
            {
                SessionId = _recorder.SessionId,
                PirepId = pirepId,
                PilotId = _velratecPilotId,
                PilotCode = _velratecPilotCode,
                FlightNumber = (_velratecFlightCode + _velratecFlightNum).Trim(),
                Departure = _velratecDepIcao,
                Arrival = _velratecArrIcao,
                ScheduledArrival = FirstNonEmpty(_velratecScheduledArrIcao, _velratecArrIcao),
                ActualArrival = _velratecArrIcao,
                Route = EffectiveRoute(),
                SimAircraft = CleanLogbookDisplayValue(FirstNonEmpty(summary?.AircraftTitle, _lastSnapshot?.AircraftTitle), 140),
                StartedUtc = summary?.TrackingStartedUtc ?? summary?.StartedUtc,
                EndedUtc = summary?.EndedUtc,
                SubmittedUtc = submitted ? DateTime.UtcNow : null,
                FlightTime = BuildPirepFlightTime(summary),
                FuelUsedKg = summary?.BlueSkyComparableFuelUsedKg,
                Submitted = submitted,
                ReviewStatus = submitted ? "Sent to VelraTec" : "Local only - " + note,
                ServerScoringText = submitted ? note : "",
                ServerScore = submitted ? ExtractScoreFromScoringText(note) : null,
                MaxIasKt = summary?.MaxIasKt ?? 0,
                MaxGsKt = summary?.MaxGsKt ?? 0,
                MaxAltitudeFt = summary?.MaxAltitudeAmslFt ?? 0,
                MaxVsClimbFpm = summary?.MaxVerticalSpeedFpm ?? 0,
                MaxVsDescentFpm = summary?.MinVerticalSpeedFpm ?? 0,
                MaxBankDeg = summary?.MaxAbsBankDeg ?? 0,
                SessionDirectory = _recorder.SessionDirectory
            };

            // Rounded as the payload sends it, so the record matches the server's copy.
            var landingRate = EffectivePirepLandingRateFpm(summary, samples);
            if (landingRate.HasValue) record.LandingRateFpm = Math.Round(landingRate.Value, 0, MidpointRounding.AwayFromZero);

            // Review as the payload reports it: the summary's reasons plus a departure mismatch.
            var reasons = new List<string>(summary?.ReviewReasons ?? new List<string>());
            var departureMismatch = BuildDepartureMismatchReviewReason(summary, samples);
            if (!string.IsNullOrWhiteSpace(departureMismatch) && !reasons.Contains(departureMismatch)) reasons.Add(departureMismatch);
            record.RequiresReview = (summary?.RequiresReview ?? true) || !string.IsNullOrWhiteSpace(departureMismatch);
            record.ReviewReasons = CompressReviewReasons(reasons);

            // The arrival the PIREP was built with, which differs from the booking after a diversion.
            var payloadPath = LocalPirepPayloadPath(record);
            if (File.Exists(payloadPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(payloadPath, Encoding.UTF8));
                if (TryGetJsonObject(doc.RootElement, "flight", out var flight))
                {
                    var arrival = GetJsonString(flight, "arr_icao").Trim();
                    if (arrival.Length > 0)
                    {
                        record.Arrival = arrival;
                        record.ActualArrival = arrival;
                    }
                }
            }

            var logPath = Path.Combine(_recorder.SessionDirectory, "pirep_log_bluesky_style.txt");
            if (File.Exists(logPath)) record.LogText = File.ReadAllText(logPath, Encoding.UTF8);

            foreach (var point in BuildPirepRawDataPoints(summary))
            {
                record.PathPoints.Add(new LocalLogbookPathPoint
                {
                    Lat = ParseInvariantDouble(point["lat"]),
                    Lng = ParseInvariantDouble(point["lng"]),
                    Alt = ParseInvariantDouble(point["alt"]),
                    Gs = ParseInvariantDouble(point["gs"]),
                    Heading = ParseInvariantDouble(point["head"]),
                    Phase = point["phase"],
                    Time = point["time"]
                });
            }
            record.RoutePointCount = record.PathPoints.Count;

            LocalLogbookStore.Upsert(record);
        }
        catch (Exception ex)
        {
            // A logbook write failure must not stop the preview or the filing that called it.
            _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss") + " Local logbook save failed: " + ex.Message;
        }
    }

    private static double ParseInvariantDouble(string value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;

    /// <summary>
    /// The score from scoring text such as "score=85 | profile=landing_rate"; null when it has none.
    /// </summary>
    private static int? ExtractScoreFromScoringText(string? text)
    {
        var match = Regex.Match(text ?? "", @"\bscore\s*[=:]\s*(-?\d+)", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var score) ? score : null;
    }

    /// <summary>
    /// One line per recorded event, "[HH:mmz] type (phase) - evidence", for the debrief before a
    /// PIREP log exists.
    /// </summary>
    private static string FormatLiveEvents(string jsonl)
    {
        var lines = new List<string>();
        foreach (var rawLine in (jsonl ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(rawLine)) continue;
            try
            {
                using var doc = JsonDocument.Parse(rawLine);
                var root = doc.RootElement;
                var eventType = GetJsonString(root, "EventType").Trim();
                if (eventType.Length == 0) continue;
                var stamp = DateTime.TryParse(GetJsonString(root, "Utc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc)
                    ? "[" + FormatLogStamp(utc) + "z] "
                    : "";
                var phase = GetJsonString(root, "Phase").Trim();
                var evidence = GetJsonString(root, "Evidence").Trim();
                lines.Add(stamp + eventType + (phase.Length > 0 ? " (" + phase + ")" : "") + (evidence.Length > 0 ? " - " + evidence : ""));
            }
            catch (JsonException)
            {
                // The recorder may be midway through writing the last line.
            }
        }
        return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : "No events recorded yet.";
    }

    /// <summary>
    /// Reads a file the recorder still holds open for writing.
    /// </summary>
    private static string ReadAllTextShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The regional airport table shipped beside the program as data/airports.csv (icao,lat,lon).
    /// Lines that do not parse, such as the header, are skipped; no file gives an empty table.
    /// </summary>
    private static List<(string icao, double lat, double lon)> LoadKnownAirportTable()
    {
        var table = new List<(string icao, double lat, double lon)>();
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "airports.csv");
        if (!File.Exists(path)) return table;
        foreach (var line in File.ReadLines(path))
        {
            var parts = line.Split(',');
            if (parts.Length < 3) continue;
            if (!double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)) continue;
            if (!double.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)) continue;
            table.Add((parts[0].Trim().ToUpperInvariant(), lat, lon));
        }
        return table;
    }
}
