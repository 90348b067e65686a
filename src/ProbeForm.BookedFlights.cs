/*
 * Signs the pilot in to the VelraTec site and then makes two kinds of flightcontext request: a
 * list-only fetch of booked flights, and a full fetch of the selected flight plus its linked
 * SimBrief plan. Login stores the returned session key and pilot identity in form fields. Later
 * requests send those fields, and each method checks them before it runs. LoadFlightListAsync
 * fills the flight combo. LoadFlightContextAsync then reads the combo's selected FlightOption and
 * copies airports, coordinates, aircraft and route into form state before redrawing the map. Two
 * loading flags block re-entry, and the finally blocks of both loads recompute which flight
 * buttons are enabled.
 */
using System.Net.Http;
using JetTrack.Detection;
using JetTrack.Models;
using JetTrack.Recording;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace JetTrack
{
    public sealed partial class ProbeForm : Form
    {
        /// <summary>
        /// Falls back to the pilot code when both name parts are empty. The Trim removes the
        /// joining space, so "Ann" with an empty last name gives "Ann", and two empty parts give ""
        /// and then the code.
        /// </summary>
        private string PilotDisplayName()
        {
            var name = (_velratecFirstName + " " + _velratecLastName).Trim();
            return name.Length > 0 ? name : _velratecPilotCode;
        }

        private string PilotSummaryText()
        {
            return "Login accepted";
        }

        /// <summary>
        /// Copies a login result into the form's session fields and unlocks the flight panel.
        /// Unlike LoginAsync, it does not clear the password box and does not load the flight list.
        /// </summary>
        private void ApplyLoginContext(JetTrackLoginContext context)
        {
            _velratecSessionKey = context.SessionKey;
            _velratecPilotId = context.PilotId;
            _velratecPilotCode = context.PilotCode;
            _velratecFirstName = context.FirstName;
            _velratecLastName = context.LastName;

            _loginStatusLabel.Text = "Login accepted";
            StartSimulatorPollingAfterLogin();
            SetVelraTecIndicator(StatusLight.LightState.Green, "VelraTec Server: connected");
            SetFlightControlsEnabled(true);
        }

        /// <summary>
        /// Interactive login. It validates the input, posts through RequestLoginAsync, stores the
        /// session, and then loads the booked flights with a fresh selection.
        /// </summary>
        private async Task LoginAsync()
        {
            var site = GetVelraTecBaseUrl();
            var pilot = _pilotText.Text.Trim();
            // The password is not trimmed, so leading or trailing spaces are sent as typed, while
            // the pilot field is trimmed.
            var password = _passwordText.Text;

            // Stops before any network call when either field is empty. The login button stays
            // enabled because it was never disabled.
            if (pilot.Length == 0 || password.Length == 0)
            {
                _loginStatusLabel.Text = "Enter pilot and password";
                return;
            }

            // Disabling the button prevents a second concurrent login while the request is
            // awaited. The finally block re-enables it on every exit path, including the early
            // return on failure.
            _loginButton.Enabled = false;
            _loginStatusLabel.Text = "Logging in...";

            try
            {
                // A null context means the server refused the login. The failure text already
                // carries the "Login failed:" prefix, so it is shown as is.
                var (context, failure) = await RequestLoginAsync(site, pilot, password);
                if (context is null)
                {
                    _loginStatusLabel.Text = failure;
                    return;
                }

                _velratecSessionKey = context.SessionKey;
                _velratecPilotId = context.PilotId;
                _velratecPilotCode = context.PilotCode;
                _velratecFirstName = context.FirstName;
                _velratecLastName = context.LastName;

                // The password box is cleared only after a successful login, so a failed attempt
                // leaves it in place for a retry.
                _passwordText.Text = "";

                _loginStatusLabel.Text = "Login accepted";

                SetVelraTecIndicator(StatusLight.LightState.Green, "VelraTec Server: connected");
                SetFlightControlsEnabled(true);
                // Polling starts before the flight list is fetched, so simulator data can arrive
                // even if the flight list request later fails.
                StartSimulatorPollingAfterLogin();
                // Passing preserveSelection false makes the list load clear any previous flight
                // context, because a new login starts with no selection.
                await LoadFlightListAsync(preserveSelection: false);
            }
            catch (Exception ex)
            {
                // Network errors, non-JSON bodies and mistyped JSON values raised inside
                // RequestLoginAsync all end up here as a status message, not as an unhandled
                // exception.
                _loginStatusLabel.Text = "Login error: " + ex.Message;
            }
            finally
            {
                _loginButton.Enabled = true;
            }
        }

        /// <summary>
        /// Posts the pilot's login to the site; the login window and LoginAsync share it. Returns
        /// the context, or null with the text to show.
        /// </summary>
        internal static async Task<(JetTrackLoginContext? Context, string Failure)> RequestLoginAsync(string site, string pilot, string password)
        {
            var url = site + "/index.php/JetTrack/login";
            // The body carries the build identifiers alongside the credentials on every login
            // request.
            var body = JsonSerializer.Serialize(new
            {
                username = pilot,
                password = password,
                client_version = AppVersion,
                build_channel = BuildChannel,
                build_id = BuildId
            });

            using var response = await Http.PostAsync(url,
                new StringContent(body, Encoding.UTF8, "application/json"));

            var responseText = await response.Content.ReadAsStringAsync();

            // Parse throws on a body that is not JSON, for example an HTML error page. The
            // exception reaches the caller instead of becoming a failure tuple.
            using var doc = JsonDocument.Parse(responseText);
            var root = doc.RootElement;

            // A missing status counts as 0. GetInt32 throws if status is present but not a JSON
            // number.
            var status = root.TryGetProperty("status", out var statusEl) ? statusEl.GetInt32() : 0;
            // Success needs both an HTTP 2xx and status exactly 1. For example, HTTP 200 with
            // status 2 is still a failure, and the message property is used if present. Without
            // it, the text falls back to the numeric HTTP code, for example "Login failed: HTTP
            // 500".
            if (!response.IsSuccessStatusCode || status != 1)
            {
                var msg = root.TryGetProperty("message", out var msgEl)
                    ? msgEl.GetString()
                    : "HTTP " + ((int)response.StatusCode);
                return (null, "Login failed: " + msg);
            }

            // Optional fields default to empty strings or 0 instead of failing. A login can
            // therefore succeed with an empty session key or pilot id 0, which the later loaders
            // treat as "not logged in".
            var sessionKey = root.TryGetProperty("session_key", out var keyEl)
                ? keyEl.GetString() ?? ""
                : "";

            var pilotId = root.TryGetProperty("pilotid", out var idEl)
                ? idEl.GetInt32()
                : 0;

            // A missing or null pilotcode falls back to the username the pilot typed.
            var pilotCode = root.TryGetProperty("pilotcode", out var codeEl)
                ? (codeEl.GetString() ?? pilot)
                : pilot;

            var firstName = root.TryGetProperty("firstname", out var fnEl)
                ? fnEl.GetString() ?? ""
                : "";

            var lastName = root.TryGetProperty("lastname", out var lnEl)
                ? lnEl.GetString() ?? ""
                : "";

            return (new JetTrackLoginContext { SessionKey = sessionKey, PilotId = pilotId, PilotCode = pilotCode, FirstName = firstName, LastName = lastName }, "");
        }

        /// <summary>
        /// Button handler for refreshing the booked list. Its two guards repeat
        /// LoadFlightListAsync's checks but also call RenderCurrentStatus, so the message is drawn
        /// immediately.
        /// </summary>
        private async Task RefreshBookedFlightsFromUiAsync()
        {
            if (_velratecPilotId <= 0 || _velratecSessionKey.Length == 0)
            {
                _loginStatusLabel.Text = "Login required before refreshing booked flights";
                RenderCurrentStatus();
                return;
            }

            if (_flightListLoading)
            {
                _loginStatusLabel.Text = "Booked-flight refresh already running";
                RenderCurrentStatus();
                return;
            }

            // Focus is put on the combo before the load and again after it. The load disables the
            // combo while it runs, which can move focus away.
            ActiveControl = _flightCombo;
            await LoadFlightListAsync(preserveSelection: true);
            ActiveControl = _flightCombo;
        }

        /// <summary>
        /// Recomputes the booked-flight controls from current state. While tracking has started, or
        /// after a stop-and-seal, the refresh buttons, the remove-bid button and the combo are all
        /// disabled so the flight cannot change mid-recording.
        /// </summary>
        private void RestoreBookedFlightRefreshControls()
        {
            var isTrackingStarted = _detector.IsTrackingStarted || _trackingStoppedAndSealed;
            var hasSession = _velratecSessionKey.Length > 0;
            var hasSelection = _flightCombo.SelectedItem is FlightOption;

            _refreshBookedFlightsButton.Visible = true;
            _refreshBookedFlightsButton.Enabled = hasSession && !isTrackingStarted && !_flightListLoading;

            _refreshFlightButton.Visible = true;
            // Reloading one flight also needs a FlightOption selected and no context load running.
            // Refreshing the list needs neither.
            _refreshFlightButton.Enabled = hasSession && !isTrackingStarted && hasSelection && !_flightContextLoading;
            _removeBidButton.Enabled = hasSession && !isTrackingStarted && hasSelection;
            // The combo is enabled only when it actually holds entries, so an empty list cannot be
            // opened.
            _flightCombo.Enabled = hasSession && !isTrackingStarted && _flightCombo.Items.Count > 0;
        }

        /// <summary>
        /// Fetches the pilot's booked flights with list_only set and rebuilds the combo. With
        /// preserveSelection true, it tries to keep the current flight and its loaded context.
        /// Without it, the context is cleared first. Every exit goes through the finally block,
        /// which releases the loading flag and restores the controls.
        /// </summary>
        private async Task LoadFlightListAsync(bool preserveSelection = false)
        {
            if (_velratecPilotId <= 0 || _velratecSessionKey.Length == 0)
            {
                _loginStatusLabel.Text = "Login required before flight list";
                RestoreBookedFlightRefreshControls();
                return;
            }

            if (_flightListLoading)
            {
                _loginStatusLabel.Text = "Booked-flight refresh already running";
                RestoreBookedFlightRefreshControls();
                return;
            }
            // The flag is set before the first await and cleared in finally. Any call arriving
            // during the request hits the "already running" guard above.
            _flightListLoading = true;

            var site = GetVelraTecBaseUrl();
            // The selected key must be read before Items.Clear below, because clearing the combo
            // also drops its SelectedItem.
            var previousKey = preserveSelection
                ? (_flightCombo.SelectedItem as FlightOption)?.FlightKey ?? ""
                : "";

            try
            {
                if (!preserveSelection)
                {
                    ClearFlightContext();
                }

                // The option list and the combo are emptied together, and their controls are
                // disabled while the request runs. A failure below therefore leaves an empty,
                // disabled combo until the finally block restores the controls.
                _flightOptions.Clear();
                _flightCombo.Items.Clear();
                _flightCombo.Enabled = false;
                _refreshFlightButton.Enabled = false;
                _refreshBookedFlightsButton.Enabled = false;
                _loginStatusLabel.Text = preserveSelection ? "Refreshing booked flights..." : "Loading booked flights...";
                // _lastProviderMessage records each stage of the fetch (start, HTTP result, parse
                // or server error, count) as a diagnostic trail shown through RenderCurrentStatus.
                _lastProviderMessage = "BookedFlightFetch: start; loggedIn=" + (_velratecSessionKey.Length > 0 ? "true" : "false") + "; pilotId=" + _velratecPilotId.ToString(CultureInfo.InvariantCulture) + "; preserveSelection=" + (preserveSelection ? "true" : "false");
                RenderCurrentStatus();

                var url = site + "/index.php/JetTrack/flightcontext";
                var body = JsonSerializer.Serialize(new
                {
                    pilot_id = _velratecPilotId,
                    session_key = _velratecSessionKey,
                    list_only = true,
                    client_version = AppVersion,
                    build_channel = BuildChannel,
                    build_id = BuildId
                });

                using var response = await Http.PostAsync(url,
                    new StringContent(body, Encoding.UTF8, "application/json"));

                var responseText = await response.Content.ReadAsStringAsync();
                _lastProviderMessage = "BookedFlightFetch: http=" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + "; responseLength=" + responseText.Length.ToString(CultureInfo.InvariantCulture);
                // Unlike the login request, a non-JSON reply is handled here without throwing. Up
                // to 180 characters of the body are kept for diagnosis.
                if (!TryParseJsonDocument(responseText, out var doc, out var parseError) || doc == null)
                {
                    _loginStatusLabel.Text = "Flight list error: " + parseError;
                    _lastProviderMessage = "BookedFlightFetch: parse_error; response sample: " + TrimForStatus(responseText, 180);
                    RenderCurrentStatus();
                    return;
                }

                // The using declaration disposes the parsed document when the try block exits.
                // Elements taken from root are therefore valid only until then.
                using var responseDoc = doc;
                var root = doc.RootElement;
                var status = root.TryGetProperty("status", out var statusEl) ? statusEl.GetInt32() : 0;

                // Any parseable JSON reply marks the server as reachable, even one that then
                // reports a failure.
                SetVelraTecIndicator(StatusLight.LightState.Green, "VelraTec Server: connected");

                // Only status 0 or a non-2xx HTTP code counts as failure here. Status 1, 2, 3 or
                // any other value goes on to the later checks.
                if (!response.IsSuccessStatusCode || status == 0)
                {
                    var msg = root.TryGetProperty("message", out var msgEl)
                        ? msgEl.GetString()
                        : "HTTP " + ((int)response.StatusCode);
                    _loginStatusLabel.Text = "Flight list failed: " + msg;
                    _lastProviderMessage = "BookedFlightFetch: server_error status=" + status.ToString(CultureInfo.InvariantCulture) + "; " + TrimForStatus(msg ?? "", 140);
                    RenderCurrentStatus();
                    return;
                }

                // Status 2 means the pilot has no active bids. The flight context and map are
                // reset and a neutral panel is shown, and the list refresh button comes back in
                // the finally block.
                if (status == 2)
                {
                    ClearFlightContext();
                    _flightOptions.Clear();
                    _flightCombo.Items.Clear();
                    _flightCombo.Enabled = false;
                    _refreshFlightButton.Enabled = false;
                    _removeBidButton.Enabled = false;
                    _velratecFlightSummary = "No booked flights found";
                    _lastProviderMessage = "BookedFlightFetch: no_active_bids; refresh remains available";
                    _loginStatusLabel.Text = "No booked flights found. Add a flight on the site, then click Refresh Flights.";
                    SetFlightPanelNeutral("No booked flights found - click Refresh Flights after adding one on the site");
                    await ResetMapForNewFlightAsync();
                    await SyncMapFlightOverlayAsync();
                    RenderCurrentStatus();
                    return;
                }

                // A reply with no bids array is logged but not treated as an error. The combo
                // stays empty and the item-count branches below report that no flights were found.
                if (!root.TryGetProperty("bids", out var bidsEl) || bidsEl.ValueKind != JsonValueKind.Array)
                {
                    _lastProviderMessage = "BookedFlightFetch: no bids array in response";
                }
                else
                {
                    // previousKey is passed so the populated list can relate to the earlier
                    // choice. The check that follows decides whether that choice survived by
                    // comparing keys.
                    PopulateFlightOptions(bidsEl, previousKey);
                    _lastProviderMessage = "BookedFlightFetch: parsedFlightCount=" + _flightCombo.Items.Count.ToString(CultureInfo.InvariantCulture);
                    await SyncMapFlightOverlayAsync();
                }

                // If a previously selected flight is no longer selected after the refresh, for
                // example because its bid was removed, its stale context is cleared. The method
                // then returns early with its own message.
                if (preserveSelection && previousKey.Length > 0)
                {
                    var selectedKey = (_flightCombo.SelectedItem as FlightOption)?.FlightKey ?? "";
                    if (selectedKey != previousKey)
                    {
                        ClearFlightContext();
                        _loginStatusLabel.Text = "Booked flights refreshed - previous selection no longer available";
                        await SyncMapFlightOverlayAsync();
                        RenderCurrentStatus();
                        return;
                    }
                }

                // When preserving, nothing is auto-selected here. The message reflects whether a
                // FlightOption is selected after the refresh.
                if (preserveSelection)
                {
                    _loginStatusLabel.Text = "Booked flights refreshed" + (_flightCombo.SelectedItem is FlightOption ? " - existing selection kept" : " - select booked flight");
                }
                else if (_flightCombo.Items.Count > 1)
                {
                    // With several flights on a fresh load, nothing is preselected, so the pilot
                    // must choose one. For example, 3 bids give SelectedIndex -1.
                    _flightCombo.SelectedIndex = -1;
                    _loginStatusLabel.Text = "Select a booked flight, then click Fly This Flight or let the linked OFP load automatically";
                }
                else if (_flightCombo.Items.Count == 1)
                {
                    // A single booked flight is selected automatically at index 0.
                    _flightCombo.SelectedIndex = 0;
                    _loginStatusLabel.Text = "Booked flight found - loading linked OFP";
                }
                else
                {
                    // Reached when the reply had a bids array with no entries, or had no array at
                    // all. It shows the same neutral state as status 2.
                    ClearFlightContext();
                    _flightCombo.SelectedIndex = -1;
                    _flightCombo.Text = string.Empty;
                    _loginStatusLabel.Text = "No booked flights found. Add a flight on the site, then click Refresh Flights.";
                    SetFlightPanelNeutral("No booked flights found - click Refresh Flights after adding one on the site");
                    await ResetMapForNewFlightAsync();
                }

                await SyncMapFlightOverlayAsync();
                RenderCurrentStatus();
            }
            catch (Exception ex)
            {
                SetVelraTecIndicator(StatusLight.LightState.Red, "VelraTec Server: flight list error");
                _loginStatusLabel.Text = "Flight list error: " + ex.Message;
                _lastProviderMessage = "BookedFlightFetch: exception; refresh remains available; " + TrimForStatus(ex.Message, 140);
                RenderCurrentStatus();
            }
            finally
            {
                // The flag is cleared before RestoreBookedFlightRefreshControls runs, because that
                // method reads it to decide whether the refresh button is enabled.
                _flightListLoading = false;
                RestoreBookedFlightRefreshControls();
                await SyncMapFlightOverlayAsync();
            }
        }


        /// <summary>
        /// Fetches the full context of the selected booked flight and fills the form's flight,
        /// aircraft, route and SimBrief fields from it. It then locks the flight panel and redraws
        /// the map. Status codes from the same endpoint mean 0 failure, 2 no bids, 3 multiple bids
        /// needing a choice, and anything else a flight object.
        /// </summary>
        private async Task LoadFlightContextAsync()
        {
            // A load already in progress makes a repeated call return with no message.
            if (_flightContextLoading)
            {
                return;
            }

            if (_velratecPilotId <= 0 || _velratecSessionKey.Length == 0)
            {
                _loginStatusLabel.Text = "Login required before flight context";
                return;
            }

            // Without a selected FlightOption, no request is sent. The message tells apart an
            // empty combo from one with entries but no selection.
            if (!(_flightCombo.SelectedItem is FlightOption))
            {
                _velratecFlightSummary = _flightCombo.Items.Count == 0 ? "No booked flights loaded" : "No booked flight selected";
                _loginStatusLabel.Text = _flightCombo.Items.Count == 0
                    ? "No booked flights loaded - click Refresh Flights after adding one on the site"
                    : "Select a booked flight before loading flight context";
                _refreshBookedFlightsButton.Enabled = _velratecSessionKey.Length > 0;
                _refreshFlightButton.Enabled = false;
                await SyncMapFlightOverlayAsync();
                RenderCurrentStatus();
                return;
            }

            var site = GetVelraTecBaseUrl();
            // The flag is set before the map reset's await, so a second load waits; the map is
            // reset before the load, so a failed load still leaves the previous flight's route off
            // the map.
            _flightContextLoading = true;
            await ResetMapForNewFlightAsync();
            _refreshFlightButton.Enabled = false;
            _simbriefStatus = "SimBrief: loading linked OFP from VelraTec database...";
            _simbriefStatusLabel.Text = _simbriefStatus;
            _loginStatusLabel.Text = "Loading selected flight and linked SimBrief...";

            try
            {
                var url = site + "/index.php/JetTrack/flightcontext";
                // The selection is read again after the map reset's await. If it is empty by then,
                // the else branch sends a payload without bid_id and flight_key, leaving the
                // choice of flight to the server.
                var selectedFlight = _flightCombo.SelectedItem as FlightOption;
                // The variable is typed as object because the two anonymous payload types differ,
                // so one variable can hold either before serialisation.
                object payload;
                if (selectedFlight != null)
                {
                    payload = new
                    {
                        pilot_id = _velratecPilotId,
                        session_key = _velratecSessionKey,
                        bid_id = selectedFlight.BidId,
                        flight_key = selectedFlight.FlightKey,
                        client_version = AppVersion,
                        build_channel = BuildChannel,
                        build_id = BuildId
                    };
                }
                else
                {
                    payload = new
                    {
                        pilot_id = _velratecPilotId,
                        session_key = _velratecSessionKey,
                        client_version = AppVersion,
                        build_channel = BuildChannel,
                        build_id = BuildId
                    };
                }
                var body = JsonSerializer.Serialize(payload);

                using var response = await Http.PostAsync(url,
                    new StringContent(body, Encoding.UTF8, "application/json"));

                var responseText = await response.Content.ReadAsStringAsync();
                // A reply that is not JSON sets a summary and status text without throwing. The
                // finally block still clears the loading flag.
                if (!TryParseJsonDocument(responseText, out var doc, out var parseError) || doc == null)
                {
                    _velratecFlightSummary = "Flight context returned non-JSON";
                    _loginStatusLabel.Text = "Flight context error: " + parseError;
                    _lastProviderMessage = "Server response sample: " + TrimForStatus(responseText, 180);
                    RenderCurrentStatus();
                    return;
                }

                using var responseDoc = doc;
                var root = doc.RootElement;
                var status = root.TryGetProperty("status", out var statusEl) ? statusEl.GetInt32() : 0;

                if (!response.IsSuccessStatusCode || status == 0)
                {
                    var msg = root.TryGetProperty("message", out var msgEl)
                        ? msgEl.GetString()
                        : "HTTP " + ((int)response.StatusCode);

                    _velratecFlightSummary = "Flight context failed: " + msg;
                    _loginStatusLabel.Text = _velratecFlightSummary;
                    RenderCurrentStatus();
                    return;
                }

                // Status 3 means the server could not pick a single flight. The context is cleared
                // and the combo is refilled with no preferred key so the pilot can choose.
                if (status == 3)
                {
                    ClearFlightContext();

                    if (root.TryGetProperty("bids", out var multiBidsEl) && multiBidsEl.ValueKind == JsonValueKind.Array)
                    {
                        PopulateFlightOptions(multiBidsEl, "");
                    }

                    _velratecFlightSummary = "Multiple booked flights - select the flight then press Fly This Flight";
                    _loginStatusLabel.Text = "Select booked flight";
                    RenderCurrentStatus();
                    return;
                }

                // Status 2 leaves the combo as it was but clears the context and shows the neutral
                // "no booked flights" panel.
                if (status == 2)
                {
                    ClearFlightContext();
                    _velratecFlightSummary = "No booked flights found";
                    _refreshBookedFlightsButton.Enabled = _velratecSessionKey.Length > 0;
                    _loginStatusLabel.Text = "No booked flights found. Add a flight on the site, then click Refresh Flights.";
                    SetFlightPanelNeutral("No booked flights found - click Refresh Flights after adding one on the site");
                    RenderCurrentStatus();
                    return;
                }

                // A reply of any other status must still contain a flight object. Otherwise the
                // context is cleared rather than left half-filled from a previous flight.
                if (!root.TryGetProperty("flight", out var flightEl) || flightEl.ValueKind != JsonValueKind.Object)
                {
                    ClearFlightContext();
                    _velratecFlightSummary = "No flight object returned";
                    _loginStatusLabel.Text = _velratecFlightSummary;
                    RenderCurrentStatus();
                    return;
                }

                // The bids array fills the combo only when it is empty, so an existing list and
                // its selection are not rebuilt by a context load.
                if (root.TryGetProperty("bids", out var bidsEl)
                    && bidsEl.ValueKind == JsonValueKind.Array
                    && _flightCombo.Items.Count == 0)
                {
                    PopulateFlightOptions(bidsEl, "");
                }

                _velratecFlightCode = GetJsonString(flightEl, "code");
                _velratecFlightNum  = GetJsonString(flightEl, "flightnum");
                _velratecDepIcao    = GetJsonString(flightEl, "depicao");
                _velratecArrIcao    = GetJsonString(flightEl, "arricao");
                _velratecDepName    = FirstNonEmpty(GetJsonString(flightEl, "depname"), GetJsonString(flightEl, "dep_name"), GetJsonString(flightEl, "departure_name"));
                _velratecArrName    = FirstNonEmpty(GetJsonString(flightEl, "arrname"), GetJsonString(flightEl, "arr_name"), GetJsonString(flightEl, "arrival_name"));
                // Each coordinate is looked up by several alternative key names, because the
                // flight object may use any of these spellings. Array.Empty is passed as the path
                // argument to FirstDouble.
                _velratecDepLat     = FirstDouble(flightEl, Array.Empty<string>(), "deplat", "dep_lat", "dep_latitude", "departure_lat", "departure_latitude", "origin_lat", "origin_latitude");
                _velratecDepLon     = FirstDouble(flightEl, Array.Empty<string>(), "deplng", "deplon", "dep_lng", "dep_lon", "dep_longitude", "departure_lng", "departure_lon", "departure_longitude", "origin_lng", "origin_lon", "origin_longitude");
                _velratecArrLat     = FirstDouble(flightEl, Array.Empty<string>(), "arrlat", "arr_lat", "arr_latitude", "arrival_lat", "arrival_latitude", "dest_lat", "destination_lat", "destination_latitude");
                _velratecArrLon     = FirstDouble(flightEl, Array.Empty<string>(), "arrlng", "arrlon", "arr_lng", "arr_lon", "arr_longitude", "arrival_lng", "arrival_lon", "arrival_longitude", "dest_lng", "dest_lon", "destination_lng", "destination_lon", "destination_longitude");
                // Each new context resets diversion state. The scheduled arrival starts equal to
                // the booked arrival.
                _velratecScheduledArrIcao = _velratecArrIcao;
                _velratecDiverted = false;
                _velratecDiversionDeclaredUtc = null;
                _velratecAircraftRegistration = GetJsonString(flightEl, "registration");
                var aircraftName = GetJsonString(flightEl, "aircraft_name");
                _velratecAircraftType = NormaliseAircraftType(GetJsonString(flightEl, "aircraft"), aircraftName, _velratecAircraftRegistration);
                // The aircraft label prefers the registration, then aircraft_name, then the
                // normalised type. For example, an empty registration with name "N" gives "N", and
                // both empty give the type.
                _velratecAircraft   = _velratecAircraftRegistration.Length > 0
                    ? _velratecAircraftRegistration
                    : (aircraftName.Length > 0 ? aircraftName : _velratecAircraftType);
                // Server values fill the aircraft type and registration boxes only when they are
                // blank, so entries the pilot typed are kept.
                if (_aircraftTypeCombo.Text.Trim().Length == 0 && _velratecAircraftType.Length > 0)
                {
                    _aircraftTypeCombo.Text = _velratecAircraftType;
                }
                if (_aircraftOverrideText.Text.Trim().Length == 0 && _velratecAircraftRegistration.Length > 0)
                {
                    _aircraftOverrideText.Text = _velratecAircraftRegistration;
                }
                _velratecRoute      = GetJsonString(flightEl, "route");
                SetRouteTextFromContext();

                if (root.TryGetProperty("simbrief", out var simbriefEl) && simbriefEl.ValueKind == JsonValueKind.Object)
                {
                    var available = GetJsonString(simbriefEl, "available");
                    // Availability is accepted as "true" in any letter case or as "1". Any other
                    // value, including a missing key, counts as no linked plan.
                    var isAvailable = string.Equals(available, "true", StringComparison.OrdinalIgnoreCase) || available == "1";

                    if (isAvailable)
                    {
                        _simbriefOrigin         = FirstNonEmpty(GetJsonString(simbriefEl, "origin"), GetJsonString(simbriefEl, "depicao"));
                        _simbriefDestination    = FirstNonEmpty(GetJsonString(simbriefEl, "destination"), GetJsonString(simbriefEl, "arricao"));
                        _simbriefFlightNumber   = FirstNonEmpty(GetJsonString(simbriefEl, "flight_number"), GetJsonString(simbriefEl, "flightnum"));
                        _simbriefAircraftType   = GetJsonString(simbriefEl, "aircraft_type");
                        _simbriefRoute          = FirstNonEmpty(GetJsonString(simbriefEl, "route"), GetJsonString(simbriefEl, "navlog_route"), GetJsonString(simbriefEl, "atc_route"), GetJsonString(simbriefEl, "full_route"));
                        _simbriefCruiseAltitudeFt = ExtractSimBriefCruiseAltitudeFt(simbriefEl);
                        PopulateFlightLevelBoxFromPlan();
                        _simbriefPlannedDistanceNm = FirstDouble(simbriefEl, new[] { "general", "route_distance" }, "planned_distance_nm", "route_distance", "distance");
                        // The plan counts as matching only when its origin and destination equal
                        // the booked airports, ignoring case. For example, an OFP for a different
                        // arrival airport than the booked flight does not match.
                        _simbriefMatchedSelectedFlight = string.Equals(_simbriefOrigin, _velratecDepIcao, StringComparison.OrdinalIgnoreCase) &&
                                                         string.Equals(_simbriefDestination, _velratecArrIcao, StringComparison.OrdinalIgnoreCase);

                        // Only a non-empty route from a matching plan replaces the booked route.
                        // The copy written to simbrief_route.txt in the recorder's session
                        // directory overwrites any earlier copy.
                        if (_simbriefRoute.Length > 0 && _simbriefMatchedSelectedFlight)
                        {
                            _velratecRoute = _simbriefRoute;
                            SetRouteTextFromContext();

                            var simbriefRoutePath = Path.Combine(_recorder.SessionDirectory, "simbrief_route.txt");
                            File.WriteAllText(simbriefRoutePath, _simbriefRoute, Encoding.UTF8);
                        }

                        // The raw simbrief object is saved even when the plan does not match the
                        // booked airports, so the linked OFP can be inspected later.
                        var ofp = GetJsonString(simbriefEl, "ofp_id");
                        var context = simbriefEl.GetRawText();
                        var simbriefContextPath = Path.Combine(_recorder.SessionDirectory, "simbrief_linked_context.json");
                        File.WriteAllText(simbriefContextPath, context, Encoding.UTF8);

                        _simbriefStatus = ofp.Length > 0
                            ? "SimBrief: linked OFP " + ofp
                            : "SimBrief: linked OFP loaded";

                        _simbriefStatusLabel.Text = FormatFullSimBriefRouteLine();
                    }
                    else
                    {
                        _simbriefStatus = "SimBrief: no linked OFP for selected flight";
                        _simbriefStatusLabel.Text = _simbriefStatus;
                    }
                }

                // The summary joins code and number without a space. For example, code "AB" with
                // number "123" gives "AB123". The route is appended only when one is known.
                var routeSummary = _velratecRoute.Length > 0 ? " Route: " + _velratecRoute : "";
                _velratecFlightSummary = $"{_velratecFlightCode}{_velratecFlightNum} {_velratecDepIcao} -> {_velratecArrIcao} Type: {_velratecAircraftType} Aircraft: {_velratecAircraft}{routeSummary}";
                _loginStatusLabel.Text = "Flight locked: " + _velratecFlightCode + _velratecFlightNum + " " + _velratecDepIcao + " -> " + _velratecArrIcao;
                SetFlightPanelLocked(_loginStatusLabel.Text);
                UpdateFlightSummaryCard(_velratecFlightCode + _velratecFlightNum, _lastSnapshot);
                // The map route is redrawn after every field above is set, so it draws the final
                // route, which is the SimBrief route when it matched.
                await RefreshMapRouteAsync();
                await SyncMapFlightOverlayAsync();
                StartSimulatorPollingAfterLogin();
                RenderCurrentStatus();
            }
            catch (Exception ex)
            {
                _velratecFlightSummary = "Flight context error: " + ex.Message;
                _loginStatusLabel.Text = _velratecFlightSummary;
                RenderCurrentStatus();
            }
            finally
            {
                // These rules depend only on the session and the selection, not on tracking state,
                // unlike RestoreBookedFlightRefreshControls. They run after success, early returns
                // and exceptions alike.
                _flightContextLoading = false;
                _refreshFlightButton.Visible = true;
                _refreshBookedFlightsButton.Visible = true;
                _refreshFlightButton.Enabled = _velratecSessionKey.Length > 0 && _flightCombo.SelectedItem is FlightOption;
                _refreshBookedFlightsButton.Enabled = _velratecSessionKey.Length > 0;
                _removeBidButton.Enabled = _velratecSessionKey.Length > 0 && _flightCombo.SelectedItem is FlightOption;
            }
        }

        /// <summary>
        /// Enables or disables the whole flight panel together. Some controls add their own
        /// conditions on top of the shared flag.
        /// </summary>
        private void SetFlightControlsEnabled(bool enabled)
        {
            _refreshFlightButton.Enabled = enabled;
            _refreshBookedFlightsButton.Enabled = enabled;
            _removeBidButton.Enabled = enabled && _flightCombo.SelectedItem is FlightOption;
            _flightCombo.Enabled = enabled && _flightCombo.Items.Count > 0;
            _aircraftTypeCombo.Enabled = enabled;
            _aircraftOverrideText.Enabled = enabled;
            _simbriefText.Enabled = enabled;
            _flightLevelText.Enabled = enabled;
            _routeOverrideText.Enabled = enabled;
            _simbriefSaveButton.Enabled = enabled;
            _simbriefButton.Enabled = enabled;
            // The SayIntentions button ignores the flag and follows only whether a sync is in
            // progress.
            _sayIntentionsButton.Enabled = !_sayIntentionsSyncInFlight;
            _pirepPreviewButton.Enabled = enabled;
            // After a PIREP is submitted or while it is submitting, the preview button stays
            // disabled and its text shows that state, whatever the flag.
            if (_pirepSubmitted || _pirepSubmitting)
            {
                _pirepPreviewButton.Enabled = false;
                _pirepPreviewButton.Text = _pirepSubmitted ? PirepSubmittedButtonText() : "Submitting...";
            }
            // Diverting needs tracking to have started, a flight number loaded, and no PIREP
            // submitted or being submitted.
            _divertButton.Enabled = enabled && _detector.IsTrackingStarted && _velratecFlightNum.Length > 0 && !_pirepSubmitted && !_pirepSubmitting;
            // The field lock state is applied last, after every enable flag above has been set.
            ApplyFlightFieldLockState();
        }
    }
}
