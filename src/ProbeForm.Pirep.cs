/*
 * Drives the end-of-flight report flow: it builds a local preview, shows a debrief window, judges
 * the server's reply to a filing, and resets for the next flight. HandlePirepAction is the entry
 * point. It either opens the live viewer or calls GeneratePirepPreview, which flushes the
 * recorder, writes the preview JSON and text log into the session directory and seals the
 * recording; ShowFlightLogDialog then displays that log. Filing starts from the dialog's file
 * button through SubmitPirepAsync. MarkPirepSubmittedAsync records a finished filing and hands off
 * to ClearSubmittedSessionForNextFlightAsync, which swaps in a fresh recorder and detector. The
 * preview-accepted, preview-shown, submit-enabled, submitting and submitted flags are shared
 * across these methods and decide which step runs next.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using JetTrack.Detection;
using JetTrack.Models;
using JetTrack.Recording;

namespace JetTrack;

public partial class ProbeForm
{
    /// <summary>
    /// Builds and shows a modal debrief window. Its body is the preview log when that file exists,
    /// otherwise the formatted live events file, otherwise a hint message. The header, tiles and
    /// file button are computed once from the flags when the window opens.
    /// </summary>
    private void ShowFlightLogDialog()
    {
        var logFile = Path.Combine(_recorder.SessionDirectory, "pirep_log_bluesky_style.txt");
        var text = "No PIREP log generated yet. Finish the flight or build the PIREP preview first.";
        try
        {
            // The preview log wins over events.jsonl. Stars in the stored log become line breaks,
            // so a log written with '*' separators shows one entry per line. A read failure, such
            // as the file vanishing between the Exists check and the read, replaces the text with
            // the error message instead of aborting the dialog.
            if (File.Exists(logFile))
                text = File.ReadAllText(logFile, Encoding.UTF8).Replace("*", Environment.NewLine);
            else if (File.Exists(Path.Combine(_recorder.SessionDirectory, "events.jsonl")))
                text = FormatLiveEvents(ReadAllTextShared(Path.Combine(_recorder.SessionDirectory, "events.jsonl")));
        }
        catch (Exception ex)
        {
            text = "Unable to read log: " + ex.Message;
        }

        // The using declaration disposes the window and all its controls once ShowDialog returns.
        using var form = new Form
        {
            Text = "Jet Track Flight Debrief",
            Width = 1100,
            Height = 760,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = JetBg
        };

        var header = new Panel { Left = 16, Top = 14, Width = 1050, Height = 112, BackColor = Color.Transparent };
        header.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The path is one pixel smaller than the panel so the 1px border stays inside the
            // painted area.
            using var path = RoundedRect(new Rectangle(0, 0, header.Width - 1, header.Height - 1), 18);
            using var bg = new LinearGradientBrush(new Rectangle(0, 0, header.Width, header.Height), Color.FromArgb(14, 55, 96), Color.FromArgb(30, 150, 205), 0f);
            e.Graphics.FillPath(bg, path);
            using var border = new Pen(Color.FromArgb(90, 210, 235), 1f);
            e.Graphics.DrawPath(border, path);
        };
        var title = new Label { Left = 22, Top = 16, Width = 430, Height = 34, Text = "Flight Debrief / Dispatch Log", Font = new Font("Segoe UI", 13.5f, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent };
        title.Visible = false;
        header.Controls.Add(title);
        // Missing airport codes fall back to dashes, so the route always shows both ends.
        var route = FirstNonEmpty(_velratecDepIcao, "----") + "  →  " + FirstNonEmpty(_velratecArrIcao, "----");
        var aircraft = FirstNonEmpty(_lastSnapshot?.AircraftTitle, _velratecAircraft, _velratecAircraftType, "Aircraft unknown");
        // Precedence: filed beats sealed, sealed beats live tracking, and anything else shows as a
        // preview. The pill colour below follows the same first two tests and uses blue for the
        // rest.
        var status = _pirepSubmitted ? "FILED" : (_trackingStoppedAndSealed ? "READY TO FILE" : (_detector.IsTrackingStarted ? "TRACKING" : "PREVIEW"));
        // Pieces are joined even when empty; the Trim on the label removes the leading spaces left
        // when there is no flight code or number.
        var subtitle = (_velratecFlightCode + _velratecFlightNum).Trim() + "   " + route + "   " + aircraft;
        header.Controls.Add(new Label { Left = 24, Top = 54, Width = 735, Height = 24, Text = subtitle.Trim(), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = JetTextSoft, BackColor = Color.Transparent, AutoEllipsis = true });
        header.Controls.Add(new Label { Left = 24, Top = 80, Width = 735, Height = 22, Text = "Jet Track v2.81 · BlueSky-compatible evidence log · local protected session", Font = new Font("Segoe UI", 9f, FontStyle.Regular), ForeColor = JetMuted, BackColor = Color.Transparent });
        var pill = new Label { Left = 816, Top = 28, Width = 190, Height = 42, Text = status, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 12f, FontStyle.Bold), BackColor = _pirepSubmitted ? Color.FromArgb(22, 163, 74) : (_trackingStoppedAndSealed ? JetOrange : Color.FromArgb(37, 99, 235)), ForeColor = Color.White };
        header.Controls.Add(pill);
        form.Controls.Add(header);

        // Five equal 20 percent columns; the strip sits between the header, which ends at 126, and
        // the log box, which starts at 232.
        var strip = new TableLayoutPanel { Left = 16, Top = 138, Width = 1050, Height = 78, ColumnCount = 5, RowCount = 1, BackColor = Color.Transparent };
        for (var i = 0; i < 5; i++) strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
        AddDebriefTile(strip, "Flight", (_velratecFlightCode + _velratecFlightNum).Trim(), JetOrange);
        // Collapses the double spaces around the arrow for the narrower tile.
        AddDebriefTile(strip, "Route", route.Replace("  ", " "), Color.FromArgb(37, 99, 235));
        AddDebriefTile(strip, "Aircraft", TrimForStatus(aircraft, 24), Color.FromArgb(14, 165, 233));
        AddDebriefTile(strip, "PIREP", _pirepSubmitted ? "Successfully sent" : (_pirepSubmitEnabled ? "Ready" : "Preview first"), Color.FromArgb(22, 163, 74));
        AddDebriefTile(strip, "Session", _trackingStoppedAndSealed ? "Closed" : (_detector.IsTrackingStarted ? "Live" : "Idle"), Color.FromArgb(168, 85, 247));
        form.Controls.Add(strip);

        var box = new RichTextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = RichTextBoxScrollBars.Both,
            WordWrap = false,
            Left = 16,
            Top = 232,
            Width = 1050,
            Height = 420,
            Text = text,
            BackColor = Color.FromArgb(3, 7, 18),
            ForeColor = Color.FromArgb(226, 232, 240),
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 10.0f)
        };
        // Colouring must run after Text is assigned, because it works by selecting ranges of the
        // existing text.
        HighlightDebriefLog(box);
        form.Controls.Add(box);

        var actions = new Panel { Left = 16, Top = 666, Width = 1050, Height = 48, BackColor = Color.Transparent };
        // Config wins first: with logging off the caption always reads as off. Otherwise it shows
        // filed, submitting or ready.
        var primary = RoundedActionButton(PirepLoggingEnabled ? (_pirepSubmitted ? "PIREP Filed" : (_pirepSubmitting ? "Submitting..." : "File PIREP")) : "File PIREP Off", _pirepSubmitted ? Color.FromArgb(22, 163, 74) : JetOrange, Color.White);
        primary.Dock = DockStyle.None;
        primary.Left = 0;
        primary.Top = 4;
        primary.Width = 160;
        primary.Height = 40;
        // Filing needs a sealed session with no filing done or under way. The click handler still
        // rechecks the filed and config states because this value is fixed when the window opens.
        primary.Enabled = !_pirepSubmitted && !_pirepSubmitting && _trackingStoppedAndSealed;
        primary.Click += (_, _) =>
        {
            if (_pirepSubmitted)
            {
                ApplyPirepSubmittedUiState();
                return;
            }

            if (!PirepLoggingEnabled)
            {
                MessageBox.Show("PIREP logging is disabled in data/config.json. Set pirep_logging_enabled to true for TEST filing.", "File PIREP Off", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _loginStatusLabel.Text = "File PIREP disabled by config";
                return;
            }

            // The returned task is discarded, so the handler returns at once and does not observe
            // the task's outcome.
            _ = SubmitPirepAsync();
        };
        var copy = RoundedActionButton("Copy Log", Color.FromArgb(51, 65, 85), Color.White);
        copy.Dock = DockStyle.None;
        copy.Left = 782;
        copy.Top = 4;
        copy.Width = 120;
        copy.Height = 40;
        // Copies the whole log, including the part scrolled out of view.
        copy.Click += (_, _) => Clipboard.SetText(box.Text);
        var close = RoundedActionButton("Close", Color.FromArgb(100, 116, 139), Color.White);
        close.Dock = DockStyle.None;
        close.Left = 914;
        close.Top = 4;
        close.Width = 120;
        close.Height = 40;
        close.Click += (_, _) => form.Close();
        actions.Controls.Add(primary);
        actions.Controls.Add(copy);
        actions.Controls.Add(close);
        form.Controls.Add(actions);
        // Modal with this form as owner, so the probe window is blocked until the debrief closes.
        form.ShowDialog(this);
    }

        /// <summary>
        /// Adds one rounded card to the strip. Each card has a muted upper-case title, a bold value
        /// that ends in an ellipsis past 170 pixels, and a 4-pixel accent bar drawn 8 pixels above
        /// the bottom edge, inset 10 pixels on each side. Cards fill their cell with a 5-pixel
        /// margin and land in columns in the order they are added.
        /// </summary>
        private static void AddDebriefTile(TableLayoutPanel strip, string title, string value, Color accent)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(5), BackColor = JetPanel };
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = RoundedRect(new Rectangle(0, 0, panel.Width - 1, panel.Height - 1), 16);
            using var bg = new SolidBrush(JetPanel);
            e.Graphics.FillPath(bg, path);
            using var border = new Pen(JetBorder, 1f);
            e.Graphics.DrawPath(border, path);
            using var line = new Pen(accent, 4f);
            e.Graphics.DrawLine(line, 10, panel.Height - 8, panel.Width - 10, panel.Height - 8);
        };
        panel.Controls.Add(new Label { Left = 14, Top = 8, Width = 170, Height = 20, Text = title.ToUpperInvariant(), Font = new Font("Segoe UI", 7.8f, FontStyle.Bold), ForeColor = JetMuted, BackColor = Color.Transparent });
        panel.Controls.Add(new Label { Left = 14, Top = 30, Width = 170, Height = 24, Text = value, Font = new Font("Segoe UI", 10.2f, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent, AutoEllipsis = true });
        strip.Controls.Add(panel);
    }

        /// <summary>
        /// Colours each log line by keyword, and the first matching group wins. Flight events are
        /// orange, score lines green, runway, airport and weather lines blue, notes and diversions
        /// yellow, fuel lines violet, and everything else light grey. A line holding both LANDED
        /// and Runway is therefore orange.
        /// </summary>
        private static void HighlightDebriefLog(RichTextBox box)
    {
        var selectionStart = box.SelectionStart;
        var text = box.Text;
        box.SuspendLayout();
        try
        {
            // Offsets count each line break as one character, which matches the control's text,
            // whose breaks are single newlines. For "A\nBC", the first pass selects 0..1, index
            // becomes 2, and the second pass selects "BC" at 2..4.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var index = 0;
            foreach (var line in lines)
            {
                var length = line.Length;
                var color = Color.FromArgb(226, 232, 240);
                if (line.Contains("TAKE OFF") || line.Contains("LANDED") || line.Contains("Flight Closed") || line.Contains("Flight Opened")) color = Color.FromArgb(251, 146, 60);
                else if (line.Contains("Score Triggered") || line.Contains("Current Score") || line.Contains("Final Score")) color = Color.FromArgb(74, 222, 128);
                else if (line.Contains("Runway") || line.Contains("Nearest Airport") || line.Contains("Weather") || line.Contains("Wind")) color = Color.FromArgb(125, 211, 252);
                else if (line.Contains("NOTE:") || line.Contains("Diversion")) color = Color.FromArgb(250, 204, 21);
                else if (line.Contains("Fuel") || line.Contains("FOB")) color = Color.FromArgb(196, 181, 253);
                box.Select(index, length);
                box.SelectionColor = color;
                index += length + 1;
            }
            // Restores the caret, clamped to the text length, with an empty selection so the last
            // coloured line is not left highlighted.
            box.Select(Math.Max(0, Math.Min(selectionStart, box.TextLength)), 0);
        }
        finally
        {
            box.ResumeLayout();
        }
    }

    /// <summary>
    /// Main handler for the report button, and the order matters. A filed or in-flight submission
    /// only re-applies the filed UI. A running, unsealed session opens the live viewer instead.
    /// Otherwise a preview is built if none has been accepted yet, and the debrief window opens
    /// even if that build failed.
    /// </summary>
    private void HandlePirepAction()
    {
        if (_pirepSubmitted || _pirepSubmitting)
        {
            ApplyPirepSubmittedUiState();
            return;
        }

        if (_detector.IsTrackingStarted && !_trackingStoppedAndSealed)
        {
            ShowLiveStatusViewer();
            return;
        }

        if (!_pirepPreviewAccepted)
        {
            // On success this sets the accepted flag and clears the shown flag, so the next block
            // runs in this same call.
            GeneratePirepPreview();
        }

        // The first viewing after a preview is accepted is what unlocks filing, before its debrief
        // window opens, so File PIREP there files the flight. Later viewings only reopen the dialog,
        // and a PIREP filed from it has already cleared the session.
        if (_pirepPreviewAccepted && !_pirepPreviewShown)
        {
            _pirepPreviewShown = true;
            _pirepSubmitEnabled = true;
            _loginStatusLabel.Text = "PIREP preview shown - File PIREP is available in the debrief window";
            UpdateTrackingStrip();
            RenderCurrentStatus();
        }

        ShowFlightLogDialog();
    }

    /// <summary>
    /// Builds the report preview locally and seals the session; nothing is sent to the server. It
    /// refuses to run once a filing exists or is under way, without simulator data, or without a
    /// pilot id, session key and flight number.
    /// </summary>
    private void GeneratePirepPreview()
    {
        if (_pirepSubmitted || _pirepSubmitting)
        {
            ApplyPirepSubmittedUiState();
            return;
        }

        if (_lastSnapshot is null)
        {
            _loginStatusLabel.Text = "No simulator data for PIREP preview";
            return;
        }

        if (_velratecPilotId <= 0 || _velratecSessionKey.Length == 0 || _velratecFlightNum.Length == 0)
        {
            _loginStatusLabel.Text = "Login and flight context required for PIREP preview";
            return;
        }

        // The button stays disabled for the whole build and is restored in the finally block.
        _pirepPreviewButton.Enabled = false;
        _loginStatusLabel.Text = "Building PIREP preview...";
        SetTrackingStrip("Building PIREP Preview...", false, Color.FromArgb(34, 197, 94), Color.White);

        try
        {
            // Flushing first makes the summary and preview include every event recorded so far.
            _recorder.Flush();
            var summary = LoadCurrentSessionSummary();
            // One arrival resolution feeds both the JSON payload and the text log, so the two
            // files agree on the destination.
            var arrivalResolution = ResolvePirepArrivalForSubmission(_lastSnapshot, summary);
            var preview = BuildPirepPreviewPayload(_lastSnapshot, summary, arrivalResolution);
            var jsonPath = Path.Combine(_recorder.SessionDirectory, "pirep_preview.json");
            var logPath = Path.Combine(_recorder.SessionDirectory, "pirep_log_bluesky_style.txt");
            var json = JsonSerializer.Serialize(preview, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(jsonPath, json, Encoding.UTF8);
            File.WriteAllText(logPath, BuildBlueSkyStylePreviewLog(_lastSnapshot, summary, arrivalResolution), Encoding.UTF8);
            // Both files are protected by name within the session directory, after both writes
            // succeed and before recording stops.
            _recorder.ProtectExistingFile("pirep_preview.json", "pirep_preview");
            _recorder.ProtectExistingFile("pirep_log_bluesky_style.txt", "pirep_log");

            // Recording stops only here. If any earlier step throws, the catch runs and the
            // session is left unsealed.
            _recorder.StopRecordingAndSeal();

            // Saved with id 0 and the final flag false as a local-only entry.
            // MarkPirepSubmittedAsync saves again with the real id and true.
            SaveCurrentFlightToLocalLogbook(0, "local preview only", false);
            // Accepted but not yet shown: HandlePirepAction uses this pair to unlock filing on the
            // next debrief opening.
            _pirepPreviewAccepted = true;
            _pirepPreviewShown = false;
            _pirepSubmitEnabled = false;

            var previewText = BuildPreviewStatusText(summary, true);
            _loginStatusLabel.Text = previewText + " - preview built locally; open Flight Debrief to file";
            // An invalid or review-flagged summary puts the flight panel into review. A null
            // summary gets the normal phase view.
            if (summary is not null && (!summary.SessionValidForPirep || summary.RequiresReview))
                SetFlightPanelReview(previewText);
            else
                UpdateFlightPanelFromPhase();
            _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss") + " PIREP preview built locally. No server filing has occurred.";
        }
        catch (Exception ex)
        {
            // A failure withdraws filing rights but leaves the accepted flag as it was, so an
            // earlier accepted preview stays accepted.
            _pirepPreviewShown = false;
            _pirepSubmitEnabled = false;
            _loginStatusLabel.Text = "PIREP preview local error";
            _lastProviderMessage = "PIREP preview error: " + ex.Message;
        }
        finally
        {
            // Restores the preview button for whatever state the flags now hold. Its caption reads
            // View PIREP only while an accepted preview has not yet been shown.
            if (_pirepSubmitted)
                ApplyPirepSubmittedUiState();
            else if (_pirepSubmitting)
            {
                _pirepPreviewButton.Enabled = false;
                _pirepPreviewButton.Text = "Submitting...";
                SetTrackingStrip("Submitting PIREP...", false, Color.FromArgb(34, 197, 94), Color.White);
            }
            else
            {
                // Stays disabled without a session key.
                _pirepPreviewButton.Enabled = _velratecSessionKey.Length > 0;
                _pirepPreviewButton.Text = _pirepPreviewAccepted && !_pirepPreviewShown ? "View PIREP" : "View Log";
                UpdateTrackingStrip();
            }
        }

        RenderCurrentStatus();
    }

        /// <summary>
        /// Extracts the report id from a server reply by trying three patterns in order: an XML
        /// element, the same element in lower case, then a loose keyword followed by up to 30
        /// non-digit characters and a number. For {"pirepid": "4521"}, the third pattern skips ':
        /// "' and returns 4521. A number too large for int fails TryParse, so the next pattern is
        /// tried; no match returns 0.
        /// </summary>
        private static int ExtractPirepIdFromSubmitBody(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return 0;
        foreach (var pattern in new[]
        {
            "<\\s*pirepID\\s*>\\s*(\\d+)\\s*<\\s*/\\s*pirepID\\s*>",
            "<\\s*pirepid\\s*>\\s*(\\d+)\\s*<\\s*/\\s*pirepid\\s*>",
            "(?:\\\"pirepid\\\"|\\\"pirepID\\\"|pirepid|pirep id|pirep_id)[^0-9]{0,30}(\\d+)"
        })
        {
            var match = Regex.Match(body, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (match.Success && int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var id))
                return id;
        }

        return 0;
    }

        /// <summary>
        /// Decides whether a filing reply counts as accepted and explains the decision in message.
        /// Checks run in a fixed order and the first hit wins. A non-success HTTP status is
        /// accepted only when the body reports a duplicate.
        /// </summary>
        private static bool IsBlueSkyStylePirepAccepted(HttpResponseMessage response, string body, out int pirepid, out string message)
    {
        // The id is parsed before any decision, so a refused reply can still return a non-zero id.
        pirepid = ExtractPirepIdFromSubmitBody(body);
        message = string.Empty;
        var raw = body ?? string.Empty;
        var lower = raw.ToLowerInvariant();

        if (!response.IsSuccessStatusCode)
        {
            if (lower.Contains("duplicate") || lower.Contains("already filed") || lower.Contains("already submitted"))
            {
                message = "Server reports this PIREP is already filed";
                return true;
            }
            return false;
        }

        // Hard error markers fail: fatal DB/API exceptions must not be treated as filed.
        if (lower.Contains("fatal error") || lower.Contains("exception") || lower.Contains("traceback") || lower.Contains("sql error"))
        {
            message = "Server returned an explicit error";
            return false;
        }

        // Preferred explicit accepted shapes.
        if (Regex.IsMatch(raw, "<\\s*pirepStatus\\s*>\\s*1\\s*<\\s*/\\s*pirepStatus\\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            message = "BlueSky/kACARS callback confirmed pirepStatus=1";
            return true;
        }

        // These shapes are checked only on success bodies free of error markers. For example,
        // {"status": 1, "msg": "exception logged"} is already refused at the earlier step.
        if (Regex.IsMatch(raw, "\\\"status\\\"\\s*:\\s*1", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(raw, "\\\"pirepStatus\\\"\\s*:\\s*\\\"?1\\\"?", RegexOptions.IgnoreCase))
        {
            message = "JSON callback confirmed status=1";
            return true;
        }

        // Duplicate wording is checked after the status shapes, so an explicit status reply keeps
        // its own message.
        if (lower.Contains("duplicate") || lower.Contains("already filed") || lower.Contains("already submitted"))
        {
            message = "Server reports this PIREP is already filed";
            return true;
        }

        if (lower.Contains("pirep") &&
            (lower.Contains("accepted") || lower.Contains("filed") || lower.Contains("success") || lower.Contains("flight status")))
        {
            message = "Legacy phpVMS response indicates filed/accepted";
            return true;
        }

        // From here on, any success reply without error markers is accepted: an empty or HTML body
        // here, and any other text in the final step.
        if (string.IsNullOrWhiteSpace(lower) || lower.Contains("<html") || lower.Contains("<!doctype"))
        {
            message = "HTTP success with legacy phpVMS response; treating explicit send as filed";
            return true;
        }

        message = "HTTP success with non-error submit response; treating explicit send as filed";
        return true;
    }

        /// <summary>
        /// A stricter test than the accept check. It needs a success status, a report-style phrase,
        /// and either the flight code plus number or a filing word. With code ABC and number 123,
        /// the lower-cased body must contain abc123; an empty flight never counts as mentioned. The
        /// id comes from the loose keyword pattern and stays 0 when absent.
        /// </summary>
        private bool LooksLikeSuccessfulPirepSubmit(HttpResponseMessage response, string body, out int pirepid)
    {
        pirepid = 0;
        var raw = body ?? string.Empty;
        var lower = raw.ToLowerInvariant();
        var flight = (_velratecFlightCode + _velratecFlightNum).ToLowerInvariant();
        if (!response.IsSuccessStatusCode)
            return false;

        var looksLikeReport = lower.Contains("pirep flight report") || lower.Contains("flight status") || lower.Contains("accepted") || lower.Contains("filed by");
        var mentionsFlight = flight.Length > 0 && lower.Contains(flight);
        var mentionsFiling = lower.Contains("jettrack") || lower.Contains("pirep filed") || lower.Contains("success");
        if (!looksLikeReport || !(mentionsFlight || mentionsFiling))
            return false;

        var match = Regex.Match(raw, "(?:\"pirepid\"|\"pirepID\"|pirepid|pirep id|pirep_id)[^0-9]{0,30}(\\d+)", RegexOptions.IgnoreCase);
        if (match.Success && int.TryParse(match.Groups[1].Value, out var id))
            pirepid = id;
        return true;
    }

        /// <summary>
        /// A boolean-only variant of the accept check without the status-shape tests. A non-success
        /// status is refused even for duplicates. Unlike IsBlueSkyStylePirepAccepted, a non-empty
        /// plain body with no report, duplicate or HTML marker returns false.
        /// </summary>
        private static bool LooksLikeAcceptedLegacySubmit(HttpResponseMessage response, string body)
    {
        if (!response.IsSuccessStatusCode)
            return false;

        var lower = (body ?? string.Empty).ToLowerInvariant();
        if (lower.Contains("fatal error") || lower.Contains("exception") || lower.Contains("traceback") || lower.Contains("sql error"))
            return false;
        if (lower.Contains("duplicate") || lower.Contains("already filed") || lower.Contains("already submitted"))
            return true;
        if (lower.Contains("pirep") &&
            (lower.Contains("accepted") || lower.Contains("filed") || lower.Contains("success") || lower.Contains("flight status")))
            return true;
        if (string.IsNullOrWhiteSpace(lower))
            return true;
        return lower.Contains("<html") || lower.Contains("<!doctype") || lower.Contains("pirep flight report");
    }

    /// <summary>
    /// Records a finished filing. The flags are set first, before any await, so re-entry sees the
    /// filed state. Then come the lock file, the UI, the logbook entry with the real id, a blocking
    /// confirmation box, and finally the session reset. An id of 0 gives messages without a number.
    /// </summary>
    private async Task MarkPirepSubmittedAsync(int pirepid, string acceptedText, string message, string scoringText = "")
    {
        _pirepSubmitted = true;
        _pirepSubmitting = false;
        _submittedPirepId = pirepid;
        _pirepPreviewShown = true;
        _pirepSubmitEnabled = false;

        // A real VelraTec filing is the only action that may create the protected
        // pirep_submitted lock. Preview/export/log viewing must never set it.
        try
        {
            // The lock holds the UTC time in round-trip format and the id in invariant digits, one
            // per line. Write or protect failures are swallowed, so the filed state and the reset
            // still happen.
            File.WriteAllText(Path.Combine(_recorder.SessionDirectory, "pirep_submitted.lock"), "submitted_utc=" + DateTime.UtcNow.ToString("O") + Environment.NewLine + "pirepid=" + pirepid.ToString(System.Globalization.CultureInfo.InvariantCulture) + Environment.NewLine, Encoding.UTF8);
            _recorder.ProtectExistingFile("pirep_submitted.lock", "pirep_submitted");
        }
        catch { }

        ApplyPirepSubmittedUiState();
        // The score text is appended after a bar only when it is present.
        var scoreSuffix = scoringText.Length > 0 ? " | " + scoringText : string.Empty;
        _loginStatusLabel.Text = pirepid > 0 ? "PIREP filed #" + pirepid + acceptedText + scoreSuffix : "PIREP filed" + acceptedText + scoreSuffix;
        _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss") + " " + _loginStatusLabel.Text + ". " + (message.Length > 0 ? message : "Submitted") + ".";
        SaveCurrentFlightToLocalLogbook(pirepid, scoringText, true);
        MessageBox.Show(
            pirepid > 0
                ? "PIREP successfully filed to VelraTec." + Environment.NewLine + Environment.NewLine + "PIREP ID: " + pirepid + acceptedText + (scoringText.Length > 0 ? Environment.NewLine + scoringText : string.Empty)
                : "PIREP successfully filed to VelraTec.",
            "PIREP Filed", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Runs only after the user dismisses the box, because MessageBox.Show blocks until then.
        await ClearSubmittedSessionForNextFlightAsync(pirepid);
    }


    /// <summary>
    /// The id is the UTC time down to milliseconds, in a compact culture-independent form ending in
    /// Z, so ids sort by creation time. Two calls in the same millisecond give the same id.
    /// </summary>
    private static string CreateSessionId()
    {
        return DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Each call opens a new session under the same root with a freshly generated id.
    /// </summary>
    private JsonlRecorder CreateFreshRecorder()
    {
        return new JsonlRecorder(_sessionRoot, CreateSessionId());
    }

    /// <summary>
    /// Resets everything tied to the filed flight so the next one starts clean. The old recorder is
    /// flushed and disposed before its replacement is made, and errors there are ignored so the
    /// reset always continues. Map steps are awaited one after another in reset, reload, overlay
    /// order, and the completion flag is set last.
    /// </summary>
    private async Task ClearSubmittedSessionForNextFlightAsync(int pirepid)
    {
        try
        {
            _recorder.Flush();
            _recorder.Dispose();
        }
        catch { }

        _recorder = CreateFreshRecorder();

        try
        {
            if (_liveViewerForm is not null && !_liveViewerForm.IsDisposed)
                _liveViewerForm.Close();
        }
        catch { }

        ClearFlightContext();
        _flightOptions.Clear();
        _flightCombo.Items.Clear();
        _flightCombo.SelectedIndex = -1;
        _flightCombo.Text = string.Empty;
        _flightCombo.Enabled = false;
        _refreshFlightButton.Enabled = false;
        _removeBidButton.Enabled = false;
        _velratecFlightSummary = "No booked flights found";
        _simbriefStatus = "SimBrief: waiting";
        _simbriefStatusLabel.Text = "SimBrief waiting";
        // A new detector drops all phase state of the filed flight; it keeps only the planned
        // cruise altitude taken from the current setting.
        _detector = new StateChangeDetector { PlannedCruiseAltitudeFt = EffectiveCruiseAltitudeFt() };
        ResetSimInterruptionState();
        _trackingStoppedAndSealed = false;
        _autoStartedAfterEngineMovement = false;
        _engineStartBlockedAutoTracking = false;
        _activeTrackingStartedUtc = null;
        _sessionRouteFlightLevelLocked = false;
        _sayIntentionsAutoSyncAttemptedThisSession = false;
        _lastFlightPanelRenderKey = string.Empty;
        _lastSnapshot = null;
        _lastSnapshotUtc = DateTime.MinValue;
        // The filing flags are cleared only after the flight context and last snapshot are gone.
        ResetPirepSubmitState();

        var doneMessage = pirepid > 0
            ? "PIREP filed #" + pirepid.ToString(System.Globalization.CultureInfo.InvariantCulture) + "; session cleared for next flight."
            : "PIREP filed; session cleared for next flight.";

        _loginStatusLabel.Text = doneMessage;
        _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss") + " " + doneMessage;
        SetFlightPanelNeutral("No booked flights found - click Refresh Flights after adding one on the site");
        if (_pirepPreviewButton is not null)
        {
            _pirepPreviewButton.Enabled = false;
            _pirepPreviewButton.Text = "View Log";
        }
        await ResetMapForNewFlightAsync();
        await HardReloadMapAsync();
        await SyncMapFlightOverlayAsync();
        ApplyFlightFieldLockState();
        RestoreBookedFlightRefreshControls();
        UpdateTrackingStrip();
        UpdateStatusCards(null, "No booked flights found");
        RenderCurrentStatus();
        // Booked flights are reloaded only while a session key exists; otherwise the panel keeps
        // the empty-list message.
        if (_velratecSessionKey.Length > 0)
            await LoadFlightListAsync(false);
        // Set only after every await above completes, so an exception in any of them leaves it
        // unset.
        _pirepSubmitUiResetCompleted = true;
    }
}
