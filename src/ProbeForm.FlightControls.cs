/*
 * Drives the flight-control part of the main form. It enables and relabels controls from tracking,
 * login, booking and PIREP state, fills the booked-flight list from a JSON bids array, removes a
 * bid on the VelraTec server, records a pilot-declared diversion, and hosts small modal dialogs
 * for the diversion ICAO and SimBrief settings. ApplyFlightFieldLockState recomputes every control
 * from shared form fields (_detector, the session key, the flight number and the PIREP flags), so
 * it has to run again after any of them change. Bid removal posts to the server, parses the reply
 * leniently with TryParseJsonDocument, then rebuilds the list through PopulateFlightOptions or
 * LoadFlightListAsync.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JetTrack;

public sealed partial class ProbeForm : Form
{
    /// <summary>
    /// Recomputes control state from scratch on every call, so calling it twice has no extra
    /// effect. There are two branches: tracking (live or sealed) locks the plan inputs and picks
    /// PIREP labels, while the non-tracking path gates everything on login. Both branches end by
    /// syncing the map overlay.
    /// </summary>
    private void ApplyFlightFieldLockState()
    {
        // A sealed flight still counts as tracking, so the inputs stay locked for as long as
        // _trackingStoppedAndSealed remains set, even after the detector stops.
        var tracking = _detector.IsTrackingStarted || _trackingStoppedAndSealed;
        // Login is judged only by a non-empty session key, and hasBid only by a known flight
        // number, independent of whether the combo currently has a selection.
        var loggedIn = _velratecSessionKey.Length > 0;
        var hasFlight = _flightCombo.SelectedItem is FlightOption;
        var hasBid = _velratecFlightNum.Length > 0;

        if (tracking)
        {
            // Lock manual flight/plan inputs while tracking.
            _flightCombo.Enabled = false;
            _aircraftTypeCombo.Enabled = false;
            _aircraftOverrideText.Enabled = false;
            _simbriefText.Enabled = false;
            _flightLevelText.Enabled = false;
            _routeOverrideText.Enabled = false;
            _simbriefSaveButton.Enabled = false;
            _simbriefButton.Enabled = false;
            // The SayIntentions button ignores tracking entirely; it is disabled only while a sync
            // is in flight.
            _sayIntentionsButton.Enabled = !_sayIntentionsSyncInFlight;

            // Keep the booked-flight buttons visible, but disabled while tracking.
            _refreshFlightButton.Visible = true;
            _refreshBookedFlightsButton.Visible = true;
            _refreshFlightButton.Enabled = false;
            _refreshBookedFlightsButton.Enabled = false;
            _removeBidButton.Enabled = false;

            // PIREP requires sealed tracking first. During live tracking, keep Live View available instead.
            // Once Stop Tracking/Seal has completed, expose the PIREP preview/submit action.
            if (_pirepSubmitted)
            {
                // Submitted is checked before submitting, so a stale submitting flag cannot hide
                // the submitted label.
                _pirepPreviewButton.Enabled = false;
                _pirepPreviewButton.Text = PirepSubmittedButtonText();
            }
            else if (_pirepSubmitting)
            {
                _pirepPreviewButton.Enabled = false;
                _pirepPreviewButton.Text = "Submitting...";
            }
            else
            {
                // Inside this branch tracking is already true, so this reduces to hasBid: live
                // tracking without a flight number shows a disabled button.
                _pirepPreviewButton.Enabled = hasBid && (_detector.IsTrackingStarted || _trackingStoppedAndSealed);
                // The label follows the lifecycle. Unsealed live tracking gives "Live View". A
                // sealed flight with submit enabled gives "Flight Debrief". A sealed flight whose
                // preview was accepted but not yet shown gives "View PIREP". Any other sealed
                // state gives "View Log".
                if (_detector.IsTrackingStarted && !_trackingStoppedAndSealed)
                {
                    _pirepPreviewButton.Text = "Live View";
                }
                else if (_trackingStoppedAndSealed && _pirepSubmitEnabled)
                {
                    _pirepPreviewButton.Text = "Flight Debrief";
                }
                else if (_trackingStoppedAndSealed && _pirepPreviewAccepted && !_pirepPreviewShown)
                {
                    _pirepPreviewButton.Text = "View PIREP";
                }
                else
                {
                    _pirepPreviewButton.Text = _trackingStoppedAndSealed ? "View Log" : "Live View";
                }
            }

            // Diversion is offered only during live, unsealed tracking with a flight number, and
            // never once a PIREP is submitting or submitted.
            _divertButton.Enabled = hasBid && !_trackingStoppedAndSealed && !_pirepSubmitted && !_pirepSubmitting;

            SyncMapFlightOverlayAsync();
            return;
        }

        // Outside tracking the flight picker needs both a login and at least one loaded bid.
        _flightCombo.Enabled = loggedIn && _flightCombo.Items.Count > 0;

        // Load bids must remain usable after login and when no flight is currently selected.
        _refreshBookedFlightsButton.Visible = true;
        _refreshFlightButton.Visible = true;
        _refreshBookedFlightsButton.Enabled = loggedIn;
        // Refresh and remove act on the combo selection, so they need a selected FlightOption,
        // whereas the SimBrief button below needs a flight number instead.
        _refreshFlightButton.Enabled = loggedIn && hasFlight;
        _removeBidButton.Enabled = loggedIn && hasFlight;

        _aircraftTypeCombo.Enabled = loggedIn;
        _aircraftOverrideText.Enabled = loggedIn;
        _simbriefText.Enabled = loggedIn;
        _flightLevelText.Enabled = loggedIn;
        _routeOverrideText.Enabled = loggedIn;
        _simbriefSaveButton.Enabled = loggedIn;
        _simbriefButton.Enabled = loggedIn && hasBid;
        _sayIntentionsButton.Enabled = !_sayIntentionsSyncInFlight;
        if (_pirepSubmitted)
        {
            _pirepPreviewButton.Enabled = false;
            _pirepPreviewButton.Text = PirepSubmittedButtonText();
        }
        else if (_pirepSubmitting)
        {
            _pirepPreviewButton.Enabled = false;
            _pirepPreviewButton.Text = "Submitting...";
        }
        else
        {
            // Outside tracking the label never reads "Live View"; it depends only on the submit
            // and preview flags.
            _pirepPreviewButton.Enabled = loggedIn && hasBid;
            _pirepPreviewButton.Text = _pirepSubmitEnabled
                ? "Flight Debrief"
                : (_pirepPreviewAccepted && !_pirepPreviewShown ? "View PIREP" : "View Log");
        }
        // Diversion is always unavailable when nothing is being tracked.
        _divertButton.Enabled = false;
        SyncMapFlightOverlayAsync();
    }

    private void StartSimulatorPollingAfterLogin()
    {
        // The guard makes this idempotent: without it a second call would attach another Tick
        // handler, and every tick would then run PollOrConnectAsync twice.
        if (_simPollingStarted) return;
        // 1000 ms gives one poll or connect attempt per second.
        _pollTimer.Interval = 1000;
        _pollTimer.Tick += async (_, _) => await PollOrConnectAsync();
        _pollTimer.Start();
        _simPollingStarted = true;
    }

    /// <summary>
    /// Rebuilds both _flightOptions and the combo items from a bids array. Clearing Items also
    /// drops the current selection. bidsEl must be a JSON array, because EnumerateArray throws
    /// InvalidOperationException otherwise. Entries that are not objects are skipped. Most fields
    /// pass several alternative key names to FirstNonEmpty, and " ? " in the display text becomes "
    /// -&gt; ".
    /// </summary>
    private void PopulateFlightOptions(JsonElement bidsEl, string preferredFlightKey = "")
    {
        _flightOptions.Clear();
        _flightCombo.Items.Clear();
        foreach (var bid in bidsEl.EnumerateArray())
        {
            if (bid.ValueKind != JsonValueKind.Object) continue;
            var opt = new FlightOption
            {
                BidId = FirstNonEmpty(GetJsonString(bid, "bidid"), GetJsonString(bid, "id")),
                RouteId = FirstNonEmpty(GetJsonString(bid, "routeid"), GetJsonString(bid, "flightid"), GetJsonString(bid, "schedule_id")),
                FlightKey = GetJsonString(bid, "flight_key"),
                Display = GetJsonString(bid, "display").Replace(" ? ", " -> "),
                Code = GetJsonString(bid, "code"),
                FlightNum = GetJsonString(bid, "flightnum"),
                DepIcao = GetJsonString(bid, "depicao"),
                ArrIcao = GetJsonString(bid, "arricao"),
                DepName = FirstNonEmpty(GetJsonString(bid, "depname"), GetJsonString(bid, "dep_name"), GetJsonString(bid, "departure_name")),
                ArrName = FirstNonEmpty(GetJsonString(bid, "arrname"), GetJsonString(bid, "arr_name"), GetJsonString(bid, "arrival_name")),
                DistanceNm = FirstNonEmpty(GetJsonString(bid, "distance"), GetJsonString(bid, "distance_nm"), GetJsonString(bid, "dist")),
                FlightTime = FirstNonEmpty(GetJsonString(bid, "flighttime"), GetJsonString(bid, "flight_time")),
                BlockTime = FirstNonEmpty(GetJsonString(bid, "blocktime"), GetJsonString(bid, "block_time")),
                EstTime = FirstNonEmpty(GetJsonString(bid, "est_time"), GetJsonString(bid, "estimated_time"))
            };
            _flightOptions.Add(opt);
            _flightCombo.Items.Add(opt);
        }

        _flightCombo.Enabled = _velratecSessionKey.Length > 0 && _flightCombo.Items.Count > 0;
        // A matching preferred key selects that row and returns at once, so the remove-button
        // update at the end does not run on that path.
        if (preferredFlightKey.Length > 0)
        {
            for (var i = 0; i < _flightCombo.Items.Count; i++)
            {
                if (_flightCombo.Items[i] is FlightOption opt && opt.FlightKey == preferredFlightKey)
                {
                    _flightCombo.SelectedIndex = i;
                    return;
                }
            }
        }

        // Auto-selection happens only when exactly one bid exists. With two or more bids and no
        // preferred match, the combo is left with no selection.
        if (_flightCombo.Items.Count == 1 && _flightCombo.SelectedIndex < 0)
            _flightCombo.SelectedIndex = 0;

        _removeBidButton.Enabled = _velratecSessionKey.Length > 0 && _flightCombo.SelectedItem is FlightOption;
    }

    /// <summary>
    /// Confirms with the pilot, posts the removal, and on success clears the flight context and
    /// rebuilds the bid list, either from bids returned in the reply or by reloading it.
    /// </summary>
    private async Task RemoveSelectedBidAsync()
    {
        if (_flightCombo.SelectedItem is not FlightOption opt)
        {
            _loginStatusLabel.Text = "Select a booked flight before removing a bid";
            return;
        }

        var confirm = MessageBox.Show(
            "Remove this booked flight from your VelraTec bids?\r\n\r\n" + opt.Display + "\r\n\r\nThis only removes the bid. It does not delete the schedule or any PIREP.",
            "Remove booked flight",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        // Any answer other than Yes aborts before any state changes.
        if (confirm != DialogResult.Yes) return;

        // The button stays disabled for the whole request to block a double submit; the finally
        // block restores it from the current selection.
        _removeBidButton.Enabled = false;
        _loginStatusLabel.Text = "Removing booked flight using phpVMS/kACARS bid removal...";
        try
        {
            var url = GetVelraTecBaseUrl() + "/index.php/JetTrack/remove_bid";
            // Bid id, route id and flight key are all sent, so the server has more than one way to
            // identify the bid.
            var payload = JsonSerializer.Serialize(new
            {
                pilotid = _velratecPilotId,
                session = _velratecSessionKey,
                bidid = opt.BidId,
                routeid = opt.RouteId,
                flight_key = opt.FlightKey,
                probe_version = AppVersion,
                build_channel = BuildChannel,
                build_id = BuildId
            });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(url, content);
            var body = await response.Content.ReadAsStringAsync();
            // Parsing is lenient, so text around the JSON object does not fail the call; a parse
            // failure stores its detail in _lastProviderMessage.
            if (!TryParseJsonDocument(body, out var doc, out var parseError) || doc is null)
            {
                _loginStatusLabel.Text = "Remove bid response parse error";
                _lastProviderMessage = "Remove bid parse error: " + parseError;
                return;
            }

            using (doc)
            {
                var root = doc.RootElement;
                // A missing status reads as 0 and counts as failure. A non-numeric status makes
                // GetInt32 throw, which lands in the catch below.
                var status = root.TryGetProperty("status", out var s) ? s.GetInt32() : 0;
                if (!response.IsSuccessStatusCode || status != 1)
                {
                    // When there is no server message, the HTTP status code is shown instead, e.g.
                    // "Remove bid failed: HTTP 500".
                    var msg = root.TryGetProperty("message", out var m) ? (m.GetString() ?? "") : "HTTP " + ((int)response.StatusCode);
                    _loginStatusLabel.Text = "Remove bid failed: " + msg;
                    return;
                }

                // The context is cleared before repopulating, so nothing from the removed bid
                // survives.
                ClearFlightContext();
                _loginStatusLabel.Text = "Booked flight removed";
                if (root.TryGetProperty("bids", out var bidsEl) && bidsEl.ValueKind == JsonValueKind.Array)
                {
                    PopulateFlightOptions(bidsEl);
                }
                else
                {
                    await LoadFlightListAsync(false);
                }
            }
        }
        catch (Exception ex)
        {
            // Only exceptions turn the VelraTec indicator red; parse errors and a status other
            // than 1 just update the label.
            _loginStatusLabel.Text = "Remove bid error: " + ex.Message;
            SetVelraTecIndicator(StatusLight.LightState.Red, "VelraTec Server: remove bid failed");
        }
        finally
        {
            // The finally block also runs on the early returns above, so the button is always
            // restored and the status re-rendered.
            _removeBidButton.Enabled = _velratecSessionKey.Length > 0 && _flightCombo.SelectedItem is FlightOption;
            RenderCurrentStatus();
        }
    }

    /// <summary>
    /// First tries the whole body. On failure it retries with the span from the first '{' to the
    /// last '}', so a body like "Notice: x {\"status\":1} trailing" parses as {"status":1}. On
    /// success the caller owns the returned document and must dispose it. Error text includes up to
    /// 120 characters of the body.
    /// </summary>
    private static bool TryParseJsonDocument(string body, out JsonDocument? doc, out string error)
    {
        try
        {
            doc = JsonDocument.Parse(body);
            error = "";
            return true;
        }
        catch
        {
            var start = body.IndexOf('{');
            var end = body.LastIndexOf('}');
            // A '}' must come after the first '{'; a body like "oops" or "} {" reports that no
            // JSON object was found.
            if (start >= 0 && end > start)
            {
                var trimmed = body.Substring(start, end - start + 1);
                try
                {
                    doc = JsonDocument.Parse(trimmed);
                    error = "";
                    return true;
                }
                catch (Exception ex)
                {
                    doc = null;
                    error = ex.Message + ": " + TrimForStatus(body, 120);
                    return false;
                }
            }
            doc = null;
            error = "No JSON object found: " + TrimForStatus(body, 120);
            return false;
        }
    }

    private static string TrimForStatus(string value, int max)
    {
        // Null becomes empty and line breaks become spaces, keeping the label on one line. A
        // 130-character body becomes its first 120 characters plus "...", 123 in all.
        value = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        return value.Length <= max ? value : value.Substring(0, max) + "...";
    }

    /// <summary>
    /// Returns the typed text, or null on Cancel or close. The box only forces upper case and caps
    /// length at 4; the caller does the real validation.
    /// </summary>
    private string? PromptForDiversionIcao(string current)
    {
        using var dlg = new Form
        {
            Text = "Jet Track Divert",
            Width = 420,
            Height = 190,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false
        };
        var label = new Label
        {
            Left = 16,
            Top = 18,
            Width = 370,
            Height = 44,
            Text = "Enter diversion airport ICAO (4 letters).\r\nCurrent destination: " + current
        };
        var input = new TextBox { Left = 16, Top = 70, Width = 120, Text = current, CharacterCasing = CharacterCasing.Upper, MaxLength = 4 };
        var ok = new Button { Text = "Divert", Left = 210, Top = 108, Width = 80, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 300, Top = 108, Width = 80, DialogResult = DialogResult.Cancel };
        dlg.Controls.Add(label);
        dlg.Controls.Add(input);
        dlg.Controls.Add(ok);
        dlg.Controls.Add(cancel);
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        // The text is read before the using block disposes the dialog.
        return dlg.ShowDialog(this) == DialogResult.OK ? input.Text : null;
    }

    private void DivertActiveFlight()
    {
        // Requires live tracking, not just a sealed flight, plus a known flight number.
        if (!_detector.IsTrackingStarted || _velratecFlightNum.Length == 0)
        {
            _loginStatusLabel.Text = "Divert is available after tracking starts";
            return;
        }

        var currentDest = _velratecArrIcao.Length > 0 ? _velratecArrIcao : "";
        var divertIcao = PromptForDiversionIcao(currentDest);
        if (divertIcao is null) return;
        divertIcao = divertIcao.Trim().ToUpperInvariant();
        // An empty entry cancels silently, without a warning.
        if (divertIcao.Length == 0) return;
        // Exactly four letters A to Z are accepted; "EG1L" or "EGL" shows the warning and changes
        // nothing.
        if (divertIcao.Length != 4 || !divertIcao.All(c => c >= 'A' && c <= 'Z'))
        {
            MessageBox.Show("Enter a valid 4-letter ICAO code, for example EGLL.", "Invalid diversion ICAO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The scheduled destination is captured only on the first diversion. Example: scheduled
        // EGLL, divert to EGKK, then to EGSS; the scheduled value stays EGLL throughout.
        if (_velratecScheduledArrIcao.Length == 0) _velratecScheduledArrIcao = _velratecArrIcao;
        if (string.Equals(divertIcao, _velratecArrIcao, StringComparison.OrdinalIgnoreCase))
        {
            _loginStatusLabel.Text = "Divert unchanged: destination remains " + _velratecArrIcao;
            return;
        }

        var previousDest = _velratecArrIcao;
        _velratecArrIcao = divertIcao;
        // Diverting back to the schedule clears the flag. Example: scheduled EGLL, current EGKK,
        // entering EGLL gives false, yet the timestamp and context file are still updated.
        _velratecDiverted = !string.Equals(_velratecScheduledArrIcao, _velratecArrIcao, StringComparison.OrdinalIgnoreCase);
        _velratecDiversionDeclaredUtc = DateTime.UtcNow;
        _velratecFlightSummary = $"{_velratecFlightCode}{_velratecFlightNum} {_velratecDepIcao} -> {_velratecArrIcao} Type: {_velratecAircraftType} Aircraft: {_velratecAircraft}" + (_velratecDiverted ? " Diverted from scheduled " + _velratecScheduledArrIcao : "");
        _loginStatusLabel.Text = "Diversion recorded: scheduled " + _velratecScheduledArrIcao + ", actual " + _velratecArrIcao;
        _simbriefStatus = "Diversion active: " + _velratecScheduledArrIcao + " -> " + _velratecArrIcao;
        _simbriefStatusLabel.Text = _simbriefStatus;
        // Resetting the next live update time to DateTime.MinValue puts it in the past, so the
        // next due-time check sends the new destination straight away.
        _nextLiveUpdateUtc = DateTime.MinValue;

        // bid_id here is the flight code plus number, not the server BidId stored on FlightOption.
        var payload = new
        {
            timestamp = _velratecDiversionDeclaredUtc?.ToString("O"),
            bid_id = _velratecFlightCode + _velratecFlightNum,
            dep = _velratecDepIcao,
            previous_arr = previousDest,
            scheduled_arr = _velratecScheduledArrIcao,
            arr = _velratecArrIcao,
            source = "pilot_selected"
        };
        // Each diversion overwrites diversion_context.json in the recorder's session directory.
        // Nothing here catches an I/O failure, so it propagates to the caller.
        File.WriteAllText(
            Path.Combine(_recorder.SessionDirectory, "diversion_context.json"),
            JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);

        SetFlightPanelLanded($"Diverted: {_velratecFlightCode}{_velratecFlightNum} {_velratecDepIcao} -> {_velratecArrIcao}");
        RenderCurrentStatus();
    }

    /// <summary>
    /// Modal SimBrief settings dialog. Save and Fetch first copy the lookup into the main form's
    /// _simbriefText, because SaveSimBriefLookupFromField and FetchSimBriefAsync work from that
    /// field. The shared _simbriefStatus is then echoed into the dialog.
    /// </summary>
    private void ShowSimBriefSettingsDialog()
    {
        using var dlg = new Form
        {
            Text = "Jet Track SimBrief Settings",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(560, 350),
            BackColor = Color.FromArgb(8, 18, 36),
            ForeColor = JetText,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular)
        };

        var title = new Label { Left = 20, Top = 18, Width = 520, Height = 28, Text = "SimBrief flight-plan import", Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.Transparent };
        dlg.Controls.Add(title);
        var help = new Label { Left = 20, Top = 54, Width = 520, Height = 92, Text = "VelraTec booked flight remains the PIREP/report authority. SimBrief is used only for route/OFP and planned flight level. Actual aircraft is still detected from the simulator.", Font = new Font("Segoe UI", 9F, FontStyle.Regular), ForeColor = JetTextSoft, BackColor = Color.Transparent };
        dlg.Controls.Add(help);

        var lookupLabel = new Label { Left = 20, Top = 154, Width = 250, Height = 22, Text = "SimBrief username or Pilot ID", Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(56, 189, 248), BackColor = Color.Transparent };
        dlg.Controls.Add(lookupLabel);

        var lookupBox = new TextBox { Left = 20, Top = 180, Width = 330, Height = 28, Text = _simbriefText.Text.Trim(), BackColor = Color.FromArgb(15, 30, 50), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        dlg.Controls.Add(lookupBox);

        var status = new Label { Left = 20, Top = 218, Width = 520, Height = 42, Text = _simbriefStatus, Font = new Font("Segoe UI", 8.8F, FontStyle.Regular), ForeColor = JetTextSoft, BackColor = Color.Transparent };
        dlg.Controls.Add(status);

        var save = new JetButton { Left = 370, Top = 178, Width = 78, Height = 32, Text = "Save", Font = new Font("Segoe UI", 9F, FontStyle.Bold), EnabledBackColorEx = Color.FromArgb(37, 99, 235), DisabledBackColorEx = Color.FromArgb(37, 99, 235), EnabledForeColorEx = Color.White, DisabledForeColorEx = Color.White, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, CornerRadius = 10 };
        dlg.Controls.Add(save);
        var fetch = new JetButton { Left = 456, Top = 178, Width = 84, Height = 32, Text = "Fetch", Font = new Font("Segoe UI", 9F, FontStyle.Bold), EnabledBackColorEx = JetOrange, DisabledBackColorEx = JetOrange, EnabledForeColorEx = Color.White, DisabledForeColorEx = Color.White, BackColor = JetOrange, ForeColor = Color.White, CornerRadius = 10 };
        dlg.Controls.Add(fetch);
        var close = new JetButton { Left = 390, Top = 292, Width = 150, Height = 38, Text = "Close", Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), EnabledBackColorEx = Color.FromArgb(15, 30, 50), DisabledBackColorEx = Color.FromArgb(15, 30, 50), EnabledForeColorEx = Color.White, DisabledForeColorEx = Color.White, BackColor = Color.FromArgb(15, 30, 50), ForeColor = Color.White, CornerRadius = 10 };
        dlg.Controls.Add(close);

        save.Click += (_, _) => { _simbriefText.Text = lookupBox.Text.Trim(); SaveSimBriefLookupFromField(true); status.Text = _simbriefStatus; };
        fetch.Click += async (_, _) =>
        {
            // Both buttons stay disabled during the fetch. The finally block re-enables them even
            // if the fetch throws, but the status label only takes _simbriefStatus when the fetch
            // succeeds.
            _simbriefText.Text = lookupBox.Text.Trim(); status.Text = "SimBrief: fetching latest OFP..."; fetch.Enabled = false; save.Enabled = false;
            try { await FetchSimBriefAsync(); status.Text = _simbriefStatus; }
            finally { fetch.Enabled = true; save.Enabled = true; }
        };
        close.Click += (_, _) => dlg.Close();
        dlg.ShowDialog(this);
    }

    private async Task HandleSayIntentionsButtonClickAsync()
    {
        // This completes synchronously, so the settings dialog opens before the returned Task
        // finishes.
        await Task.CompletedTask;
        ShowSayIntentionsSettingsDialog();
    }
}
