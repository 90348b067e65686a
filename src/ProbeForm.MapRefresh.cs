/*
 * Pushes the simulator aircraft position and the planned route into a WebView2 map page by running
 * JavaScript, and matches an uncertain PIREP submission against the server logbook. Both map
 * refreshers first check that the map is ready and then run InstallMapBridgeAsync, so the page has
 * a clearAircraft fallback before anything is cleared. Shared fields keep map state between calls:
 * _mapHasValidAircraft stops repeated clear scripts, the last sequence and timestamp throttle
 * aircraft updates, and _mapRouteKey stops a route from being redrawn when nothing changed. Script
 * failures are swallowed, so a page error never stops the caller.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using JetTrack.Models;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace JetTrack;

public sealed partial class ProbeForm : Form
{
    /// <summary>
    /// Defines window.clearAircraft only when the page lacks one and already has an aircraftMarker,
    /// so running it before every refresh does no harm; the fallback removes the marker from the
    /// map and nulls it.
    /// </summary>
    private async Task InstallMapBridgeAsync()
    {
        if (!_mapReady || _mapWebView?.CoreWebView2 == null) return;

        try
        {
            await _mapWebView.ExecuteScriptAsync(
                "\n(function(){\n" +
                "    window.jtClientBridgeChecked = true;\n" +
                "    if(!window.clearAircraft && window.aircraftMarker){\n" +
                "        window.clearAircraft = function(){ try{ if(window.aircraftMarker){ window.aircraftMarker.setMap(null); window.aircraftMarker=null; } }catch(e){} };\n" +
                "    }\n" +
                "})();");
        }
        catch { }
    }
    private async Task RefreshMapAircraftAsync(SimSnapshot? snapshot)
    {
        if (!_mapReady || _mapWebView?.CoreWebView2 == null) return;

        await InstallMapBridgeAsync();

        // Before tracking starts, the aircraft, flown path and track are cleared only once,
        // because _mapHasValidAircraft is then false and later calls just return.
        if (!_detector.IsTrackingStarted)
        {
            if (_mapHasValidAircraft)
            {
                try
                {
                    await _mapWebView.ExecuteScriptAsync("if(window.clearAircraft){clearAircraft();} if(window.clearFlownPath){clearFlownPath();} if(window.clearTrack){clearTrack();}");
                }
                catch { }
                // The flag is reset even if the clear script threw, so a failed clear is not
                // retried on the next refresh.
                _mapHasValidAircraft = false;
            }

            return;
        }

        // No sample yet after tracking starts counts as no usable position.
        if (snapshot == null || !IsUsableCoordinate(snapshot.LatitudeDeg, snapshot.LongitudeDeg))
        {
            if (_mapHasValidAircraft)
            {
                try
                {
                    await _mapWebView.ExecuteScriptAsync("if(window.clearAircraft){clearAircraft();} if(window.clearFlownPath){clearFlownPath();} if(window.clearTrack){clearTrack();}");
                }
                catch { }
                _mapHasValidAircraft = false;
            }

            return;
        }

        var now = DateTime.UtcNow;
        // A snapshot with the same sequence has already been drawn, so nothing is sent.
        if (snapshot.Sequence == _mapLastAircraftSequence)
            return;

        // Throttles updates to about one per 900 ms. A new snapshot 500 ms after the last update
        // is dropped, not queued, and the next refresh after 900 ms sends whatever snapshot is
        // current then.
        if ((now - _mapLastAircraftUtc).TotalMilliseconds < 900)
            return;

        // Sequence and time advance only after both checks pass, so dropped snapshots do not push
        // the throttle window forward.
        _mapLastAircraftSequence = snapshot.Sequence;
        _mapLastAircraftUtc = now;

        var callsign = FirstNonEmpty(_velratecFlightCode + _velratecFlightNum, "JetTrack");
        var lat = snapshot.LatitudeDeg;
        var lon = snapshot.LongitudeDeg;
        var heading = snapshot.HeadingMagDeg;

        // Invariant culture keeps decimals such as 51.5 from becoming 51,5, which would split the
        // JavaScript arguments. Doubled braces are format escapes. After placing the marker, the
        // script centres its map on the marker position.
        var js = string.Format(
            CultureInfo.InvariantCulture,
            "if(window.setAircraft){{setAircraft({0},{1},{2},'{3}');}}" +
            "try{{if(window.aircraftMarker&&window.aircraftMarker.getMap){{var m=window.aircraftMarker.getMap();var p=window.aircraftMarker.getPosition();if(m&&p&&m.setCenter){{m.setCenter(p);}}}}}}catch(e){{}}",
            lat,
            lon,
            heading,
            JsString(callsign));

        try
        {
            await _mapWebView.ExecuteScriptAsync(js);
            // Set only after the script succeeds, so later clears are sent only when the map may
            // show an aircraft.
            _mapHasValidAircraft = true;
        }
        catch { }
    }
    private async Task RefreshMapRouteAsync()
    {
        if (!_mapReady || _mapWebView?.CoreWebView2 == null) return;

        // A pending reset for a new flight runs before any route is drawn.
        if (_mapResetPending)
        {
            await ResetMapForNewFlightAsync();
        }

        await InstallMapBridgeAsync();

        if (_velratecFlightNum.Length == 0 ||
            _velratecDepIcao.Length == 0 ||
            _velratecArrIcao.Length == 0)
        {
            // Emptying the key makes the next complete route count as changed, so it is drawn
            // again.
            if (_mapRouteKey.Length > 0)
            {
                _mapRouteKey = "";
                try { await _mapWebView.ExecuteScriptAsync("if(window.clearRoute){clearRoute();}"); }
                catch { }
            }

            return;
        }

        var callsign = (_velratecFlightCode + _velratecFlightNum).Trim();
        var dep = _velratecDepIcao.Trim().ToUpperInvariant();
        var arr = _velratecArrIcao.Trim().ToUpperInvariant();
        // Missing coordinates default to 0.0 and are then checked by IsUsableCoordinate together
        // with the other coordinate of the pair.
        var depLat = _velratecDepLat ?? 0.0;
        var depLon = _velratecDepLon ?? 0.0;
        var arrLat = _velratecArrLat ?? 0.0;
        var arrLon = _velratecArrLon ?? 0.0;

        if (!IsUsableCoordinate(depLat, depLon) || !IsUsableCoordinate(arrLat, arrLon))
        {
            _lastProviderMessage = "Map route waiting for usable DEP/ARR coordinates: " + dep + " -> " + arr;

            if (_mapRouteKey.Length > 0)
            {
                _mapRouteKey = "";
                try { await _mapWebView.ExecuteScriptAsync("if(window.clearRoute){clearRoute();}"); }
                catch { }
            }

            return;
        }

        // Coordinates are rounded to six decimals in the key, so moves smaller than half a
        // millionth of a degree do not trigger a redraw.
        var key = string.Format(
            CultureInfo.InvariantCulture,
            "{0}|{1}|{2}|{3:0.000000}|{4:0.000000}|{5:0.000000}|{6:0.000000}",
            callsign,
            dep,
            arr,
            depLat,
            depLon,
            arrLat,
            arrLon);

        if (string.Equals(key, _mapRouteKey, StringComparison.Ordinal))
            return;

        _mapRouteKey = key;

        // Along with drawing the route, the script hides the jettrack-phase element if the page
        // has one.
        var js = string.Format(
            CultureInfo.InvariantCulture,
            "if(window.setRoute){{setRoute({0},{1},{2},{3},'{4}','{5}');}} var jt=document.getElementById('jettrack-phase'); if(jt){{jt.style.display='none';}}",
            depLat,
            depLon,
            arrLat,
            arrLon,
            JsString(dep),
            JsString(arr));

        try
        {
            await _mapWebView.ExecuteScriptAsync(js);
        }
        catch { }
    }
    /// <summary>
    /// Every logbook record with a matching flight number, departure and arrival starts at 100
    /// points. It gains 40 if the landing rate is within 1 fpm, 30 if the flight time is within 90
    /// s, 20 if it was submitted after the cutoff, and 5 if it is marked submitted. A match needs
    /// 120 points, so 100 + 5 = 105 fails, while 100 + 20 = 120 passes.
    /// </summary>
    private async Task<(bool Found, int PirepId, string Message, string ScoringText)> FindVelraTecPirepOutcomeAfterUncertainSubmitAsync()
{
    try
    {
        var log = await FetchServerLogbookRecordsAsync();
        var session = LoadCurrentSessionSummary();
        var rawSamples = LoadPirepRawSamples();
        var flightNumber = NormaliseComparableFlightNumber((_velratecFlightCode + _velratecFlightNum).Trim());
        var departure = (_velratecDepIcao ?? string.Empty).Trim().ToUpperInvariant();
        var arrival = (_velratecArrIcao ?? string.Empty).Trim().ToUpperInvariant();

        var expectedDuration = TryParseFlightTimeSeconds(BuildPirepFlightTime(session));
        var expectedLanding = EffectivePirepLandingRateFpm(session, rawSamples);
        // Rounding is away from zero, so an expected landing rate of -152.5 becomes -153 before
        // the ±1 comparison.
        var expectedLandingInt = expectedLanding.HasValue
            ? Convert.ToInt32(Math.Round(expectedLanding.Value, 0, MidpointRounding.AwayFromZero))
            : (int?)null;

        // The cutoff uses the session start, then the tracking start, then six hours ago, and
        // subtracts 15 minutes in every case as slack.
        var cutoffUtc = (session?.StartedUtc ?? _activeTrackingStartedUtc ?? DateTime.UtcNow.AddHours(-6)).AddMinutes(-15);

        LocalLogbookRecord? best = null;
        var bestScore = 0;

        foreach (var rec in log)
        {
            // Records without a server PIREP id cannot be reported as filed, so they are skipped.
            if (rec.PirepId <= 0) continue;
            if (!string.Equals(NormaliseComparableFlightNumber(rec.FlightNumber), flightNumber, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals((rec.Departure ?? string.Empty).Trim().ToUpperInvariant(), departure, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals((rec.Arrival ?? string.Empty).Trim().ToUpperInvariant(), arrival, StringComparison.OrdinalIgnoreCase)) continue;

            var score = 100;

            if (expectedLandingInt.HasValue && rec.LandingRateFpm.HasValue)
            {
                var recLanding = Convert.ToInt32(Math.Round(rec.LandingRateFpm.Value, 0, MidpointRounding.AwayFromZero));
                if (Math.Abs(recLanding - expectedLandingInt.Value) <= 1)
                    score += 40;
            }

            var recDuration = TryParseFlightTimeSeconds(rec.FlightTime);
            if (expectedDuration.HasValue && recDuration.HasValue && Math.Abs(recDuration.Value - expectedDuration.Value) <= 90)
                score += 30;

            if (rec.SubmittedUtc.HasValue && rec.SubmittedUtc.Value >= cutoffUtc)
                score += 20;

            if (rec.Submitted)
                score += 5;

            // The strict comparison keeps the earliest record among records with the same top
            // score.
            if (score > bestScore)
            {
                best = rec;
                bestScore = score;
            }
        }

        if (best != null && bestScore >= 120)
        {
            return (
                true,
                best.PirepId,
                "PIREP verified on VelraTec after uncertain submit response; clearing local session as filed",
                FirstNonEmpty(best.ServerScoringText, best.ReviewStatus)
            );
        }
    }
    catch { }

    // Any exception during the lookup also ends here as not found.
    return (false, 0, string.Empty, string.Empty);
}

    /// <summary>
    /// Icon kinds with fixed integer values from 0 to 8.
    /// </summary>
    private enum DashboardIconKind
    {
        Mode = 0,
        Tracking = 1,
        Flight = 2,
        Aircraft = 3,
        LiveData = 4,
        Weather = 5,
        Acars = 6,
        SimBrief = 7,
        Notes = 8,
    }
}
