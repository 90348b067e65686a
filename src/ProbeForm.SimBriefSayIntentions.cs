using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using JetTrack.Recording;
using Microsoft.Win32;

namespace JetTrack
{
    public sealed partial class ProbeForm : Form
    {
        /// <summary>
        /// Modal settings dialog for the pilot API key. All handlers write the shared
        /// _sayIntentionsStatus, so the text survives after the dialog closes.
        /// </summary>
        private void ShowSayIntentionsSettingsDialog()
        {
            using (var dlg = new Form())
            {
                dlg.Text = "Jet Track SayIntentions Settings";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ClientSize = new Size(620, 390);
                dlg.BackColor = Color.FromArgb(8, 18, 36);
                dlg.ForeColor = JetText;
                dlg.Font = new Font("Segoe UI", 9F);

                var title = new Label
                {
                    Left = 20,
                    Top = 18,
                    Width = 570,
                    Height = 28,
                    Text = "SayIntentions settings and flight sync",
                    Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                    ForeColor = Color.White,
                    BackColor = Color.Transparent
                };
                dlg.Controls.Add(title);

                var help = new Label
                {
                    Left = 20,
                    Top = 54,
                    Width = 570,
                    Height = 92,
                    Text = "Stores only your SayIntentions pilot API key on this PC using Windows Credential Manager. VelraTec's SayIntentions airline key stays server-side. Sync sends the selected VelraTec flight context to SayIntentions dispatcher_data only.",
                    Font = new Font("Segoe UI", 9F),
                    ForeColor = JetTextSoft,
                    BackColor = Color.Transparent
                };
                dlg.Controls.Add(help);

                var keyLabel = new Label
                {
                    Left = 20,
                    Top = 154,
                    Width = 300,
                    Height = 22,
                    Text = "SayIntentions pilot API key / ACARS ID",
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(56, 189, 248),
                    BackColor = Color.Transparent
                };
                dlg.Controls.Add(keyLabel);

                var keyBox = new TextBox
                {
                    Left = 20,
                    Top = 180,
                    Width = 390,
                    Height = 28,
                    Text = SayIntentionsCredentialStore.LoadPilotApiKey(),
                    UseSystemPasswordChar = true,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.FromArgb(15, 30, 50),
                    ForeColor = Color.White
                };
                dlg.Controls.Add(keyBox);

                var status = new Label
                {
                    Left = 20,
                    Top = 222,
                    Width = 570,
                    Height = 58,
                    Text = _sayIntentionsStatus,
                    Font = new Font("Segoe UI", 8.8F),
                    ForeColor = JetTextSoft,
                    BackColor = Color.Transparent
                };
                dlg.Controls.Add(status);

                var save = new JetButton
                {
                    Left = 424,
                    Top = 178,
                    Width = 78,
                    Height = 32,
                    Text = "Save",
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    EnabledBackColorEx = Color.FromArgb(37, 99, 235),
                    DisabledBackColorEx = Color.FromArgb(37, 99, 235),
                    EnabledForeColorEx = Color.White,
                    DisabledForeColorEx = Color.White,
                    BackColor = Color.FromArgb(37, 99, 235),
                    ForeColor = Color.White,
                    CornerRadius = 10
                };
                dlg.Controls.Add(save);

                var load = new JetButton
                {
                    Left = 512,
                    Top = 178,
                    Width = 88,
                    Height = 32,
                    Text = "flight.json",
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    EnabledBackColorEx = Color.FromArgb(51, 65, 85),
                    DisabledBackColorEx = Color.FromArgb(51, 65, 85),
                    EnabledForeColorEx = Color.White,
                    DisabledForeColorEx = Color.White,
                    BackColor = Color.FromArgb(51, 65, 85),
                    ForeColor = Color.White,
                    CornerRadius = 10
                };
                dlg.Controls.Add(load);

                var clear = new JetButton
                {
                    Left = 20,
                    Top = 318,
                    Width = 118,
                    Height = 38,
                    Text = "Clear Key",
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                    EnabledBackColorEx = Color.FromArgb(127, 29, 29),
                    DisabledBackColorEx = Color.FromArgb(127, 29, 29),
                    EnabledForeColorEx = Color.White,
                    DisabledForeColorEx = Color.White,
                    BackColor = Color.FromArgb(127, 29, 29),
                    ForeColor = Color.White,
                    CornerRadius = 10
                };
                dlg.Controls.Add(clear);

                var sync = new JetButton
                {
                    Left = 330,
                    Top = 318,
                    Width = 130,
                    Height = 38,
                    Text = "Sync SayIntentions",
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                    EnabledBackColorEx = JetOrange,
                    DisabledBackColorEx = JetOrange,
                    EnabledForeColorEx = Color.White,
                    DisabledForeColorEx = Color.White,
                    BackColor = JetOrange,
                    ForeColor = Color.White,
                    CornerRadius = 10
                };
                dlg.Controls.Add(sync);

                var close = new JetButton
                {
                    Left = 472,
                    Top = 318,
                    Width = 128,
                    Height = 38,
                    Text = "Close",
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                    EnabledBackColorEx = Color.FromArgb(15, 30, 50),
                    DisabledBackColorEx = Color.FromArgb(15, 30, 50),
                    EnabledForeColorEx = Color.White,
                    DisabledForeColorEx = Color.White,
                    BackColor = Color.FromArgb(15, 30, 50),
                    ForeColor = Color.White,
                    CornerRadius = 10
                };
                dlg.Controls.Add(close);

                save.Click += (_, _) =>
                {
                    // The cleaned key is what gets checked and saved, so input that cleans down to
                    // nothing is refused.
                    var key = SayIntentionsCredentialStore.CleanPilotApiKey(keyBox.Text);
                    if (key.Length == 0)
                    {
                        status.Text = "SayIntentions: enter a pilot API key before saving";
                        return;
                    }

                    try
                    {
                        SayIntentionsCredentialStore.SavePilotApiKey(key);
                        // The box is updated to show the cleaned form of what was actually stored.
                        keyBox.Text = key;
                        _sayIntentionsStatus = "SayIntentions: pilot key saved locally";
                        status.Text = _sayIntentionsStatus;
                    }
                    catch (Exception ex)
                    {
                        status.Text = "SayIntentions: key save failed - " + TrimForStatus(ex.Message, 120);
                    }
                };

                load.Click += (_, _) =>
                {
                    // On success the key is shown and stored immediately. A storage failure is
                    // ignored, because the key is still usable from the box.
                    if (TryReadSayIntentionsFlightJsonApiKey(out var apiKey, out var message))
                    {
                        keyBox.Text = apiKey;
                        try { SayIntentionsCredentialStore.SavePilotApiKey(apiKey); } catch { }
                        _sayIntentionsStatus = "SayIntentions: pilot key loaded from flight.json";
                        status.Text = _sayIntentionsStatus;
                    }
                    else
                    {
                        status.Text = "SayIntentions: " + message;
                    }
                };

                clear.Click += (_, _) =>
                {
                    SayIntentionsCredentialStore.Clear();
                    keyBox.Text = "";
                    _sayIntentionsStatus = "SayIntentions: local pilot key cleared";
                    status.Text = _sayIntentionsStatus;
                };

                sync.Click += async (_, _) =>
                {
                    // Syncing uses the box contents, not the stored key, so an unsaved edit is
                    // synced and then stored.
                    var apiKey = SayIntentionsCredentialStore.CleanPilotApiKey(keyBox.Text);
                    if (apiKey.Length == 0)
                    {
                        status.Text = "SayIntentions: enter a pilot API key before syncing";
                        return;
                    }

                    // The key is persisted before the request, so it is kept even when the sync
                    // itself fails.
                    try { SayIntentionsCredentialStore.SavePilotApiKey(apiKey); } catch { }
                    // The button is disabled to stop repeated clicks while the request is running.
                    // The finally block re-enables it on every outcome.
                    sync.Enabled = false;
                    status.Text = "SayIntentions: syncing selected VelraTec flight...";
                    try
                    {
                        var ok = await SyncSayIntentionsVaLinkAsync(apiKey, false);
                        status.Text = _sayIntentionsStatus;
                        // The dialog closes only on success, so a failure message stays visible to
                        // the pilot.
                        if (ok) dlg.Close();
                    }
                    finally
                    {
                        sync.Enabled = true;
                    }
                };

                close.Click += (_, _) =>
                {
                    dlg.Close();
                };

                // Blocks until closed. The using block disposes the dialog and its controls
                // afterwards.
                dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Runs at most once per session. The attempted flag is set before any key check, so a
        /// missing key is reported once rather than on every tracking trigger. The in-flight check
        /// keeps it from overlapping a manual sync.
        /// </summary>
        private async Task AutoSyncSayIntentionsOnTrackingStartAsync(string trigger)
        {
            if (_sayIntentionsAutoSyncAttemptedThisSession) return;
            if (_sayIntentionsSyncInFlight) return;

            // Set before the awaits below, so a second trigger arriving while this one is still
            // running returns at the first check.
            _sayIntentionsAutoSyncAttemptedThisSession = true;

            var apiKey = SayIntentionsCredentialStore.CleanPilotApiKey(SayIntentionsCredentialStore.LoadPilotApiKey());
            // flight.json is only a fallback. A key saved in Credential Manager always wins, and a
            // key found in the file is saved so later sessions skip the file read.
            if (apiKey.Length == 0 && TryReadSayIntentionsFlightJsonApiKey(out var jsonApiKey, out _))
            {
                apiKey = jsonApiKey;
                try { SayIntentionsCredentialStore.SavePilotApiKey(apiKey); } catch { }
                _sayIntentionsStatus = "SayIntentions: pilot key loaded from flight.json";
            }

            if (apiKey.Length == 0)
            {
                _sayIntentionsStatus = "SayIntentions: auto-sync skipped - no pilot API key saved or in flight.json";
                _loginStatusLabel.Text = _sayIntentionsStatus;
                // The time is formatted with the invariant culture, so the HH:mm:ss prefix is the
                // same on every locale.
                _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " + _sayIntentionsStatus + ". Open SayIntentions once to save the pilot API key.";
                RenderCurrentStatus();
                return;
            }

            // The trigger text is shown so the message records which event started the sync.
            _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " SayIntentions auto-sync started on " + trigger + ".";
            RenderCurrentStatus();
            await SyncSayIntentionsVaLinkAsync(apiKey, false);
        }

        /// <summary>
        /// Returns true only when the HTTP status is a success and the JSON body reports status
        /// "success". Every other path returns false and leaves the reason in _sayIntentionsStatus
        /// for the caller to display.
        /// </summary>
        private async Task<bool> SyncSayIntentionsVaLinkAsync(string pilotApiKey, bool showMessageBox)
        {
            // Shared guard with the settings dialog and auto-sync. A second call while one is
            // running returns false without touching the status text.
            if (_sayIntentionsSyncInFlight) return false;
            pilotApiKey = SayIntentionsCredentialStore.CleanPilotApiKey(pilotApiKey);
            if (pilotApiKey.Length == 0)
            {
                _sayIntentionsStatus = "SayIntentions: missing pilot API key";
                // Only interactive callers get the settings dialog. Auto-sync and the dialog's own
                // Sync button pass false, so the dialog never reopens itself.
                if (showMessageBox) ShowSayIntentionsSettingsDialog();
                return false;
            }
            if (_velratecPilotId <= 0 || _velratecSessionKey.Length == 0)
            {
                _sayIntentionsStatus = "SayIntentions: VelraTec login required";
                _loginStatusLabel.Text = _sayIntentionsStatus;
                RenderCurrentStatus();
                return false;
            }
            if (_velratecFlightNum.Length == 0 || _velratecDepIcao.Length == 0 || _velratecArrIcao.Length == 0)
            {
                _sayIntentionsStatus = "SayIntentions: load a VelraTec booked flight first";
                _loginStatusLabel.Text = _sayIntentionsStatus;
                RenderCurrentStatus();
                return false;
            }

            // Airline code and number are joined before trimming. For example, "ABC" and "123 "
            // give "ABC123". An empty code yields just the number.
            var flightNumber = (_velratecFlightCode + _velratecFlightNum).Trim().ToUpperInvariant();
            var flightLevel = FormatFlightLevelInputText();
            // The "FL" prefix is added only when the formatted level is non-empty, so "350"
            // becomes "FL350" and an empty level is sent as an empty field.
            if (flightLevel.Length > 0) flightLevel = "FL" + flightLevel;
            // The first non-empty candidate is used, in this order: booked type, combo text,
            // registration, then booked aircraft. The cleaning step runs on the chosen value only.
            var aircraft = CleanSayIntentionsAircraft(FirstNonEmpty(new[] { _velratecAircraftType, _aircraftTypeCombo.Text.Trim(), _velratecAircraftRegistration, _velratecAircraft }));
            var route = EffectiveRoute();

            // The in-flight flag is raised only after every validation return above. An early exit
            // can never leave it stuck, and the finally block below always lowers it.
            _sayIntentionsSyncInFlight = true;
            _sayIntentionsButton.Enabled = false;
            _sayIntentionsStatus = "SayIntentions: syncing selected VelraTec flight...";
            _loginStatusLabel.Text = _sayIntentionsStatus;
            RenderCurrentStatus();

            try
            {
                var form = new Dictionary<string, string>
                {
                    ["jettrack_secret"] = SayIntentionsSharedSecret,
                    ["sayintentions_api_key"] = pilotApiKey,
                    ["PilotID"] = _velratecPilotId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["FlightNum"] = flightNumber,
                    ["DepIcao"] = _velratecDepIcao,
                    ["ArrIcao"] = _velratecArrIcao,
                    ["AircraftIcao"] = aircraft,
                    ["PlannedFlightLevel"] = flightLevel,
                    ["Route"] = route
                };

                using var content = new FormUrlEncodedContent(form);
                // The response body is read regardless of the HTTP status, because the server's
                // error message is taken from the JSON body.
                using var response = await Http.PostAsync(GetVelraTecBaseUrl() + SayIntentionsVaLinkEndpointPath, content);
                var raw = await response.Content.ReadAsStringAsync();
                if (!TryParseJsonDocument(raw, out var doc, out var parseError) || doc == null)
                {
                    _sayIntentionsStatus = "SayIntentions: invalid VelraTec response - " + parseError;
                    _loginStatusLabel.Text = _sayIntentionsStatus;
                    return false;
                }

                // The parsed document is disposed on every return path inside this block.
                using (doc)
                {
                    var root = doc.RootElement;
                    var status = GetJsonString(root, "status");
                    var message = FirstNonEmpty(new[] { GetJsonString(root, "message"), "No message returned" });
                    // A 2xx response with a non-success status field is still treated as a
                    // failure. So is a success field under an error HTTP code.
                    if (!response.IsSuccessStatusCode || !string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
                    {
                        _sayIntentionsStatus = "SayIntentions: " + message;
                        _loginStatusLabel.Text = _sayIntentionsStatus;
                        // The raw body is cut to 180 characters so a large error page does not
                        // flood the provider message line.
                        _lastProviderMessage = "SayIntentions sync failed: HTTP " + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + TrimForStatus(raw, 180);
                        return false;
                    }

                    _sayIntentionsStatus = "SayIntentions: flight context updated for " + flightNumber;
                    _loginStatusLabel.Text = _sayIntentionsStatus;
                    _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " + _sayIntentionsStatus + ".";
                    if (showMessageBox)
                    {
                        MessageBox.Show(this, "SayIntentions flight context updated for " + flightNumber + ".", "Jet Track SayIntentions", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                _sayIntentionsStatus = "SayIntentions: sync failed - " + TrimForStatus(ex.Message, 160);
                _loginStatusLabel.Text = _sayIntentionsStatus;
                return false;
            }
            finally
            {
                _sayIntentionsSyncInFlight = false;
                // The button disabled before the request is not re-enabled directly here. Its
                // enabled state is left to ApplyFlightFieldLockState.
                ApplyFlightFieldLockState();
                RenderCurrentStatus();
            }
        }

        /// <summary>
        /// Normalises the aircraft text for the sync form. Empty or null input returns an empty
        /// string.
        /// </summary>
        private static string CleanSayIntentionsAircraft(string aircraft)
        {
            aircraft = (aircraft ?? string.Empty).Trim().ToUpperInvariant();
            // Only A-Z, 0-9 and hyphen survive. Uppercasing runs first, so lowercase letters are
            // kept, not stripped. For example, " b738 x" becomes "B738X".
            aircraft = Regex.Replace(aircraft, "[^A-Z0-9\\-]", "");
            // The result is capped at 20 characters after filtering, so the length check counts
            // only the kept characters.
            if (aircraft.Length > 20) aircraft = aircraft.Substring(0, 20);
            return aircraft;
        }

        /// <summary>
        /// Reads the pilot key from the file the SayIntentions client writes under
        /// %LOCALAPPDATA%\SayIntentionsAI. It never throws. On failure apiKey is empty and message
        /// says why.
        /// </summary>
        private static bool TryReadSayIntentionsFlightJsonApiKey(out string apiKey, out string message)
        {
            apiKey = "";
            message = "";
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SayIntentionsAI", "flight.json");
                if (!File.Exists(path))
                {
                    message = "flight.json was not found. Start an active SayIntentions flight or paste the pilot API key manually.";
                    return false;
                }

                using var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
                if (!doc.RootElement.TryGetProperty("flight_details", out var details) || details.ValueKind != JsonValueKind.Object)
                {
                    message = "flight.json does not contain flight_details";
                    return false;
                }
                if (!details.TryGetProperty("api_key", out var apiKeyEl))
                {
                    message = "flight.json does not contain flight_details.api_key";
                    return false;
                }

                // GetString throws when api_key is not a JSON string. That is caught below, and
                // the exception text becomes the message.
                apiKey = SayIntentionsCredentialStore.CleanPilotApiKey(apiKeyEl.GetString() ?? "");
                if (apiKey.Length == 0)
                {
                    message = "flight_details.api_key is blank";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Parse and IO errors are reported as trimmed exception text rather than thrown,
                // because callers only branch on the bool.
                message = TrimForStatus(ex.Message, 160);
                return false;
            }
        }

        private void LoadSavedSimBriefLookup()
        {
            try
            {
                var saved = JetTrackPreferenceStore.LoadSimBriefLookup();
                // A saved lookup fills the field only when it is empty, so a value the pilot has
                // already typed is never overwritten.
                if (saved.Length > 0 && _simbriefText.Text.Trim().Length == 0)
                {
                    _simbriefText.Text = saved;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns false without saving when the field is blank. showStatus controls only whether
        /// the label is updated, not whether the value is saved.
        /// </summary>
        private bool SaveSimBriefLookupFromField(bool showStatus)
        {
            var value = _simbriefText.Text.Trim();
            if (value.Length == 0)
            {
                if (showStatus)
                {
                    _simbriefStatus = "SimBrief: enter username/userid before saving";
                    _simbriefStatusLabel.Text = _simbriefStatus;
                }
                return false;
            }

            JetTrackPreferenceStore.SaveSimBriefLookup(value);
            if (showStatus)
            {
                _simbriefStatus = "SimBrief: username/userid saved on this PC";
                _simbriefStatusLabel.Text = _simbriefStatus;
            }
            return true;
        }

        /// <summary>
        /// Requires a non-empty lookup and a loaded booking with flight number, departure and
        /// arrival. Only then does it fetch, save the files and register the plan.
        /// </summary>
        private async Task FetchSimBriefAsync()
        {
            var lookup = _simbriefText.Text.Trim();
            if (lookup.Length == 0)
            {
                _simbriefStatus = "SimBrief: enter username/userid";
                _simbriefStatusLabel.Text = _simbriefStatus;
                return;
            }
            if (_velratecFlightNum.Length == 0 || _velratecDepIcao.Length == 0 || _velratecArrIcao.Length == 0)
            {
                _simbriefStatus = "SimBrief: load VelraTec flight first";
                _simbriefStatusLabel.Text = _simbriefStatus;
                return;
            }
            // The lookup is persisted before the fetch, so it is kept even if the request or
            // parsing fails.
            SaveSimBriefLookupFromField(false);

            _simbriefButton.Enabled = false;
            _simbriefStatus = "SimBrief: fetching...";
            _simbriefStatusLabel.Text = _simbriefStatus;

            try
            {
                // An all-digit lookup is sent as a numeric user ID, and anything else as a
                // username. For example, "123456" becomes userid=123456 and "pilot1" becomes
                // username=pilot1. The lookup cannot be empty here.
                var param = lookup.All(char.IsDigit) ? "userid" : "username";
                var url = SimBriefFetcherUrl + "?" + param + "=" + Uri.EscapeDataString(lookup) + "&json=v2";
                var json = await Http.GetStringAsync(url);
                // The raw response is written before parsing, so it is kept for inspection even
                // when the JSON parse below throws.
                File.WriteAllText(Path.Combine(_recorder.SessionDirectory, "simbrief_raw.json"), json, Encoding.UTF8);

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                _simbriefOrigin = FirstNonEmpty(new[] { GetPathString(root, "origin", "icao_code"), GetPathString(root, "origin", "icao"), FindPropertyString(root, "orig"), FindPropertyString(root, "origin") });
                _simbriefDestination = FirstNonEmpty(new[] { GetPathString(root, "destination", "icao_code"), GetPathString(root, "destination", "icao"), FindPropertyString(root, "dest"), FindPropertyString(root, "destination") });
                // Airline and number are concatenated first. If both are empty the result is "",
                // and the callsign is tried next.
                _simbriefFlightNumber = FirstNonEmpty(new[] { GetPathString(root, "general", "icao_airline") + GetPathString(root, "general", "flight_number"), GetPathString(root, "general", "callsign"), FindPropertyString(root, "flight_number") });
                _simbriefAircraftType = FirstNonEmpty(new[] { GetPathString(root, "aircraft", "icao_code"), GetPathString(root, "aircraft", "icaocode"), GetPathString(root, "general", "icao_aircraft"), FindPropertyString(root, "aircraft_type") });
                _simbriefRoute = FirstNonEmpty(new[] { GetPathString(root, "atc", "route"), GetPathString(root, "general", "route"), GetPathString(root, "navlog", "route"), FindPropertyString(root, "route"), FindPropertyString(root, "atc_route"), FindPropertyString(root, "navlog_route") });
                _simbriefCruiseAltitudeFt = ExtractSimBriefCruiseAltitudeFt(root);
                // This must run after the cruise altitude is extracted above, since it fills the
                // level box from the plan.
                PopulateFlightLevelBoxFromPlan();
                _simbriefPlannedDistanceNm = FirstDouble(root, new[] { "general", "route_distance" }, new[] { "planned_distance_nm", "route_distance", "distance" });
                _simbriefPlannedBlockFuelKg = FirstFuelKg(root, new[] { "fuel", "plan_ramp" }, new[] { "fuel", "plan_block" }, new[] { "planned_block_fuel_kg", "block_fuel" });
                _simbriefPlannedTripFuelKg = FirstFuelKg(root, new[] { "fuel", "enroute_burn" }, new[] { "fuel", "plan_trip" }, new[] { "planned_trip_fuel_kg", "trip_fuel" });

                var warnings = new List<string>();
                // Starts as matched. An origin or destination missing from the plan does not count
                // as a mismatch, and only a present, differing code clears the flag.
                _simbriefMatchedSelectedFlight = true;
                if (_simbriefOrigin.Length > 0 && !string.Equals(_simbriefOrigin, _velratecDepIcao, StringComparison.OrdinalIgnoreCase)) { _simbriefMatchedSelectedFlight = false; warnings.Add("origin_mismatch"); }
                if (_simbriefDestination.Length > 0 && !string.Equals(_simbriefDestination, _velratecArrIcao, StringComparison.OrdinalIgnoreCase)) { _simbriefMatchedSelectedFlight = false; warnings.Add("destination_mismatch"); }
                // The plan's route replaces the booked route only when both airports agree with
                // the booking.
                if (_simbriefRoute.Length > 0 && _simbriefMatchedSelectedFlight)
                {
                    _velratecRoute = _simbriefRoute;
                    SetRouteTextFromContext();
                }
                else if (_simbriefRoute.Length > 0)
                {
                    _simbriefStatus = "SimBrief: route not applied - booked DEP/ARR mismatch";
                }

                var extracted = new
                {
                    captured_at_utc = DateTime.UtcNow.ToString("O"),
                    origin = _simbriefOrigin,
                    destination = _simbriefDestination,
                    flight_number = _simbriefFlightNumber,
                    aircraft_type = _simbriefAircraftType,
                    cruise_altitude_ft = EffectiveCruiseAltitudeFt(),
                    cruise_altitude_source = _manualCruiseAltitudeFt.HasValue ? "manual" : (_simbriefCruiseAltitudeFt.HasValue ? "simbrief" : "none"),
                    planned_distance_nm = _simbriefPlannedDistanceNm,
                    planned_block_fuel_kg = _simbriefPlannedBlockFuelKg,
                    planned_trip_fuel_kg = _simbriefPlannedTripFuelKg,
                    route = EffectiveRoute(),
                    matched_selected_flight = _simbriefMatchedSelectedFlight,
                    warnings
                };
                // Written after the route is applied, so route holds the effective route and may
                // differ from the plan's raw route.
                File.WriteAllText(Path.Combine(_recorder.SessionDirectory, "simbrief_plan.json"), JsonSerializer.Serialize(extracted, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
                if (_simbriefRoute.Length > 0) File.WriteAllText(Path.Combine(_recorder.SessionDirectory, "simbrief_route.txt"), _simbriefRoute, Encoding.UTF8);

                // Registration runs after the local files are written. A failure there lands in
                // the catch, but the files already saved stay on disk.
                await RegisterSimBriefSnapshotAsync(extracted);
                // A mismatched plan's route-not-applied status set above stays.
                if (_simbriefMatchedSelectedFlight || _simbriefRoute.Length == 0)
                    _simbriefStatus = _simbriefMatchedSelectedFlight ? "SimBrief: loaded/matched" : "SimBrief: loaded - " + string.Join(",", warnings);
                _simbriefStatusLabel.Text = FormatFullSimBriefRouteLine();
                RenderCurrentStatus();
            }
            catch (Exception ex)
            {
                _simbriefStatus = "SimBrief: error - " + ex.Message;
                _simbriefStatusLabel.Text = FormatFullSimBriefRouteLine();
            }
            finally
            {
                // The button is re-enabled only while a login session key exists, not
                // unconditionally.
                _simbriefButton.Enabled = _velratecSessionKey.Length > 0;
            }
        }

        /// <summary>
        /// Sends the extracted plan together with the selected booking to the airline server.
        /// Without a login it returns silently.
        /// </summary>
        private async Task RegisterSimBriefSnapshotAsync(object extracted)
        {
            if (_velratecPilotId <= 0 || _velratecSessionKey.Length == 0) return;
            var baseUrl = GetVelraTecBaseUrl();
            var json = JsonSerializer.Serialize(new
            {
                pilot_id = _velratecPilotId,
                session_key = _velratecSessionKey,
                session_id = _recorder.SessionId,
                app_version = AppVersion,
                channel = BuildChannel,
                build_id = BuildId,
                selected_flight = new
                {
                    flight_code = _velratecFlightCode,
                    flight_num = _velratecFlightNum,
                    dep = _velratecDepIcao,
                    arr = _velratecArrIcao,
                    aircraft = _aircraftTypeCombo.Text.Trim()
                },
                extracted
            });
            using var response = await Http.PostAsync(baseUrl + "/index.php/JetTrack/register_simbrief", new StringContent(json, Encoding.UTF8, "application/json"));
            var body = await response.Content.ReadAsStringAsync();
            // A refused registration goes to the caller's catch, which shows the error.
            using var doc = JsonDocument.Parse(body);
            if (!response.IsSuccessStatusCode || !doc.RootElement.TryGetProperty("status", out var status) || status.GetInt32() != 1)
                throw new InvalidOperationException("plan not registered - " + TrimForStatus(body, 160));
        }
    }
}
