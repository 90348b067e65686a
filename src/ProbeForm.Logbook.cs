using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace JetTrack;

public sealed partial class ProbeForm
{
    /// <summary>
    /// Opens the logbook window: the site's PIREPs merged with the local logbook when logged in,
    /// else the local flights only (Send then refreshes from the site first). The window's state
    /// and handlers live in LogbookViewScope.
    /// </summary>
    private async Task ShowLogbookDialogAsync()
    {
        // All window state lives on this scope, and the event handlers are its methods, so each
        // open logbook window has its own state.
        var scope = new LogbookViewScope { owner = this };

        var serverRecords = new List<LocalLogbookRecord>();
        var pillText = "Local flights only - log in to load VelraTec PIREPs";
        // The site is queried only with a pilot id above zero and a session key.
        if (_velratecPilotId > 0 && _velratecSessionKey.Length > 0)
        {
            try
            {
                serverRecords = await FetchServerLogbookRecordsAsync();
                scope.loadedFromServer = true;
                pillText = FormatServerLogbookStatus(serverRecords.Count);
            }
            catch (Exception ex)
            {
                // Any failure of the fetch falls back to local flights. The message is cut to 80
                // characters to fit the pill.
                pillText = "VelraTec logbook unavailable - local flights only: " + TrimForStatus(ex.Message, 80);
            }
        }

        // This runs whether or not the fetch succeeded. serverRecords is empty when the fetch
        // failed or was skipped, so the window always opens with the local flights.
        scope.records = MergeLogbookRecords(serverRecords, LocalLogbookStore.Load());

        var form = new Form
        {
            Text = "Jet Track Logbook",
            Width = 1180,
            Height = 880,
            MinimumSize = new Size(980, 720),
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = JetBg,
            ForeColor = JetText
        };
        scope.form = form;

        // Rows: header, cards, grid, detail tabs, buttons. TabsSelectedIndexChanged resizes rows 2
        // and 3 when the route tab is picked.
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = JetBg, Padding = new Padding(14, 8, 14, 8) };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 86f));
        // Rows 2 and 3 share, 32:68, the height left after the 204 px of fixed rows and the
        // padding.
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 32f));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 68f));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
        scope.shell = shell;

        var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(0, 10, 0, 10) };
        scope.statusPill = new Label
        {
            Dock = DockStyle.Right,
            Width = 460,
            Text = pillText,
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = scope.loadedFromServer ? Color.FromArgb(187, 247, 208) : Color.FromArgb(254, 243, 199),
            BackColor = scope.loadedFromServer ? Color.FromArgb(20, 83, 45) : Color.FromArgb(120, 53, 15)
        };
        header.Controls.Add(scope.statusPill);
        header.Controls.Add(MakeLabel("Jet Track Logbook", 0, 0, 360, 28, 14f, FontStyle.Bold, JetText));
        header.Controls.Add(MakeLabel("Official VelraTec PIREPs and flights saved on this PC", 0, 28, 420, 20, 9f, FontStyle.Regular, JetMuted));
        shell.Controls.Add(header, 0, 0);

        var cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, BackColor = Color.Transparent, Margin = new Padding(0) };
        // Six equal columns of 100/6, about 16.7% each.
        for (var i = 0; i < 6; i++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 6f));
        cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // TableLayoutPanel fills the next free cell, so the order of these calls is the
        // left-to-right order of the cards.
        scope.flightCard = AddLogbookCard(cards, "Flight", JetOrange);
        scope.statusCard = AddLogbookCard(cards, "Status", Color.FromArgb(34, 197, 94));
        scope.scoreCard = AddLogbookCard(cards, "Score", Color.FromArgb(168, 85, 247));
        scope.landingCard = AddLogbookCard(cards, "Landing", Color.FromArgb(56, 189, 248));
        scope.fuelCard = AddLogbookCard(cards, "Fuel used", Color.FromArgb(250, 204, 21));
        scope.aircraftCard = AddLogbookCard(cards, "Aircraft", Color.FromArgb(14, 165, 233));
        shell.Controls.Add(cards, 0, 1);

        // With AutoGenerateColumns off, only the columns added below appear. Each DataPropertyName
        // must match a property of the bound record type, or that column stays empty.
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BorderStyle = BorderStyle.None,
            BackgroundColor = JetPanel,
            GridColor = JetBorder,
            EnableHeadersVisualStyles = false
        };
        grid.DefaultCellStyle.BackColor = JetPanel;
        grid.DefaultCellStyle.ForeColor = JetText;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(37, 99, 235);
        grid.DefaultCellStyle.SelectionForeColor = Color.White;
        grid.ColumnHeadersDefaultCellStyle.BackColor = JetPanel2;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = JetTextSoft;
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        // Fill weights set relative widths. They total 875, so Status gets 200/875, about 23% of
        // the grid width.
        AddLogbookColumn(grid, "FlightNumber", "Flight", 90);
        AddLogbookColumn(grid, "Departure", "Dep", 60);
        AddLogbookColumn(grid, "Arrival", "Arr", 60);
        AddLogbookColumn(grid, "ActualArrival", "Landed at", 70);
        AddLogbookColumn(grid, "ReviewStatus", "Status", 200);
        AddLogbookColumn(grid, "ServerScore", "Score", 55);
        // Format "0" shows whole fpm, for example -142.6 shows as -143.
        AddLogbookColumn(grid, "LandingRateFpm", "Landing fpm", 80, "0");
        AddLogbookColumn(grid, "FlightTime", "Flight time", 80);
        // The format applies only when the bound value is formattable, such as a DateTime.
        AddLogbookColumn(grid, "SubmittedUtc", "Submitted (UTC)", 120, "yyyy-MM-dd HH:mm");
        AddLogbookColumn(grid, "PirepId", "PIREP", 60);
        scope.grid = grid;
        shell.Controls.Add(grid, 0, 2);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        scope.summaryText = AddLogbookTextTab(tabs, "Summary", true);
        scope.analysisText = AddLogbookTextTab(tabs, "Analysis", true);
        scope.logText = AddLogbookTextTab(tabs, "PIREP Log", false);

        // The route tab scrolls a split of at least 620 pixels: the replay map beside the route
        // brief.
        scope.routeTab = new TabPage("Route Map") { BackColor = JetBg };
        scope.routePanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = JetBg };
        scope.routeSplit = new TableLayoutPanel { Dock = DockStyle.Top, Height = 620, ColumnCount = 2, RowCount = 1, BackColor = JetBg };
        scope.routeSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68f));
        scope.routeSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32f));
        scope.routeSplit.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        scope.routeMap = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = JetBg };
        scope.routeText = NewLogbookTextBox(true);
        scope.routeSplit.Controls.Add(scope.routeMap, 0, 0);
        scope.routeSplit.Controls.Add(scope.routeText, 1, 0);
        scope.routePanel.Controls.Add(scope.routeSplit);
        scope.routeTab.Controls.Add(scope.routePanel);
        tabs.TabPages.Add(scope.routeTab);
        scope.tabs = tabs;
        shell.Controls.Add(tabs, 0, 3);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent };
        var refresh = LogbookActionButton("Refresh", Color.FromArgb(37, 99, 235), 120);
        var resendLocal = LogbookActionButton("No Local Flight Selected", Color.FromArgb(71, 85, 105), 240);
        // UpdateLogbookDetails colours this button through BackColor, so it has no fixed colours.
        resendLocal.EnabledBackColorEx = Color.Empty;
        resendLocal.DisabledBackColorEx = Color.Empty;
        scope.resendLocal = resendLocal;
        var openFolder = LogbookActionButton("Open Folder", Color.FromArgb(51, 65, 85), 130);
        var copy = LogbookActionButton("Copy Log", Color.FromArgb(51, 65, 85), 120);
        var close = LogbookActionButton("Close", Color.FromArgb(100, 116, 139), 120);
        // The order of this array is the left-to-right order of the buttons.
        actions.Controls.AddRange([refresh, scope.resendLocal, openFolder, copy, close]);
        shell.Controls.Add(actions, 0, 4);

        form.Controls.Add(shell);
        // The data source is set after the columns exist, so they bind by DataPropertyName.
        grid.DataSource = scope.records;

        grid.SelectionChanged += scope.OnLogbookSelectionChanged;
        refresh.Click += scope.OnRefreshClick;
        scope.resendLocal.Click += scope.OnResendLocalClick;
        openFolder.Click += scope.OnOpenFolderClick;
        copy.Click += scope.OnCopyTextClick;
        close.Click += scope.OnCloseClick;
        tabs.SelectedIndexChanged += scope.TabsSelectedIndexChanged;
        form.Shown += scope.OnFormShown;

        // Modeless: the handlers show their messages over this form and close the window
        // themselves (Close then disposes it).
        form.Show(this);
    }

    /// <summary>
    /// The Fill value label is added before the Top caption. WinForms lays out the last-added
    /// docked control first, so the caption takes its 22 px strip and the value fills the rest.
    /// </summary>
    private static Label AddLogbookCard(TableLayoutPanel cards, string title, Color accent)
    {
        var card = new Panel { Dock = DockStyle.Fill, Margin = new Padding(4), BackColor = JetPanel };
        var value = new Label { Dock = DockStyle.Fill, Text = "—", Padding = new Padding(8, 0, 4, 4), Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = JetText, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        // Upper-cased with invariant rules, so "Fuel used" shows as "FUEL USED" in any culture.
        var caption = new Label { Dock = DockStyle.Top, Height = 22, Text = title.ToUpperInvariant(), Padding = new Padding(8, 5, 0, 0), Font = new Font("Segoe UI", 8f, FontStyle.Bold), ForeColor = accent, BackColor = Color.Transparent };
        card.Controls.Add(value);
        card.Controls.Add(caption);
        cards.Controls.Add(card);
        return value;
    }

    private static void AddLogbookColumn(DataGridView grid, string property, string header, int fillWeight, string? format = null)
    {
        // Columns cannot be sorted, so rows keep the order of scope.records.
        var column = new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, FillWeight = fillWeight, SortMode = DataGridViewColumnSortMode.NotSortable };
        if (format != null) column.DefaultCellStyle.Format = format;
        grid.Columns.Add(column);
    }

    private static TextBox NewLogbookTextBox(bool wordWrap)
    {
        return new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            WordWrap = wordWrap,
            ScrollBars = wordWrap ? ScrollBars.Vertical : ScrollBars.Both,
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(3, 7, 18),
            ForeColor = Color.FromArgb(226, 232, 240),
            Font = new Font("Consolas", 10f)
        };
    }

    private static TextBox AddLogbookTextTab(TabControl tabs, string title, bool wordWrap)
    {
        var page = new TabPage(title) { BackColor = JetBg };
        var box = NewLogbookTextBox(wordWrap);
        page.Controls.Add(box);
        tabs.TabPages.Add(page);
        return box;
    }

    private static JetButton LogbookActionButton(string text, Color back, int width)
    {
        // Dock is reset to None so the width and height set here hold inside the flow panel.
        var button = RoundedActionButton(text, back, Color.White);
        button.Dock = DockStyle.None;
        button.Width = width;
        button.Height = 40;
        button.Margin = new Padding(0, 6, 10, 0);
        return button;
    }
}
