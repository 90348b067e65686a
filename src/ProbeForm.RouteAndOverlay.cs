/*
 * Formats route, cruise flight level, elapsed time and ETA text for the form, and drives the
 * flight-selection overlay on the WebView2 map page by running JavaScript built from serialized
 * state. Cruise altitude resolves in one order everywhere: the value locked for the session once
 * tracking starts, else the pilot's manual entry, else the SimBrief plan, and that result feeds
 * the status line, the overlay input and the detector's planned cruise altitude. Overlay scripts
 * run only when the map web view and its CoreWebView2 exist and _mapReady is set; otherwise resets
 * just set _mapResetPending. The page reports edits back through prefixed web messages for select,
 * route, flight level and clear, with route and level text URI-encoded. Status-panel rendering and
 * JSON helpers that pull a cruise altitude from a SimBrief plan also live here.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using JetTrack.Models;
using JetTrack.Detection;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace JetTrack
{
    public sealed partial class ProbeForm : Form
    {
        /// <summary>
        /// Uppercases with the invariant culture, turns CR, LF and asterisks into spaces, collapses
        /// space runs, trims and caps the length at 500. Example: "egll *dvr\r\nl9  lfpg" becomes
        /// "EGLL DVR L9 LFPG". Null becomes "". Tabs are not turned into spaces.
        /// </summary>
        private static string NormaliseRouteText(string route)
        {
            route = (route ?? "").ToUpperInvariant()
                .Replace("\r", " ").Replace("\n", " ").Replace("*", " ");
            // Repeats because a single Replace pass only halves a run of spaces; four spaces
            // become two on the first pass and one on the second.
            while (route.Contains("  ", StringComparison.Ordinal))
            {
                route = route.Replace("  ", " ");
            }

            route = route.Trim();
            // The cut happens after the first trim, and the second Trim drops a space the cut may
            // leave at the end, so the result can be shorter than 500.
            if (route.Length > 500)
            {
                route = route.Substring(0, 500).Trim();
            }

            return route;
        }

        /// <summary>
        /// Builds "source | FL level | route", e.g. "Manual route | FL 350 | EGLL DVR L9 LFPG". The
        /// label's precedence is a locked session first, then a non-blank manual override, then
        /// SimBrief. With no route, the SimBrief status text is returned as it is.
        /// </summary>
        private string FormatFullSimBriefRouteLine()
        {
            var effectiveRoute = EffectiveRoute();
            if (string.IsNullOrWhiteSpace(effectiveRoute))
            {
                return _simbriefStatus;
            }

            var source = _sessionRouteFlightLevelLocked
                ? "Session route"
                : (_manualRouteOverride.Trim().Length > 0
                    ? "Manual route"
                    : "SimBrief route");

            string fl = FormatSimBriefFlightLevel();

            return source + " | FL " + fl + " | " + effectiveRoute;
        }

/// <summary>
/// Keeps only digit characters and at most the first three, so "FL 350" gives "350" and "36000"
/// gives "360". char.IsDigit accepts any Unicode decimal digit, not only ASCII.
/// </summary>
private static string NormaliseFlightLevelInputText(string value)
        {
            return new string((value ?? string.Empty).Where(char.IsDigit).Take(3).ToArray());
        }

        /// <summary>
        /// Converts feet to hundreds, rounds, and pads to three digits: 35000 gives "350" and 8000
        /// gives "080". Math.Round rounds halves to even, so 34950 gives "350" and 35050 also gives
        /// "350". A missing or non-positive altitude gives "pending".
        /// </summary>
        private string FormatSimBriefFlightLevel()
        {
            var effectiveCruise = EffectiveCruiseAltitudeFt();
            if (!effectiveCruise.HasValue || effectiveCruise.Value <= 0)
            {
                return "pending";
            }

            var fl = (int)Math.Round(effectiveCruise.Value / 100.0);
            return fl.ToString("000");
        }

/// <summary>
/// Uses the same arithmetic as FormatSimBriefFlightLevel but returns "" when no altitude is known,
/// so the overlay input shows blank rather than "pending".
/// </summary>
private string FormatFlightLevelInputText()
        {
            var effectiveCruise = EffectiveCruiseAltitudeFt();
            if (!effectiveCruise.HasValue || effectiveCruise.Value <= 0)
            {
                return "";
            }

            var fl = (int)Math.Round(effectiveCruise.Value / 100.0);
            return fl.ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A positive manual altitude beats the SimBrief one. Zero or negative values count as
        /// absent, and null means neither source has a value.
        /// </summary>
        private int? UnlockedEffectiveCruiseAltitudeFt()
        {
            if (_manualCruiseAltitudeFt.HasValue && _manualCruiseAltitudeFt.Value > 0)
            {
                return _manualCruiseAltitudeFt.Value;
            }

            if (_simbriefCruiseAltitudeFt.HasValue && _simbriefCruiseAltitudeFt.Value > 0)
            {
                return _simbriefCruiseAltitudeFt.Value;
            }

            return null;
        }

        /// <summary>
        /// Once the session is locked, this returns the locked value even when it is null, with no
        /// fallback to the manual or SimBrief values.
        /// </summary>
        private int? EffectiveCruiseAltitudeFt()
        {
            if (_sessionRouteFlightLevelLocked)
            {
                return _lockedSessionCruiseAltitudeFt;
            }

            return UnlockedEffectiveCruiseAltitudeFt();
        }

        /// <summary>
        /// Fills the flight-level box from the SimBrief plan only when the box is empty, the
        /// session is not locked and the plan has a positive altitude, so text the pilot typed is
        /// never overwritten.
        /// </summary>
        private void PopulateFlightLevelBoxFromPlan()
        {
            if (_flightLevelText is null)
            {
                return;
            }

            // Do not repopulate/change the cruise altitude after Start Tracking.
            if (IsSessionRouteFlightLevelLocked())
            {
                return;
            }

            if (_flightLevelText.Text.Trim().Length > 0)
            {
                return;
            }

            if (!_simbriefCruiseAltitudeFt.HasValue || _simbriefCruiseAltitudeFt.Value <= 0)
            {
                return;
            }

            var fl = (int)Math.Round(_simbriefCruiseAltitudeFt.Value / 100.0);
            _flightLevelText.Text = fl.ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the box, strips it to at most three digits and turns it into the manual override.
        /// An empty box clears the override, so the SimBrief altitude takes effect again.
        /// </summary>
        private void ApplyManualFlightLevelOverride()
        {
            if (_flightLevelText is null)
            {
                return;
            }

            // After Start Tracking, cruise altitude is frozen for the full session.
            if (_sessionRouteFlightLevelLocked)
            {
                return;
            }

            var text = NormaliseFlightLevelInputText(_flightLevelText.Text);
            // The text is written back only when sanitising changed it, so an unchanged box is not
            // reassigned.
            if (_flightLevelText.Text != text)
            {
                _flightLevelText.Text = text;
            }

            if (text.Length == 0)
            {
                _manualCruiseAltitudeFt = null;
            }
            else
            {
                _manualCruiseAltitudeFt = ParseAltitudeToFeet(text);
            }

            // The detector gets the resolved value rather than the raw manual one, so clearing the
            // box hands the detector the SimBrief altitude.
            _detector.PlannedCruiseAltitudeFt = EffectiveCruiseAltitudeFt();
            if (_simbriefStatusLabel is not null)
            {
                _simbriefStatusLabel.Text = FormatFullSimBriefRouteLine();
            }

            RenderCurrentStatus();
        }

/// <summary>
/// Splits the route on spaces, tabs and line breaks. Three tokens or fewer are shown in full;
/// longer routes show the first and last token, so "EGLL DVR L9 LFPG" gives "EGLL … LFPG".
/// </summary>
private string FormatShortSimBriefRoute()
        {
            var effectiveRoute = EffectiveRoute();
            if (string.IsNullOrWhiteSpace(effectiveRoute))
            {
                return "pending";
            }

            var parts = effectiveRoute
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.Length > 0)
                .ToArray();

            if (parts.Length == 0)
            {
                return "linked";
            }

            if (parts.Length <= 3)
            {
                return string.Join(" ", parts);
            }

            return parts[0] + " … " + parts[parts.Length - 1];
        }

/// <summary>
/// Joins elapsed time and ETA, e.g. "01:25 · ETA 14:40". Without an ETA it shows "01:25 · ETA -",
/// and with neither part it shows "-".
/// </summary>
private string BuildTimerEtaDisplayText(SimSnapshot snapshot)
        {
            string elapsed = BuildElapsedFlightTimeText(snapshot);
            string eta = BuildEtaClockText(snapshot);

            if (elapsed.Length > 0 && eta.Length > 0)
            {
                return elapsed + " · ETA " + eta;
            }

            if (elapsed.Length > 0)
            {
                return elapsed + " · ETA -";
            }

            return eta.Length > 0 ? "ETA " + eta : "-";
        }

        /// <summary>
        /// Returns HH:mm of tracked time. Before tracking starts and while nothing is sealed, it
        /// shows "00:00".
        /// </summary>
        private string BuildElapsedFlightTimeText(SimSnapshot snapshot)
        {
            if (!_detector.IsTrackingStarted && !_trackingStoppedAndSealed)
            {
                return "00:00";
            }

            // The in-memory start time is preferred. Otherwise the saved session summary is asked
            // for its tracking start, then its taxi start, then its overall start.
            DateTime? trackingStartedUtc = _activeTrackingStartedUtc;

            if (!trackingStartedUtc.HasValue)
            {
                try
                {
                    var summary = LoadCurrentSessionSummary();
                    trackingStartedUtc = summary?.TrackingStartedUtc ?? summary?.TaxiStartedUtc ?? summary?.StartedUtc;
                }
                catch
                {
                    trackingStartedUtc = null;
                }
            }

            if (!trackingStartedUtc.HasValue)
            {
                return "00:00";
            }

            // After the session is sealed, the end point is the snapshot's UTC time, or the
            // current time when there is no snapshot; while tracking, it is always the current
            // time.
            var endUtc = _trackingStoppedAndSealed ? (snapshot?.Utc ?? DateTime.UtcNow) : DateTime.UtcNow;
            var elapsed = endUtc - trackingStartedUtc.Value;

            // Negative spans, such as a start time in the future, are clamped to zero.
            if (elapsed.TotalSeconds < 0)
            {
                elapsed = TimeSpan.Zero;
            }

            // Anything over 99 hours shows as 99:59, so the hours field stays two digits.
            if (elapsed.TotalHours > 99)
            {
                elapsed = TimeSpan.FromHours(99) + TimeSpan.FromMinutes(59);
            }

            // Hours are total hours and seconds are dropped: 1 h 25 min 40 s shows as "01:25".
            return ((int)elapsed.TotalHours).ToString("00", CultureInfo.InvariantCulture) +
                ":" +
                elapsed.Minutes.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Treats the live ETA text as time remaining, such as "1:25", and turns it into a local
        /// clock time. At 13:15 local time, "1:25" gives "14:40".
        /// </summary>
        private string BuildEtaClockText(SimSnapshot snapshot)
        {
            string etaInput = _liveEtaText;

            // A blank, "-" or "00:00" value counts as having no ETA. An estimate is then worked
            // out from the snapshot and the live distance text with its " NM" suffix removed.
            if (string.IsNullOrWhiteSpace(etaInput) || etaInput == "-" || etaInput == "00:00")
            {
                if (snapshot is not null)
                {
                    etaInput = EstimateEtaFromSnapshot(
                        snapshot,
                        _liveDistanceText.Replace(" NM", ""));
                }
            }

            // An estimate that is still empty or zero leaves the ETA out, so
            // BuildTimerEtaDisplayText shows "ETA -".
            if (string.IsNullOrWhiteSpace(etaInput) || etaInput == "-" || etaInput == "00:00")
            {
                return "";
            }

            // A dot is read as a separator, so "1.25" means 1 h 25 min and not 1.25 hours. Any
            // part after the minutes, such as seconds, is ignored.
            var parts = etaInput.Trim().Replace('.', ':').Split(':');
            if (parts.Length < 2)
            {
                return etaInput.Trim();
            }

            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hours))
            {
                return etaInput.Trim();
            }

            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes))
            {
                return etaInput.Trim();
            }

            // Text that does not parse as hours and minutes from 0 to 59 is shown as it is instead
            // of being turned into a clock time.
            if (hours < 0 || minutes < 0 || minutes > 59)
            {
                return etaInput.Trim();
            }

            var clock = DateTime.Now.AddMinutes((hours * 60) + minutes);
            return clock.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows the seconds until the next live update, rounded up and never below zero, so 4.2 s
        /// shows "5s" and a time already past shows "0s". It shows "n/a" before tracking starts or
        /// when no update is scheduled.
        /// </summary>
        private string NextLiveText()
        {
            if (!_detector.IsTrackingStarted || _nextLiveUpdateUtc == DateTime.MinValue)
            {
                return "n/a";
            }

            var seconds = (int)Math.Ceiling((_nextLiveUpdateUtc - DateTime.UtcNow).TotalSeconds);
            return Math.Max(0, seconds) + "s";
        }


        /// <summary>
        /// Returns the code uppercased and unchanged in length. A blank code gives "pending".
        /// </summary>
        private static string ShortAirportCode(string icao)
        {
            if (string.IsNullOrWhiteSpace(icao))
            {
                return "pending";
            }

            return icao.ToUpperInvariant();
        }

        /// <summary>
        /// Trims the text first. Longer text is cut to max-1 characters with trailing spaces
        /// removed, and an ellipsis is added, so the result fits in max characters. With max 48, a
        /// 60-character text becomes 47 characters plus "…".
        /// </summary>
        private static string TrimForUi(string text, int max)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length <= max) return text;
            return text.Substring(0, max - 1).TrimEnd() + "…";
        }

        private void SetMainStatusText(string text)
        {
            // Assigns only when the text differs, so repeated renders with the same text leave the
            // label untouched.
            if (_mainStatusLabel.Text == text) return;
            _mainStatusLabel.Text = text;
        }

        /// <summary>
        /// Works in three stages: without a session key it prompts for login; without a flight
        /// number it asks for a flight; otherwise it shows the last status headline with the
        /// provider's message or a waiting note.
        /// </summary>
        private void RenderWaitingStatus()
        {
            UpdateSimulatorIndicator();
            UpdatePhaseStatus();
            if (_velratecSessionKey.Length == 0)
            {
                SetFlightPanelNeutral("Login required");
                UpdateTrackingStrip();
                // Only this branch calls UpdateStatusCards directly. The other branches reach it
                // through BuildStatusPanel.
                UpdateStatusCards(null, "Login required");
                SetMainStatusText("Jet Track v2.81 · Login required\r\n\r\nEnter VelraTec pilot credentials and press Login.\r\nAfter login, select a booked flight if more than one flight is active.\r\n");
                return;
            }

            if (_velratecFlightNum.Length == 0)
            {
                SetFlightPanelNeutral("No flight selected");
                UpdateTrackingStrip();
                SetMainStatusText(BuildStatusPanel(null,
                    "SELECT FLIGHT",
                    "Select or refresh booked flights before simulator data is displayed."));
                return;
            }

            UpdateFlightPanelFromPhase();
            UpdateTrackingStrip();

            // Waiting for first SimConnect sample still belongs in the Status area.
            var note = _lastProviderMessage.Length > 0
                ? _lastProviderMessage
                : "Connected to SimConnect, waiting for first aircraft sample.";

            SetMainStatusText(BuildStatusPanel(null, _lastStatus, note));
        }

        /// <summary>
        /// Without a login or a selected flight, drawing falls back to the waiting view, so
        /// simulator data is not shown before a flight is chosen.
        /// </summary>
        private void RenderSnapshot(SimSnapshot snapshot)
        {
            UpdateSimulatorIndicator();
            UpdatePhaseStatus();
            if (_velratecSessionKey.Length == 0 || _velratecFlightNum.Length == 0)
            {
                RenderWaitingStatus();
                return;
            }

            UpdateFlightPanelFromPhase();
            UpdateTrackingStrip();

            // Keep the large status readout short. Disarmed detail
            // lives in the HUD/phase panel above, so avoid duplicate long diagnostic
            // text in the main Status area.
            _lastStatus = _detector.IsTrackingStarted ? "Tracking active" : "Armed - monitoring pre-flight";
            UpdateHudGaugeValues(snapshot);

            var note = "";

            SetMainStatusText(BuildStatusPanel(snapshot, _lastStatus, note));

            // The map update comes last, after the form's own labels are refreshed from the same
            // snapshot.
            RefreshMapAircraftAsync(snapshot);
        }

        /// <summary>
        /// Collapses the overlay card and sets the toggle text to "+ Show", the same label
        /// SyncMapFlightOverlayAsync derives from the card-collapsed class. It does nothing until
        /// the map is ready.
        /// </summary>
        private async Task CollapseMapFlightCardAsync()
        {
            var web = _mapWebView;
            if (web is null || !_mapReady || web.CoreWebView2 is null)
            {
                return;
            }

            try
            {
                await web.ExecuteScriptAsync(@"(function(){
 var o=document.getElementById('velratec-flight-overlay');
 var b=document.getElementById('jt-card-toggle');
 if(o){o.classList.add('card-collapsed');}
 if(b){b.textContent='+ Show';}
})();");
            }
            catch
            {
                // Overlay only; never affects phase detection.
            }
        }

        /// <summary>
        /// Escapes text for a single-quoted JavaScript literal. Backslashes are doubled first so
        /// that the backslashes added for quotes are not doubled again. Line breaks become spaces
        /// because a raw newline ends such a literal. Example: O'Hare becomes O\'Hare. Double
        /// quotes are left as they are.
        /// </summary>
        private static string JsString(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\r", " ")
                .Replace("\n", " ");
        }

        /// <summary>
        /// Undoes the encodeURIComponent the overlay applies to route and flight-level text before
        /// posting it. If unescaping throws, the raw value is returned.
        /// </summary>
        private static string DecodeWebMessageValue(string value)
        {
            try
            {
                return Uri.UnescapeDataString(value ?? string.Empty);
            }
            catch
            {
                return value ?? string.Empty;
            }
        }

        /// <summary>
        /// Unlike TrimForUi, this does not trim before adding the ellipsis, and a limit of zero or
        /// less gives "". With a limit of 18, a 25-character value becomes 17 characters plus "…".
        /// </summary>
        private static string CompactOverlayText(string value, int maxLen)
        {
            var text = (value ?? "").Trim();
            if (maxLen <= 0)
            {
                return "";
            }

            if (text.Length <= maxLen)
            {
                return text;
            }

            return text.Substring(0, Math.Max(0, maxLen - 1)) + "…";
        }

        /// <summary>
        /// Pushes the flight list, airports, route, flight level and button states into the page in
        /// one script call. The state goes in as a JSON argument, so the page is rebuilt from C#
        /// state on each call.
        /// </summary>
        private async Task SyncMapFlightOverlayAsync()
        {
            var web = _mapWebView;
            if (web is null || !_mapReady || web.CoreWebView2 is null)
            {
                return;
            }

            try
            {
                var options = new List<object>();
                // The list position serves as the option value the page posts back on change, so
                // the message handler must read it against the same _flightOptions order.
                for (int i = 0; i < _flightOptions.Count; i++)
                {
                    var opt = _flightOptions[i];
                    options.Add(new
                    {
                        index = i,
                        text = opt.ToString(),
                        dep = opt.DepIcao,
                        arr = opt.ArrIcao,
                        route = opt.DepIcao.Length > 0 && opt.ArrIcao.Length > 0 ? opt.DepIcao + " -> " + opt.ArrIcao : "----"
                    });
                }

                var selected = _flightCombo.SelectedItem as FlightOption;
                // Stored departure and arrival codes win; the combo selection fills in only when
                // they are blank.
                var dep = FirstNonEmpty(_velratecDepIcao, selected?.DepIcao ?? "");
                var arr = FirstNonEmpty(_velratecArrIcao, selected?.ArrIcao ?? "");
                var route = EffectiveRoute();
                var routeForInput = route.Length > 0 ? route : "";
                // Input boxes must remain editable until Start Tracking. They are
                // frozen only after tracking begins and then remain locked for the
                // whole session.
                var flightLevelForInput = FormatFlightLevelInputText();
                var flText = flightLevelForInput.Length > 0 ? "FL " + flightLevelForInput : "FL pending";
                var routeLocked = IsSessionRouteFlightLevelLocked();

                // The JSON literal is a valid JavaScript object expression and is spliced straight
                // into the script as the function argument. The SimBrief text loses its "SimBrief:
                // " prefix and is cut to 18 characters, the status to 48 and the compact line to
                // 72.
                var json = JsonSerializer.Serialize(new
                {
                    options,
                    selectedIndex = _flightCombo.SelectedIndex,
                    dep = dep.Length > 0 ? dep : "----",
                    arr = arr.Length > 0 ? arr : "----",
                    route = routeForInput,
                    flightLevel = flightLevelForInput,
                    lockedFields = routeLocked,
                    simbrief = CompactOverlayText(_simbriefStatus.Length > 0 ? _simbriefStatus.Replace("SimBrief: ", "") : "----", 18),
                    status = TrimForUi(_loginStatusLabel.Text.Length > 0 ? _loginStatusLabel.Text : "SimBrief waiting", 48),
                    compact = CompactOverlayText((selected?.Display.Length > 0 ? selected.Display : (dep.Length > 0 && arr.Length > 0 ? dep + " -> " + arr : "Select a flight")) + " · " + flText, 72),
                    canFly = _flightCombo.SelectedItem is FlightOption,
                    canClear = _flightCombo.SelectedItem is FlightOption || _velratecFlightNum.Length > 0 || _detector.IsTrackingStarted || _trackingStoppedAndSealed
                });

                // Rebuilds the select on every call, adding a -1 placeholder when nothing is
                // selected and a single no-flights entry when the list is empty. setInput
                // overwrites a field only when it is locked or not focused, so a periodic sync
                // does not clobber typing. Handlers are set through onchange, oninput and onclick
                // properties, so repeated syncs replace them instead of stacking them. The
                // flight-level filter mirrors NormaliseFlightLevelInputText but accepts only ASCII
                // digits.
                var script = @"
(function(data){
 var sel=document.getElementById('velratec-flight-select');
 if(sel){
   var current=String(data.selectedIndex);
   while(sel.firstChild){sel.removeChild(sel.firstChild);}
   if(!data.options || data.options.length===0){
     var opt=document.createElement('option');
     opt.value='-1';
     opt.textContent='No booked flights found';
     sel.appendChild(opt);
   } else {
     if(data.selectedIndex < 0){
       var ph=document.createElement('option');
       ph.value='-1';
       ph.textContent='Select a flight...';
       sel.appendChild(ph);
     }
     data.options.forEach(function(item){
       var opt=document.createElement('option');
       opt.value=String(item.index);
       opt.textContent=item.text || ((item.dep||'----') + ' -> ' + (item.arr||'----'));
       sel.appendChild(opt);
     });
     sel.value = data.selectedIndex >= 0 ? current : '-1';
   }
   sel.onchange=function(){window.chrome.webview.postMessage('velratec-select:'+this.value);};
 }
 function setText(id,value){var el=document.getElementById(id); if(el){el.textContent=value || '----';}}
 window.jtRouteFlightLevelLocked = !!data.lockedFields;
 function setInput(id,value){
   var el=document.getElementById(id);
   if(!el) return;
   var v=value || '';
   var locked=!!data.lockedFields;
   var active=(document.activeElement===el);
   if(id==='jt-flightlevel'){v=String(v).replace(/[^0-9]/g,'').slice(0,3);}
   if((locked || !active) && el.value!==v){el.value=v;}
   el.disabled=locked;
   el.readOnly=locked;
   el.setAttribute('aria-readonly', locked ? 'true' : 'false');
   el.title=locked?'Locked at Start Tracking':'Editable until Start Tracking';
   if(locked && active){try{el.blur();}catch(e){}}
 }
 setText('jt-dep', data.dep);
 setText('jt-arr', data.arr);
 setInput('jt-route', data.route);
 var flDisplay = data.flightLevel ? ('FL ' + String(data.flightLevel).replace(/^FL\s*/i,'')) : 'FL pending';
 setText('jt-compact', data.compact || ((data.dep||'----') + ' -> ' + (data.arr||'----') + ' · ' + flDisplay));
 var ct=document.getElementById('jt-card-toggle');
 var ov=document.getElementById('velratec-flight-overlay');
 if(ct && ov){ ct.textContent = ov.classList.contains('card-collapsed') ? '+ Show' : '− Hide'; }
 setInput('jt-flightlevel', data.flightLevel);
 var routeInput=document.getElementById('jt-route');
 if(routeInput){routeInput.oninput=function(){if(window.jtRouteFlightLevelLocked){this.disabled=true;return;}window.chrome.webview.postMessage('velratec-route:'+encodeURIComponent(this.value||''));};}
 var flInput=document.getElementById('jt-flightlevel');
 if(flInput){flInput.oninput=function(){if(window.jtRouteFlightLevelLocked){this.disabled=true;return;}var v=(this.value||'').replace(/[^0-9]/g,'').slice(0,3);if(this.value!==v)this.value=v;window.chrome.webview.postMessage('velratec-fl:'+encodeURIComponent(v));};}
 setText('jt-simbrief', data.simbrief);
 setText('jt-status-text', data.status);
 var fly=document.getElementById('velratec-fly');
 if(fly){
   fly.disabled = !data.canFly;
   fly.style.opacity = data.canFly ? '1' : '.45';
   fly.style.cursor = data.canFly ? 'pointer' : 'not-allowed';
 }
 var clear=document.getElementById('velratec-clear');
 if(clear){
   clear.disabled = !data.canClear;
   clear.style.opacity = data.canClear ? '1' : '.45';
   clear.style.cursor = data.canClear ? 'pointer' : 'not-allowed';
   clear.onclick=function(){window.chrome.webview.postMessage('velratec-clear');};
 }
 if(sel){ sel.disabled = !!data.lockedFields || !(data.options && data.options.length>0); }
})( " + json + ");";

                // Script failures are swallowed, so overlay problems never reach tracking.
                await web.ExecuteScriptAsync(script);
            }
            catch
            {
                // WebView only; never affects phase detection.
            }
        }

        /// <summary>
        /// Without a web view or its core, it only marks a reset as pending. Otherwise it clears
        /// map state and _mapReady, so overlay and reset calls return early until _mapReady is set
        /// again.
        /// </summary>
        private async Task HardReloadMapAsync()
        {
            var web = _mapWebView;
            if (web is null || web.CoreWebView2 is null)
            {
                _mapResetPending = true;
                return;
            }

            try
            {
                _mapReady = false;
                _mapRouteKey = string.Empty;
                _mapHasValidAircraft = false;
                _mapLastAircraftSequence = 0;
                _mapLastAircraftUtc = DateTime.MinValue;

                // Avoid WebView2.Reload() for About/Reset. On real test
                // PCs Reload() could race with the native WebView2 window close and
                // throw KernelUtil.DestroyWindow(... InvalidOperationException).
                // A same-URL navigation produces the same clean page state without
                // destroying/re-creating the WebView2 control.
                web.CoreWebView2.Navigate(GetVelraTecBaseUrl() + "/action.php/JetTrack/map");
            }
            catch
            {
                try
                {
                    web.CoreWebView2.Reload();
                }
                catch
                {
                    _mapResetPending = true;
                }
            }

            // Nothing here awaits real work; this only keeps the Task signature, so the method
            // completes synchronously.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Clears the aircraft and route state first, even when the page is not ready, so the next
        /// route or aircraft push starts fresh either way.
        /// </summary>
        private async Task ResetMapForNewFlightAsync()
        {
            _mapRouteKey = string.Empty;
            _mapHasValidAircraft = false;
            _mapLastAircraftSequence = 0;
            _mapLastAircraftUtc = DateTime.MinValue;

            var web = _mapWebView;
            if (web is null || !_mapReady || web.CoreWebView2 is null)
            {
                _mapResetPending = true;
                return;
            }

            // The bridge is installed again before the page is wiped. The pending flag is cleared
            // before the script runs, so a failing script does not bring it back.
            await InstallMapBridgeAsync();
            _mapResetPending = false;

            try
            {
                // Each removal has its own try, so one missing or failing map object does not stop
                // the rest. Inputs are emptied and re-enabled for the next flight, and the phase
                // element is hidden.
                await web.ExecuteScriptAsync(@"(function(){
  try{ if(window.clearAircraft){ clearAircraft(); } }catch(e){}
  try{ if(window.clearRoute){ clearRoute(); } }catch(e){}
  try{ if(window.clearFlownPath){ clearFlownPath(); } }catch(e){}
  try{ if(window.clearTrack){ clearTrack(); } }catch(e){}
  try{ if(window.flightPath && window.flightPath.setMap){ window.flightPath.setMap(null); window.flightPath=null; } }catch(e){}
  try{ if(window.routePath && window.routePath.setMap){ window.routePath.setMap(null); window.routePath=null; } }catch(e){}
  try{ if(window.plannedRoute && window.plannedRoute.setMap){ window.plannedRoute.setMap(null); window.plannedRoute=null; } }catch(e){}
  try{ if(window.aircraftMarker && window.aircraftMarker.setMap){ window.aircraftMarker.setMap(null); window.aircraftMarker=null; } }catch(e){}
  try{ if(window.depMarker && window.depMarker.setMap){ window.depMarker.setMap(null); window.depMarker=null; } }catch(e){}
  try{ if(window.arrMarker && window.arrMarker.setMap){ window.arrMarker.setMap(null); window.arrMarker=null; } }catch(e){}
  try{ if(window._jetTrackReplayTimer){ clearInterval(window._jetTrackReplayTimer); window._jetTrackReplayTimer=null; } }catch(e){}
  try{ ['jt-dep','jt-arr','jt-simbrief'].forEach(function(id){var el=document.getElementById(id); if(el){el.textContent='----';}}); }catch(e){}
  try{ var rt=document.getElementById('jt-route'); if(rt){rt.value=''; rt.disabled=false;} }catch(e){}
  try{ var fl=document.getElementById('jt-flightlevel'); if(fl){fl.value=''; fl.disabled=false;} }catch(e){}
  try{ var st=document.getElementById('jt-status-text'); if(st){st.textContent='Select a flight';} }catch(e){}
  try{ var cp=document.getElementById('jt-compact'); if(cp){cp.textContent='Select a flight';} }catch(e){}
  try{ var sel=document.getElementById('velratec-flight-select'); if(sel){sel.selectedIndex=0;} }catch(e){}
  var jt=document.getElementById('jettrack-phase'); if(jt){jt.style.display='none';}
})();");
            }
            catch
            {
                // Overlay only; never affects phase detection.
            }
        }

        /// <summary>
        /// Gives "Name (ICAO)" when a name is passed in or known, otherwise the uppercased code. A
        /// blank code gives "not loaded".
        /// </summary>
        private string AirportLabel(string icao, string name)
        {
            if (string.IsNullOrWhiteSpace(icao))
            {
                return "not loaded";
            }

            var cleanName = !string.IsNullOrWhiteSpace(name) ? name : KnownAirportName(icao);
            if (string.IsNullOrWhiteSpace(cleanName))
            {
                return icao.ToUpperInvariant();
            }

            return cleanName + " (" + icao.ToUpperInvariant() + ")";
        }

