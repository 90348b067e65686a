using System.Globalization;
using JetTrack.Models;

namespace JetTrack;

// Live ACARS position reports, the Live View window and its Divert button.
public sealed partial class ProbeForm
{
    private Label? _liveViewerFlightLabel, _liveViewerStatusLabel, _liveViewerCountsLabel, _liveViewerLastSendLabel, _liveViewerDistanceLabel, _liveViewerEtaLabel;
    private JetButton? _liveViewerDivertButton;

    /// <summary>
    /// The member names of this anonymous object become the field names of the report once it is
    /// serialized, so renaming one changes what is posted.
    /// </summary>
    private object BuildLiveUpdatePayload(SimSnapshot snapshot, int online, string message)
    {
        // Heading uses magnetic only when it is above zero, as in the PIREP raw data points.
        double heading = NormalizeHeading(snapshot.HeadingMagDeg > 0 ? snapshot.HeadingMagDeg : snapshot.HeadingTrueDeg);
        return new
        {
            pilot_id = _velratecPilotId,
            session_key = _velratecSessionKey,
            flight_code = _velratecFlightCode,
            flight_num = _velratecFlightNum,
            dep_icao = _velratecDepIcao,
            arr_icao = _velratecArrIcao,
            lat = snapshot.LatitudeDeg,
            lon = snapshot.LongitudeDeg,
            altitude_ft = (int)Math.Round(snapshot.AltitudeAmslFt),
            heading_deg = (int)Math.Round(heading),
            gs = (int)Math.Round(snapshot.GroundSpeedKt),
            ias_kt = (int)Math.Round(snapshot.IndicatedAirspeedKt),
            tas_kt = (int)Math.Round(snapshot.TrueAirspeedKt),
            vs_fpm = (int)Math.Round(snapshot.VerticalSpeedFpm),
            fuel_kg = Math.Round(snapshot.FuelTotalKg, 1),
            fuel_lbs = Math.Round(snapshot.FuelTotalLb, 1),
            board_status = BoardStatusLabel(snapshot, online),
            online,
            message,
            client_version = AppVersion
        };
    }

