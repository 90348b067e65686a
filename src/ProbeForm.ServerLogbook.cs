using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JetTrack
{
    public sealed partial class ProbeForm : Form
    {
        private async Task<List<LocalLogbookRecord>> FetchServerLogbookRecordsAsync()
        {
            string url = GetVelraTecBaseUrl() + "/index.php/JetTrack/logbook";
            string body = JsonSerializer.Serialize(new
            {
                pilot_id = _velratecPilotId,
                sesskey = _velratecSessionKey,
                count = 250,
                start = 0,
                include_analysis = true,
                include_log = true,
                app_version = AppVersion,
                build_channel = BuildChannel,
                build_id = BuildId
            });
            using HttpResponseMessage response = await Http.PostAsync(
                url,
                new StringContent(body, Encoding.UTF8, "application/json"));
            string text = await response.Content.ReadAsStringAsync();
            if (!TryParseJsonDocument(text, out JsonDocument? doc, out string parseError) || doc == null)
            {
                throw new InvalidOperationException(parseError);
            }
            using (doc)
            {
                JsonElement root = doc.RootElement;
                // A missing or non-numeric "status" counts as 0, which is treated as failure even
                // on HTTP 200.
                int status = root.TryGetProperty("status", out JsonElement statusEl) && statusEl.ValueKind == JsonValueKind.Number ? statusEl.GetInt32() : 0;
                if (!response.IsSuccessStatusCode || status != 1)
                {
                    // Uses the server's message when one is present, otherwise falls back to "HTTP
                    // <code>", for example "HTTP 500".
                    string msg = root.TryGetProperty("message", out JsonElement msgEl) ? (msgEl.GetString() ?? ("HTTP " + ((int)response.StatusCode).ToString())) : ("HTTP " + ((int)response.StatusCode).ToString());
                    throw new InvalidOperationException(msg);
                }
                // The count is reset before parsing so that a failure partway through does not
                // leave a stale count from the previous load.
                _lastServerPirepLoadedCount = 0;
                _lastServerPirepTotalCount = GetServerLogbookTotalCount(root);
                List<LocalLogbookRecord> serverRecords = new List<LocalLogbookRecord>();
                if (root.TryGetProperty("pireps", out JsonElement list) && list.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in list.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        int pirepId = GetJsonInt(item, "pirep_id");
                        DateTime? submittedUtc = ParseServerDateTime(GetJsonString(item, "submitted_utc"));
                        // Older server rows carry only "submitdate".
                        if (submittedUtc == null) submittedUtc = ParseServerDateTime(GetJsonString(item, "submitdate"));
                        List<LocalLogbookPathPoint> pathPoints = ParseLogbookPathPoints(item);
                        int routePointCount = GetJsonInt(item, "route_point_count");
                        // When the route point count is missing, zero or negative, the number of
                        // parsed path points is used instead.
                        if (routePointCount <= 0) routePointCount = pathPoints.Count;
                        LocalLogbookRecord record = new LocalLogbookRecord
                        {
                            SessionId = pirepId > 0 ? "server:" + pirepId.ToString(CultureInfo.InvariantCulture) : "server:" + Guid.NewGuid().ToString("N"),
                            PirepId = pirepId,
                            PilotId = _velratecPilotId,
                            PilotCode = _velratecPilotCode,
                            FlightNumber = FirstNonEmpty(GetJsonString(item, "flight_number"), (GetJsonString(item, "code") + GetJsonString(item, "flightnum")).Trim()),
                            Departure = GetJsonString(item, "depicao"),
                            Arrival = GetJsonString(item, "arricao"),
                            ScheduledArrival = GetJsonString(item, "arricao"),
                            ActualArrival = FirstNonEmpty(GetJsonString(item, "actual_landing_airport"), GetJsonString(item, "arricao")),
                            Route = GetJsonString(item, "route"),
                            SimAircraft = CleanLogbookDisplayValue(FirstNonEmpty(GetJsonString(item, "sim_aircraft"), GetJsonString(item, "aircraft")), 140),
                            AircraftProfile = CleanLogbookDisplayValue(GetJsonString(item, "aircraft_profile"), 80),
                            SubmittedUtc = submittedUtc,
                            FlightTime = FirstNonEmpty(GetJsonString(item, "flighttime"), GetJsonString(item, "flight_time"), "00:00:00"),
                            LandingRateFpm = GetJsonNullableDouble(item, "landing_rate"),
                            FuelUsedKg = GetJsonNullableDouble(item, "fuel_used_kg"),
                            ServerScore = GetJsonNullableInt(item, "score"),
                            ServerScoringText = CleanLogbookDisplayValue(GetJsonString(item, "score_summary"), 180),
                            Submitted = true,
                            RequiresReview = string.Equals(GetJsonString(item, "accepted"), "2", StringComparison.OrdinalIgnoreCase) || string.Equals(GetJsonString(item, "review_required"), "true", StringComparison.OrdinalIgnoreCase),
                            ReviewStatus = BuildServerPirepStatusText(item),
                            ReviewReasons = CleanLogbookDisplayValue(GetJsonString(item, "review_flags"), 240),
                            MaxIasKt = GetJsonNullableDouble(item, "max_ias") ?? 0.0,
                            MaxGsKt = GetJsonNullableDouble(item, "max_gs") ?? 0.0,
                            MaxAltitudeFt = GetJsonNullableDouble(item, "max_altitude") ?? 0.0,
                            MaxVsClimbFpm = GetJsonNullableDouble(item, "max_vs_climb") ?? 0.0,
                            MaxVsDescentFpm = GetJsonNullableDouble(item, "max_vs_descent") ?? 0.0,
                            MaxBankDeg = GetJsonNullableDouble(item, "max_bank") ?? 0.0,
                            RoutePointCount = routePointCount,
                            PathPoints = pathPoints,
                            SessionDirectory = "",
                            LogText = GetJsonString(item, "log")
                        };
                        serverRecords.Add(record);
                    }
                }
                _lastServerPirepLoadedCount = serverRecords.Count;
                // The server may report no total. If fewer rows than the requested 250 came back,
                // the page holds everything, so the loaded count is the total. A full page of
                // exactly 250 leaves the total unknown.
                if (!_lastServerPirepTotalCount.HasValue && serverRecords.Count != 250)
                {
                    _lastServerPirepTotalCount = serverRecords.Count;
                }
                return serverRecords;
            }
        }

        private string FormatServerLogbookStatus(int loadedCount)
        {
            string loaded = loadedCount.ToString(CultureInfo.InvariantCulture);
            // A reported total smaller than the loaded count is ignored, so the text never reads
            // like "300 of 250".
            if (_lastServerPirepTotalCount.HasValue && _lastServerPirepTotalCount.Value >= loadedCount)
            {
                return loaded + " of " + _lastServerPirepTotalCount.Value.ToString(CultureInfo.InvariantCulture) + " official VelraTec PIREPs loaded";
            }

            return loaded + " official VelraTec PIREPs loaded in client";
        }

        /// <summary>
        /// The keys are tried in order and the first non-negative integer wins. Returns null when
        /// none is present.
        /// </summary>
        private static int? GetServerLogbookTotalCount(JsonElement root)
        {
            string[] names = new string[] { "total", "total_count", "total_pireps", "pirep_total", "records_total", "filtered_total" };
            foreach (string name in names)
            {
                int? value = GetJsonNullableInt(root, name);
                if (value.HasValue && value.Value >= 0) return value.Value;
            }
            return null;
        }

        private static bool CanSendLocalOnlyLogbookRecord(LocalLogbookRecord record)
        {
            if (record == null) return false;
            // Rows built from server data have a "server:" session id and no local payload, so
            // they can never be resent.
            if (record.SessionId.StartsWith("server:", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.IsNullOrWhiteSpace(record.SessionDirectory) || !Directory.Exists(record.SessionDirectory)) return false;
            if (File.Exists(Path.Combine(record.SessionDirectory, "pirep_resend_submitted.lock"))) return false;
            // A record that already holds a server id counts as filed, even without a lock file.
            if (record.PirepId > 0) return false;
            return File.Exists(LocalPirepPayloadPath(record));
        }

        private static string LocalPirepPayloadPath(LocalLogbookRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.SessionDirectory)) return "";
            string payloadPath = Path.Combine(record.SessionDirectory, "pirep_submit_payload.json");
            if (File.Exists(payloadPath)) return payloadPath;
            string previewPath = Path.Combine(record.SessionDirectory, "pirep_preview.json");
            if (File.Exists(previewPath)) return previewPath;
            // Falls back to the submit payload path even when it does not exist, so callers'
            // File.Exists checks still fail cleanly. A missing session directory gives an empty
            // string.
            return payloadPath;
        }

        private async Task<LocalLogbookRecord> SubmitLocalLogbookRecordAsync(LocalLogbookRecord record)
        {
            if (!CanSendLocalOnlyLogbookRecord(record)) throw new InvalidOperationException("This local logbook row has no resendable PIREP payload.");
            string payloadPath = LocalPirepPayloadPath(record);
            string payloadJson = File.ReadAllText(payloadPath, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(payloadJson)) throw new InvalidOperationException("The local PIREP payload is empty.");
            using HttpResponseMessage response = await Http.PostAsync(
                GetVelraTecBaseUrl() + "/index.php/JetTrack/pirep_submit",
                new StringContent(payloadJson, Encoding.UTF8, "application/json"));
            string body = await response.Content.ReadAsStringAsync();
            try
            {
                // The raw server reply is kept beside the session for later inspection. A write
                // failure must not hide the outcome of the submit.
                File.WriteAllText(Path.Combine(record.SessionDirectory, "pirep_resend_server_response.json"), body, Encoding.UTF8);
            }
            catch { }
            if (IsExplicitSubmitAuthFailure(response, body)) throw new InvalidOperationException("PIREP resend rejected: login/session problem. Server response: " + TrimForStatus(body, 220));
            string message = "Local PIREP resend completed";
            string serverScoring = "";
            int pirepId = ExtractPirepIdFromSubmitBody(body);
            if (IsBlueSkyStylePirepAccepted(response, body, out int blueSkyPirepId, out string blueSkyMessage))
            {
                if (blueSkyPirepId > 0) pirepId = blueSkyPirepId;
                if (blueSkyMessage.Length > 0) message = blueSkyMessage;
            }
            // Explicit "message" and "pirepid" or "pirepID" fields in the JSON body override the
            // id and text taken from the looser checks above. "pirepID" is read last, so it wins
            // when both are present.
            if (TryParseJsonDocument(body, out JsonDocument? doc, out string _) && doc != null)
            {
                using (doc)
                {
                    JsonElement root = doc.RootElement;
                    if (root.TryGetProperty("message", out JsonElement msg)) message = msg.GetString() ?? message;
                    if (root.TryGetProperty("pirepid", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.Number) pirepId = idEl.GetInt32();
                    if (root.TryGetProperty("pirepID", out JsonElement id2El) && id2El.ValueKind == JsonValueKind.Number) pirepId = id2El.GetInt32();
                    serverScoring = BuildServerScoringStatusText(root);
                    // A numeric "status" other than 1 is the site's word that nothing was filed,
                    // whatever the HTTP status.
                    if (root.TryGetProperty("status", out JsonElement statusEl) && statusEl.ValueKind == JsonValueKind.Number && statusEl.TryGetInt32(out int status) && status != 1) throw new InvalidOperationException("PIREP resend failed: " + TrimForStatus(body, 220));
                }
            }
            // A non-2xx status fails only when the body also does not look like a successful
            // submit, because some servers answer with an error code but still file the report.
            if (!response.IsSuccessStatusCode && !LooksLikeSuccessfulPirepSubmit(response, body, out _)) throw new InvalidOperationException("PIREP resend failed: HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + " " + TrimForStatus(body, 220));
            // This is a last attempt to recover the server id from the body text when no
            // structured id was found. The lock file below may still record pirepid=0.
            if (pirepId <= 0 && LooksLikeSuccessfulPirepSubmit(response, body, out int recoveredId)) pirepId = recoveredId;
            try
            {
                // The lock file makes CanSendLocalOnlyLogbookRecord refuse this session from now
                // on, which prevents the report from being filed twice. A failure to write it is
                // ignored, so a later resend stays possible.
                File.WriteAllText(Path.Combine(record.SessionDirectory, "pirep_resend_submitted.lock"), "resubmitted_utc=" + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + Environment.NewLine + "pirepid=" + pirepId.ToString(CultureInfo.InvariantCulture) + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
            record.PirepId = pirepId; record.Submitted = true; record.SubmittedUtc = DateTime.UtcNow; record.ServerScoringText = FirstNonEmpty(serverScoring, message, record.ServerScoringText);
            int? recoveredScore = ExtractScoreFromScoringText(serverScoring); if (recoveredScore.HasValue) record.ServerScore = recoveredScore;
            if (string.IsNullOrWhiteSpace(record.ReviewStatus) || record.ReviewStatus.StartsWith("Local only", StringComparison.OrdinalIgnoreCase)) record.ReviewStatus = "Sent to VelraTec";
            return record;
        }

        private static List<LocalLogbookPathPoint> ParseLogbookPathPoints(JsonElement item)
        {
            List<LocalLogbookPathPoint> points = new List<LocalLogbookPathPoint>();
            if (!item.TryGetProperty("path_points", out JsonElement pathEl) || pathEl.ValueKind != JsonValueKind.Array) return points;
            foreach (JsonElement p in pathEl.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Object) continue;
                double? lat = GetJsonNullableDouble(p, "lat");
                double? lng = GetJsonNullableDouble(p, "lng");
                if (!lat.HasValue || !lng.HasValue) continue;
                // A point at 0,0 is treated as an empty fix and skipped.
                if (Math.Abs(lat.Value) < 0.000001 && Math.Abs(lng.Value) < 0.000001) continue;
                if (Math.Abs(lat.Value) > 90 || Math.Abs(lng.Value) > 180) continue;
                points.Add(new LocalLogbookPathPoint { Lat = lat.Value, Lng = lng.Value, Alt = GetJsonNullableDouble(p, "alt") ?? 0, Gs = GetJsonNullableDouble(p, "gs") ?? 0, Heading = GetJsonNullableDouble(p, "head") ?? 0, Phase = GetJsonString(p, "phase"), Time = GetJsonString(p, "time") });
                // Keeps at most 2500 points per flight. Any further points are dropped.
                if (points.Count >= 2500) break;
            }
            return points;
        }

        private static List<LocalLogbookRecord> MergeLogbookRecords(List<LocalLogbookRecord> serverRecords, List<LocalLogbookRecord> localRecords)
        {
            List<LocalLogbookRecord> merged = new List<LocalLogbookRecord>();
            HashSet<string> seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void MarkSeen(LocalLogbookRecord r, bool includeLooseServerWinKey)
            {
                foreach (string key in LogbookDedupKeys(r, includeLooseServerWinKey)) seenKeys.Add(key);
            }
            bool AlreadySeen(LocalLogbookRecord r, bool includeLooseServerWinKey)
            {
                foreach (string key in LogbookDedupKeys(r, includeLooseServerWinKey)) if (seenKeys.Contains(key)) return true;
                return false;
            }
            // Server rows are merged first, so when a server row and a local row share an identity
            // key, the server row is kept and the local copy is dropped.
            foreach (LocalLogbookRecord r in serverRecords.OrderByDescending(r => r.SubmittedUtc ?? DateTime.MinValue))
            {
                if (AlreadySeen(r, true)) continue;
                merged.Add(r); MarkSeen(r, true);
            }
            foreach (LocalLogbookRecord r in localRecords.OrderByDescending(r => r.SubmittedUtc ?? r.EndedUtc ?? r.StartedUtc ?? DateTime.MinValue))
            {
                // A local row that has no server id and still has a resendable payload is checked
                // without the loose server key. A draft that merely looks like a filed flight
                // therefore stays visible and can still be sent.
                bool localOnlyDraftOrResend = r.PirepId <= 0 && CanSendLocalOnlyLogbookRecord(r);
                if (AlreadySeen(r, !localOnlyDraftOrResend)) continue;
                // Local rows mark only their strict keys. A later local row is therefore never
                // hidden by the loose key of an earlier local row.
                merged.Add(r); MarkSeen(r, false);
            }
            // The list is sorted again across both sources by the newest known time and capped at
            // 500 rows. Rows with no time at all sort last because they fall back to
            // DateTime.MinValue.
            return merged.OrderByDescending(r => r.SubmittedUtc ?? r.EndedUtc ?? r.StartedUtc ?? DateTime.MinValue).Take(500).ToList();
        }

        private static string CleanLogbookDisplayValue(string? value, int maxLength = 160)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0) return string.Empty;
            // Anything from the first '*' onward is dropped, so "A320 neo*extra" becomes "A320
            // neo".
            int separatorIndex = text.IndexOf('*');
            if (separatorIndex >= 0) text = text.Substring(0, separatorIndex).Trim();
            text = text.Replace("\r", " ").Replace("\n", " ");
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
            // Keeps maxLength characters including the ellipsis: with a limit of 5, "abcdefg"
            // becomes "abcd…". A maxLength of 0 or less disables truncation.
            if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, Math.Max(0, maxLength - 1)).TrimEnd() + "…";
            return text;
        }

        private static string FormatPirepLogForDisplay(string? rawLog)
        {
            string text = (rawLog ?? string.Empty).Trim();
            if (text.Length == 0) return "No PIREP log text stored for this flight.";
            // Line breaks and '*' both act as separators, so each logged entry appears on its own
            // line.
            List<string> lines = text.Replace("\r\n", "*").Replace("\n", "*").Replace("\r", "*")
                .Split(new char[] { '*' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToList();
            if (lines.Count == 0) return text;
            return string.Join(Environment.NewLine, lines);
        }

        private static string BuildServerScoringStatusText(JsonElement root)
        {
            try
            {
                if (!root.TryGetProperty("scoring", out JsonElement scoring) || scoring.ValueKind != JsonValueKind.Object) return "";
                List<string> parts = new List<string>();
                // GetInt32 throws on a non-integer score. The catch below turns that into an empty
                // string.
                if (scoring.TryGetProperty("final_score", out JsonElement scoreEl) && scoreEl.ValueKind == JsonValueKind.Number) parts.Add("score=" + scoreEl.GetInt32().ToString(CultureInfo.InvariantCulture));
                if (scoring.TryGetProperty("profile", out JsonElement profileEl) && profileEl.ValueKind == JsonValueKind.String)
                {
                    string profile = profileEl.GetString() ?? "";
                    if (profile.Length > 0) parts.Add("profile=" + profile);
                }
                if (scoring.TryGetProperty("requires_review", out JsonElement reviewEl) && reviewEl.ValueKind == JsonValueKind.True) parts.Add("review required");
                return string.Join(" | ", parts);
            }
            catch
            {
                return "";
            }
        }

        private static bool SubmitResponseExplicitlySucceeded(HttpResponseMessage response, string body)
        {
            if (TryParseJsonDocument(body ?? string.Empty, out JsonDocument? doc, out string _) && doc != null)
            {
                using (doc)
                {
                    JsonElement root = doc.RootElement;
                    if (root.TryGetProperty("status", out JsonElement statusEl))
                    {
                        if (statusEl.ValueKind == JsonValueKind.Number && statusEl.TryGetInt32(out int status) && status == 1) return true;
                        if (statusEl.ValueKind == JsonValueKind.String && string.Equals(statusEl.GetString(), "1", StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    if (root.TryGetProperty("pirepStatus", out JsonElement pirepStatusEl))
                    {
                        if (pirepStatusEl.ValueKind == JsonValueKind.Number && pirepStatusEl.TryGetInt32(out int pirepStatus) && pirepStatus == 1) return true;
                        if (pirepStatusEl.ValueKind == JsonValueKind.String && string.Equals(pirepStatusEl.GetString(), "1", StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    // Any positive id counts as proof that the report was filed, even when no
                    // status field is present.
                    if (root.TryGetProperty("pirepid", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out int id) && id > 0) return true;
                    if (root.TryGetProperty("pirepID", out JsonElement id2El) && id2El.ValueKind == JsonValueKind.Number && id2El.TryGetInt32(out int id2) && id2 > 0) return true;
                }
            }
            string lower = (body ?? string.Empty).ToLowerInvariant();
            // A duplicate or already-filed reply is treated as success, so a resend of a report
            // the server already holds does not raise an error.
            return lower.Contains("already filed") || lower.Contains("already submitted") || lower.Contains("duplicate");
        }

        private static bool IsExplicitSubmitAuthFailure(HttpResponseMessage response, string body)
        {
            // An explicit success wins over auth words in the body and over a 401 or 403 status.
            if (SubmitResponseExplicitlySucceeded(response, body)) return false;
            string lower = (body ?? string.Empty).ToLowerInvariant();
            if (lower.Contains("bad session key") || lower.Contains("invalid session") || lower.Contains("session expired") || lower.Contains("login required") || lower.Contains("not logged in") || lower.Contains("unauthorised") || lower.Contains("unauthorized")) return true;
            if (response == null) return false;
            int statusCode = (int)response.StatusCode;
            return statusCode == 401 || statusCode == 403;
        }

        private static string NormaliseComparableFlightNumber(string? value)
        {
            // Only A–Z and 0–9 are kept, so " abc-123 " becomes "ABC123".
            return System.Text.RegularExpressions.Regex.Replace((value ?? string.Empty).Trim().ToUpperInvariant(), @"[^A-Z0-9]", string.Empty);
        }

        private static int? TryParseFlightTimeSeconds(string? value)
        {
            // Dots count as colons, so "1.30" parses the same as "1:30".
            string text = (value ?? string.Empty).Trim().Replace('.', ':');
            if (text.Length == 0) return null;
            // TimeSpan parsing reads "1:30" as hours and minutes, giving 5400 seconds.
            if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out TimeSpan ts)) return (int)Math.Round(ts.TotalSeconds);
            // This handles hour values that TimeSpan rejects, for example "125:10:05" gives 450605
            // seconds.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(text, @"^(\d{1,3})\D(\d{1,2})\D(\d{1,2})$");
            if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hh) && int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int mm) && int.TryParse(m.Groups[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int ss)) return hh * 3600 + mm * 60 + ss;
            // Hours and minutes only, for example "2h45" gives 9900 seconds.
            m = System.Text.RegularExpressions.Regex.Match(text, @"^(\d{1,3})\D(\d{1,2})$");
            if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out hh) && int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out mm)) return hh * 3600 + mm * 60;
            return null;
        }

        private static int GetJsonInt(JsonElement obj, string propertyName)
        {
            if (!obj.TryGetProperty(propertyName, out JsonElement el)) return 0;
            // Missing, fractional or unparsable values all read as 0, so they cannot be told apart
            // from a real 0.
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int n)) return n;
            if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return 0;
        }

        private static int? GetJsonNullableInt(JsonElement obj, string propertyName)
        {
            int value = GetJsonInt(obj, propertyName);
            // A nonzero result is already known to be present. Only a zero needs the second look,
            // to tell a real 0 from a missing field.
            if (value != 0) return value;
            if (!obj.TryGetProperty(propertyName, out JsonElement el)) return null;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int n)) return n;
            if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            return null;
        }

        private static double? GetJsonNullableDouble(JsonElement obj, string propertyName)
        {
            if (!obj.TryGetProperty(propertyName, out JsonElement el)) return null;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out double d)) return d;
            if (el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return null;
        }

        private static DateTime? ParseServerDateTime(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // A time with no zone is taken as UTC. A time with a zone is converted to UTC.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime dt)) return dt;
            return null;
        }

        private static string BuildServerPirepStatusText(JsonElement item)
        {
            string accepted = GetJsonString(item, "accepted");
            // Any "accepted" value other than 0, 1 or 2 falls through to the server's own status
            // text, or "Filed".
            if (accepted == "1") return "Accepted";
            if (accepted == "2") return "Rejected/Review";
            if (accepted == "0") return "Pending";
            return FirstNonEmpty(GetJsonString(item, "status_text"), "Filed");
        }
    }
}
