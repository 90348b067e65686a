/*
 * Builds the main tracking window and wires its behaviour. It sizes the form to the current screen
 * and creates a header with status lights, a map area with a WebView2 and a flight-selection card
 * over it, an instrument panel, and a bottom action bar. It also creates a set of hidden controls
 * that the rest of the partial class reads and writes as state holders. Buttons and the flight
 * combo call async loaders. The simulator provider's snapshot, message and connection-lost events
 * feed the detector and recorder, and rendering is posted to the UI thread with BeginInvoke. Load
 * starts recorder flushing and simulator polling before loading booked flights, and FormClosing
 * confirms, seals and disposes.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Globalization;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using JetTrack.Detection;
using JetTrack.Models;
using JetTrack.Providers;

namespace JetTrack;

// Flat dashboard: WinForms chrome around the VelraTec map and OFP context.
public sealed partial class ProbeForm : Form
{
    /// <summary>
    /// Simulator polling timer; FormClosing stops it together with the flush timer before the
    /// provider and recorder are disposed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pollTimer = new();
    /// <summary>
    /// Load sets this to 5000 ms and calls _recorder.Flush on each tick, so buffered recording data
    /// is written roughly every five seconds; it is stopped on close before the recorder is
    /// disposed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _flushTimer = new();
    /// <summary>
    /// Not readonly. IsTrackingStarted gates all snapshot and event recording in SnapshotReceived
    /// and decides which warning FormClosing shows.
    /// </summary>
    private StateChangeDetector _detector = new();
    /// <summary>
    /// Cancelled first thing in FormClosing, ahead of stopping timers and disposing the provider.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Label> _summaryValueLabels = new();
    /// <summary>
    /// Case-insensitive, so a lookup for "callsign" finds the label registered under "Callsign".
    /// </summary>
    private readonly Dictionary<string, Label> _summaryValueByKey = new(StringComparer.OrdinalIgnoreCase);
    private string _mapRouteKey = "";
    /// <summary>
    /// DateTime.MinValue serves as the "nothing seen yet" starting value here and in the other
    /// timestamp fields below.
    /// </summary>
    private DateTime _mapLastAircraftUtc = DateTime.MinValue;
    private Color _flightPanelBorderColor = Color.FromArgb(170, 170, 170);
    /// <summary>
    /// Same neutral grey as the border but with alpha 28, so the glow is a faint halo of the border
    /// colour.
    /// </summary>
    private Color _flightPanelGlowColor = Color.FromArgb(28, 170, 170, 170);
    private string _flightPanelStateText = "Select booked flight";
    private readonly List<FlightOption> _flightOptions = new();
    // Live progress is always enabled; throttling/ETA rules remain below.
    private bool _liveUpdatesEnabled = true;
    /// <summary>
    /// Both live-update timestamps start at DateTime.MinValue, meaning no live update has been
    /// scheduled or sent in this session yet.
    /// </summary>
    private DateTime _nextLiveUpdateUtc = DateTime.MinValue;
    private DateTime _lastLiveUpdateUtc = DateTime.MinValue;
    private string _lastLiveSentPhase = "";
    /// <summary>
    /// Initial text only; the 600/900 figures describe the throttle intervals applied by the
    /// live-update code, not values enforced by this field.
    /// </summary>
    private string _liveStatus = "Live: enabled - throttled 600/900s updates";
    private string _liveEtaText = "-";
    private string _liveDistanceText = "";
    /// <summary>
    /// An empty string means there is no session. The Fly This handler and the flight combo handler
    /// both test Length &gt; 0 before loading anything from the server.
    /// </summary>
    private string _velratecSessionKey = "";
    private string _velratecPilotCode = "";
    private string _velratecFirstName = "";
    private string _velratecLastName = "";
    private string _velratecFlightSummary = "No flight context loaded";
    private string _velratecFlightCode = "";
    private string _velratecFlightNum = "";
    private string _velratecDepIcao = "";
    private string _velratecArrIcao = "";
    private string _velratecDepName = "";
    private string _velratecArrName = "";
    private string _velratecScheduledArrIcao = "";
    private string _velratecAircraft = "";
    private string _velratecAircraftType = "";
    private string _velratecAircraftRegistration = "";
    private string _velratecRoute = "";
    /// <summary>
    /// Route sources are kept separately (manual override, locked session route, SimBrief route) so
    /// route-selection code can choose among them without losing any one of them.
    /// </summary>
    private string _manualRouteOverride = "";
    private string _lockedSessionRoute = "";
    private string _simbriefRoute = "";
    private string _simbriefOrigin = "";
    private string _simbriefDestination = "";
    private string _simbriefFlightNumber = "";
    private string _simbriefAircraftType = "";
    private string _simbriefStatus = "SimBrief: not fetched";
    private string _sayIntentionsStatus = "SayIntentions: not synced";
    /// <summary>
    /// Updated from snapshot.Utc only for snapshots that pass the stability gate in
    /// SnapshotReceived; unstable samples leave it unchanged.
    /// </summary>
    private DateTime _lastSnapshotUtc = DateTime.MinValue;
    private DateTime _nextConnectAttemptUtc = DateTime.MinValue;
    private string _lastStatus = "Starting";
    /// <summary>
    /// A phase label that temporarily replaces the detected phase until
    /// _transientPhaseOverrideUntilUtc has passed.
    /// </summary>
    private string _transientPhaseOverride = "";
    private DateTime _transientPhaseOverrideUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Written by the ProviderMessage handler, which skips rendering when the same text arrives
    /// twice in a row. SnapshotReceived also overwrites it with a "Sample: ... IAS ... ALT ..."
    /// line on every snapshot.
    /// </summary>
    private string _lastProviderMessage = "";
    private string _lastFlightPanelRenderKey = "";
    private DateTime _lastEngineStartBlockedMessageUtc = DateTime.MinValue;
    private DateTime _resumePromptDeferredUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Running total of simulator outage time during an active flight, plus the most recent reason
    /// passed to MarkSimInterrupted.
    /// </summary>
    private TimeSpan _simInterruptionTotalDuration = TimeSpan.Zero;
    private string _lastSimInterruptionReason = "";

    public ProbeForm(JetTrackLoginContext loginContext)
    {
        // Disables automatic font/DPI scaling, so the hard-coded pixel positions and sizes below
        // are used exactly as written.
        AutoScaleMode = AutoScaleMode.None;
        _loginContext = loginContext;
        Text = "Jet Track v2.81";
        // Reading Handle forces the window handle to be created here. That lets Screen.FromHandle
        // pick the monitor the form is on and gives SimConnectProvider a real handle. BeginInvoke
        // calls in the event handlers also need that handle.
        var screen = Screen.FromHandle(Handle).WorkingArea;
        // Clamped to 980–1180 wide and 790–900 tall. A 1920×1040 working area gives min(1180,
        // max(980, 1740)) = 1180 by min(900, max(790, 990)) = 900. A 1280×720 area gives 1100 by
        // 790, because 720 − 50 = 670 is raised to the 790 minimum.
        ClientSize = new Size(Math.Min(1180, Math.Max(980, screen.Width - 180)), Math.Min(900, Math.Max(790, screen.Height - 50)));
        MinimumSize = new Size(980, 790);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer makes the form paint
        // itself into an off-screen buffer, which avoids flicker from the custom-drawn panels.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        ShowInTaskbar = true;
        ShowIcon = true;
        Icon = LoadAppIcon();

        // Sessions are stored per user under LocalApplicationData\JetTrack\sessions.
        _sessionRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetTrack", "sessions");
        // The recorder and provider exist before any event handler is attached further down. No
        // snapshot can be recorded until Load starts polling.
        _recorder = CreateFreshRecorder();
        _provider = new SimConnectProvider(Handle);

        var panel = new Panel { Dock = DockStyle.Fill, BackColor = JetBg };
        Controls.Add(panel);
        _mainStatusLabel = new Label { Visible = false, Text = "" };
        panel.Controls.Add(_mainStatusLabel);

        // These card value fields are assigned from MakeHidden so later status code has labels to
        // write into; none of them is placed in the visible layout here.
        _modeCardValue = MakeHidden();
        _trackingCardValue = MakeHidden();
        _flightCardValue = MakeHidden();
        _aircraftCardValue = MakeHidden();
        _liveCardValue = MakeHidden();
        _weatherCardValue = MakeHidden();
        _acarsCardValue = MakeHidden();
        _simbriefCardValue = MakeHidden();

        // Kept as a 1×1 invisible control off-screen at −10,−10, so code that fills the flight
        // panel still has a live target.
        _flightPanel = new TableLayoutPanel { Visible = false, Width = 1, Height = 1, Left = -10, Top = -10 };
        panel.Controls.Add(_flightPanel);

        // With a 1180×900 client area: contentH = 900 − 64 − 8 − 14 = 814, contentW = 1152, rightW
        // = clamp(1152 × 0.35 = 403) to 410, actionW = dashboardW = max(600, 1152 − 410 − 12 − 36)
        // = 694, and dashboardH = max(360, 814 − 48 − 12 − 44) = 710.
        const int outer = 14;
        const int gap = 12;
        const int headerH = 64;
        int contentH = ClientSize.Height - headerH - 8 - outer;
        int contentW = ClientSize.Width - (outer * 2);
        int rightW = Math.Min(520, Math.Max(410, (int)(contentW * 0.35)));
        int actionH = 48;
        int actionW = Math.Max(600, contentW - rightW - gap - 36);
        int dashboardH = Math.Max(360, contentH - actionH - gap - 44);
        int dashboardW = Math.Max(600, contentW - rightW - gap - 36);

        _header = new Panel { Left = 0, Top = 0, Width = ClientSize.Width, Height = headerH, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = JetBg };
        // Draws a divider along the header's bottom edge inset 20px at each end. It then draws a
        // rounded dark shell starting at x = 398, where the first status light sits, and running
        // to 18px from the right edge, at least 470px wide. The outline is inset 1px with radius
        // 13 so it sits inside the radius-14 fill.
        _header.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var border = new Pen(Color.FromArgb(40, 90, 135), 1);
            e.Graphics.DrawLine(border, 20, _header.Height - 1, _header.Width - 20, _header.Height - 1);
            int statusShellLeft = 398;
            int statusShellWidth = Math.Max(470, _header.Width - statusShellLeft - 18);
            var shellRect = new Rectangle(statusShellLeft, 28, statusShellWidth, 28);
            using var shellBrush = new SolidBrush(Color.FromArgb(4, 12, 26));
            FillRounded(e.Graphics, shellBrush, shellRect, 14);
            using var shellPen = new Pen(Color.FromArgb(35, 72, 110), 1);
            DrawRounded(e.Graphics, shellPen, new Rectangle(shellRect.X + 1, shellRect.Y + 1, shellRect.Width - 2, shellRect.Height - 2), 13);
        };
        panel.Controls.Add(_header);

        // Uses the dedicated header brand image, falling back to the flight.png icon at 42×42 when
        // LoadHeaderBrandImage returns null.
        var brand = new PictureBox { Left = 20, Top = 13, Width = 44, Height = 36, BackColor = JetBg, SizeMode = PictureBoxSizeMode.Zoom, Image = LoadHeaderBrandImage() ?? LoadIconImage("flight.png", 42, 42) };
        _header.Controls.Add(brand);
        var title = new Label { Left = 76, Top = 15, Width = 120, Height = 34, Text = "Jet Track", Font = new Font("Segoe UI", 15.5f, FontStyle.Bold), ForeColor = Color.White, BackColor = JetBg, TextAlign = ContentAlignment.MiddleLeft };
        _header.Controls.Add(title);
        var versionPill = new Label { Left = 205, Top = 21, Width = 64, Height = 22, Text = "v2.81", Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.White, BackColor = Color.FromArgb(42, 56, 78), TextAlign = ContentAlignment.MiddleCenter };
        _header.Controls.Add(versionPill);
        var headline = new Label { Left = 300, Top = 7, Width = 390, Height = 28, Text = "", Font = new Font("Segoe UI", 13.5f, FontStyle.Bold), ForeColor = Color.White, BackColor = JetBg, TextAlign = ContentAlignment.MiddleCenter, Visible = false };
        _header.Controls.Add(headline);
        // The two light/label pairs sit inside the rounded shell painted by the header. Each light
        // is at Top 40, and each label is moved to Top 36 after HeaderStatusLabel creates it at
        // the given x.
        _velratecLight = new StatusLight { Left = 398, Top = 40, State = StatusLight.LightState.Green, BackColor = JetBg };
        _velratecIndicatorLabel = HeaderStatusLabel("VelraTec Server: connected", 422);
        _velratecIndicatorLabel.Top = 36;
        _velratecIndicatorLabel.BackColor = JetBg;
        _simLight = new StatusLight { Left = 612, Top = 40, State = StatusLight.LightState.Red, BackColor = JetBg };
        _simIndicatorLabel = HeaderStatusLabel("Simulator: not connected", 636);
        _simIndicatorLabel.Top = 36;
        _simIndicatorLabel.BackColor = JetBg;
        // The live badge starts hidden at 1×1; it is added to the header last, so it stacks above
        // the lights and labels.
        _liveAcarsBadge = new LiveAcarsFlashBadge { Left = 0, Top = 0, Width = 1, Height = 1, Active = true, Error = false, BackColor = JetBg, Visible = false };
        _header.Controls.Add(_velratecLight);
        _header.Controls.Add(_velratecIndicatorLabel);
        _header.Controls.Add(_simLight);
        _header.Controls.Add(_simIndicatorLabel);
        // This shell starts hidden, off-screen and 1×1. Its Paint draws a pill outline whose
        // corner radius is half its height, so it stays fully rounded at any size it is later
        // given.
        _headerStatusShell = new Panel { Left = -20, Top = -20, Width = 1, Height = 1, BackColor = JetBg, Visible = false };
        _headerStatusShell.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var rect = new Rectangle(0, 0, _headerStatusShell.Width - 1, _headerStatusShell.Height - 1);
            using var border = new Pen(Color.FromArgb(35, 72, 110), 1);
            DrawRounded(e.Graphics, border, rect, _headerStatusShell.Height / 2);
        };
        _headerStatusShell.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _header.Controls.Add(_headerStatusShell);
        _topModePillLabel = new Label { Dock = DockStyle.Fill, Text = "Waiting for sim", Padding = new Padding(18, 0, 18, 0), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.Black, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };
        _headerStatusShell.Controls.Add(_topModePillLabel);
        _header.Controls.Add(_liveAcarsBadge);

        // The dashboard fills the area below the header with an 8px gap and stretches on all four
        // sides. Its background and HUD come from PaintHud.
        _dashboard = new Panel { Left = outer, Top = headerH + 8, Width = contentW, Height = contentH, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.FromArgb(5, 12, 26) };
        _dashboard.Paint += (_, e) => PaintHud(e.Graphics);
        panel.Controls.Add(_dashboard);

        // Anchored top/left/right only, so window resizes widen the map area but do not stretch it
        // vertically through anchoring.
        _mapWrap = RoundedPanel(18, 18, dashboardW, dashboardH, 16);
        _mapWrap.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _dashboard.Controls.Add(_mapWrap);

        _flightCard = new Panel { Left = 24, Top = 34, Width = 300, Height = 446, BackColor = Color.Transparent };
        // Paints in three layers: a 15px translucent glow around a rectangle inflated by 4px, then
        // a mostly opaque dark fill, then a thin border. Both the fill and the border use radius
        // 18.
        _flightCard.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var rect = new Rectangle(0, 0, _flightCard.Width - 1, _flightCard.Height - 1);
            using var glow = new Pen(Color.FromArgb(26, 56, 167, 255), 15);
            DrawRounded(e.Graphics, glow, Rectangle.Inflate(rect, 4, 4), 24);
            using var fill = new SolidBrush(Color.FromArgb(232, 5, 12, 26));
            FillRounded(e.Graphics, fill, rect, 18);
            using var border = new Pen(Color.FromArgb(95, 42, 100, 165), 1);
            DrawRounded(e.Graphics, border, rect, 18);
        };
        _mapWrap.Controls.Add(_flightCard);
        // The card starts hidden even though it is fully built.
        _flightCard.Visible = false;

        var flightCardTitle = MakeLabel("VelraTec flight", 18, 14, 220, 24, 9, FontStyle.Bold, Color.White);
        _flightCard.Controls.Add(flightCardTitle);
        _flightCombo = new ComboBox { Left = 18, Top = 52, Width = 226, Height = 24, DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f, FontStyle.Bold), BackColor = Color.FromArgb(18, 31, 51), ForeColor = Color.White };
        // Owner-draw for the dark theme. Index −1 occurs when there is no item to draw, and then
        // only the default background is painted. The selected row gets the lighter blue, and long
        // flight names are cut with an ellipsis.
        _flightCombo.DrawItem += (_, e) =>
        {
            e.DrawBackground();
            if (e.Index < 0) return;

            using var brush = new SolidBrush((e.State & DrawItemState.Selected) == DrawItemState.Selected
                ? Color.FromArgb(44, 92, 150)
                : Color.FromArgb(18, 31, 51));
            e.Graphics.FillRectangle(brush, e.Bounds);

            string text = _flightCombo.Items[e.Index]?.ToString() ?? string.Empty;
            TextRenderer.DrawText(
                e.Graphics,
                text,
                _flightCombo.Font,
                e.Bounds,
                Color.White,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
        _flightCard.Controls.Add(_flightCombo);
        // Refresh and Fly This start disabled. Their enabled and disabled colours are identical,
        // so the disabled state is not shown by colour.
        _refreshBookedFlightsButton = new JetButton
        {
            Left = 18,
            Top = 104,
            Width = 104,
            Height = 38,
            Text = "Refresh",
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            EnabledBackColorEx = Color.FromArgb(37, 99, 235),
            DisabledBackColorEx = Color.FromArgb(37, 99, 235),
            EnabledForeColorEx = Color.White,
            DisabledForeColorEx = Color.White,
            BackColor = Color.FromArgb(37, 99, 235),
            ForeColor = Color.White,
            CornerRadius = 10,
            Enabled = false
        };
        _refreshFlightButton = new JetButton
        {
            Left = 136,
            Top = 104,
            Width = 108,
            Height = 38,
            Text = "Fly This",
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            EnabledBackColorEx = JetOrange,
            DisabledBackColorEx = JetOrange,
            EnabledForeColorEx = Color.White,
            DisabledForeColorEx = Color.White,
            BackColor = JetOrange,
            ForeColor = Color.White,
            CornerRadius = 10,
            Enabled = false
        };
        _flightCard.Controls.Add(_refreshBookedFlightsButton);
        _flightCard.Controls.Add(_refreshFlightButton);
        // The DEP/ARR/ROUTE value labels are kept only as locals, so nothing in this constructor
        // updates them after they are created with "----".
        _flightCard.Controls.Add(MakeLabel("DEP", 18, 174, 42, 20, 8.8f, FontStyle.Bold, Color.FromArgb(56, 189, 248)));
        var depValue = MakeLabel("----", 208, 174, 38, 20, 9, FontStyle.Bold, JetText);
        _flightCard.Controls.Add(depValue);
        _flightCard.Controls.Add(MakeLabel("ARR", 18, 220, 42, 20, 8.8f, FontStyle.Bold, Color.FromArgb(56, 189, 248)));
        var arrValue = MakeLabel("----", 208, 220, 38, 20, 9, FontStyle.Bold, JetText);
        _flightCard.Controls.Add(arrValue);
        _flightCard.Controls.Add(MakeLabel("ROUTE", 18, 266, 60, 20, 8.8f, FontStyle.Bold, Color.FromArgb(56, 189, 248)));
        var routeValue = MakeLabel("----", 208, 266, 38, 20, 9, FontStyle.Bold, JetText);
        _flightCard.Controls.Add(routeValue);
        // This label first shows the heading "SimBrief", but the Fly This and combo handlers
        // overwrite it with flight-loading status text.
        _loginStatusLabel = MakeLabel("SimBrief", 18, 312, 70, 20, 8.8f, FontStyle.Bold, Color.FromArgb(56, 189, 248));
        _flightCard.Controls.Add(_loginStatusLabel);
        _simbriefStatusLabel = MakeLabel("SimBrief waiting", 18, 380, 220, 22, 8.6f, FontStyle.Regular, Color.FromArgb(200, 203, 213, 225));
        _flightCard.Controls.Add(_simbriefStatusLabel);

        // Inset 10px inside the map wrap, with height dashboardH − 20 (690 in the 1180×900
        // example).
        _mapHost = new Panel { Left = 10, Top = 10, Width = _mapWrap.Width - 20, Height = dashboardH - 20, BackColor = Color.Black };
        _mapHost.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _mapWrap.Controls.Add(_mapHost);
        // The map host was added after the flight card, so the card is raised again to stay drawn
        // over the map.
        _flightCard.BringToFront();

        // The try covers only creating and adding the WebView2; if that throws, a centred label
        // naming the exception type takes its place. InitializeMapAsync runs later in the Shown
        // handler, outside this catch.
        try
        {
            var web = new WebView2 { Dock = DockStyle.Fill, BackColor = Color.Black, DefaultBackgroundColor = Color.Black };
            _mapWebView = web;
            _mapHost.Controls.Add(web);
            Shown += async (_, _) =>
            {
                await InitializeMapAsync(web);
            };
        }
        catch (Exception ex)
        {
            _mapHost.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                ForeColor = StatusWarn,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "VelraTec map unavailable\r\n" + ex.GetType().Name
            });
        }
        var flightLevelValue = new Label { Visible = false, Text = "PREFLIGHT" };
        _dashboard.Controls.Add(flightLevelValue);

        // Placed right of the map: x = 18 + dashboardW + gap, with height the larger of dashboardH
        // and contentH − 36. In the 1180×900 example that is x = 724 and height max(710, 778) =
        // 778.
        _instrumentPanel = RoundedPanel(18 + dashboardW + gap, 18, rightW, Math.Max(dashboardH, contentH - 36), 18);
        _instrumentPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        _dashboard.Controls.Add(_instrumentPanel);

        // Fills the instrument panel with 12px side margins and 14px top and bottom margins, and
        // stretches with it on all sides.
        _primaryFlightDisplay = new PrimaryFlightDisplayControl
        {
            Left = 12,
            Top = 14,
            Width = _instrumentPanel.Width - 24,
            Height = _instrumentPanel.Height - 28,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        _instrumentPanel.Controls.Add(_primaryFlightDisplay);

        // Registers the five summary keys in display order.
        AddSummaryControl("Callsign");
        AddSummaryControl("Aircraft");
        AddSummaryControl("Route");
        AddSummaryControl("Altitude");
        AddSummaryControl("Phase");

        _summaryRouteSubtextLabel = MakeHidden();
        _flightLevelText = new TextBox { Left = -100, Top = -100, Width = 1, Height = 1, Visible = false, Text = "" };
        panel.Controls.Add(_flightLevelText);
        // Initial gauge pass with no snapshot, so the HUD has values before the first sample
        // arrives.
        UpdateHudGaugeValues(null);

        // Bottom bar: Top = contentH − actionH − 24 (742 in the example), with height actionH + 18
        // = 66 so the 48px buttons at Top 12 fit inside it.
        _actionBar = RoundedPanel(18, contentH - actionH - 24, actionW, actionH + 18, 16);
        _actionBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _dashboard.Controls.Add(_actionBar);
        // Each BringToFront moves a control to the top, so the final stacking from the top is
        // instrument panel, map wrap, action bar.
        _actionBar.BringToFront();
        _mapWrap.BringToFront();
        _instrumentPanel.BringToFront();

        // Main tracking button to the right of View Log, at least 360px wide or actionW − 300. It
        // starts disabled with the text "Select Flight".
        _startButton = new JetButton
        {
            Left = 12 + 264,
            Top = 12,
            Width = Math.Max(360, actionW - 300),
            Height = actionH,
            Text = "✈   Select Flight",
            Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
            Enabled = false,
            EnabledBackColorEx = Color.FromArgb(220, 63, 63),
            DisabledBackColorEx = Color.FromArgb(220, 63, 63),
            EnabledForeColorEx = Color.White,
            DisabledForeColorEx = Color.White,
            BackColor = Color.FromArgb(220, 63, 63),
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            CornerRadius = 14
        };
        _startButton.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _actionBar.Controls.Add(_startButton);
        _pirepPreviewButton = new JetButton
        {
            Left = 12,
            Top = 12,
            Width = 270,
            Height = actionH,
            Text = "▤   View Log",
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            Enabled = true,
            EnabledBackColorEx = Color.FromArgb(15, 30, 50),
            DisabledBackColorEx = Color.FromArgb(15, 30, 50),
            EnabledForeColorEx = Color.White,
            DisabledForeColorEx = Color.White,
            BackColor = Color.FromArgb(15, 30, 50),
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            CornerRadius = 14
        };
        _pirepPreviewButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _actionBar.Controls.Add(_pirepPreviewButton);
        // The SimBrief, SayIntentions and Logbook buttons share Top 12 and height actionH with the
        // other action buttons, but are created at Left 0.
        _simbriefSettingsButton = new JetButton
        {
            Left = 0,
            Top = 12,
            Width = 150,
            Height = actionH,
            Text = "☰   SimBrief",
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Enabled = true,
            EnabledBackColorEx = Color.FromArgb(15, 30, 50),
            DisabledBackColorEx = Color.FromArgb(15, 30, 50),
            EnabledForeColorEx = Color.White,
            DisabledForeColorEx = Color.White,
            BackColor = Color.FromArgb(15, 30, 50),
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            CornerRadius = 14
        };
        _simbriefSettingsButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _actionBar.Controls.Add(_simbriefSettingsButton);
        _sayIntentionsButton = new JetButton
        {
            Left = 0,
            Top = 12,
            Width = 150,
            Height = actionH,
            Text = "⌁   SayIntentions",
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Enabled = true,
            EnabledBackColorEx = Color.FromArgb(15, 30, 50),
            DisabledBackColorEx = Color.FromArgb(15, 30, 50),
            EnabledForeColorEx = Color.White,
            DisabledForeColorEx = Color.White,
            BackColor = Color.FromArgb(15, 30, 50),
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            CornerRadius = 14
        };
        _sayIntentionsButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _actionBar.Controls.Add(_sayIntentionsButton);
        _logbookButton = new JetButton
        {
            Left = 0,
            Top = 12,
            Width = 140,
            Height = actionH,
            Text = "▦   Logbook",
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Enabled = true,
            EnabledBackColorEx = Color.FromArgb(15, 30, 50),
            DisabledBackColorEx = Color.FromArgb(15, 30, 50),
            EnabledForeColorEx = Color.White,
            DisabledForeColorEx = Color.White,
            BackColor = Color.FromArgb(15, 30, 50),
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            CornerRadius = 14
        };
        _logbookButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _actionBar.Controls.Add(_logbookButton);
        // Skips layout while minimized, when the client area collapses. Any exception from
        // SafeLayoutDashboard is swallowed so a resize cannot close the form.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized)
                return;

            try
            {
                SafeLayoutDashboard();
            }
            catch
            {
                // Never let a resize/layout edge case send the app back to startup.
            }
        };
        // Once shown, re-raises the header, live badge and SayIntentions button so controls added
        // or raised later cannot cover them; failures here are ignored.
        Shown += (_, _) =>
        {
            try
            {
                _header.BringToFront();
                if (_liveAcarsBadge != null) _liveAcarsBadge.BringToFront();
                if (_sayIntentionsButton != null) _sayIntentionsButton.BringToFront();
            }
            catch
            {
                // Startup overlap cleanup must never close the app.
            }
        };
        SafeLayoutDashboard();

        // Invisible inputs and buttons that act as state holders for login, aircraft, SimBrief,
        // route override, bid removal and divert logic. The site URL field is preset to
        // VelraTecBaseUrl.
        _siteUrlText = new TextBox { Visible = false, Text = VelraTecBaseUrl };
        _pilotText = new TextBox { Visible = false };
        _passwordText = new TextBox { Visible = false };
        _loginButton = new Button { Visible = false };
        _aircraftTypeCombo = new ComboBox { Visible = false };
        _aircraftOverrideText = new TextBox { Visible = false };
        _simbriefText = new TextBox { Visible = false };
        _simbriefSaveButton = new Button { Visible = false, Enabled = false };
        _simbriefButton = new Button { Visible = false, Enabled = false };
        _pilotNotesText = new TextBox { Visible = false, Multiline = true };
        _routeOverrideText = new TextBox { Visible = false };
        _removeBidButton = new Button { Visible = false, Enabled = false };
        _divertButton = new Button { Visible = false, Enabled = false };

        panel.Controls.Add(_siteUrlText);
        panel.Controls.Add(_pilotText);
        panel.Controls.Add(_passwordText);
        panel.Controls.Add(_loginButton);
        panel.Controls.Add(_aircraftTypeCombo);
        panel.Controls.Add(_aircraftOverrideText);
        panel.Controls.Add(_simbriefText);
        panel.Controls.Add(_simbriefSaveButton);
        panel.Controls.Add(_simbriefButton);
        panel.Controls.Add(_pilotNotesText);
        panel.Controls.Add(_routeOverrideText);
        panel.Controls.Add(_removeBidButton);
        panel.Controls.Add(_divertButton);

        _phaseStatusLabel = new Label { Visible = false, Text = "Mode: Not connected" };
        panel.Controls.Add(_phaseStatusLabel);
        _statusCardsPanel = new TableLayoutPanel { Visible = false, Width = 1, Height = 1, Left = -20, Top = -20 };
        panel.Controls.Add(_statusCardsPanel);
        _eventStripLabel = new Label { Visible = false, Text = "" };
        panel.Controls.Add(_eventStripLabel);

        // Flight controls start disabled; login and flight-list code enable them later.
        SetFlightControlsEnabled(false);

        _startButton.Click += async (_, _) => await HandleTrackingButtonClickAsync();
        // Fly This without a selected FlightOption only reports the problem. When the list is
        // empty and a session exists, it also reloads booked flights with preserveSelection: true.
        // Otherwise the OFP context for the selection is loaded.
        _refreshFlightButton.Click += async (_, _) =>
        {
            if (_flightCombo.SelectedItem is not FlightOption)
            {
                _loginStatusLabel.Text = _flightCombo.Items.Count == 0
                    ? "No booked flight selected - refreshing booked flights..."
                    : "Select a booked flight before pressing Fly This";
                RenderCurrentStatus();

                if (_flightCombo.Items.Count == 0 && _velratecSessionKey.Length > 0)
                    await LoadFlightListAsync(preserveSelection: true);

                return;
            }

            await LoadFlightContextAsync();
        };

        _refreshBookedFlightsButton.Click += async (_, _) => await RefreshBookedFlightsFromUiAsync();
        _removeBidButton.Click += async (_, _) => await RemoveSelectedBidAsync();
        _divertButton.Click += (_, _) => DivertActiveFlight();
        _flightCombo.SelectedIndexChanged += async (_, _) =>
        {
            // Selection changes are ignored without a VelraTec session, since the OFP cannot be
            // loaded without one.
            if (_flightCombo.SelectedItem is FlightOption option && _velratecSessionKey.Length > 0)
            {
                _loginStatusLabel.Text = "Selected: " + option.Display + " - loading VelraTec OFP...";
                // While a context load is already running, the option's fields are not copied and
                // the map is not reset. LoadFlightContextAsync is still called with the new
                // selection. When no load is running, dep/arr and flight code are updated first,
                // so the summary card and map overlay reflect the choice before the OFP arrives.
                if (!_flightContextLoading)
                {
                    _velratecFlightCode = option.Code;
                    _velratecFlightNum = option.FlightNum;
                    _velratecDepIcao = option.DepIcao;
                    _velratecArrIcao = option.ArrIcao;
                    _velratecDepName = option.DepName;
                    _velratecArrName = option.ArrName;
                    UpdateFlightSummaryCard(_velratecFlightCode + _velratecFlightNum, _lastSnapshot);
                    await ResetMapForNewFlightAsync();
                    await SyncMapFlightOverlayAsync();
                }
                await LoadFlightContextAsync();
            }
        };
        _simbriefSaveButton.Click += (_, _) => SaveSimBriefLookupFromField(showStatus: true);
        _simbriefButton.Click += async (_, _) => await FetchSimBriefAsync();
        _simbriefSettingsButton.Click += (_, _) => ShowSimBriefSettingsDialog();
        _sayIntentionsButton.Click += (_, _) => ShowSayIntentionsSettingsDialog();
        _logbookButton.Click += async (_, _) => await ShowLogbookDialogAsync();
        _pirepPreviewButton.Click += (_, _) => HandlePirepAction();

        _provider.ProviderMessage += (_, msg) =>
        {
            // Marshalled to the UI thread. A message identical to the previous one is dropped, and
            // a null message is treated as empty text.
            BeginInvoke(new Action(() =>
            {
                string next = msg ?? "";
                if (_lastProviderMessage == next)
                    return;

                _lastProviderMessage = next;
                RenderWaitingStatus();
            }));
        };

        _provider.ConnectionLost += (_, reason) =>
        {
            // Ignored once the form is disposed or has no handle, because BeginInvoke needs a live
            // handle. A null reason falls back to "SimConnect connection lost".
            if (IsDisposed || !IsHandleCreated)
                return;

            try
            {
                BeginInvoke(new Action(() =>
                {
                    MarkSimInterrupted(reason ?? "SimConnect connection lost");
                }));
            }
            catch
            {
                // Startup/shutdown races should never prevent the app from opening.
            }
        };

        // Detector and recorder work runs on whichever thread raises this event; only rendering
        // and status updates are posted to the UI thread through BeginInvoke.
        _provider.SnapshotReceived += (_, snapshot) =>
        {
            // Stability is evaluated once per snapshot and reused by every branch below.
            bool stable = IsSimulatorDataStable(snapshot);
            _lastProviderMessage = "Sample: " + TrimForUi(snapshot.AircraftTitle, 28)
                + " IAS " + FormatDisplaySpeedKt(snapshot.IndicatedAirspeedKt)
                + " ALT " + PreferredDisplayAltitudeFt(snapshot).ToString("0", CultureInfo.InvariantCulture);

            // After the session is stopped and sealed, nothing more is recorded or detected, but
            // the snapshot is still rendered at the end.
            if (!_trackingStoppedAndSealed)
            {
                // After a mid-flight simulator interruption, unstable data after reconnecting must
                // not resume or overwrite the preserved session. Only the status text and map
                // aircraft are refreshed, and the method returns.
                if (_simInterruptedDuringActiveFlight && _detector.IsTrackingStarted && !stable)
                {
                    _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss")
                        + " Simulator reconnected but aircraft data is not stable yet; interrupted session is still preserved.";
                    BeginInvoke(new Action(() =>
                    {
                        RenderWaitingStatus();
                    }));
                    _ = RefreshMapAircraftAsync(snapshot);
                    return;
                }

                // With stable data after an interruption, the pilot is asked whether to continue.
                // If they decline, the sample is shown on the map only and is not recorded or
                // rendered to the dashboard.
                if (_simInterruptedDuringActiveFlight && _detector.IsTrackingStarted)
                {
                    bool resumed = PromptForInterruptedFlightContinuation(snapshot, stableAfterReconnect: false);
                    if (!resumed)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            RenderWaitingStatus();
                        }));
                        _ = RefreshMapAircraftAsync(snapshot);
                        return;
                    }
                }

                // Unstable snapshots never reach the recorder, detector or _lastSnapshot; the map
                // is still updated so the aircraft is visible during preflight.
                if (!stable)
                {
                    _lastProviderMessage = DateTime.Now.ToString("HH:mm:ss") + " Simulator not ready - waiting for stable aircraft/location data.";
                    BeginInvoke(new Action(() =>
                    {
                        RenderWaitingStatus();
                    }));
                    // The map must keep working while the dashboard/provider is still
                    // in preflight, even if the snapshot does not pass the recording gate yet.
                    _ = RefreshMapAircraftAsync(snapshot);
                    return;
                }

                _lastSnapshot = snapshot;
                _lastSnapshotUtc = snapshot.Utc;
                // May start tracking automatically from this snapshot, which is why
                // IsTrackingStarted is checked only after this call.
                TryStartTrackingSafetyNet(snapshot);

                if (_detector.IsTrackingStarted)
                {
                    // The raw snapshot is written before events are produced from it, so each
                    // event follows the sample that caused it in the session log.
                    _recorder.WriteSnapshot(snapshot);
                    _engineStartBlockedAutoTracking = false;
                    // Refreshed before every Process call so phase detection uses the current
                    // effective cruise altitude, for example after a route or OFP change
                    // mid-flight.
                    _detector.PlannedCruiseAltitudeFt = EffectiveCruiseAltitudeFt();
                    foreach (var evt in _detector.Process(snapshot))
                    {
                        _recorder.WriteEvent(evt);
                        ApplyTransientVisualState(evt);
                    }
                    // Live updates are queued only while tracking; the throttle decides whether
                    // anything is actually sent.
                    MaybeQueueLiveUpdate(snapshot);
                }
            }
            // Reached for every stable snapshot, including after the session is sealed, so the
            // dashboard keeps showing live aircraft data.
            BeginInvoke(new Action(() =>
            {
                RenderSnapshot(snapshot);
                UpdateLiveStatusViewer();
            }));
        };

        Load += async (_, _) =>
        {
            // Order matters: flushing starts first, then the login context and saved SimBrief
            // lookup are applied, then simulator polling starts, and the booked-flight list loads
            // last with no selection preserved.
            _flushTimer.Interval = 5000;
            _flushTimer.Tick += (_, _) => _recorder.Flush();
            _flushTimer.Start();
            ApplyLoginContext(_loginContext);
            LoadSavedSimBriefLookup();
            RenderWaitingStatus();
            StartSimulatorPollingAfterLogin();
            await LoadFlightListAsync(preserveSelection: false);
        };

        FormClosing += (_, e) =>
        {
            // && binds tighter than ||, so the prompt appears when a session is still recording
            // and not sealed, or when a completed, sealed flight can be submitted but has not been
            // filed. The message text depends on whether tracking is still running.
            bool unfiledCompletedFlight = _trackingStoppedAndSealed && _pirepSubmitEnabled && !_pirepSubmitted;
            if (_detector.IsTrackingStarted && !_trackingStoppedAndSealed || unfiledCompletedFlight)
            {
                var closeChoice = MessageBox.Show(
                    _detector.IsTrackingStarted
                        ? "Jet Track is still recording. Closing now will stop and seal the session without filing a PIREP.\r\n\r\nClose anyway?"
                        : "This flight is recorded and ready to submit, but the PIREP has not been filed.\r\n\r\nClose anyway?",
                    "Jet Track flight in progress",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (closeChoice != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Cancellation and timer stops come before disposal, so no flush tick or poll can
            // reach the recorder or provider once they are disposed.
            _cts.Cancel();
            _pollTimer.Stop();
            _flushTimer.Stop();

            // A normal app close can happen inside the live-position throttle window.
            // Give the server the final known aircraft position before Windows tears
            // the process down, otherwise the bid update can appear slightly stale
            // compared with the JetTrack/offline-log position.
            TrySendFinalLiveUpdateOnClose();

            // A session still open at this point is sealed without writing a stop event before the
            // provider and recorder are released.
            if (!_trackingStoppedAndSealed)
                StopTrackingAndSeal(writeStopEvent: false);
            _provider.Dispose();
            _recorder.Dispose();
        };
    }

}