    private static string EstimateEtaFromSnapshot(SimSnapshot snapshot, string distanceNm)
    {
        // Remaining time as "HH:MM" at the current ground speed; "" when the distance is unknown
        // or the aircraft is not moving.
        if (!double.TryParse((distanceNm ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double dist) || dist <= 0)
        {
            return "";
        }
        // A ground speed of 1 kt or less counts as stopped. This also keeps the division away from
        // zero and from huge times while the aircraft creeps.
        if (snapshot.GroundSpeedKt <= 1)
        {
            return "";
        }

        // Example: 120 NM at 240 kt is 30 minutes, giving "00:30". 500 NM at 200 kt is 150
        // minutes, giving "02:30". The "00" format only sets a minimum width, so 6000 minutes
        // prints as "100:00".
        int totalMinutes = (int)Math.Round(dist / snapshot.GroundSpeedKt * 60);
        return (totalMinutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (totalMinutes % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    private void TrySendFinalLiveUpdateOnClose()
    {
        // Only a flight still being tracked gets the final report, with the same login and flight
        // checks as the regular updates.
        var snapshot = _lastSnapshot;
        // The snapshot is read once into a local, so a later poll that replaces _lastSnapshot
        // cannot change what this final report carries.
        if (snapshot is null || !_liveUpdatesEnabled || !_detector.IsTrackingStarted || _trackingStoppedAndSealed) return;
        if (_velratecPilotId <= 0 || _velratecSessionKey.Length == 0) return;
        if (_velratecFlightNum.Length == 0 || _velratecDepIcao.Length == 0 || _velratecArrIcao.Length == 0) return;

        try
        {
            // The send runs on a pool thread, so its continuations never need this (blocked) UI
            // thread. An update already in flight is given a moment to finish first, and the
            // whole close waits at most 4 seconds.
            var send = Task.Run(async () =>
            {
                var waitUntil = DateTime.UtcNow.AddSeconds(2);
                while (_liveUpdateInFlight && DateTime.UtcNow < waitUntil)
                {
                    await Task.Delay(50);
                }
                await SendLiveUpdateAsync(snapshot, online: 0, message: "Client closed");
            });
            // Wait gives up after 4 seconds without cancelling the send, so the send may still
            // complete later. If the send faulted, Wait throws, and the empty catch swallows it so
            // that closing goes on.
            send.Wait(TimeSpan.FromSeconds(4));
        }
        catch { }
    }

    private void ShowLiveStatusViewer()
    {
        // Only one Live View exists at a time; opening it again refreshes and raises the existing
        // window.
        if (_liveViewerForm is not null && !_liveViewerForm.IsDisposed)
        {
            UpdateLiveStatusViewer();
            _liveViewerForm.Activate();
            return;
        }

        var viewer = new Form
        {
            Text = "Jet Track Live View",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(460, 300),
            BackColor = Color.FromArgb(8, 18, 36),
            ForeColor = JetText,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular)
        };

        viewer.Controls.Add(MakeLabel("Live ACARS", 20, 14, 420, 28, 13F, FontStyle.Bold, Color.White));
        _liveViewerFlightLabel = MakeLabel("", 20, 48, 420, 22, 9.5F, FontStyle.Bold, Color.White);
        _liveViewerStatusLabel = MakeLabel("", 20, 74, 420, 40);
        _liveViewerStatusLabel.TextAlign = ContentAlignment.TopLeft;
        _liveViewerCountsLabel = MakeLabel("", 20, 118, 420, 22);
        _liveViewerLastSendLabel = MakeLabel("", 20, 142, 420, 22);
        _liveViewerDistanceLabel = MakeLabel("", 20, 166, 420, 22);
        _liveViewerEtaLabel = MakeLabel("", 20, 190, 420, 22);
        viewer.Controls.Add(_liveViewerFlightLabel);
        viewer.Controls.Add(_liveViewerStatusLabel);
        viewer.Controls.Add(_liveViewerCountsLabel);
        viewer.Controls.Add(_liveViewerLastSendLabel);
        viewer.Controls.Add(_liveViewerDistanceLabel);
        viewer.Controls.Add(_liveViewerEtaLabel);

        _liveViewerDivertButton = new JetButton { Left = 20, Top = 244, Width = 120, Height = 36, Text = "Divert", Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), EnabledBackColorEx = JetOrange, DisabledBackColorEx = Color.FromArgb(51, 65, 85), EnabledForeColorEx = Color.White, DisabledForeColorEx = JetMuted, BackColor = JetOrange, ForeColor = Color.White, CornerRadius = 10 };
        var close = new JetButton { Left = 320, Top = 244, Width = 120, Height = 36, Text = "Close", Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), EnabledBackColorEx = Color.FromArgb(15, 30, 50), DisabledBackColorEx = Color.FromArgb(15, 30, 50), EnabledForeColorEx = Color.White, DisabledForeColorEx = Color.White, BackColor = Color.FromArgb(15, 30, 50), ForeColor = Color.White, CornerRadius = 10 };
        viewer.Controls.Add(_liveViewerDivertButton);
        viewer.Controls.Add(close);

        // The hidden main-window Divert button holds the enabled state; the call is made directly
        // because PerformClick does nothing on a hidden button.
        _liveViewerDivertButton.Click += (_, _) =>
        {
            DivertActiveFlight();
            UpdateLiveStatusViewer();
        };
        close.Click += (_, _) => viewer.Close();
        viewer.FormClosed += (_, _) =>
        {
            // The field is cleared only while it still points at this window, so a stale close
            // cannot drop a newer viewer.
            if (ReferenceEquals(_liveViewerForm, viewer)) _liveViewerForm = null;
        };

        _liveViewerForm = viewer;
        UpdateLiveStatusViewer();
        // Shown as an owned, modeless window, so it stays above the main form and closes with it.
        viewer.Show(this);
    }

    private void UpdateLiveStatusViewer()
    {
        if (_liveViewerForm is null || _liveViewerForm.IsDisposed) return;

        // The labels are assigned together with _liveViewerForm in ShowLiveStatusViewer, which is
        // why the null-forgiving operators hold once the check above passes.
        _liveViewerFlightLabel!.Text = _velratecFlightNum.Length > 0
            ? $"{_velratecFlightCode}{_velratecFlightNum} {_velratecDepIcao} -> {_velratecArrIcao}" + (_velratecDiverted ? " (diverted from " + _velratecScheduledArrIcao + ")" : "")
            : "No flight loaded";
        _liveViewerStatusLabel!.Text = _liveStatus;
        _liveViewerCountsLabel!.Text = $"Updates: {_liveOkCount} ok / {_liveFailCount} failed";
        // DateTime.MinValue marks that no update has been sent yet.
        _liveViewerLastSendLabel!.Text = "Last send: " + (_lastLiveUpdateUtc == DateTime.MinValue ? "never" : _lastLiveUpdateUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        _liveViewerDistanceLabel!.Text = "Distance remaining: " + (_liveDistanceText.Length > 0 ? _liveDistanceText : "-");
        _liveViewerEtaLabel!.Text = "Time remaining: " + (_liveEtaText.Length > 0 ? _liveEtaText : "-");
        // Copied on every refresh, so the viewer's Divert button follows the main button's enabled
        // state.
        _liveViewerDivertButton!.Enabled = _divertButton.Enabled;
    }
}
