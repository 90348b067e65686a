/*
 * Drives two embedded web maps and the PIREP filing dialog. PrepareMapPage injects a stylesheet, a
 * flight card overlay and a legend into the live map page. It wires the overlay's controls to post
 * string messages back to the host, then pushes route, overlay and aircraft state into the page.
 * PirepDialogScope keeps the dialog's controls and reads and writes the owning form's PIREP flags,
 * so one primary button steps from building a preview to filing. LogbookViewScope keeps the
 * logbook window's controls; selecting its route tab creates a separate map view on first use and
 * replays a stored record's path on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Collections.Generic;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace JetTrack
{
    public sealed partial class ProbeForm : Form
    {

        /// <summary>
        /// Runs as async void, so a caller cannot await it or see its errors; every failure after
        /// the first line is swallowed by the empty catch. The overlay and legend are created only
        /// when their ids are absent from the page, but each call appends another style element.
        /// </summary>
        private async void PrepareMapPage(WebView2 web)
        {
            // Set before the first await, so the flag is already true even when the script or a
            // later step throws and the catch swallows it.
            _mapReady = true;
            try
            {
                // The script hides page scrolling and several map controls. The overlay posts
                // these messages: 'velratec-refresh', 'velratec-fly', 'velratec-clear',
                // 'velratec-select:' plus the option value, 'velratec-route:' plus the URI-encoded
                // text, and 'velratec-fl:' plus encoded digits. The flight level box keeps only
                // digits and at most three of them, so typing "FL35a0" leaves "350". When
                // window.jtRouteFlightLevelLocked is set, both inputs disable themselves on input
                // and post nothing.
                await web.ExecuteScriptAsync(@"(function(){
document.documentElement.style.overflow='hidden';
document.body.style.overflow='hidden';
var jt=document.getElementById('jettrack-phase'); if(jt){jt.style.display='none';}
var css=document.createElement('style');
css.innerHTML='.gm-style-cc,.gmnoprint,[title=""Keyboard shortcuts""],button[title=""Keyboard shortcuts""]{display:none!important;}#velratec-flight-overlay{position:absolute;z-index:999999;left:28px;top:34px;width:320px;border:1px solid rgba(96,148,190,.50);border-radius:18px;background:linear-gradient(180deg,rgba(8,18,34,.78),rgba(6,14,28,.66));box-shadow:0 18px 45px rgba(0,0,0,.35);backdrop-filter:blur(4px);font-family:Segoe UI,Arial,sans-serif;color:#fff;padding:18px 18px 20px 18px;box-sizing:border-box;transition:width .18s ease,padding .18s ease}#velratec-flight-overlay .jt-title{font-weight:700;font-size:18px;margin-bottom:14px;display:flex;gap:10px;align-items:center;position:relative;padding-right:88px}#velratec-flight-overlay .jt-card-toggle{position:absolute;right:0;top:-2px;height:28px;min-width:74px;border-radius:8px;border:1px solid rgba(96,148,190,.45);background:rgba(15,23,42,.92);color:#22d3ee;font-weight:900;font-size:12px;padding:0 9px;cursor:pointer}#velratec-flight-overlay .jt-compact{display:none;color:#e5e7eb;font-size:12px;font-weight:800;line-height:16px;margin-top:6px;white-space:normal}#velratec-flight-overlay .jt-card-body{display:block}#velratec-flight-overlay.card-collapsed{width:300px;padding:12px 14px 13px 14px}#velratec-flight-overlay.card-collapsed .jt-title{margin-bottom:0;font-size:16px;padding-right:72px}#velratec-flight-overlay.card-collapsed .jt-card-body{display:none}#velratec-flight-overlay.card-collapsed .jt-compact{display:block}#velratec-flight-overlay.card-collapsed .jt-card-toggle{height:26px;min-width:58px;font-size:12px}#velratec-flight-overlay select{width:100%;height:38px;background:#152238;color:#dbeafe;border:1px solid rgba(96,148,190,.45);border-radius:7px;padding:0 10px;font-size:14px;margin-bottom:14px}#velratec-flight-overlay .jt-buttons{display:flex;gap:8px;margin-bottom:16px}#velratec-flight-overlay button{height:40px;border-radius:8px;border:1px solid rgba(255,255,255,.12);font-weight:700;color:#fff;cursor:pointer}#velratec-refresh{background:#1f66d8;width:78px}#velratec-fly{background:#ff6600;width:78px}#velratec-clear{background:#475569;width:78px}#velratec-flight-overlay .jt-row{min-height:38px;border-radius:8px;background:rgba(20,36,60,.52);border:1px solid rgba(96,148,190,.10);display:flex;align-items:center;padding:0 12px;margin-bottom:0;box-sizing:border-box}#velratec-flight-overlay .jt-row+.jt-row{margin-top:0;border-top:0}#velratec-flight-overlay .jt-label{color:#22d3ee;font-weight:800;width:80px;font-size:15px}#velratec-flight-overlay .jt-val{margin-left:auto;color:#e5e7eb;font-weight:700;font-size:14px;max-width:182px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;text-align:right}#velratec-flight-overlay .jt-route-row{display:block;min-height:72px;padding:10px 12px;position:relative}#velratec-flight-overlay .jt-route-row .jt-label{display:block;width:auto;margin-bottom:5px}#velratec-flight-overlay .jt-route-row .jt-val{display:block;margin-left:0;max-width:100%;white-space:normal;line-height:16px;text-align:left;font-size:12.5px;color:#fff;word-break:break-word}#velratec-flight-overlay .jt-input{width:100%;box-sizing:border-box;background:rgba(15,23,42,.72);color:#fff;border:1px solid rgba(96,148,190,.35);border-radius:7px;padding:7px 8px;font-family:Segoe UI,Arial,sans-serif;font-size:12.5px;font-weight:700;outline:none}#velratec-flight-overlay .jt-input:focus{border-color:#38bdf8}#velratec-flight-overlay .jt-input:disabled{opacity:.75;cursor:not-allowed;background:rgba(15,23,42,.48)}#jt-route{height:48px;resize:none;line-height:16px}#jt-flightlevel{height:32px;font-size:14px;font-weight:800;text-transform:uppercase}#velratec-flight-overlay .jt-mini-row{display:flex;gap:8px;margin-top:8px}#velratec-flight-overlay .jt-mini{flex:1;border-radius:8px;background:rgba(20,36,60,.52);border:1px solid rgba(96,148,190,.10);padding:7px 9px;box-sizing:border-box}#velratec-flight-overlay .jt-mini-wide{width:100%}#velratec-flight-overlay .jt-mini-lbl{display:block;color:#22d3ee;font-size:11px;font-weight:800;margin-bottom:3px}#velratec-flight-overlay .jt-mini-val{display:block;color:#fff;font-size:14px;font-weight:800}#velratec-flight-overlay .jt-status{font-size:12px;color:#cbd5e1;margin-top:12px;display:flex;gap:8px;align-items:center;max-width:278px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}#velratec-map-legend{position:absolute;z-index:999999;left:28px;bottom:28px;background:rgba(5,14,29,.72);border:1px solid rgba(96,148,190,.50);border-radius:10px;color:#fff;padding:14px 16px;font-family:Segoe UI,Arial,sans-serif;font-size:13px;line-height:22px;box-shadow:0 12px 35px rgba(0,0,0,.35)}#velratec-map-legend .dot{display:inline-block;width:42px;border-top:2px dotted #fff;margin-right:10px;vertical-align:middle}#velratec-map-legend .line{display:inline-block;width:42px;border-top:2px solid #38bdf8;margin-right:10px;vertical-align:middle}#velratec-map-legend .plane{display:inline-block;width:42px;text-align:center;margin-right:10px}';
document.head.appendChild(css);
if(!document.getElementById('velratec-flight-overlay')){
 var div=document.createElement('div');
 div.id='velratec-flight-overlay';
 div.innerHTML='<div class=""jt-title"">✈ <span>VelraTec flight</span><button type=""button"" id=""jt-card-toggle"" class=""jt-card-toggle"" title=""Show/hide flight card"">− Hide</button></div><div class=""jt-compact"" id=""jt-compact"">Select a flight</div><div class=""jt-card-body""><select id=""velratec-flight-select""><option>Select a flight...</option></select><div class=""jt-buttons""><button id=""velratec-refresh"">⟳ Refresh</button><button id=""velratec-fly"">⌁ Fly</button><button id=""velratec-clear"">Clear</button></div><div class=""jt-row""><span class=""jt-label"">DEP</span><span class=""jt-val"" id=""jt-dep"">----</span></div><div class=""jt-row""><span class=""jt-label"">ARR</span><span class=""jt-val"" id=""jt-arr"">----</span></div><div class=""jt-row jt-route-row""><span class=""jt-label"">ROUTE</span><textarea class=""jt-input"" id=""jt-route"" maxlength=""500"" spellcheck=""false"" placeholder=""Manual route or SimBrief route""></textarea></div><div class=""jt-mini-row""><div class=""jt-mini jt-mini-wide""><span class=""jt-mini-lbl"">FLIGHT LEVEL</span><input class=""jt-input"" id=""jt-flightlevel"" maxlength=""3"" inputmode=""numeric"" pattern=""[0-9]*"" spellcheck=""false"" placeholder=""e.g. 350"" /></div></div><div class=""jt-row""><span class=""jt-label"">SimBrief</span><span class=""jt-val"" id=""jt-simbrief"">----</span></div><div class=""jt-status"">◷ <span id=""jt-status-text"">SimBrief waiting</span></div></div>';
 document.body.appendChild(div);
 document.getElementById('velratec-refresh').onclick=function(){window.chrome.webview.postMessage('velratec-refresh');};
 document.getElementById('velratec-fly').onclick=function(){window.chrome.webview.postMessage('velratec-fly');};
 document.getElementById('velratec-clear').onclick=function(){window.chrome.webview.postMessage('velratec-clear');};
 document.getElementById('velratec-flight-select').onchange=function(){window.chrome.webview.postMessage('velratec-select:'+this.value);};
 var routeInput=document.getElementById('jt-route');
 if(routeInput){routeInput.oninput=function(){if(window.jtRouteFlightLevelLocked){this.disabled=true;return;}window.chrome.webview.postMessage('velratec-route:'+encodeURIComponent(this.value||''));};}
 var flInput=document.getElementById('jt-flightlevel');
 if(flInput){flInput.oninput=function(){if(window.jtRouteFlightLevelLocked){this.disabled=true;return;}var v=(this.value||'').replace(/[^0-9]/g,'').slice(0,3);if(this.value!==v)this.value=v;window.chrome.webview.postMessage('velratec-fl:'+encodeURIComponent(v));};}
 var ct=document.getElementById('jt-card-toggle');
 if(ct){ct.onclick=function(e){e.preventDefault();e.stopPropagation();var o=document.getElementById('velratec-flight-overlay'); if(!o)return; var collapsed=o.classList.toggle('card-collapsed'); this.textContent=collapsed?'+ Show':'− Hide';};}
}
if(!document.getElementById('velratec-map-legend')){
 var lg=document.createElement('div');
 lg.id='velratec-map-legend';
 lg.innerHTML='<div><span class=""dot""></span>Planned route</div><div><span class=""line""></span>Flown path</div><div><span class=""plane"">✈</span>Live aircraft</div>';
 document.body.appendChild(lg);
}
})();");
                // These run after the injected script has finished, so the overlay elements it
                // created already exist in the page when they run.
                await InstallMapBridgeAsync();
                await RefreshMapRouteAsync();
                await SyncMapFlightOverlayAsync();

                // The aircraft marker is pushed only after at least one snapshot has arrived;
                // until then the map shows the route and overlay alone.
                if (_lastSnapshot != null)
                {
                    await RefreshMapAircraftAsync(_lastSnapshot);
                }
            }
            catch {}
        }

        /// <summary>
        /// The handlers below read these fields when they fire, so owner, form, primary, box and
        /// header must all be set before the handlers are attached to controls.
        /// </summary>
        private sealed class PirepDialogScope
        {
            public Panel header;

            public ProbeForm owner;

            public Form form;

            public Button primary;

            public RichTextBox box;

            /// <summary>
            /// Width - 1 and Height - 1 keep the right and bottom edges of the outline inside the
            /// panel. The gradient runs horizontally at angle 0, and the path, brush and pen are
            /// disposed at the end of each paint.
            /// </summary>
            internal void PaintHeader(object? sender, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using GraphicsPath path = RoundedRect(new Rectangle(0, 0, header.Width - 1, header.Height - 1), 24);
                using LinearGradientBrush brush = new LinearGradientBrush(header.ClientRectangle, Color.FromArgb(30, 41, 59), Color.FromArgb(8, 15, 30), 0f);
                e.Graphics.FillPath(brush, path);
                using Pen pen = new Pen(Color.FromArgb(71, 85, 105), 1.2f);
                e.Graphics.DrawPath(pen, path);
            }

            /// <summary>
            /// The checks run in precedence order: submitted, then submitting, then preview not yet
            /// accepted, then ready to file. For example, a report that is submitting but whose
            /// preview is not accepted still reads "Filing...".
            /// </summary>
            internal string PrimaryButtonText()
            {
                if (owner._pirepSubmitted)
                {
                    return owner.PirepSubmittedButtonText();
                }

                if (owner._pirepSubmitting)
                {
                    return "Filing...";
                }

                if (!owner._pirepPreviewAccepted)
                {
                    return "Preview PIREP";
                }

                return "File PIREP";
            }

            /// <summary>
            /// Clicks are ignored while a submission is running or after one has succeeded. This
            /// keeps a double click from filing twice.
            /// </summary>
            internal async void PrimaryClicked(object? sender, EventArgs e)
            {
                if (owner._pirepSubmitted || owner._pirepSubmitting)
                {
                    return;
                }

                // This branch only builds the preview and enables submission; it does not set
                // _pirepPreviewAccepted itself. The button reads "File PIREP" afterwards only if
                // that flag is set by the time PrimaryButtonText runs below.
                if (!owner._pirepPreviewAccepted)
                {
                    owner.GeneratePirepPreview();
                    owner._pirepPreviewShown = true;
                    owner._pirepSubmitEnabled = true;
                    owner._loginStatusLabel.Text = "PIREP preview built - press File PIREP when ready";
                }
                else
                {
                    owner._pirepPreviewShown = true;
                    owner._pirepSubmitEnabled = true;
                    // Calls SubmitPirepAsync with false. The dialog closes only when
                    // _pirepSubmitUiResetCompleted is true once the await returns; otherwise it
                    // stays open, and the button is refreshed below.
                    await owner.SubmitPirepAsync(false);
                    if (owner._pirepSubmitUiResetCompleted)
                    {
                        form.Close();
                    }
                }

                primary.Text = PrimaryButtonText();
                // The button stays disabled until tracking is stopped and sealed, and again while
                // filing or after filing, whatever the text says.
                primary.Enabled = !owner._pirepSubmitted && !owner._pirepSubmitting && owner._trackingStoppedAndSealed;
                if (owner._pirepSubmitted)
                {
                    // Turns the button green once filing has succeeded; the colour is not reset
                    // here on other outcomes.
                    primary.BackColor = Color.FromArgb(22, 163, 74);
                }

                // Refreshes the main window's strip and status so they match the flags that this
                // click has just changed.
                owner.UpdateTrackingStrip();
                owner.RenderCurrentStatus();
            }

            internal void CopyClicked(object? sender, EventArgs e)
            {
                // Clipboard.SetText throws on an empty string, so an empty box copies nothing.
                if (box.Text.Length > 0) Clipboard.SetText(box.Text);
            }

            /// <summary>
            /// Closes only this dialog and leaves every PIREP flag as it is.
            /// </summary>
            internal void CloseClicked(object? sender, EventArgs e)
            {
                form.Close();
            }
        }

        private sealed partial class LogbookViewScope
        {
            public TabControl tabs;

            public TabPage routeTab;

            public TableLayoutPanel shell;

            public TableLayoutPanel routeSplit;

            public Panel routePanel;

            public DataGridView grid;

            /// <summary>
            /// Backing list for the grid; SelectedRecord falls back to its first entry when no row
            /// is current.
            /// </summary>
            public List<LocalLogbookRecord> records;

            /// <summary>
            /// Becomes true on the first completed navigation. It must be true, and CoreWebView2
            /// non-null, before any replay script is run.
            /// </summary>
            public bool routeMapReady;

            public WebView2 routeMap;

            /// <summary>
            /// Holds the record most recently asked for. The NavigationCompleted handler redraws
            /// it, so a request made before the page loads is shown once it has loaded.
            /// </summary>
            public LocalLogbookRecord routeMapPendingRecord;

            public Label flightCard;

            public Label statusCard;

            public Label scoreCard;

            public Label landingCard;

            public Label fuelCard;

            public Label aircraftCard;

            public TextBox summaryText;

            public TextBox analysisText;

            public TextBox logText;

            public TextBox routeText;

            public Button resendLocal;

            public ProbeForm owner;

            public bool loadedFromServer;

            public Label statusPill;

            public Form form;

            /// <summary>
            /// Each pair of row heights sums to 100 (20/80 on the route tab, 32/68 elsewhere). The
            /// split is at least 620 high; on the route tab it grows to the panel's client height
            /// minus 8. For example, a client height of 900 gives 892, while 500 gives 620.
            /// </summary>
            internal void TabsSelectedIndexChanged(object? sender, EventArgs e)
            {
                bool routeTabSelected = tabs.SelectedTab == routeTab;
                shell.RowStyles[2].Height = routeTabSelected ? 20 : 32;
                shell.RowStyles[3].Height = routeTabSelected ? 80 : 68;
                routeSplit.Height = !routeTabSelected ? 620 : Math.Max(620, routePanel.ClientSize.Height - 8);
                shell.PerformLayout();
                if (routeTabSelected)
                {
                    // Runs without awaiting; ShowRouteOnMapAsync catches its own exceptions, so
                    // nothing escapes into the UI event.
                    _ = ShowRouteOnMapAsync(SelectedRecord());
                }
            }

            /// <summary>
            /// Returns the item bound to the grid's current row when that item is a
            /// LocalLogbookRecord. Otherwise it returns the first record, and null only when the
            /// list is empty.
            /// </summary>
            internal LocalLogbookRecord? SelectedRecord()
            {
                if (grid.CurrentRow?.DataBoundItem is LocalLogbookRecord record)
                {
                    return record;
                }

                if (records.Count > 0)
                {
                    return records[0];
                }

                return null;
            }

            /// <summary>
            /// Returns at once when the view is already initialised and navigated. Otherwise it
            /// creates an environment with its own user data folder, applies settings, hooks
            /// navigation completion and starts loading the map page.
            /// </summary>
            internal async Task EnsureRouteMapAsync()
            {
                if (routeMapReady && routeMap.CoreWebView2 != null)
                {
                    return;
                }

                if (routeMap.IsDisposed)
                {
                    return;
                }

                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetTrack", "WebView2Logbook");
                // CreateDirectory does nothing when the folder already exists, so it is safe to
                // call on every first-time setup.
                Directory.CreateDirectory(userDataFolder);
                // A null browser folder makes WebView2 use the installed runtime; only the user
                // data location is chosen here.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await routeMap.EnsureCoreWebView2Async(env);
                // Stops here when initialisation produced no core, leaving routeMapReady false so
                // a later call retries.
                if (routeMap.CoreWebView2 == null)
                {
                    return;
                }

                routeMap.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                routeMap.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                // The handler runs on every completed navigation, not just the first. Each time,
                // it re-hides the live-flight elements and redraws the pending record.
                routeMap.CoreWebView2.NavigationCompleted += async delegate
                {
                    routeMapReady = true;
                    try
                    {
                        await routeMap.ExecuteScriptAsync("\n(function(){\n  document.body.style.background='#020617';\n  var hide=['velratec-flight-card','jettrack-phase','velratec-flight-panel','velratec-flight-overlay','velratec-logbook-banner'];\n  hide.forEach(function(id){var el=document.getElementById(id); if(el){el.style.display='none';}});\n})();");
                    }
                    catch
                    {
                    }

                    if (routeMapPendingRecord != null)
                    {
                        await ShowRouteOnMapAsync(routeMapPendingRecord);
                    }
                };
                // The map page is the address returned by GetVelraTecBaseUrl with the JetTrack map
                // path appended; drawing waits for the NavigationCompleted handler above.
                routeMap.CoreWebView2.Navigate(GetVelraTecBaseUrl() + "/action.php/JetTrack/map");
            }

            internal async Task ShowRouteOnMapAsync(LocalLogbookRecord? record)
            {
                if (record == null || routeMap.IsDisposed)
                {
                    return;
                }

                // Stored before the map is ensured, so if the page is still loading, the
                // NavigationCompleted handler draws this record when loading finishes.
                routeMapPendingRecord = record;
                try
                {
                    await EnsureRouteMapAsync();
                    if (!routeMapReady || routeMap.CoreWebView2 == null)
                    {
                        return;
                    }

                    // Drops points with unusable coordinates and keeps at most the first 2500 in
                    // stored order. NaN or infinite heading, speed and altitude become 0, and a
                    // null phase or time becomes "".
                    var stored = record.PathPoints ?? new List<LocalLogbookPathPoint>();
                    var points = stored
                        .Where(pt => IsUsableCoordinate(pt.Lat, pt.Lng))
                        .Take(2500)
                        .Select(pt => new
                        {
                            lat = pt.Lat,
                            lng = pt.Lng,
                            head = !double.IsNaN(pt.Heading) && !double.IsInfinity(pt.Heading) ? pt.Heading : 0,
                            gs = !double.IsNaN(pt.Gs) && !double.IsInfinity(pt.Gs) ? pt.Gs : 0,
                            alt = !double.IsNaN(pt.Alt) && !double.IsInfinity(pt.Alt) ? pt.Alt : 0,
                            phase = pt.Phase ?? "",
                            t = pt.Time ?? ""
                        })
                        .ToList();

                    // Zero means no position yet. The first and last usable points supply the
                    // endpoints, and known airport positions replace them below.
                    double depLat = 0;
                    double depLon = 0;
                    double arrLat = 0;
                    double arrLon = 0;

                    if (points.Count > 0)
                    {
                        depLat = points[0].lat;
                        depLon = points[0].lng;
                        arrLat = points[^1].lat;
                        arrLon = points[^1].lng;
                    }

                    // Names are trimmed and upper-cased before lookup, so " abc" is looked up as
                    // "ABC"; FirstNonEmpty supplies "DEP" or "ARR" as the fallback.
                    var depName = FirstNonEmpty(record.Departure, "DEP").Trim().ToUpperInvariant();
                    var arrName = FirstNonEmpty(record.Arrival, "ARR").Trim().ToUpperInvariant();

                    if (TryKnownAirportPosition(depName, out var knownDepLat, out var knownDepLon))
                    {
                        depLat = knownDepLat;
                        depLon = knownDepLon;
                    }

                    if (TryKnownAirportPosition(arrName, out var knownArrLat, out var knownArrLon))
                    {
                        arrLat = knownArrLat;
                        arrLon = knownArrLon;
                    }

                    // When either endpoint is still unusable, nothing is drawn, the previous map
                    // contents stay, and routeMapPendingRecord keeps this record.
                    if (!IsUsableCoordinate(depLat, depLon) || !IsUsableCoordinate(arrLat, arrLon))
                    {
                        return;
                    }

                    // System.Text.Json keeps these property names exactly as written, so the
                    // script can read data.dep, data.points and so on without any renaming.
                    var payload = new
                    {
                        dep = depName,
                        arr = arrName,
                        actualArr = FirstNonEmpty(record.ActualArrival, ""),
                        depLat = depLat,
                        depLon = depLon,
                        arrLat = arrLat,
                        arrLon = arrLon,
                        flight = FirstNonEmpty(record.FlightNumber, "JetTrack"),
                        status = FirstNonEmpty(record.ReviewStatus, "Filed"),
                        points = points
                    };

                    string json = JsonSerializer.Serialize(payload);
                    // The JSON is passed as the argument of an immediately invoked function. The
                    // script stops any previous replay timer, hides the overlays, and calls
                    // clearRoute, clearAircraft and setRoute only if the page defines them. It
                    // then moves the aircraft one point every 650 ms until the points run out. The
                    // badge is reused by id, and every text value passes through esc before it
                    // goes into innerHTML. The actual arrival is shown only when it differs from
                    // the planned arrival.
                    string script = @"
(function(data){
  try{
    if(window.jtLogbookReplayTimer){ clearInterval(window.jtLogbookReplayTimer); window.jtLogbookReplayTimer=null; }
    var hide=['velratec-flight-card','jettrack-phase','velratec-flight-panel','velratec-flight-overlay'];
    hide.forEach(function(id){var el=document.getElementById(id); if(el){el.style.display='none';}});

    if(window.clearRoute){ try{ clearRoute(); }catch(e){} }
    if(window.clearAircraft){ try{ clearAircraft(); }catch(e){} }
    if(window.setRoute){ try{ setRoute(data.depLat,data.depLon,data.arrLat,data.arrLon,data.dep,data.arr); }catch(e){} }

    var pts=data.points||[];
    if(pts.length>0 && window.setAircraft){
      var i=0;
      var draw=function(){
        if(i>=pts.length){
          if(window.jtLogbookReplayTimer){ clearInterval(window.jtLogbookReplayTimer); window.jtLogbookReplayTimer=null; }
          return;
        }
        var p=pts[i];
        try{ setAircraft(p.lat,p.lng,p.head||0,data.flight||'JetTrack'); }catch(e){}
        i++;
      };
      draw();
      window.jtLogbookReplayTimer=setInterval(draw,650);
    }

    var badge=document.getElementById('jt-logbook-map-badge');
    if(!badge){
      badge=document.createElement('div');
      badge.id='jt-logbook-map-badge';
      badge.style.position='absolute';
      badge.style.left='18px';
      badge.style.top='18px';
      badge.style.zIndex='99999';
      badge.style.background='rgba(2,6,23,0.86)';
      badge.style.border='1px solid rgba(34,211,238,0.65)';
      badge.style.borderRadius='16px';
      badge.style.padding='12px 16px';
      badge.style.color='#e5f7ff';
      badge.style.font='700 14px Segoe UI,Arial,sans-serif';
      badge.style.boxShadow='0 0 24px rgba(34,211,238,0.22)';
      document.body.appendChild(badge);
    }
    var esc=function(s){return String(s).replace(/[&<>""']/g,function(c){return c==='&'?'&amp;':c==='<'?'&lt;':c==='>'?'&gt;':c==='""'?'&quot;':'&#39;';});};
    var actual=(data.actualArr||'').toString().trim().toUpperCase();
    var actualNote=(actual && actual!==data.arr) ? ` · actual ${esc(actual)}` : '';
    badge.innerHTML=`<div style='color:#22d3ee;font-size:11px;letter-spacing:.08em'>OFFICIAL VELRATEC MAP REPLAY</div>`+
      `<div style='font-size:18px;margin-top:3px'>${esc(data.flight||'JetTrack')} &nbsp; ${esc(data.dep)} → ${esc(data.arr)}</div>`+
      `<div style='color:#a7f3d0;font-size:12px;margin-top:4px'>${data.points?data.points.length:0} rawdata points · ${esc(data.status||'Filed')}${actualNote}</div>`;
  }catch(e){ console.log('JetTrack logbook map failed',e); }
})(" + json + ");";

                    // Any failure from here or from the steps above is swallowed by the empty
                    // catch, so a replay that fails leaves the map as it was.
                    await routeMap.ExecuteScriptAsync(script);
                }
                catch
                {
                }
            }
        }
    }
}
