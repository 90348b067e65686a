using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JetTrack;

// The map page and the booked flight it shows: map start, the selected flight's context, the
// route precedence and the overlay's Clear.
public sealed partial class ProbeForm
{
    private async Task InitializeMapAsync(WebView2 web)
    {
        try
        {
            // The user data folder is placed under LocalApplicationData because
            // WebView2 needs a writable folder for its profile.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetTrack", "WebView2");
            Directory.CreateDirectory(root);
            var env = await CoreWebView2Environment.CreateAsync(null, root);
            await web.EnsureCoreWebView2Async(env);
            // Context menus and browser accelerator keys are turned off, so the page
            // cannot be reloaded or inspected with browser shortcuts.
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            web.CoreWebView2.WebMessageReceived += WebMessageReceived;
            // The map is pushed again after each navigation completes, so state is
            // resent whenever the page reloads.
            web.CoreWebView2.NavigationCompleted += (_, _) => PrepareMapPage(web);
            web.CoreWebView2.Navigate(GetVelraTecBaseUrl() + "/action.php/JetTrack/map");
        }
        catch (Exception ex)
        {
            var mapHost = web.Parent;
            mapHost.Controls.Clear();
            mapHost.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                ForeColor = StatusWarn,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "VelraTec map unavailable\r\n" + ex.GetType().Name
            });
        }
    }

    /// <summary>
    /// Drops the loaded flight: the fields the flight load and SimBrief fill, and the pilot's
    /// route and level for it. The booked-flight list and its selection are left to the caller.
    /// </summary>
    private void ClearFlightContext()
    {
        _velratecFlightCode = "";
        _velratecFlightNum = "";
        _velratecDepIcao = "";
        _velratecArrIcao = "";
        _velratecDepName = "";
        _velratecArrName = "";
        _velratecDepLat = null;
        _velratecDepLon = null;
        _velratecArrLat = null;
        _velratecArrLon = null;
        _velratecScheduledArrIcao = "";
        _velratecDiverted = false;
        _velratecDiversionDeclaredUtc = null;
        _velratecAircraft = "";
        _velratecAircraftType = "";
        _velratecAircraftRegistration = "";
        _velratecRoute = "";
        _velratecFlightSummary = "No flight context loaded";
        _aircraftTypeCombo.Text = "";
        _aircraftOverrideText.Text = "";

        _simbriefOrigin = "";
        _simbriefDestination = "";
        _simbriefFlightNumber = "";
        _simbriefAircraftType = "";
        _simbriefRoute = "";
        _simbriefCruiseAltitudeFt = null;
        _simbriefPlannedDistanceNm = null;
        _simbriefPlannedTripFuelKg = null;
        _simbriefPlannedBlockFuelKg = null;
        _simbriefMatchedSelectedFlight = false;
        _simbriefStatus = "SimBrief: not fetched";
        _simbriefStatusLabel.Text = "SimBrief waiting";

        // A manual route or level belongs to the flight it was typed for. While the session is
        // locked the locked values still count, whatever is cleared here.
        _manualRouteOverride = "";
        _manualCruiseAltitudeFt = null;
        _routeOverrideText.Text = "";
        _flightLevelText.Text = "";
    }

    /// <summary>
    /// The site's "aircraft" field, upper case, is the type. When it is empty or only repeats the
    /// registration, the aircraft name stands in.
    /// </summary>
    private static string NormaliseAircraftType(string aircraft, string aircraftName, string registration)
    {
        var type = (aircraft ?? "").Trim().ToUpperInvariant();
        if (type.Length > 0 && !string.Equals(type, (registration ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return type;
        }

        return (aircraftName ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Called after the flight's route is set from the site or a matching SimBrief plan. The route
    /// box follows it until the pilot types a manual route, and is frozen after Start Tracking.
    /// </summary>
    private void SetRouteTextFromContext()
    {
        _velratecRoute = NormaliseRouteText(_velratecRoute);
        if (IsSessionRouteFlightLevelLocked())
        {
            return;
        }

        if (_manualRouteOverride.Length == 0)
        {
            _routeOverrideText.Text = _velratecRoute;
        }
    }

    /// <summary>
    /// Same precedence as the route label: the session lock, then a non-blank manual route, then
    /// the SimBrief route when the plan matches the booked airports, then the site's route.
    /// </summary>
    private string EffectiveRoute()
    {
        if (_sessionRouteFlightLevelLocked)
        {
            // Once tracking has started only the route captured at lock time counts.
            return _lockedSessionRoute ?? "";
        }

        if (_manualRouteOverride.Trim().Length > 0)
        {
            return _manualRouteOverride.Trim();
        }

        if (_simbriefMatchedSelectedFlight && _simbriefRoute.Trim().Length > 0)
        {
            return _simbriefRoute.Trim();
        }

        return (_velratecRoute ?? "").Trim();
    }

    private void ApplyManualRouteOverride()
    {
        if (_routeOverrideText is null)
        {
            return;
        }

        // The route is frozen for the whole session after Start Tracking.
        if (_sessionRouteFlightLevelLocked)
        {
            return;
        }

        // Upper case, one space between tokens, at most 500 characters. The text is written back
        // only if it changed.
        var text = NormaliseRouteText(_routeOverrideText.Text);
        if (_routeOverrideText.Text != text)
        {
            _routeOverrideText.Text = text;
        }

        // An empty box clears the manual route, so the SimBrief or site route counts again.
        _manualRouteOverride = text;

        if (_simbriefStatusLabel is not null)
        {
            _simbriefStatusLabel.Text = FormatFullSimBriefRouteLine();
        }

        RenderCurrentStatus();
    }

    /// <summary>
    /// The overlay's Clear. A selected booking is offered for removal on the site (asked first);
    /// whether or not it is removed, the flight is dropped here.
    /// </summary>
    private async Task HandleClearFlightRequestAsync(string source)
    {
        // A tracked flight, live or sealed and not yet filed, belongs to the recorded session: it
        // stays loaded, as flight selection and bid removal stay locked, until the PIREP is filed.
        if (_detector.IsTrackingStarted || _trackingStoppedAndSealed)
        {
            _loginStatusLabel.Text = "Tracked flight stays loaded until its PIREP is filed";
            await SyncMapFlightOverlayAsync();
            RenderCurrentStatus();
            return;
        }

        _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss") + " Flight clear requested from " + source;

        if (_flightCombo.SelectedItem is FlightOption selected && _velratecSessionKey.Length > 0)
        {
            await RemoveSelectedBidAsync();

            // A removal rebuilds the list without the old entry; RemoveSelectedBidAsync has then
            // cleared the context already, and a single remaining bid is selected and loading.
            if (!_flightOptions.Contains(selected))
            {
                if (_flightCombo.SelectedItem is not FlightOption)
                {
                    await ResetMapForNewFlightAsync();
                }

                await SyncMapFlightOverlayAsync();
                RestoreBookedFlightRefreshControls();
                RenderCurrentStatus();
                return;
            }

            // Declined or failed: the booking stays on the site, the flight is still dropped.
            ClearFlightContext();
            _flightCombo.SelectedIndex = -1;
            _loginStatusLabel.Text = "Flight cleared - booking kept on VelraTec";
        }
        else
        {
            ClearFlightContext();
            _flightCombo.SelectedIndex = -1;
            _loginStatusLabel.Text = "Flight cleared";
        }

        await ResetMapForNewFlightAsync();
        await SyncMapFlightOverlayAsync();
        RestoreBookedFlightRefreshControls();
        RenderCurrentStatus();
    }
}
