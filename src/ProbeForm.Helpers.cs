/*
 * Helpers for the probe form. A window-procedure hook passes the simulator provider's custom
 * window message to the provider, and turns a thrown exception into an interrupted status. Static
 * builders create the dark-themed labels, panels, text boxes and stat cards. JSON readers pull
 * numbers and a cruise altitude out of loosely shaped payloads, and the web-view handler maps
 * string commands onto actions queued on the UI thread with BeginInvoke. The logbook helpers
 * derive comparison keys from records, and the event-log helpers build time-stamped log items from
 * session summaries and telemetry samples; the logbook keys all share LogbookLogicalUtc,
 * LogbookNormCode and LogbookDurationSeconds, so changing one of those changes every key built on
 * it.
 */
using System.Text;
using System.Collections.Generic;
using System.Text.Json;
using System.Security.Cryptography;
using System.Drawing.Text;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using JetTrack.Providers;
using JetTrack.Models;

namespace JetTrack;

public sealed partial class ProbeForm : Form
{
    /// <summary>
    /// Intercepts the provider's custom message id before default processing; every other message
    /// falls through to the base procedure.
    /// </summary>
    protected override void DefWndProc(ref Message m)
    {
        if (m.Msg == SimConnectProvider.WmUserSimconnect)
        {
            // A failing provider callback must not bring the desktop app down.
            try
            {
                _provider.ReceiveMessage();
            }
            catch (Exception ex)
            {
                // On failure, the text is kept in _lastProviderMessage, the sim is marked
                // interrupted with it, and the waiting status is redrawn, so the UI shows why data
                // stopped.
                _lastProviderMessage = "SimConnect dispatch guard caught: " + ex.GetType().Name + " - " + ex.Message;
                MarkSimInterrupted(_lastProviderMessage);
                RenderWaitingStatus();
            }
            // Returning here keeps the custom message away from the base procedure, whether
            // dispatch succeeded or not.
            return;
        }

        base.DefWndProc(ref m);
    }

    private static readonly Color JetOrange = Color.FromArgb(255, 102, 0);
    private static readonly Color JetOrangeSoft = Color.FromArgb(255, 247, 237);
    private static readonly Color JetNavy = Color.FromArgb(8, 15, 30);
    // Dark-screen status colours.
    private static readonly Color StatusInfo = Color.FromArgb(203, 213, 225);
    private static readonly Color StatusOk = Color.FromArgb(74, 222, 128);
    private static readonly Color StatusWarn = Color.FromArgb(251, 191, 36);
    private static readonly Color StatusError = Color.FromArgb(248, 113, 113);
    private static readonly Color JetNavy2 = Color.FromArgb(15, 23, 42);
    private static readonly Color JetBorder = Color.FromArgb(51, 65, 85);
    private static readonly Color JetMuted = Color.FromArgb(148, 163, 184);
    private static readonly Color JetBg = Color.FromArgb(2, 6, 23);
    private static readonly Color JetPanel = Color.FromArgb(15, 23, 42);
    private static readonly Color JetPanel2 = Color.FromArgb(30, 41, 59);
    private static readonly Color JetText = Color.FromArgb(241, 245, 249);
    private static readonly Color JetTextSoft = Color.FromArgb(203, 213, 225);
    /// <summary>
    /// One static client shared by every instance of the form, so requests reuse its connection
    /// pool instead of opening a new client each time.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Keys compare case-insensitively, so file names that differ only in case map to one cached
    /// image.
    /// </summary>
    private static readonly Dictionary<string, Image> IconImageCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lays out one info-card row at fixed x positions: the icon at 28, the title at 66 and the
    /// value at 158, all relative to the given top. The value label is handed back through the out
    /// parameter, so the caller can update its text later without searching the card's controls.
    /// </summary>
    private static void AddInfoRow(TableLayoutPanel card, int top, string iconFile, string title, string initialValue, out Label valueLabel)
    {
        var icon = LoadIconImage(iconFile, 28, 28);
        // When no icon image is available, an orange bullet glyph in the same 28 by 28 box keeps
        // the title and value columns aligned.
        if (icon is not null)
        {
            card.Controls.Add(new PictureBox
            {
                Left = 28,
                Top = top - 2,
                Width = 28,
                Height = 28,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Image = icon
            });
        }
        else
        {
            card.Controls.Add(new Label
            {
                Left = 28,
                Top = top - 1,
                Width = 28,
                Height = 28,
                Text = "●",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                ForeColor = JetOrange,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            });
        }

        card.Controls.Add(new Label
        {
            Left = 66,
            Top = top,
            Width = 92,
            Height = 24,
            Text = title,
            Font = new Font("Segoe UI", 8.2f, FontStyle.Regular),
            ForeColor = JetTextSoft,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft
        });

        // AutoEllipsis cuts long values short with an ellipsis inside the 92 px column.
        valueLabel = new Label
        {
            Left = 158,
            Top = top,
            Width = 92,
            Height = 24,
            Text = initialValue,
            Font = new Font("Segoe UI", 8.4f, FontStyle.Bold),
            ForeColor = JetText,
            BackColor = Color.Transparent,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft
        };
        card.Controls.Add(valueLabel);
    }