/// <summary>
/// Returns the airport name when one is available; otherwise it returns the uppercased code, or
/// "pending" when the code is blank.
/// </summary>
private string AirportNameOnly(string icao, string name)
        {
            var cleanName = !string.IsNullOrWhiteSpace(name) ? name : KnownAirportName(icao);
            if (!string.IsNullOrWhiteSpace(cleanName))
            {
                return cleanName;
            }

            return ShortAirportCode(icao);
        }

        private static string KnownAirportName(string icao)
        {

            return "";
        }

/// <summary>
/// Also refreshes the status cards as a side effect, so every status-panel render updates them.
/// </summary>
private string BuildStatusPanel(SimSnapshot snapshot, string status, string note)
        {
            UpdateStatusCards(snapshot, note);

            var phaseDisplay = FormatPhase(_detector.CurrentPhase);
            // "Recording" while tracking, "Armed" once a flight number is set, otherwise
            // "Waiting". An automatic start triggered by engine movement replaces "Recording" with
            // "Safety auto-start".
            var statusDisplay = _detector.IsTrackingStarted ? "Recording" : (_velratecFlightNum.Length > 0 ? "Armed" : "Waiting");
            if (_autoStartedAfterEngineMovement && _detector.IsTrackingStarted)
            {
                statusDisplay = "Safety auto-start";
            }
            // The last ACARS update is shown in local time as HH:mm:ss, or "never" while it still
            // holds DateTime.MinValue.
            var lastUpdateDisplay = _lastLiveUpdateUtc == DateTime.MinValue
                ? "never"
                : _lastLiveUpdateUtc.ToLocalTime().ToString("HH:mm:ss");

            // Status bar only shows flight-critical Status, Phase, Pilot and
            // ACARS-last-update info.
var pilotText = _velratecPilotId > 0 ? PilotSummaryText() + " · " : "";
            return "Status: " + phaseDisplay + " · " + statusDisplay + " · " + pilotText + "ACARS last " + lastUpdateDisplay + " · Jet Track v2.81";
        }

        /// <summary>
        /// Tries the embedded icon first, then three file locations in order: Assets beside the
        /// executable, beside the executable, and Assets under the working directory. A file that
        /// cannot be loaded is skipped, and null comes back when none works.
        /// </summary>
        private static Icon LoadAppIcon()
        {
            var embedded = Program.LoadEmbeddedIconAsset("Assets/jettrack-app.ico");
            if (embedded is not null)
            {
                return embedded;
            }

            var candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "Assets", "jettrack-app.ico"),
                Path.Combine(AppContext.BaseDirectory, "jettrack-app.ico"),
                Path.Combine(Environment.CurrentDirectory, "Assets", "jettrack-app.ico")
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    try
                    {
                        using var stream = File.OpenRead(candidate);
                        return new Icon(stream);
                    }
                    catch
                    {
                        // Try the next candidate.
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// A blank phase gives "Waiting". Three phase codes get fixed labels, matched
        /// case-insensitively after trimming. Others have underscores and hyphens turned into
        /// spaces and are title-cased, so "final_approach" gives "Final Approach". ToTitleCase
        /// leaves all-uppercase words as they are, so "TAXI_OUT" gives "TAXI OUT".
        /// </summary>
        private static string FormatPhase(string phase)
        {
            if (string.IsNullOrWhiteSpace(phase))
            {
                return "Waiting";
            }

            var normalized = phase.Trim().ToLowerInvariant();
            if (normalized == "enroute")
            {
                return "Climb";
            }

            if (normalized == "go_around")
            {
                return "Go-Around";
            }

            if (normalized == "rejected_takeoff")
            {
                return "Rejected Takeoff";
            }

            return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(phase.Replace('_', ' ').Replace('-', ' ').Trim());
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or "" when none
        /// qualifies.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// Walks nested objects by exact, case-sensitive property names. A missing step or a
        /// non-object along the way gives "". A number comes back as its raw JSON text, e.g. 35000
        /// gives "35000"; booleans, nulls, objects and arrays give "".
        /// </summary>
        private static string GetPathString(JsonElement root, params string[] path)
        {
            var current = root;
            foreach (var part in path)
            {
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(part, out current))
                {
                    return "";
                }
            }

            return current.ValueKind == JsonValueKind.String
                ? current.GetString() ?? ""
                : current.ValueKind == JsonValueKind.Number
                    ? current.ToString()
                    : "";
        }

        /// <summary>
        /// Depth-first search that matches the property name case-insensitively. The first match
        /// that holds a string or number wins. A match holding any other kind does not end the
        /// search; its contents and then the next siblings are searched.
        /// </summary>
        private static string FindPropertyString(JsonElement root, string propertyName)
        {
            if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in root.EnumerateObject())
                {
                    if (string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                    {
                        return p.Value.ValueKind == JsonValueKind.String
                            ? p.Value.GetString() ?? ""
                            : p.Value.ValueKind == JsonValueKind.Number
                                ? p.Value.ToString()
                                : "";
                    }

                    var nested = FindPropertyString(p.Value, propertyName);
                    // An empty result cannot be told apart from no match. A nested match holding
                    // "" lets the search go on with later siblings, while a matching property on
                    // the object passed in returns "" at once.
                    if (nested.Length > 0)
                    {
                        return nested;
                    }
                }
            }
            else if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in root.EnumerateArray())
                {
                    var nested = FindPropertyString(item, propertyName);
                    if (nested.Length > 0)
                    {
                        return nested;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Tries the fixed paths under "general" and "atc" first, then depth-first name searches,
        /// in priority order. Every candidate is computed before any is parsed, so all searches run
        /// even when the first path already has a value.
        /// </summary>
        private static int? ExtractSimBriefCruiseAltitudeFt(JsonElement root)
        {
            var candidates = new[]
            {
                GetPathString(root, "general", "initial_altitude"),
                GetPathString(root, "general", "cruise_altitude"),
                GetPathString(root, "general", "cruise_profile"),
                GetPathString(root, "general", "cruise_level"),
                GetPathString(root, "general", "flight_level"),
                GetPathString(root, "atc", "initial_altitude"),
                GetPathString(root, "atc", "cruise_altitude"),
                GetPathString(root, "atc", "flight_level"),
                FindPropertyString(root, "cruise_altitude_ft"),
                FindPropertyString(root, "planned_cruise_altitude_ft"),
                FindPropertyString(root, "planned_cruise_altitude"),
                FindPropertyString(root, "cruise_altitude"),
                FindPropertyString(root, "cruise_alt"),
                FindPropertyString(root, "cruise_level"),
                FindPropertyString(root, "cruise_profile"),
                FindPropertyString(root, "initial_altitude"),
                FindPropertyString(root, "initial_altitude_ft"),
                FindPropertyString(root, "flight_level")
            };

            // Only altitudes from 1000 to 60000 ft are accepted, and the first candidate in that
            // range wins; a value parsing to 500 is skipped and the next candidate is tried.
            foreach (var candidate in candidates)
            {
                var parsed = ParseAltitudeToFeet(candidate);
                if (parsed.HasValue && parsed.Value >= 1000 && parsed.Value <= 60000)
                {
                    return parsed.Value;
                }
            }

            // FindLikelyCruiseAltitude is consulted only when no named candidate passes, and its
            // result must fall in the same range.
            var deepLevel = FindLikelyCruiseAltitude(root);
            if (deepLevel.HasValue && deepLevel.Value >= 1000 && deepLevel.Value <= 60000)
            {
                return deepLevel.Value;
            }

            return null;
        }
    }
}
