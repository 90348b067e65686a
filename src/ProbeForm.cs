using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.FlightSimulator.SimConnect;

namespace JetTrack
{
    public sealed partial class ProbeForm : Form
    {
        /// <summary>
        /// Lays out the mode status card on fixed pixel coordinates. The rows, divider and
        /// telemetry lines stack at set Top values, so moving or adding one means shifting
        /// everything below it.
        /// </summary>
        private void BuildModeCard(TableLayoutPanel card)
        {
            var statusIcon = LoadIconImage("mode.png", 30, 30);
            // When the icon cannot be loaded, a green dot label is drawn in its place. It is a few
            // pixels larger and offset so it covers the same spot.
            if (statusIcon is not null)
            {
                card.Controls.Add(new PictureBox
                {
                    Left = 22,
                    Top = 20,
                    Width = 30,
                    Height = 30,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.Transparent,
                    Image = statusIcon
                });
            }
            else
            {
                card.Controls.Add(new Label
                {
                    Left = 20,
                    Top = 18,
                    Width = 34,
                    Height = 34,
                    Text = "●",
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 15.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(34, 197, 94),
                    BackColor = Color.Transparent
                });
            }

            card.Controls.Add(new Label
            {
                Left = 62,
                Top = 20,
                Width = 180,
                Height = 28,
                Text = "Mode Status",
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                ForeColor = JetText,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            });

            // The pill label is created hidden and empty so the field is never null. Code that
            // updates it can then assign text without a null check.
            _topModePillLabel = new Label
            {
                Visible = false,
                Text = ""
            };
            card.Controls.Add(_topModePillLabel);

            // Rows are 30 px apart, from 66 to 216. Each row hands back its value label through an
            // out field, and later status updates write to those fields.
            AddInfoRow(card, 66, "status-tracking.png", "Tracking", "Armed", out _topModeStatusValueLabel);
            AddInfoRow(card, 96, "status-flight-phase.png", "Phase", "Preflight", out _topModePhaseValueLabel);
            AddInfoRow(card, 126, "status-simulator.png", "Simulator", "Waiting", out _topModeSimValueLabel);
            // This text is only a placeholder and gets replaced when the label is updated.
            AddInfoRow(card, 156, "status-live-acars.png", "Live ACARS", "ON · 600/900s", out _topModeAcarsValueLabel);
            AddInfoRow(card, 186, "status-session.png", "Session", "Not logged in", out _topModeSessionValueLabel);
            AddInfoRow(card, 216, "status-eta.png", "Timer / ETA", "-", out _topModeEtaValueLabel);

            // A 1 px divider at Top 244 sits just below the last row at 216. Its colour uses an
            // alpha of 55, so it blends with the card background.
            var line = new Panel
            {
                Left = 24,
                Top = 244,
                Width = 216,
                Height = 1,
                BackColor = Color.FromArgb(55, 71, 85, 105)
            };
            card.Controls.Add(line);

            card.Controls.Add(new Label
            {
                Left = 28,
                Top = 250,
                Width = 212,
                Height = 16,
                Text = "LIVE TELEMETRY",
                Font = new Font("Segoe UI", 6.8f, FontStyle.Bold),
                ForeColor = JetMuted,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            });

            // The two telemetry lines are 18 px tall and stacked at 268 and 286. AutoEllipsis cuts
            // off long readings instead of letting them wrap.
            _topModeTelemetryLine1Label = new Label
            {
                Left = 28,
                Top = 268,
                Width = 218,
                Height = 18,
                Text = "IAS - · GS - · ALT -",
                Font = new Font("Segoe UI", 7.7f, FontStyle.Bold),
                ForeColor = JetText,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            card.Controls.Add(_topModeTelemetryLine1Label);

            _topModeTelemetryLine2Label = new Label
            {
                Left = 28,
                Top = 286,
                Width = 218,
                Height = 18,
                Text = "VS - · FOB - · HDG -",
                Font = new Font("Segoe UI", 7.7f, FontStyle.Bold),
                ForeColor = JetTextSoft,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            card.Controls.Add(_topModeTelemetryLine2Label);
        }
    }
}