    /// <summary>
    /// Searches the JSON depth-first in document order and returns the first value under a key
    /// containing cruise, flight_level or crz that parses to 1000–60000 ft;
    /// {"plan":{"crz_fl":"FL350"}} gives 35000. A matching key whose value is out of range, or is
    /// neither a string nor a number, does not stop the search, and later siblings and nested
    /// values are still tried. Returns null when nothing qualifies.
    /// </summary>
    private static int? FindLikelyCruiseAltitude(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in root.EnumerateObject())
            {
                // Lower-casing makes the key test case-insensitive, so CruiseAlt and CRZ both
                // qualify.
                var key = prop.Name.ToLowerInvariant();
                if (key.Contains("cruise") || key.Contains("flight_level") || key.Contains("crz"))
                {
                    // Numbers are taken as their raw JSON text, so 35000 becomes "35000" before
                    // parsing; booleans, objects and arrays give an empty string, which parses to
                    // null.
                    var raw = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.ValueKind == JsonValueKind.Number ? prop.Value.ToString() : "";
                    var parsed = ParseAltitudeToFeet(raw);
                    if (parsed is >= 1000 and <= 60000) return parsed;
                }

                // Recursing into a primitive returns null at once, so in effect this only descends
                // into objects and arrays.
                var nested = FindLikelyCruiseAltitude(prop.Value);
                if (nested is not null) return nested;
            }
        }
        else if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in root.EnumerateArray())
            {
                var nested = FindLikelyCruiseAltitude(item);
                if (nested is not null) return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns feet. "FL350" gives 35000. A bare three-digit "350" also gives 35000, and "040"
    /// gives 4000. "35000" is returned as is. Commas are stripped first, so "35,000" gives 35000.
    /// </summary>
    private static int? ParseAltitudeToFeet(string raw)
    {
        // Blank or null text gives null rather than zero.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var u = raw.Trim().ToUpperInvariant().Replace(",", "");
        // An explicit FL prefix wins: two or three digits after FL, with optional spaces, are
        // multiplied by 100, so "FL 90" gives 9000.
        var fl = Regex.Match(u, @"\bFL\s*([0-9]{2,3})\b");
        if (fl.Success && int.TryParse(fl.Groups[1].Value, out var flNum)) return flNum * 100;
        // Otherwise the first run of three to five digits is used. A longer run contributes only
        // its first five digits, so "123456" reads as 12345, and text with fewer than three digits
        // gives null.
        var num = Regex.Match(u, @"([0-9]{3,5})");
        if (!num.Success || !int.TryParse(num.Groups[1].Value, out var n)) return null;
        // Three digits up to 600 are read as a flight level when the text mentions FL or is only
        // the number ("040" is FL 040). "350 FT" stays 350.
        if (n <= 600 && (u.Contains("FL") || u.Length <= 3)) return n * 100;
        // Four- and five-digit values, and three-digit values above 600, are already feet: "9000"
        // stays 9000 and "700" stays 700.
        return n;
    }

    /// <summary>
    /// Tries the exact path first, then each fallback property name in order, returning the first
    /// text that parses as an int under the current culture. GetPathString and FindPropertyString
    /// supply the text.
    /// </summary>
    private static int? FirstInt(JsonElement root, string[] path, params string[] names)
    {
        if (int.TryParse(GetPathString(root, path), out var v)) return v;
        foreach (var n in names)
        {
            if (int.TryParse(FindPropertyString(root, n), out v)) return v;
        }
        return null;
    }

    /// <summary>
    /// Uses the same lookup order as FirstInt, but parses as double with the current culture's
    /// number format.
    /// </summary>
    private static double? FirstDouble(JsonElement root, string[] path, params string[] names)
    {
        if (double.TryParse(GetPathString(root, path), out var v)) return v;
        foreach (var n in names)
        {
            if (double.TryParse(FindPropertyString(root, n), out v)) return v;
        }
        return null;
    }

    /// <summary>
    /// Checks the primary path, then the secondary path, then each fallback name in order. The two
    /// path lookups pass no names, so the names are searched only after both paths fail; null comes
    /// back when nothing parses.
    /// </summary>
    private static double? FirstFuelKg(JsonElement root, string[] primaryPath, string[] secondaryPath, params string[] names)
    {
        var value = FirstDouble(root, primaryPath);
        if (value is null) value = FirstDouble(root, secondaryPath);
        if (value is not null) return value;

        foreach (var n in names)
        {
            if (double.TryParse(FindPropertyString(root, n), out var fallbackValue))
                return fallbackValue;
        }

        return null;
    }

    /// <summary>
    /// Anything at or below 1 percent counts as retracted, so 0.8 gives retracted and 1.5 gives
    /// deployed; NaN fails the comparison and reads as deployed.
    /// </summary>
    private static string SpeedbrakeLabel(double percent)
    {
        if (percent <= 1) return "retracted";
        return "deployed";
    }

    /// <summary>
    /// Builds a panel that paints its own rounded, vertically graded background and translucent
    /// border on every Paint event. The handler captures radius, so the corner size is fixed once
    /// the panel exists.
    /// </summary>
    internal static Panel RoundedPanel(int x, int y, int w, int h, int radius = 18)
    {
        var panel = new Panel
        {
            Left = x,
            Top = y,
            Width = w,
            Height = h,
            BackColor = Color.FromArgb(9, 21, 39)
        };
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The bounds are one pixel short of the panel size, so the right and bottom edges of
            // the border stroke fall inside the drawable area.
            var bounds = new Rectangle(0, 0, panel.Width - 1, panel.Height - 1);
            // The path, brush and pen are created and disposed within each paint, so nothing is
            // held between repaints.
            using var path = RoundedRect(bounds, radius);
            using var fill = new System.Drawing.Drawing2D.LinearGradientBrush(bounds, Color.FromArgb(17, 35, 58), Color.FromArgb(6, 15, 31), System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            using var border = new Pen(Color.FromArgb(75, 81, 121, 160));
            e.Graphics.FillPath(fill, path);
            e.Graphics.DrawPath(border, path);
        };
        return panel;
    }

    /// <summary>
    /// Returns a label with no parent, coloured JetTextSoft unless a colour is given; the caller
    /// must add it to a container.
    /// </summary>
    internal static Label MakeLabel(string text, int x, int y, int w, int h, float size = 9f, FontStyle style = FontStyle.Regular, Color? color = null)
    {
        return new Label
        {
            Left = x,
            Top = y,
            Width = w,
            Height = h,
            Text = text,
            Font = new Font("Segoe UI", size, style),
            ForeColor = color ?? JetTextSoft,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
    }

    /// <summary>
    /// Handles string messages posted from the embedded web page, with a null result treated as
    /// empty text. Each recognised command is queued onto the UI thread with BeginInvoke, and
    /// unrecognised text is ignored.
    /// </summary>
    private void WebMessageReceived(object? _, CoreWebView2WebMessageReceivedEventArgs msgArgs)
    {
        var msg = msgArgs.TryGetWebMessageAsString() ?? "";
        if (msg == "velratec-refresh")
        {
            BeginInvoke(new Action(async () => await RefreshBookedFlightsFromUiAsync()));
        }
        else if (msg == "velratec-fly")
        {
            BeginInvoke(new Action(async () =>
            {
                // With a flight selected, the command raises the refresh-flight button's click, so
                // whatever that button's handler does runs here as well.
                if (_flightCombo.SelectedItem is FlightOption selected)
                {
                    _refreshFlightButton.PerformClick();
                }
                else
                {
                    _loginStatusLabel.Text = _flightCombo.Items.Count == 0
                        ? "No booked flight selected - refreshing booked flights..."
                        : "Select a booked flight before pressing Fly This";
                    RenderCurrentStatus();
                    // The booked-flight list is reloaded only when it is empty and a session key
                    // is present; with items present, the user is only asked to pick one.
                    if (_flightCombo.Items.Count == 0 && _velratecSessionKey.Length > 0)
                    {
                        await LoadFlightListAsync(true);
                    }
                }
            }));
        }
        else if (msg == "velratec-clear")
        {
            BeginInvoke(new Action(async () => await HandleClearFlightRequestAsync("VelraTec flight overlay")));
        }
        else if (msg.StartsWith("velratec-select:", StringComparison.OrdinalIgnoreCase) &&
                 int.TryParse(msg["velratec-select:".Length..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var selectedIndex))
        {
            BeginInvoke(new Action(() =>
            {
                // Indices outside the combo's items, including negatives, are dropped, so setting
                // SelectedIndex cannot throw here.
                if (selectedIndex >= 0 && selectedIndex < _flightCombo.Items.Count)
                    _flightCombo.SelectedIndex = selectedIndex;
            }));
        }
        else if (msg.StartsWith("velratec-route:", StringComparison.OrdinalIgnoreCase))
        {
            // The value is decoded before queuing, but the lock is checked on the UI thread when
            // the action runs, so a lock that takes effect in between still blocks the change.
            var routeValue = DecodeWebMessageValue(msg["velratec-route:".Length..]);
            BeginInvoke(new Action(async () =>
            {
                if (IsSessionRouteFlightLevelLocked()) return;
                // Nothing changes while the route text box has not been created.
                if (_routeOverrideText is not null)
                {
                    _routeOverrideText.Text = routeValue;
                    ApplyManualRouteOverride();
                    await RefreshMapRouteAsync();
                }
            }));
        }
        else if (msg.StartsWith("velratec-fl:", StringComparison.OrdinalIgnoreCase))
        {
            // The flight-level text is decoded and normalised here, before the UI-thread action is
            // queued.
            var flightLevelValue = NormaliseFlightLevelInputText(DecodeWebMessageValue(msg["velratec-fl:".Length..]));
            BeginInvoke(new Action(async () =>
            {
                if (IsSessionRouteFlightLevelLocked()) return;
                if (_flightLevelText is not null)
                {
                    _flightLevelText.Text = flightLevelValue;
                    ApplyManualFlightLevelOverride();
                }
            }));
        }
    }

    /// <summary>
    /// Booked-flight entry held in the flight combo box; every field defaults to an empty string.
    /// </summary>
    private sealed class FlightOption
    {
        public string BidId { get; init; } = "";
        public string RouteId { get; init; } = "";
        public string FlightKey { get; init; } = "";
        public string Display { get; init; } = "";
        public string Code { get; init; } = "";
        public string FlightNum { get; init; } = "";
        public string DepIcao { get; init; } = "";
        public string ArrIcao { get; init; } = "";
        public string DepName { get; init; } = "";
        public string ArrName { get; init; } = "";
        public string DistanceNm { get; init; } = "";
        public string FlightTime { get; init; } = "";
        public string BlockTime { get; init; } = "";
        public string EstTime { get; init; } = "";
        /// <summary>
        /// Display text wins when set. Otherwise the text is code plus number, then each airport as
        /// its name with the ICAO in brackets, or the ICAO alone; Code "AB", FlightNum "12",
        /// DepIcao "EGLL" with no name, ArrName "Gatwick" and ArrIcao "EGKK" give "AB12  EGLL
        /// -&gt;  Gatwick (EGKK)".
        /// </summary>
        public override string ToString()
        {
            if (Display.Length > 0) return Display;

            var dep = DepName.Length > 0 ? DepName + " (" + DepIcao + ")" : DepIcao;
            var arr = ArrName.Length > 0 ? ArrName + " (" + ArrIcao + ")" : ArrIcao;

            return $"{Code}{FlightNum}  {dep}  ->  {arr}";
        }
    }

    private sealed partial class LogbookRouteMapPanel : Panel
    {
        private LocalLogbookRecord _record;
        private readonly System.Windows.Forms.Timer _timer;
        private float _progress;
    }

    /// <summary>
    /// Creates a stat card in the host table and returns its value label, so the caller can update
    /// the number later.
    /// </summary>
    internal static Label AddStat(TableLayoutPanel host, string title, string value, Color accent)
    {
        var card = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(5),
            Padding = new Padding(10),
            BackColor = Color.FromArgb(15, 23, 42) // dark card so accents are readable
        };
        var titleLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 22,
            Text = title,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 8f, FontStyle.Bold),
            ForeColor = accent,
            BackColor = Color.Transparent
        };
        var valueLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = value,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            AutoEllipsis = true
        };
        // The Fill label is added before the Top title because WinForms docks controls in reverse
        // order of addition; the title claims its 22 px strip first and the value fills the rest.
        card.Controls.Add(valueLabel);
        card.Controls.Add(titleLabel);
        host.Controls.Add(card);
        return valueLabel;
    }

    /// <summary>
    /// rawLog switches to a fixed-width font with both scroll bars and no wrapping, so long raw
    /// lines keep their columns; otherwise text wraps with vertical scrolling only.
    /// </summary>
    internal static TextBox CreateSilentTextBox(bool rawLog)
    {
        return new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = rawLog ? ScrollBars.Both : ScrollBars.Vertical,
            WordWrap = !rawLog,
            BackColor = Color.FromArgb(2, 6, 23),
            ForeColor = Color.FromArgb(226, 232, 240),
            BorderStyle = BorderStyle.None,
            Font = rawLog ? new Font("Consolas", 9f) : new Font("Segoe UI", 10.2f),
        };
    }
    /// <summary>
    /// Picks one timestamp per record: submitted, else ended, else started, else null. A submitted
    /// record is therefore keyed by its submission time even when it also has start and end times.
    /// </summary>
    internal static DateTime? LogbookLogicalUtc(LocalLogbookRecord r) => r.SubmittedUtc ?? r.EndedUtc ?? r.StartedUtc;

    /// <summary>
    /// Upper-cases and removes all whitespace: " ab 12 " gives "AB12", and null gives an empty
    /// string.
    /// </summary>
    internal static string LogbookNormCode(string? value)
        => Regex.Replace((value ?? "").Trim().ToUpperInvariant(), @"\s+", "");

    /// <summary>
    /// Formats the logical timestamp as yyyyMMdd from the value as stored, with no time-zone
    /// conversion. A record with no timestamp gets "nodate", so all such records share one day key.
    /// </summary>
    internal static string LogbookFlightDayKey(LocalLogbookRecord r)
    {
        var utc = LogbookLogicalUtc(r);
        if (utc is null) return "nodate";
        return utc.Value.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Joins the normalised flight number, departure and arrival with colons, as in
    /// "AB12:EGLL:EGKK"; missing parts leave empty segments, such as "AB12::".
    /// </summary>
    internal static string LogbookRouteKey(LocalLogbookRecord r)
        => LogbookNormCode(r.FlightNumber) + ":" + LogbookNormCode(r.Departure) + ":" + LogbookNormCode(r.Arrival);

    /// <summary>
    /// Parses FlightTime to whole seconds, trying TimeSpan first and then two looser patterns. Dots
    /// become colons first, so "1.30" reads as 1:30 and gives 5400; blank or unparseable text gives
    /// null.
    /// </summary>
    internal static int? LogbookDurationSeconds(LocalLogbookRecord r)
    {
        var raw = (r.FlightTime ?? "").Trim();
        if (raw.Length == 0) return null;
        raw = raw.Replace('.', ':');

        // Text that TimeSpan rejects falls through to the two regex patterns below.
        if (TimeSpan.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var ts))
            return (int)Math.Round(ts.TotalSeconds);

        // Hours, minutes and seconds with any single non-digit separator and up to three hour
        // digits: "1h05m30" gives 3600 + 300 + 30 = 3930.
        var hms = Regex.Match(raw, @"^(\d{1,3})\D(\d{1,2})\D(\d{1,2})$");
        if (hms.Success &&
            int.TryParse(hms.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var h) &&
            int.TryParse(hms.Groups[2].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var m) &&
            int.TryParse(hms.Groups[3].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var s))
            return h * 3600 + m * 60 + s;

        // Hours and minutes with any single non-digit separator: "1h30" gives 5400.
        var hm = Regex.Match(raw, @"^(\d{1,3})\D(\d{1,2})$");
        if (hm.Success &&
            int.TryParse(hm.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out h) &&
            int.TryParse(hm.Groups[2].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out m))
            return h * 3600 + m * 60;

        return null;
    }

    internal static string LogbookLandingRateKey(LocalLogbookRecord r)
    {
        // Rounds half away from zero with invariant formatting, so -152.5 fpm gives "-153" and
        // 80.4 gives "80"; a missing landing rate gives "nolr".
        if (r.LandingRateFpm is not double lr) return "nolr";
        return Math.Round(lr, 0, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Combines route, day, whole-second duration and rounded landing rate; a record with no times
    /// and no rate gives "flight:AB12:EGLL:EGKK:nodate:notime:nolr".
    /// </summary>
    internal static string LogbookTripKey(LocalLogbookRecord r)
    {
        var duration = LogbookDurationSeconds(r);
        var lr = LogbookLandingRateKey(r);
        return "flight:" + LogbookRouteKey(r) + ":" + LogbookFlightDayKey(r) + ":" + (duration?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "notime") + ":" + lr;
    }

    /// <summary>
    /// Lazily yields keys from most to least specific. It yields the PIREP id when positive, the
    /// trimmed session id when present, and the trip key always. Next come day-level keys that keep
    /// duration, rate or both as the data allows, a minute-stamp key when any timestamp exists, and
    /// the loose route-plus-day key only when requested. Each record yields between one and eight
    /// keys.
    /// </summary>
    internal static IEnumerable<string> LogbookDedupKeys(LocalLogbookRecord r, bool includeLooseServerWinKey)
    {
        if (r.PirepId > 0) yield return "pirep:" + r.PirepId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(r.SessionId)) yield return "session:" + r.SessionId.Trim();

        var route = LogbookRouteKey(r);
        var day = LogbookFlightDayKey(r);
        var duration = LogbookDurationSeconds(r);
        var lr = LogbookLandingRateKey(r);

        // Strong enough to collapse the same flight from server + local and from
        // retried live jobs/finalise paths without relying on PIREP id alone.
        yield return LogbookTripKey(r);
        // This key repeats the trip key's parts under another prefix, but only when both duration
        // and rate are real, so records lacking them cannot match each other through placeholder
        // values here.
        if (duration is not null && lr != "nolr")
            yield return "flightday-duration-lr:" + route + ":" + day + ":" + duration.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + lr;
        if (duration is not null)
            yield return "flightday-duration:" + route + ":" + day + ":" + duration.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (lr != "nolr")
            yield return "flightday-lr:" + route + ":" + day + ":" + lr;

        // Uses yyyyMMddHHmm of the logical timestamp, so two records of one route stamped within
        // the same clock minute share this key.
        var utc = LogbookLogicalUtc(r);
        if (utc is not null)
            yield return "flightday-minute:" + route + ":" + utc.Value.ToString("yyyyMMddHHmm", System.Globalization.CultureInfo.InvariantCulture);

        // Ignores time, duration and rate, so any two records of the same route on the same day
        // share this key.
        if (includeLooseServerWinKey)
            yield return "serverwins-flightday:" + route + ":" + day;
    }
    /// <summary>
    /// Formats hours and minutes of utc, or of fallbackUtc when utc is null.
    /// </summary>
    private static string FormatBlueSkyClock(DateTime? utc, DateTime fallbackUtc)
    {
        return (utc ?? fallbackUtc).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// phaseKey is added to emitted only after the blank-line and null-time checks pass, so a
    /// skipped call leaves the phase free for a later one, while a repeat of an emitted key is
    /// dropped. sequence is incremented once per added line, so each item gets the next number.
    /// </summary>
    private static void AddBlueSkyEvent(List<BlueSkyLogItem> lines, DateTime? utc, string? line, string phaseKey, HashSet<string> emitted, DateTime fallbackUtc, ref long sequence)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        if (utc is null) return;
        if (!emitted.Add(phaseKey)) return;
        lines.Add(new BlueSkyLogItem(utc.Value, $"[{FormatBlueSkyClock(utc, fallbackUtc)}z] {line}", 10, sequence++));
    }

    /// <summary>
    /// Accepts a pushback only when both times exist, it starts before taxi (if a taxi time is
    /// known), and it lasts at least 6 s. The sample nearest its start, found by
    /// FindNearestSampleWithin with a limit of 10, must be on the ground with the brake off and all
    /// four engines stopped. It must also show 1.5 to under 12 kt ground speed and under 6 kt
    /// indicated and true airspeed; 3 kt with engines off passes, while 12 kt or any running engine
    /// fails.
    /// </summary>
    private static bool IsGenuinePushback(SessionSummary? summary, List<SimSnapshot> samples)
    {
        if (summary?.PushbackStartedUtc is null || summary.PushbackCompletedUtc is null) return false;
        if (summary.TaxiStartedUtc is not null && summary.PushbackStartedUtc.Value >= summary.TaxiStartedUtc.Value) return false;
        if ((summary.PushbackCompletedUtc.Value - summary.PushbackStartedUtc.Value).TotalSeconds < 6) return false;

        var sample = FindNearestSampleWithin(samples, summary.PushbackStartedUtc.Value, 10);
        if (sample is null) return false;

        var anyEngineRunning = sample.Engine1Running || sample.Engine2Running || sample.Engine3Running || sample.Engine4Running;
        return sample.OnGround && !sample.ParkingBrakeSet && !anyEngineRunning &&
               sample.GroundSpeedKt >= 1.5 && sample.GroundSpeedKt < 12 &&
               sample.IndicatedAirspeedKt < 6 && sample.TrueAirspeedKt < 6;
    }

    internal static string FormatSampleClock(SimSnapshot s)
        => s.Utc.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Stamps the line with the sample's own time and uses the caller's running sequence counter,
    /// incremented for each added line.
    /// </summary>
    private void AddBlueSkyCockpit(List<BlueSkyLogItem> lines, SimSnapshot sample, string? line, ref long sequence)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        lines.Add(new BlueSkyLogItem(sample.Utc, $"[{FormatSampleClock(sample)}z] {line}", 20, sequence++));
    }

    /// <summary>
    /// Keeps samples from 5 s before the stable time onward, and drops those whose latitude and
    /// longitude are both within 0.000001 degrees of zero; a sample at (0, 0.5) is kept.
    /// </summary>
    private bool IsStableTrackingSample(SimSnapshot s, DateTime trackingStableUtc)
    {
        if (s.Utc < trackingStableUtc.AddSeconds(-5)) return false;
        if (Math.Abs(s.LatitudeDeg) < 0.000001 && Math.Abs(s.LongitudeDeg) < 0.000001) return false;

        return true;
    }

    /// <summary>
    /// Phase names come from MapPirepPhase, and only Approach, Final Approach and Landing count;
    /// the gear and landing-light labels below switch wording on this test.
    /// </summary>
    private bool IsApproachOrLandingPhase(SimSnapshot sample, int sampleIndex, SessionSummary? summary, int sampleCount)
    {
        var phase = MapPirepPhase(sample, summary, sampleIndex, sampleCount);
        return phase is "Approach" or "Final Approach" or "Landing";
    }

    private string GearLabel(SimSnapshot sample, int sampleIndex, SessionSummary? summary, int sampleCount)
        => IsApproachOrLandingPhase(sample, sampleIndex, summary, sampleCount) ? "Landing Gear" : "Gear Handle";

    private string LandingLightsLabel(SimSnapshot sample, int sampleIndex, SessionSummary? summary, int sampleCount)
        => IsApproachOrLandingPhase(sample, sampleIndex, summary, sampleCount) ? "Landing lights" : "LDG lights";

    /// <summary>
    /// Rate-limits snapshot rows through the caller-held lastLoggedUtc, which moves only when true
    /// is returned, and the first call always emits. After that, samples under 3 s apart are
    /// skipped, and after touchdown, ground samples under 10 s apart are skipped too. With the last
    /// row at 12:00:00, a 12:00:04 sample after touchdown is skipped on the ground but kept in the
    /// air.
    /// </summary>
    internal static bool LocalBlueSkyShouldEmitSnapshot(
        ref DateTime? lastLoggedUtc,
        SimSnapshot sample,
        bool afterTouchdown)
    {
        if (lastLoggedUtc is not null)
        {
            var elapsed = sample.Utc - lastLoggedUtc.Value;

            // Keep snapshot rows dense enough to show configuration changes
            // without logging every telemetry sample.
            if (elapsed.TotalSeconds < 3)
                return false;

            if (afterTouchdown && sample.OnGround && elapsed.TotalSeconds < 10)
                return false;
        }

        lastLoggedUtc = sample.Utc;
        return true;
    }

    /// <summary>
    /// Emits at most one snapshot block per key. The key is marked only once a sample is found
    /// within maxSeconds (90 by default) of utc, so a failed match can be retried later with
    /// another time.
    /// </summary>
    private void AddBlueSkySnapshotEvents(List<BlueSkyLogItem> lines, HashSet<string> emitted, List<SimSnapshot> samples, SessionSummary? summary, string key, DateTime? utc, string label, bool airportBlock, double maxSeconds = 90)
    {
        if (utc is null || emitted.Contains(key)) return;
        var sample = FindNearestSampleWithin(samples, utc.Value, maxSeconds);
        if (sample is null) return;
        emitted.Add(key);
        AppendBlueSkySnapshotBlock(lines, sample, summary, label, airportBlock);
    }

    /// <summary>
    /// Stamps the line with ts and orders it by the sample's own Sequence; the variant below, which
    /// takes no sample, uses sequence 0.
    /// </summary>
    private static void AddBlueSkyRaw(string? text, List<BlueSkyLogItem> lines, DateTime ts, SimSnapshot sample)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        lines.Add(new BlueSkyLogItem(ts, $"[{ts:HH:mm}z] {text}", 40, sample.Sequence));
    }

    private static void AddBlueSkyRawNoSample(string? text, List<BlueSkyLogItem> lines, DateTime ts)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        lines.Add(new BlueSkyLogItem(ts, $"[{ts:HH:mm}z] {text}", 45, 0L));
    }

}
