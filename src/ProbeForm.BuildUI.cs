/*
 * Builds the main window's control tree: a header strip, then a rounded dashboard that holds a map
 * frame with an embedded WebView2, a flight card drawn over the map, a five-button action bar and
 * an instrument panel hosting the primary flight display. Each panel paints its own rounded or
 * gradient background with RoundedRect in its Paint handler. The local LayoutMapAndConditions
 * recomputes every bound from ClientSize and runs on Resize, on Shown and once during the build,
 * so the sizes in the initializers are only starting values. The five button fields must already
 * exist before BuildUI runs, because layout and AddRange use them. The nested classes are
 * init-only or get-only result holders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.FlightSimulator.SimConnect;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JetTrack
{
    public sealed partial class ProbeForm : Form
    {
        /// <summary>
        /// Immutable log entry: the line, its UTC time and its sequence are stored as given, while
        /// the priority is worked out once, at construction.
        /// </summary>
        private sealed class BlueSkyLogItem
        {
            public BlueSkyLogItem(DateTime utc, string line, int defaultPriority, long sequence)
            {
                Utc = utc;
                Line = line;
                // Priority comes from BlueSkyPreviewLogLinePriority applied to the line text, with
                // defaultPriority passed along for it to use.
                Priority = BlueSkyPreviewLogLinePriority(line, defaultPriority);
                Sequence = sequence;
            }

            public DateTime Utc { get; }
            public string Line { get; }
            public int Priority { get; }
            public long Sequence { get; }
        }
        /// <summary>
        /// String members default to empty rather than null, so an instance built with only a few
        /// properties set still yields usable strings.
        /// </summary>
        private sealed class PirepArrivalResolution
        {
            public string ScheduledIcao { get; init; } = "";
            public string CurrentIcao { get; init; } = "";
            public string LandingIcao { get; init; } = "";
            public string SubmissionIcao { get; init; } = "";
            public double DistanceKm { get; init; } = 0;
            public bool ResolvedWithinLimit { get; init; }
            public bool UsedResolvedLandingAirport { get; init; }
            public bool UsedDeclaredDiversionFallback { get; init; }
            public bool IsDiversion { get; init; }
            public string Source { get; init; } = "";
            public string Note { get; init; } = "";
        }

        private sealed class SecureAirportResolveResult
        {
            /// <summary>
            /// Icao defaults to four dashes rather than an empty string when no value is set.
            /// </summary>
            public string Icao { get; init; } = "----";
            public string Name { get; init; } = "";
            public double DistanceMiles { get; init; } = 0;
            public bool ResolvedWithinLimit { get; init; }
            public string Source { get; init; } = "";
            public string Message { get; init; } = "";
        }

        private void BuildUI()
        {
            BackColor = JetBg;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimumSize = new Size(980, 790);
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer draws each frame
            // off-screen to cut flicker, and ResizeRedraw repaints the whole form on every size
            // change.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            DoubleBuffered = true;
            Icon = LoadAppIcon();

            var panel = new Panel { Dock = DockStyle.Fill, BackColor = JetBg, Padding = new Padding(14) };
            Controls.Add(panel);
            // Makes a one-pixel label that is invisible and placed off-screen on the fill panel,
            // so it can hold text for other code without ever showing.
            Label HiddenSummaryLabel()
            {
                var label = new Label { Visible = false, Text = string.Empty, Width = 1, Height = 1, Left = -100, Top = -100 };
                panel.Controls.Add(label);
                return label;
            }

            // The 980 floor matches MinimumSize.Width, and the left and right anchors stretch the
            // header with the form.
            var header = new DoubleBufferedPanel
            {
                Left = 0,
                Top = 0,
                Width = Math.Max(980, ClientSize.Width),
                Height = 72,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.Black
            };
            header.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var headerBrush = new LinearGradientBrush(new Rectangle(0, 0, header.Width, header.Height), Color.FromArgb(4, 9, 20), Color.FromArgb(5, 13, 28), LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(headerBrush, 0, 0, header.Width, header.Height);
                    using (var headerGlow = new Pen(Color.FromArgb(55, 255, 102, 0), 1.2f))
                    {
                        // The glow line is inset 28 px from each side and drawn 2 px above the
                        // header's bottom edge.
                        e.Graphics.DrawLine(headerGlow, 28, header.Height - 2, header.Width - 28, header.Height - 2);
                    }
                }
            };

            var headerStatusShell = new DoubleBufferedPanel
            {
                BackColor = Color.Transparent,
                Visible = false
            };
            headerStatusShell.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The rectangle is one pixel smaller than the control so the right and bottom of
                // the outline are not clipped.
                var shell = new Rectangle(0, 0, headerStatusShell.Width - 1, headerStatusShell.Height - 1);
                using var path = RoundedRect(shell, 20);
                using var fill = new LinearGradientBrush(shell, Color.FromArgb(255, 231, 56), Color.FromArgb(245, 158, 11), LinearGradientMode.Vertical);
                using var outline = new Pen(Color.FromArgb(255, 250, 204, 21), 1.2f);
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(outline, path);
            };

            // Margins are 14 px on each side, and the height is what remains below the 72 px
            // header and above a 14 px bottom margin. There is no right anchor because layout sets
            // the width directly.
            var dashboard = new RoundedPanel
            {
                Left = 14,
                Top = 72,
                Width = Math.Max(920, ClientSize.Width - 28),
                Height = Math.Max(500, ClientSize.Height - 72 - 14),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom,
                BackColor = Color.Black
            };
            dashboard.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var rect = new Rectangle(0, 0, dashboard.Width - 1, dashboard.Height - 1);
                using var path = RoundedRect(rect, 26);
                using var fill = new LinearGradientBrush(rect, Color.FromArgb(8, 18, 36), Color.FromArgb(2, 8, 19), LinearGradientMode.Vertical);
                using var outline = new Pen(Color.FromArgb(85, 91, 125, 160), 1.2f);
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(outline, path);
            };

            // Button height; the action bar is this plus 30 (72 px), and layout subtracts it when
            // sizing the map.
            var actionH = 42;

            var instrumentPanel = new DoubleBufferedPanel
            {
                Left = 0,
                Top = 0,
                Width = 380,
                Height = 600,
                BackColor = Color.Transparent
            };
            // Values shown before any simulator data arrives; 29.92 is the standard altimeter
            // setting in inHg.
            _primaryFlightDisplay = new PrimaryFlightDisplayControl
            {
                Left = 12,
                Top = 14,
                Width = instrumentPanel.Width - 24,
                Height = instrumentPanel.Height - 28,
                HeadingDegrees = 90,
                PitchDegrees = 0,
                RollDegrees = 0,
                SlipSkidBallOffset = 0,
                TurnRateDegPerSec = 0,
                IndicatedAltitudeFeet = 0,
                IndicatedAirspeedKnots = 0,
                IndicatedAirspeedMetric = 0,
                VerticalSpeedSource = "PENDING",
                VerticalSpeedQuality = "Waiting for simulator data",
                AltimeterSetting = 29.92,
                WindDirection = 0,
                WindSpeedKnots = 0
            };
                        var mapWrap = new RoundedPanel
            {
                Left = 18,
                Top = 18,
                Width = 840,
                Height = 1120,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom,
                BackColor = Color.Transparent
            };
            mapWrap.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var rect = new Rectangle(0, 0, mapWrap.Width - 1, mapWrap.Height - 1);
                using var path = RoundedRect(rect, 14);
                // Alpha 0 makes the fill fully transparent, so only the outline is visible.
                using var fill = new SolidBrush(Color.FromArgb(0, 4, 10, 24));
                using var outline = new Pen(Color.FromArgb(72, 96, 148, 190), 1.2f);
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(outline, path);
            };

            var mapHost = new DoubleBufferedPanel
            {
                Left = 0,
                Top = 0,
                Width = 800,
                Height = 950,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom,
                BackColor = Color.FromArgb(0, 4, 10, 24),
                Padding = new Padding(10)
            };
            mapWrap.Controls.Add(mapHost);

            {
                // Map setup is deferred to the form's Load event and runs asynchronously, so
                // BuildUI returns without waiting for it.
                var web = new WebView2 { Dock = DockStyle.Fill };
                _mapWebView = web;
                // Clearing first leaves the web view as mapHost's only child.
                mapHost.Controls.Clear();
                mapHost.Controls.Add(web);
                Load += async (_, __) => await InitializeMapAsync(web);
            }

            var flightCard = new RoundedPanel
            {
                Left = 24,
                Top = 34,
                Width = 300,
                Height = 446,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                BackColor = Color.Transparent
            };
            flightCard.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = RoundedRect(new Rectangle(0, 0, flightCard.Width - 1, flightCard.Height - 1), 14);
                using var fill = new SolidBrush(Color.FromArgb(142, 8, 18, 34));
                using var outline = new Pen(Color.FromArgb(72, 96, 148, 190));
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(outline, path);

                using var panelFill = new SolidBrush(Color.FromArgb(52, 20, 36, 60));
                using var panelOutline = new Pen(Color.FromArgb(30, 96, 148, 190));
                // Four row backgrounds 40 px tall on a 46 px step, leaving 6 px gaps and inset 14
                // px from each side.
                foreach (var rowRect in new[]
                {
                    new Rectangle(14, 164, flightCard.Width - 28, 40),
                    new Rectangle(14, 210, flightCard.Width - 28, 40),
                    new Rectangle(14, 256, flightCard.Width - 28, 40),
                    new Rectangle(14, 302, flightCard.Width - 28, 40)
                })
                {
                    using var panelPath = RoundedRect(rowRect, 10);
                    e.Graphics.FillPath(panelFill, panelPath);
                    e.Graphics.DrawPath(panelOutline, panelPath);
                }
            };
            // Registers a hidden label in both the list and the key map. A repeated key replaces
            // the map entry, but the list keeps both labels.
            Label SummaryValue(string key)
            {
                var value = HiddenSummaryLabel();
                _summaryValueLabels.Add(value);
                _summaryValueByKey[key] = value;
                return value;
            }

            // Bottom action strip: collected inside main dashboard
            var actionBar = new RoundedPanel
            {
                Left = 18,
                Top = 1080,
                Width = 840,
                Height = actionH + 30,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                BackColor = Color.Transparent
            };
            actionBar.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = RoundedRect(new Rectangle(0, 0, actionBar.Width - 1, actionBar.Height - 1), 14);
                using var fill = new SolidBrush(Color.FromArgb(150, 6, 18, 35));
                using var outline = new Pen(Color.FromArgb(72, 116, 152, 191));
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(outline, path);
            };

            // Example with a 1280x900 client: the dashboard is 1252x814 and the instrument panel
            // width is 417 (1252/3, inside 370 to 430). The map is 787 wide (1252-417-48) and 716
            // tall (814-42-56).
            void LayoutMapAndConditions()
            {
                // The 790 and 980 floors match MinimumSize, so a transient smaller client size
                // never shrinks the layout further.
                var desiredClientH = Math.Max(790, ClientSize.Height);
                var totalW = Math.Max(980, ClientSize.Width);
                var contentAvailW = Math.Max(920, totalW - 28);
                var headerBottom = 72 + 14;
                header.Width = totalW;
                dashboard.Width = contentAvailW;
                dashboard.Height = Math.Max(500, desiredClientH - headerBottom);
                var localDashW = dashboard.Width;
                var localDashH = dashboard.Height;
                var instrumentW = Math.Min(430, Math.Max(370, localDashW / 3));
                var mapW = Math.Max(560, localDashW - instrumentW - 12 - 36);
                var mapH = Math.Max(360, localDashH - actionH - 12 - 44);
                mapWrap.SetBounds(18, 18, mapW, mapH);
                mapHost.SetBounds(10, 10, Math.Max(240, mapWrap.Width - 20), mapH - 20);
                // The card height is mapH-60, clamped to the range 360 to 446.
                flightCard.SetBounds(24, 34, 300, Math.Min(446, Math.Max(360, mapH - 60)));
                flightCard.BringToFront();
                // The instrument panel sits 12 px right of the map and is never shorter than it.
                instrumentPanel.SetBounds(18 + mapW + 12, 18, instrumentW, Math.Max(mapH, localDashH - 36));
                _primaryFlightDisplay.SetBounds(12, 14, instrumentPanel.Width - 24, instrumentPanel.Height - 28);
                // In dashboard coordinates the bar's top is 74 px above the bottom, while the map
                // ends 80 px above it (18 + mapH = dashboard height - 80), so the bar sits 6 px
                // below the map.
                actionBar.SetBounds(18, localDashH - actionH - 32, mapW, actionH + 30);
                actionBar.BringToFront();
                mapWrap.BringToFront();
                instrumentPanel.BringToFront();
                // Each BringToFront puts its control above its siblings, so the later calls end up
                // on top.
                _pirepPreviewButton.BringToFront();
                _simbriefSettingsButton.BringToFront();
                _sayIntentionsButton.BringToFront();
                _logbookButton.BringToFront();
                _startButton.BringToFront();
                // Preview width is mapW/7 clamped to 125 to 160. With mapW 787 it is 125, the next
                // three buttons are 112 px with 8 px gaps, and Start runs from 505 to 775 (270
                // px).
                _pirepPreviewButton.SetBounds(12, 12, Math.Min(160, Math.Max(125, mapW / 7)), actionH);
                _simbriefSettingsButton.SetBounds(_pirepPreviewButton.Right + 8, 12, 112, actionH);
                _sayIntentionsButton.SetBounds(_simbriefSettingsButton.Right + 8, 12, 112, actionH);
                _logbookButton.SetBounds(_sayIntentionsButton.Right + 8, 12, 112, actionH);
                var liveButtonLeft = _logbookButton.Right + 8;
                var liveButtonRight = actionBar.Width - 12;
                _startButton.SetBounds(liveButtonLeft, 12, Math.Max(120, liveButtonRight - liveButtonLeft), actionH);
                // The custom-painted panels draw from their current sizes, so they must repaint
                // after the bounds change.
                dashboard.Invalidate();
                mapWrap.Invalidate();
                instrumentPanel.Invalidate();
                _primaryFlightDisplay.Invalidate();
            }

            Resize += (_, __) => LayoutMapAndConditions();
            Shown += (_, __) => LayoutMapAndConditions();
            // This first pass sets bounds before the controls are attached below, so they are
            // parented already sized.
            LayoutMapAndConditions();
mapWrap.Controls.Add(actionBar);

            // header and dashboard are added after the fill panel was docked; the BringToFront
            // calls at the end keep them above that panel.
            Controls.Add(header);
            Controls.Add(dashboard);
            dashboard.Controls.Add(mapWrap);
            // A control has only one parent, so this moves actionBar out of mapWrap. Its layout
            // bounds are in dashboard coordinates.
            dashboard.Controls.Add(actionBar);
            mapWrap.Controls.Add(flightCard);
            dashboard.Controls.Add(instrumentPanel);
            instrumentPanel.Controls.Add(_primaryFlightDisplay);
            actionBar.BringToFront();
            mapWrap.BringToFront();
            instrumentPanel.BringToFront();
            // Buttons are positioned relative to the action bar by the layout above.
            actionBar.Controls.AddRange(new Control[] { _pirepPreviewButton, _simbriefSettingsButton, _sayIntentionsButton, _logbookButton, _startButton });
            dashboard.BringToFront();
            header.BringToFront();

        }
    }
}
