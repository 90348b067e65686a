/*
 * Drives the logbook window and two helpers used by the same form. The logbook scope fills the
 * detail cards and text panes from the selected grid record, refreshes the grid by merging server
 * PIREPs with the local store, and sends a local-only flight after re-checking the server. Its
 * handlers share the `records` list, the grid binding, the status pill and the `loadedFromServer`
 * flag; each refresh path resets all four together and then calls `UpdateLogbookDetails`.
 * `SnapshotWindowSelection` picks simulator samples around a time window without duplicates.
 * `DashboardCardPainter` draws a rounded dashboard card and keeps its two labels sized to the
 * card.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JetTrack.Models;

namespace JetTrack;

public sealed partial class ProbeForm : Form
{
    private sealed partial class LogbookViewScope
    {
        /// <summary>
        /// Rebuilds every detail widget and the resend button from `SelectedRecord()`. It runs on
        /// selection change, after each refresh, after a send or a failed send, and when the form
        /// is shown, so it must cope with any record state.
        /// </summary>
        internal void UpdateLogbookDetails()
        {
            var record = SelectedRecord();
            // With nothing selected, such as an empty grid, every card gets a placeholder and the
            // resend button is disabled and greyed. It returns before any record field is read.
            if (record == null)
            {
                flightCard.Text = "—";
                statusCard.Text = "NO PIREPS";
                scoreCard.Text = "—";
                landingCard.Text = "—";
                fuelCard.Text = "—";
                aircraftCard.Text = "—";

                summaryText.Text = "No JetTrack PIREPs returned from VelraTec yet.";
                analysisText.Text = "";
                logText.Text = "";
                routeText.Text = "";
                resendLocal.Enabled = false;
                resendLocal.Text = "No Local Flight Selected";
                resendLocal.BackColor = Color.FromArgb(71, 85, 105);
                return;
            }

            // A `PirepId` of zero or less means the server has not assigned an id, so "n/a" is
            // shown. The numeric strings use the "0" format, so a landing rate of -142.6 becomes
            // "-143 fpm".
            var serverId = record.PirepId > 0 ? record.PirepId.ToString(CultureInfo.InvariantCulture) : "n/a";
            // Falls back from the actual arrival to the planned arrival, and then to "n/a".
            var actualArrival = FirstNonEmpty(record.ActualArrival, record.Arrival, "n/a");
            var score = record.ServerScore.HasValue ? record.ServerScore.Value.ToString(CultureInfo.InvariantCulture) : "n/a";
            var landing = record.LandingRateFpm.HasValue ? record.LandingRateFpm.Value.ToString("0", CultureInfo.InvariantCulture) + " fpm" : "n/a";
            var fuel = record.FuelUsedKg.HasValue ? record.FuelUsedKg.Value.ToString("0", CultureInfo.InvariantCulture) + " kg" : "n/a";
            var aircraft = CleanLogbookDisplayValue(record.SimAircraft, 160);
            // `CleanLogbookDisplayValue` can yield a blank string, so the aircraft card and
            // summary still get "n/a".
            if (string.IsNullOrWhiteSpace(aircraft))
            {
                aircraft = "n/a";
            }

            // The CRLF puts the departure → arrival pair on a second line inside the flight card.
            flightCard.Text = record.FlightNumber + "\r\n" + record.Departure + " → " + record.Arrival;
            statusCard.Text = FirstNonEmpty(record.ReviewStatus, "Filed");
            scoreCard.Text = score;
            landingCard.Text = landing;
            fuelCard.Text = fuel;
            aircraftCard.Text = aircraft;

            // Uses invariant culture and a fixed "yyyy-MM-dd HH:mm" stamp, so separators and dates
            // read the same on any user locale.
            summaryText.Text =
                "PIREP ID: " + serverId + System.Environment.NewLine +
                "Flight: " + record.FlightNumber + System.Environment.NewLine +
                "Planned route: " + record.Departure + " → " + record.Arrival + System.Environment.NewLine +
                "Actual arrival: " + actualArrival + System.Environment.NewLine +
                "Status: " + FirstNonEmpty(record.ReviewStatus, "Filed") + System.Environment.NewLine +
                "Score: " + score + System.Environment.NewLine +
                "Landing rate: " + landing + System.Environment.NewLine +
                "Fuel used: " + fuel + System.Environment.NewLine +
                "Flight time: " + FirstNonEmpty(record.FlightTime, "n/a") + System.Environment.NewLine +
                "Aircraft flown: " + aircraft + System.Environment.NewLine +
                "Scoring profile: " + FirstNonEmpty(CleanLogbookDisplayValue(record.AircraftProfile, 120), "n/a") + System.Environment.NewLine +
                "Submitted: " + (record.SubmittedUtc.HasValue ? record.SubmittedUtc.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "n/a");

            // The climb value gets a literal "+" prefix. The descent value is printed as stored,
            // so any sign comes from the data.
            analysisText.Text =
                "Review flags: " + FirstNonEmpty(CleanLogbookDisplayValue(record.ReviewReasons, 260), "none recorded") + System.Environment.NewLine +
                "Path points: " + record.RoutePointCount.ToString(CultureInfo.InvariantCulture) + System.Environment.NewLine +
                "Max IAS: " + record.MaxIasKt.ToString("0", CultureInfo.InvariantCulture) + " kt" + System.Environment.NewLine +
                "Max GS: " + record.MaxGsKt.ToString("0", CultureInfo.InvariantCulture) + " kt" + System.Environment.NewLine +
                "Max altitude: " + record.MaxAltitudeFt.ToString("0", CultureInfo.InvariantCulture) + " ft" + System.Environment.NewLine +
                "Max VS climb: +" + record.MaxVsClimbFpm.ToString("0", CultureInfo.InvariantCulture) + " fpm" + System.Environment.NewLine +
                "Max VS descent: " + record.MaxVsDescentFpm.ToString("0", CultureInfo.InvariantCulture) + " fpm" + System.Environment.NewLine +
                "Max bank: " + record.MaxBankDeg.ToString("0", CultureInfo.InvariantCulture) + "°" + System.Environment.NewLine +
                "Score summary: " + FirstNonEmpty(CleanLogbookDisplayValue(record.ServerScoringText, 260), "n/a");

            // A null log is shown as an empty pane, which also makes the Copy handler report that
            // no text is available.
            logText.Text = FormatPirepLogForDisplay(record.LogText ?? "");
            // The map replay is started and discarded rather than awaited, so the text panes fill
            // at once. Exceptions from that task are not observed here.
            _ = ShowRouteOnMapAsync(record);

            // This brief counts `PathPoints`, while the analysis pane shows `RoutePointCount`;
            // these are separate fields.
            routeText.Text =
                "ROUTE BRIEF" + System.Environment.NewLine + System.Environment.NewLine +
                "Flight: " + FirstNonEmpty(record.FlightNumber, "—") + System.Environment.NewLine +
                "Route: " + FirstNonEmpty(record.Departure, "—") + " → " + FirstNonEmpty(record.Arrival, "—") + System.Environment.NewLine +
                "Actual arrival: " + FirstNonEmpty(record.ActualArrival, record.Arrival, "—") + System.Environment.NewLine +
                "Status: " + FirstNonEmpty(record.ReviewStatus, "Filed") + System.Environment.NewLine +
                "Score: " + score + System.Environment.NewLine +
                "Landing: " + landing + System.Environment.NewLine +
                "Fuel: " + fuel + System.Environment.NewLine +
                "Path points: " + record.PathPoints.Count.ToString(CultureInfo.InvariantCulture) + System.Environment.NewLine + System.Environment.NewLine +
                "FILED ROUTE" + System.Environment.NewLine +
                (string.IsNullOrWhiteSpace(record.Route) ? "No route text stored for this PIREP." : record.Route) + System.Environment.NewLine + System.Environment.NewLine +
                "Live Google map replay uses the existing VelraTec map system and official PIREP rawdata/path points where available.";

            // The button is enabled only when the row is resendable and a login exists, meaning a
            // pilot id above zero and a non-empty session key.
            var canResend = CanSendLocalOnlyLogbookRecord(record);
            var canSend = owner._velratecPilotId > 0 && owner._velratecSessionKey.Length > 0;
            resendLocal.Enabled = canResend && canSend;

            // After a server refresh, a resendable row can be sent directly, so the button is
            // labelled for a plain send and coloured green.
            if (canResend && loadedFromServer)
            {
                resendLocal.Text = "Send Selected to VelraTec";
                resendLocal.BackColor = Color.FromArgb(22, 163, 74);
                return;
            }

            // Before any server refresh, the label warns that clicking refreshes first. Without a
            // login, the button stays grey with a login prompt.
            if (canResend)
            {
                resendLocal.Text = canSend ? "Refresh + Send to VelraTec" : "Login Required to Send";
                resendLocal.BackColor = canSend ? Color.FromArgb(37, 99, 235) : Color.FromArgb(71, 85, 105);
                return;
            }

            // A row that is not resendable is described as already filed if it has a server id or
            // its `Submitted` flag is set; otherwise it has nothing to send.
            resendLocal.Text = record.PirepId > 0 || record.Submitted ? "Already Filed on Server" : "No Resend Payload";
            resendLocal.BackColor = Color.FromArgb(71, 85, 105);
        }

        internal void OnLogbookSelectionChanged(object? sender, EventArgs e)
        {
            UpdateLogbookDetails();
        }

        /// <summary>
        /// This is an async void event handler, so the whole body sits in try/catch. An exception
        /// escaping here would go to the UI synchronization context instead of to a caller.
        /// </summary>
        internal async void OnRefreshClick(object? sender, EventArgs e)
        {
            try
            {
                if (owner._velratecPilotId <= 0 || owner._velratecSessionKey.Length <= 0)
                {
                    MessageBox.Show(owner, "Log in first to refresh the official VelraTec logbook.", "Jet Track Logbook", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var serverRecords = await owner.FetchServerLogbookRecordsAsync();
                // Merges the fresh server list with the local store. Clearing `DataSource` first
                // makes the grid drop its old binding before it binds the new list.
                records = MergeLogbookRecords(serverRecords, LocalLogbookStore.Load());
                grid.DataSource = null;
                grid.DataSource = records;
                // This flag lets a later resend click skip its own pre-send refresh.
                loadedFromServer = true;
                statusPill.Text = owner.FormatServerLogbookStatus(serverRecords.Count);
                statusPill.ForeColor = Color.FromArgb(187, 247, 208);
                statusPill.BackColor = Color.FromArgb(20, 83, 45);
                UpdateLogbookDetails();
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, TrimForStatus(ex.Message, 240), "VelraTec logbook refresh failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The resend flow runs in this order: validate the row, require a login, make sure server
        /// data is current, confirm, submit, upsert locally, refresh again, and possibly close the
        /// window.
        /// </summary>
        internal async void OnResendLocalClick(object? sender, EventArgs e)
        {
            var selectedRow = SelectedRecord();
            if (selectedRow == null || !CanSendLocalOnlyLogbookRecord(selectedRow))
            {
                return;
            }

            if (owner._velratecPilotId <= 0 || owner._velratecSessionKey.Length == 0)
            {
                MessageBox.Show(owner, "Log in first so Jet Track can send this local flight to VelraTec.", "Jet Track Logbook", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // When the grid holds only local data, the server is fetched first so that a row
            // already filed there is not sent twice.
            if (!loadedFromServer)
            {
                var localSessionId = selectedRow.SessionId;
                try
                {
                    resendLocal.Enabled = false;
                    resendLocal.Text = "Checking VelraTec...";
                    var serverRecords = await owner.FetchServerLogbookRecordsAsync();
                    records = MergeLogbookRecords(serverRecords, LocalLogbookStore.Load());
                    grid.DataSource = null;
                    grid.DataSource = records;
                    loadedFromServer = true;
                    statusPill.Text = owner.FormatServerLogbookStatus(serverRecords.Count);
                    statusPill.ForeColor = Color.FromArgb(187, 247, 208);
                    statusPill.BackColor = Color.FromArgb(20, 83, 45);

                    // The merged list holds new objects, so the row is found again by `SessionId`,
                    // ignoring case. If the server now has that session,
                    // `CanSendLocalOnlyLogbookRecord` rejects it and the send stops here.
                    selectedRow = records.FirstOrDefault(x => string.Equals(x.SessionId, localSessionId, StringComparison.OrdinalIgnoreCase));
                    if (selectedRow == null || !CanSendLocalOnlyLogbookRecord(selectedRow))
                    {
                        UpdateLogbookDetails();
                        MessageBox.Show(owner, "Jet Track refreshed VelraTec and this local row is no longer resendable. It may already be filed on the server.", "Jet Track Logbook", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // A failed refresh aborts the send, because the server state is unknown.
                    // `UpdateLogbookDetails` then restores the button that was set to "Checking".
                    MessageBox.Show(owner, "VelraTec refresh failed, so Jet Track will not risk a duplicate resend. " + TrimForStatus(ex.Message, 200), "Jet Track Logbook", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    UpdateLogbookDetails();
                    return;
                }
            }

            var confirm = MessageBox.Show(
                "Send this selected local-only completed flight to VelraTec now?\r\n\r\nJet Track has refreshed the server logbook and did not find a matching official PIREP for this row.",
                "Send Selected Flight to VelraTec",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            resendLocal.Enabled = false;
            resendLocal.Text = "Sending to VelraTec...";
            try
            {
                // Decides whether the selected row is the recorder's live session. Both paths are
                // made full and stripped of trailing separators, so "C:\a\" and "C:\a" compare
                // equal, ignoring case. Any path error leaves the result false.
                var isActiveSession = false;
                try
                {
                    var activeDirectory = owner._recorder?.SessionDirectory ?? string.Empty;
                    var recordDirectory = selectedRow.SessionDirectory ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(activeDirectory) && !string.IsNullOrWhiteSpace(recordDirectory))
                    {
                        var activeFull = Path.GetFullPath(activeDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        var recordFull = Path.GetFullPath(recordDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        isActiveSession = string.Equals(activeFull, recordFull, StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch
                {
                    isActiveSession = false;
                }

                // The returned record is upserted into the local store, so the following `Load`
                // reflects its submitted state.
                var result = await owner.SubmitLocalLogbookRecordAsync(selectedRow);
                LocalLogbookStore.Upsert(result);

                // A second fetch makes the grid show the newly created official PIREP next to the
                // merged local row.
                var refreshed = await owner.FetchServerLogbookRecordsAsync();
                records = MergeLogbookRecords(refreshed, LocalLogbookStore.Load());
                grid.DataSource = null;
                grid.DataSource = records;
                loadedFromServer = true;
                statusPill.Text = owner.FormatServerLogbookStatus(refreshed.Count);
                statusPill.ForeColor = Color.FromArgb(187, 247, 208);
                statusPill.BackColor = Color.FromArgb(20, 83, 45);
                UpdateLogbookDetails();

                MessageBox.Show(
                    owner,
                    result.PirepId <= 0
                        ? "Local flight sent to VelraTec."
                        : "Local flight sent to VelraTec as PIREP #" + result.PirepId.ToString(CultureInfo.InvariantCulture) + ".",
                    "Jet Track Logbook",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // If the sent flight was the recorder's live session, the owner clears it for the
                // next flight and the logbook closes. `IsDisposed` is checked because the form may
                // have gone away during the awaits.
                if (isActiveSession)
                {
                    await owner.ClearSubmittedSessionForNextFlightAsync(result.PirepId);
                    if (!form.IsDisposed)
                    {
                        form.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Calling `UpdateLogbookDetails` resets the button that was disabled with the
                // "Sending" label, and it re-derives the button's state from the selected row.
                MessageBox.Show(owner, TrimForStatus(ex.Message, 260), "Send Selected Flight failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                UpdateLogbookDetails();
            }
        }

        internal void OnOpenFolderClick(object? sender, EventArgs e)
        {
            var record = SelectedRecord();
            if (record is null)
            {
                MessageBox.Show(owner, "No logbook row is selected.", "Jet Track Logbook", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Server-only rows usually have no `SessionDirectory`, and a stored folder may have
            // been deleted, so both cases show the same message.
            if (string.IsNullOrWhiteSpace(record.SessionDirectory) || !Directory.Exists(record.SessionDirectory))
            {
                MessageBox.Show(owner, "This row does not have a local session folder. Official server PIREPs may not have local files on this PC.", "Jet Track Logbook", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // With `UseShellExecute`, the shell opens the directory in the system file browser.
            Process.Start(new ProcessStartInfo { FileName = record.SessionDirectory, UseShellExecute = true });
        }

        internal void OnCopyTextClick(object? sender, EventArgs e)
        {
            // `Clipboard.SetText` throws on an empty string, so text is copied only when the pane
            // has content.
            if (logText.TextLength > 0)
            {
                Clipboard.SetText(logText.Text);
                return;
            }

            MessageBox.Show(owner, "No log text is available for the selected row.", "Jet Track Logbook", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        internal void OnCloseClick(object? sender, EventArgs e)
        {
            form.Close();
        }

        /// <summary>
        /// On first show, the first row is selected and `CurrentCell` is set so that
        /// `SelectedRecord()` returns it. The map is initialised before the route is drawn. Any
        /// failure falls back to filling the text details alone.
        /// </summary>
        internal async void OnFormShown(object? sender, EventArgs e)
        {
            try
            {
                if (grid.Rows.Count > 0)
                {
                    grid.ClearSelection();
                    grid.Rows[0].Selected = true;
                    if (grid.Columns.Count > 0)
                    {
                        grid.CurrentCell = grid.Rows[0].Cells[0];
                    }
                }

                UpdateLogbookDetails();
                await EnsureRouteMapAsync();
                await ShowRouteOnMapAsync(SelectedRecord());
            }
            catch
            {
                UpdateLogbookDetails();
            }
        }
    }

    /// <summary>
    /// `selected` and `filtered` are not initialised here; the caller must assign both before
    /// calling `AddUnique` or `AddNearest`.
    /// </summary>
    private sealed class SnapshotWindowSelection
    {
        public DateTime startUtc;
        public DateTime endUtc;
        public List<SimSnapshot> selected;
        public List<SimSnapshot> filtered;

        internal bool IsWithinWindow(SimSnapshot s)
        {
            // The window reaches 10 s before the start and 2 min after the end, inclusive. For a
            // start of 12:00:00 and an end of 13:00:00, it accepts 11:59:50 through 13:02:00.
            return s.Utc >= startUtc.AddSeconds(-10d) && s.Utc <= endUtc.AddMinutes(2d);
        }

        internal bool IsAfterStart(SimSnapshot s)
        {
            // Uses the same 10 s lead as `IsWithinWindow`, with no upper bound.
            return s.Utc >= startUtc.AddSeconds(-10d);
        }

        internal void AddUnique(SimSnapshot sample)
        {
            if (sample == null)
            {
                return;
            }

            // Duplicates are found by `Sequence` rather than by reference, scanning the whole list
            // on each add.
            if (!selected.Any(s => s.Sequence == sample.Sequence))
            {
                selected.Add(sample);
            }
        }

        /// <summary>
        /// Adds the filtered sample closest in time to the target. For a target of 12:00:05 with
        /// samples at 12:00:00 and 12:00:08, the differences are 5 s and 3 s, so 12:00:08 wins.
        /// `OrderBy` is stable, so a tie goes to the sample earlier in `filtered`.
        /// </summary>
        internal void AddNearest(DateTime? target)
        {
            if (!target.HasValue || filtered.Count == 0)
            {
                return;
            }

            AddUnique(filtered
                .OrderBy(s => Math.Abs((s.Utc - target.Value).TotalSeconds))
                .FirstOrDefault());
        }
    }

    private sealed class DashboardCardPainter
    {
        public Panel card;
        public DashboardIconKind iconKind;
        public Color accent;
        public Label titleLabel;
        public Label valueLabel;

        internal void PaintCard(object? sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing with `JetPanel` paints the corners that fall outside the rounded shape.
            e.Graphics.Clear(JetPanel);

            // The rectangle is inset by 1 px, and its width and height are reduced by 3, so the 1
            // px border stays inside the client area. The corner radius is 22.
            using (var path = RoundedRect(new Rectangle(1, 1, card.Width - 3, card.Height - 3), 22))
            using (var fill = new SolidBrush(JetPanel2))
            using (var border = new Pen(Color.FromArgb(71, 85, 105), 1f))
            {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(border, path);
            }

            var iconSize = 64;
            // Centres the 64 px icon, keeping it at least 8 px from the left. A 200 px card gives
            // (200 - 64) / 2 = 68.
            var iconLeft = Math.Max(8, (card.Width - iconSize) / 2);
            var iconTop = 8;
            var icon = LoadIconImage(DashboardIconFile(iconKind), iconSize, iconSize);
            if (icon != null)
            {
                e.Graphics.DrawImage(icon, iconLeft, iconTop, iconSize, iconSize);
            }
            else
            {
                // When no icon image loads, an accent-coloured circle with a text glyph takes its
                // place.
                using (var brush = new SolidBrush(accent))
                {
                    e.Graphics.FillEllipse(brush, iconLeft, iconTop, iconSize, iconSize);
                }

                using var iconFont = new Font("Segoe UI Symbol", 17f, FontStyle.Bold);
                TextRenderer.DrawText(
                    e.Graphics,
                    DashboardIconText(iconKind),
                    iconFont,
                    new Rectangle(iconLeft, iconTop, iconSize, iconSize - 2),
                    Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }

            // The alpha of 80 dims the accent. The line sits 10 px above the bottom edge and is
            // inset 30 px on each side.
            using (var line = new Pen(Color.FromArgb(80, accent), 3f))
            {
                e.Graphics.DrawLine(line, 30, card.Height - 10, card.Width - 30, card.Height - 10);
            }
        }

        internal void LayoutLabels()
        {
            titleLabel.Left = 8;
            // The minimum width of 20 keeps labels visible on very narrow cards. The title keeps 8
            // px margins on each side and the value keeps 10 px.
            titleLabel.Width = Math.Max(20, card.Width - 16);
            valueLabel.Left = 10;
            valueLabel.Width = Math.Max(20, card.Width - 20);
        }

        internal void OnCardResize(object? sender, EventArgs e)
        {
            LayoutLabels();
            // Invalidating forces a repaint, because the rounded shape, icon position and accent
            // line all depend on the card's size.
            card.Invalidate();
        }
    }
}
