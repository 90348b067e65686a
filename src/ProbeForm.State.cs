using System.Drawing;
using System.Windows.Forms;
using JetTrack.Models;
using JetTrack.Providers;
using JetTrack.Recording;
using Microsoft.Web.WebView2.WinForms;

namespace JetTrack;

// Fields and settings of the main window that the other parts share.
public sealed partial class ProbeForm
{
    /// <summary>
    /// Sent as client_version in every live update.
    /// </summary>
    private const string AppVersion = "2.81";
    private const string BuildChannel = "release";
    private const string BuildId = "2.81";
    /// <summary>
    /// Used only when config.json has no usable velratec_base_url.
    /// </summary>
    private const string VelraTecBaseUrl = "https://www.velratec.example";
    private const double PostLandingTaxiEnableDelaySeconds = 20.0;
    private const double PostLandingTaxiEnableSpeedKt = 50.0;
    private const double TakeoffRollRawdataIasGateKt = 40.0;
    private const double TakeoffRollRawdataSpeedGateKt = 30.0;
    /// <summary>
    /// Kilometres per statute mile, so 5 miles is 8.05 km.
    /// </summary>
    private const double MilesToKm = 1.609344;

    private readonly JetTrackLoginContext _loginContext;
    private readonly string _sessionRoot;
    private JsonlRecorder _recorder;
    private readonly SimConnectProvider _provider;
    /// <summary>
    /// Null until a snapshot is stored. Readers copy it to a local first, as
    /// TrySendFinalLiveUpdateOnClose does.
    /// </summary>
    private SimSnapshot? _lastSnapshot;

    // Header, dashboard and action bar.
    private readonly Label _mainStatusLabel;
    private readonly Label _modeCardValue, _trackingCardValue, _flightCardValue, _aircraftCardValue, _liveCardValue, _weatherCardValue, _acarsCardValue, _simbriefCardValue;
    private readonly TableLayoutPanel _flightPanel;
    private readonly Panel _header;
    private readonly StatusLight _velratecLight, _simLight;
    private readonly Label _velratecIndicatorLabel, _simIndicatorLabel;
    private readonly LiveAcarsFlashBadge _liveAcarsBadge;
    private readonly Panel _headerStatusShell;
    private Label _topModePillLabel;
    /// <summary>
    /// These start as new labels, so they are never null even before anything replaces them.
    /// </summary>
    private Label _topModeStatusValueLabel = new(), _topModeSimValueLabel = new(), _topModeSessionValueLabel = new(), _topModePhaseValueLabel = new(), _topModeEtaValueLabel = new(), _topModeAcarsValueLabel = new();
    private Label _topModeTelemetryLine1Label = new(), _topModeTelemetryLine2Label = new();
    private readonly Panel _dashboard;
    private readonly Panel _mapWrap;
    private readonly Panel _flightCard;
    private readonly ComboBox _flightCombo;
    private readonly JetButton _refreshBookedFlightsButton, _refreshFlightButton;
    private readonly Label _loginStatusLabel, _simbriefStatusLabel;
    private readonly Panel _mapHost;
    private WebView2? _mapWebView;
    private readonly Panel _instrumentPanel;
    private PrimaryFlightDisplayControl _primaryFlightDisplay;
    private readonly Label _summaryRouteSubtextLabel;
    private readonly TextBox _flightLevelText;
    private readonly Panel _actionBar;
    private readonly JetButton _startButton, _pirepPreviewButton, _simbriefSettingsButton, _sayIntentionsButton, _logbookButton;
    private readonly TextBox _siteUrlText, _pilotText, _passwordText, _simbriefText, _pilotNotesText, _routeOverrideText, _aircraftOverrideText;
    private readonly Button _loginButton, _simbriefSaveButton, _simbriefButton, _removeBidButton, _divertButton;
    private readonly ComboBox _aircraftTypeCombo;
    private readonly Label _phaseStatusLabel, _eventStripLabel;
    private readonly TableLayoutPanel _statusCardsPanel;
    /// <summary>
    /// Null while no Live View window is open; the viewer's FormClosed handler clears it.
    /// </summary>
    private Form? _liveViewerForm;

    // Site, flight and SimBrief state.
    private int _velratecPilotId;
    /// <summary>
    /// Each coordinate is null while it is unknown.
    /// </summary>
    private double? _velratecDepLat, _velratecDepLon, _velratecArrLat, _velratecArrLon;
    /// <summary>
    /// When true, the Live View appends "diverted from" and the scheduled arrival to the flight
    /// line.
    /// </summary>
    private bool _velratecDiverted;
    private DateTime? _velratecDiversionDeclaredUtc;
    private bool _flightListLoading, _flightContextLoading;
    private int? _simbriefCruiseAltitudeFt;
    private int? _manualCruiseAltitudeFt;
    private double? _simbriefPlannedDistanceNm, _simbriefPlannedTripFuelKg, _simbriefPlannedBlockFuelKg;
    private bool _simbriefMatchedSelectedFlight;
    private bool _sayIntentionsSyncInFlight, _sayIntentionsAutoSyncAttemptedThisSession;

    // Map.
    private bool _mapReady, _mapHasValidAircraft, _mapResetPending;
    private long _mapLastAircraftSequence;

    // Simulator and tracking.
    private bool _simPollingStarted;
    /// <summary>
    /// Once set, closing the program sends no final live report.
    /// </summary>
    private bool _trackingStoppedAndSealed;
    private DateTime? _activeTrackingStartedUtc;
    private bool _autoStartedAfterEngineMovement, _engineStartBlockedAutoTracking;
    private bool _simInterruptedDuringActiveFlight;
    private bool _sessionRouteFlightLevelLocked;
    private int? _lockedSessionCruiseAltitudeFt;

    // Live ACARS.
    private bool _liveUpdateInFlight, _sentInitialLiveForTracking;
    private int _liveOkCount, _liveFailCount;
    private long _lastLiveSentSequence;

    // PIREP and logbook.
    private bool _pirepSubmitted, _pirepSubmitting, _pirepPreviewAccepted, _pirepPreviewShown, _pirepSubmitEnabled, _pirepSubmitUiResetCompleted;
    private int _submittedPirepId;
    private int? _lastServerPirepTotalCount;
    private int _lastServerPirepLoadedCount;
}
