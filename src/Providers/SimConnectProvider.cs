/*
 * Wraps the managed SimConnect client to read one fixed set of aircraft variables from a flight
 * simulator and publish each reading as a SimSnapshot event. ConnectAsync opens the session,
 * registers the data definition and hooks the receive callbacks. After that, RequestSnapshotAsync
 * asks for one reading, and ReceiveMessage dispatches what the simulator has queued, which ends in
 * OnRecvSimobjectData converting the raw struct into a snapshot. The nullable _simConnect field is
 * the only connection state. Every failure path goes through DisconnectInternal, which clears it
 * and raises ProviderMessage and, for unexpected losses, ConnectionLost.
 */
using System.Runtime.InteropServices;
using JetTrack.Models;
using Microsoft.FlightSimulator.SimConnect;

namespace JetTrack.Providers;

public sealed class SimConnectProvider : ISimDataProvider, IDisposable
{
    /// <summary>
    /// Window message id passed to SimConnect, equal to WM_USER (0x0400) + 2. SimConnect posts it
    /// to _windowHandle when data is waiting, and ReceiveMessage must then be called to dispatch
    /// that data.
    /// </summary>
    internal const int WmUserSimconnect = 0x0402;
    private readonly nint _windowHandle;
    /// <summary>
    /// Non-null exactly while a session is open. Methods copy or null-check it because a quit or
    /// failure callback can clear it at any time.
    /// </summary>
    private SimConnect? _simConnect;
    /// <summary>
    /// Per-instance counter giving each snapshot an increasing Sequence of 1, 2, 3 and so on. It is
    /// not reset on reconnect.
    /// </summary>
    private long _sequence;

    public string Name => "SimConnect";
    public bool IsConnected => _simConnect is not null;
    public event EventHandler<SimSnapshot>? SnapshotReceived;
    public event EventHandler<string>? ProviderMessage;
    public event EventHandler<string>? ConnectionLost;

    public SimConnectProvider(nint windowHandle) => _windowHandle = windowHandle;

    /// <summary>
    /// Returns at once if already connected, so repeated calls don't open a second session. The
    /// callbacks are attached before the definition is registered, so nothing the simulator sends
    /// after opening is missed.
    /// </summary>
    public Task ConnectAsync(CancellationToken ct)
    {
        if (_simConnect is not null) return Task.CompletedTask;

        try
        {
            _simConnect = new SimConnect("Jet Track", _windowHandle, WmUserSimconnect, null, 0);
            _simConnect.OnRecvOpen += (_, data) => ProviderMessage?.Invoke(this, "Connected to simulator: " + data.szApplicationName);
            // A simulator quit counts as an unexpected loss, so ConnectionLost is raised as well
            // as the message.
            _simConnect.OnRecvQuit += (_, _) => DisconnectInternal("Simulator quit/disconnected.", notifyLost: true);
            _simConnect.OnRecvException += (_, data) => ProviderMessage?.Invoke(this, $"SimConnect exception: {data.dwException} send={data.dwSendID} index={data.dwIndex}");
            _simConnect.OnRecvSimobjectData += OnRecvSimobjectData;
            DefineAircraftData(_simConnect);
            // Must follow DefineAircraftData: SimConnect unpacks the returned bytes into
            // AircraftData using the variables in the order they were added.
            _simConnect.RegisterDataDefineStruct<AircraftData>(Definitions.AircraftData);
            ProviderMessage?.Invoke(this, "SimConnect definitions registered.");
            return Task.CompletedTask;
        }
        catch
        {
            // Closes any half-built session without raising ConnectionLost, then rethrows so the
            // caller sees the original error.
            DisconnectInternal();
            throw;
        }
    }

    /// <summary>
    /// Asks once for the user aircraft's data under Requests.AircraftData. The reply arrives later
    /// through ReceiveMessage, not as this task's result. When not connected it returns at once and
    /// no snapshot follows.
    /// </summary>
    public Task RequestSnapshotAsync(CancellationToken ct)
    {
        if (_simConnect is null) return Task.CompletedTask;
        try
        {
            _simConnect.RequestDataOnSimObject(
                Requests.AircraftData,
                Definitions.AircraftData,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.ONCE,
                SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0,
                0,
                0);
        }
        catch (Exception ex) when (IsRecoverableSimConnectFailure(ex))
        {
            // The connection is torn down and ConnectionLost raised, and the exception is still
            // rethrown so the caller's request loop also sees the failure. Exceptions that are not
            // recognised propagate without disconnecting.
            HandleSimConnectFailure("SimConnect snapshot request failed", ex);
            throw;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a static description of the variables this provider asks for. Every key is marked
    /// "requested" whether or not the simulator actually supplies it.
    /// </summary>
    public Task<ProviderCapabilities> GetCapabilitiesAsync(CancellationToken ct)
    {
        var caps = new ProviderCapabilities
        {
            ProviderName = Name,
            ProviderVersion = "managed-simconnect-sdk",
            SimulatorName = "SimConnect-compatible"
        };
        foreach (var key in new[] { "position", "altitude", "radio_altitude", "on_ground", "ias", "tas", "groundspeed", "vertical_speed", "heading", "pitch_bank", "gear", "flaps", "parking_brake", "spoilers", "engines", "n1", "fuel", "apu", "reverse_thrust", "seatbelt_sign", "no_smoking_sign", "com_radios", "nav_radios", "transponder", "environment_weather", "baro_qnh", "surface_type", "touchdown_diagnostics_msfs", "doors_exit_open_0_to_9", "lights", "sim_rate", "slew", "crash_flag" })
            caps.Capabilities[key] = "requested";
        // Autopilot entries get fixed status strings in place of "requested"; no autopilot
        // variables appear in DefineAircraftData.
        caps.Capabilities["autopilot"] = "disabled_v0_4_fenix_safety";
        caps.Capabilities["autopilot_selected_values"] = "disabled_v0_4_fenix_safety";
        return Task.FromResult(caps);
    }

    /// <summary>
    /// Pumps SimConnect's queue, which synchronously invokes the OnRecv* handlers, so
    /// SnapshotReceived fires on the calling thread. Unlike RequestSnapshotAsync, a recognised
    /// failure is swallowed after disconnecting, since the message pump has no caller to rethrow
    /// to.
    /// </summary>
    public void ReceiveMessage()
    {
        // Local copy so the call uses the same instance even if a handler clears the field
        // meanwhile.
        var simConnect = _simConnect;
        if (simConnect is null) return;
        try
        {
            simConnect.ReceiveMessage();
        }
        catch (Exception ex) when (IsRecoverableSimConnectFailure(ex))
        {
            HandleSimConnectFailure("SimConnect message dispatch failed", ex);
        }
    }

    /// <summary>
    /// Both public disconnect paths close quietly and never raise ConnectionLost, because
    /// notifyLost stays false.
    /// </summary>
    public void DisconnectAsyncSafe() => DisconnectInternal();
    public Task DisconnectAsync() { DisconnectInternal(); return Task.CompletedTask; }

    private void HandleSimConnectFailure(string context, Exception ex)
    {
        // Example reason: "SimConnect message dispatch failed: COMException - <message>".
        var reason = context + ": " + ex.GetType().Name + " - " + ex.Message;
        DisconnectInternal(reason, notifyLost: true);
    }

    /// <summary>
    /// Decides which exceptions cause a disconnect. The last test matches any exception type whose
    /// name contains "SimConnect", ignoring case, so the library's own exception types are
    /// included.
    /// </summary>
    private static bool IsRecoverableSimConnectFailure(Exception ex)
    {
        return ex is COMException
            || ex is InvalidOperationException
            || ex is ObjectDisposedException
            || ex is AccessViolationException
            || ex.GetType().Name.Contains("SimConnect", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Can be called repeatedly. ConnectionLost fires only when notifyLost is set and a session
    /// existed beforehand, so a second failure after teardown does not raise it again.
    /// ProviderMessage is raised before ConnectionLost whenever a reason is given.
    /// </summary>
    private void DisconnectInternal(string? reason = null, bool notifyLost = false)
    {
        var wasConnected = _simConnect is not null;
        try
        {
            _simConnect?.Dispose();
        }
        catch
        {
            // SimConnect.Dispose can throw after DLL/process exit. JetTrack is already shutting down or reconnecting.
        }
        finally
        {
            // Cleared in finally so the provider always ends up in the disconnected state, even if
            // Dispose throws.
            _simConnect = null;
        }

        if (!string.IsNullOrWhiteSpace(reason))
            ProviderMessage?.Invoke(this, reason);

        if (notifyLost && wasConnected)
            ConnectionLost?.Invoke(this, string.IsNullOrWhiteSpace(reason) ? "SimConnect connection lost" : reason);
    }

    /// <summary>
    /// Converts one reply into a SimSnapshot. Replies for other request ids, empty payloads, or
    /// payloads that are not AircraftData are ignored without raising anything.
    /// </summary>
    private void OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        if (data.dwRequestID != (uint)Requests.AircraftData) return;
        if (data.dwData.Length == 0 || data.dwData[0] is not AircraftData d) return;

        // A negative or zero fuel weight becomes 0, so FuelTotalKg is never negative. 1000 lb
        // gives 1000 × 0.45359237 = 453.59 kg.
        var fuelLb = d.FuelTotalWeight > 0 ? d.FuelTotalWeight : 0;
        // Bool-typed variables arrive as doubles and are read as true above 0.5. Angles requested
        // in radians are converted to degrees, and headings and tracks are then wrapped into [0,
        // 360).
        var snapshot = new SimSnapshot
        {
            Sequence = Interlocked.Increment(ref _sequence),
            Utc = DateTime.UtcNow,
            ProviderName = Name,
            ProviderVersion = "managed-simconnect-sdk",
            SimulatorName = "SimConnect-compatible",
            AircraftTitle = d.Title?.Trim() ?? "",
            LatitudeDeg = d.Latitude,
            LongitudeDeg = d.Longitude,
            AltitudeAmslFt = d.PlaneAltitude,
            IndicatedAltitudeFt = d.IndicatedAltitude,
            RadioAltitudeFt = d.RadioHeight,
            OnGround = d.SimOnGround > 0.5,
            IndicatedAirspeedKt = d.AirspeedIndicated,
            TrueAirspeedKt = d.AirspeedTrue,
            GroundSpeedKt = d.GroundVelocity,
            VerticalSpeedFpm = d.VerticalSpeed,
            HeadingTrueDeg = NormalizeDegrees(RadToDeg(d.HeadingTrue)),
            HeadingMagDeg = NormalizeDegrees(RadToDeg(d.HeadingMag)),
            TrackTrueDeg = NormalizeDegrees(RadToDeg(d.GroundTrack)),
            PitchDeg = -RadToDeg(d.Pitch),
            BankDeg = RadToDeg(d.Bank),
            FlapsHandleIndex = (int)Math.Round(d.FlapsHandleIndex),
            FlapsLeftPercent = d.FlapsLeftPercent,
            FlapsRightPercent = d.FlapsRightPercent,
            GearHandleDown = d.GearHandlePosition > 0.5,
            GearPosition0Percent = d.GearPosition0,
            GearPosition1Percent = d.GearPosition1,
            GearPosition2Percent = d.GearPosition2,
            ParkingBrakeSet = d.ParkingBrake > 0.5,
            SpoilersHandlePercent = NormalizePercent(d.SpoilersHandlePosition),
            SpoilersLeftPercent = NormalizePercent(d.SpoilersLeftPosition),
            SpoilersRightPercent = NormalizePercent(d.SpoilersRightPosition),
            SpoilersPercent = Math.Max(NormalizePercent(d.SpoilersLeftPosition), NormalizePercent(d.SpoilersRightPosition)),
            SpoilersArmedRaw = d.SpoilersArmed,
            SpoilersArmed = d.SpoilersArmed > 0.5,
            SpoilerAvailable = d.SpoilerAvailable > 0.5,
            ReverseThrust1Engaged = IsReverseLeverCommanded(d.ReverseThrottleLever1Percent),
            ReverseThrust2Engaged = IsReverseLeverCommanded(d.ReverseThrottleLever2Percent),
            ReverseThrottleLever1Percent = d.ReverseThrottleLever1Percent,
            ReverseThrottleLever2Percent = d.ReverseThrottleLever2Percent,
            ReverseNozzle1Percent = d.ReverseNozzle1Percent,
            ReverseNozzle2Percent = d.ReverseNozzle2Percent,
            Engine1Running = IsEngineRunning(d.Engine1FuelValve, d.Engine1Combustion, d.Engine1N1, d.Engine1FuelFlowPph),
            Engine2Running = IsEngineRunning(d.Engine2FuelValve, d.Engine2Combustion, d.Engine2N1, d.Engine2FuelFlowPph),
            Engine3Running = d.Engine3Combustion > 0.5,
            Engine4Running = d.Engine4Combustion > 0.5,
            Engine1N1Percent = d.Engine1N1,
            Engine2N1Percent = d.Engine2N1,
            Engine1FuelFlowPph = d.Engine1FuelFlowPph,
            Engine2FuelFlowPph = d.Engine2FuelFlowPph,
            Engine1FuelValveRaw = d.Engine1FuelValve,
            Engine2FuelValveRaw = d.Engine2FuelValve,
            FuelTotalLb = fuelLb,
            FuelTotalKg = fuelLb * 0.45359237,
            ApuPctRpm = d.ApuPctRpm,
            ApuRunning = d.ApuPctRpm > 20,
            SeatbeltSign = d.SeatbeltSign > 0.5,
            NoSmokingSign = d.NoSmokingSign > 0.5,
            Com1ActiveFrequency = d.Com1ActiveFrequency,
            Com2ActiveFrequency = d.Com2ActiveFrequency,
            Com1StandbyFrequency = d.Com1StandbyFrequency,
            Com2StandbyFrequency = d.Com2StandbyFrequency,
            Nav1ActiveFrequency = d.Nav1ActiveFrequency,
            Nav2ActiveFrequency = d.Nav2ActiveFrequency,
            Nav1StandbyFrequency = d.Nav1StandbyFrequency,
            Nav2StandbyFrequency = d.Nav2StandbyFrequency,
            TransponderCode = d.TransponderCode,
            Door0Percent = d.ExitOpen0,
            Door1Percent = d.ExitOpen1,
            Door2Percent = d.ExitOpen2,
            Door3Percent = d.ExitOpen3,
            Door4Percent = d.ExitOpen4,
            Door5Percent = d.ExitOpen5,
            Door6Percent = d.ExitOpen6,
            Door7Percent = d.ExitOpen7,
            Door8Percent = d.ExitOpen8,
            Door9Percent = d.ExitOpen9,
            BeaconLight = d.LightBeacon > 0.5,
            TaxiLight = d.LightTaxi > 0.5,
            LandingLight = d.LightLanding > 0.5,
            StrobeLight = d.LightStrobe > 0.5,
            NavLight = d.LightNav > 0.5,
            SimPaused = false,
            SimRate = d.SimulationRate,
            SlewActive = d.IsSlewActive > 0.5,
            CrashDetected = d.CrashFlag > 0.5,
            AbsoluteTimeSeconds = d.AbsoluteTime,
            ZuluTimeSeconds = d.ZuluTime,
            AmbientWindDirectionDeg = NormalizeDegrees(d.AmbientWindDirection),
            AmbientWindVelocityKt = d.AmbientWindVelocity,
            AmbientTemperatureC = d.AmbientTemperature,
            TotalAirTemperatureC = d.TotalAirTemperature,
            SeaLevelPressureMb = d.SeaLevelPressure,
            KohlsmanSettingMb = d.KohlsmanSettingMb,
            SurfaceType = d.SurfaceType,
            PlaneTouchdownNormalVelocityFps = d.PlaneTouchdownNormalVelocity,
            PlaneTouchdownPitchDeg = -d.PlaneTouchdownPitch,
            PlaneTouchdownBankDeg = d.PlaneTouchdownBank,
            PlaneTouchdownHeadingTrueDeg = NormalizeDegrees(d.PlaneTouchdownHeadingTrue),
            PlaneTouchdownHeadingMagDeg = NormalizeDegrees(d.PlaneTouchdownHeadingMagnetic),
            PlaneTouchdownLatitudeDeg = d.PlaneTouchdownLatitude,
            PlaneTouchdownLongitudeDeg = d.PlaneTouchdownLongitude
        };

        // Raised synchronously inside ReceiveMessage, so handlers run on the dispatching thread.
        SnapshotReceived?.Invoke(this, snapshot);
    }

    /// <summary>
    /// Single-member enums used as the numeric ids SimConnect needs for the definition and the
    /// request. The value 0 for AircraftData is what dwRequestID is compared against.
    /// </summary>
    private enum Definitions
    {
        AircraftData
    }

    private enum Requests
    {
        AircraftData
    }

    /// <summary>
    /// Raw reply layout. The fields must match the Add calls in DefineAircraftData one-for-one and
    /// in the same order. Pack = 1 with a 256-byte ANSI Title matches STRING256 followed by FLOAT64
    /// values, so adding, removing or reordering a variable in one place and not the other shifts
    /// every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    private struct AircraftData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Title;
        public double SimOnGround;
        public double Latitude;
        public double Longitude;
        public double PlaneAltitude;
        public double IndicatedAltitude;
        public double RadioHeight;
        public double AirspeedIndicated;
        public double AirspeedTrue;
        public double GroundVelocity;
        public double VerticalSpeed;
        public double HeadingTrue;
        public double HeadingMag;
        public double GroundTrack;
        public double Pitch;
        public double Bank;
        public double FlapsHandleIndex;
        public double FlapsLeftPercent;
        public double FlapsRightPercent;
        public double GearHandlePosition;
        public double GearPosition0;
        public double GearPosition1;
        public double GearPosition2;
        public double ParkingBrake;
        public double SpoilersHandlePosition;
        public double SpoilersLeftPosition;
        public double SpoilersRightPosition;
        public double SpoilersArmed;
        public double SpoilerAvailable;
        public double ReverseThrust1Engaged;
        public double ReverseThrust2Engaged;
        public double ReverseThrottleLever1Percent;
        public double ReverseThrottleLever2Percent;
        public double ReverseNozzle1Percent;
        public double ReverseNozzle2Percent;
        public double Engine1Combustion;
        public double Engine2Combustion;
        public double Engine3Combustion;
        public double Engine4Combustion;
        public double Engine1N1;
        public double Engine2N1;
        public double Engine1FuelFlowPph;
        public double Engine2FuelFlowPph;
        public double Engine1FuelValve;
        public double Engine2FuelValve;
        public double FuelTotalWeight;
        public double FuelTotalQuantity;
        public double ApuPctRpm;
        public double SeatbeltSign;
        public double NoSmokingSign;
        public double Com1ActiveFrequency;
        public double Com2ActiveFrequency;
        public double Com1StandbyFrequency;
        public double Com2StandbyFrequency;
        public double Nav1ActiveFrequency;
        public double Nav2ActiveFrequency;
        public double Nav1StandbyFrequency;
        public double Nav2StandbyFrequency;
        public double TransponderCode;
        public double ExitOpen0;
        public double ExitOpen1;
        public double ExitOpen2;
        public double ExitOpen3;
        public double ExitOpen4;
        public double ExitOpen5;
        public double ExitOpen6;
        public double ExitOpen7;
        public double ExitOpen8;
        public double ExitOpen9;
        public double LightBeacon;
        public double LightTaxi;
        public double LightLanding;
        public double LightStrobe;
        public double LightNav;
        public double SimulationRate;
        public double IsSlewActive;
        public double CrashFlag;
        public double AbsoluteTime;
        public double ZuluTime;
        public double AmbientWindDirection;
        public double AmbientWindVelocity;
        public double AmbientTemperature;
        public double TotalAirTemperature;
        public double SeaLevelPressure;
        public double KohlsmanSettingMb;
        public double SurfaceType;
        public double PlaneTouchdownNormalVelocity;
        public double PlaneTouchdownPitch;
        public double PlaneTouchdownBank;
        public double PlaneTouchdownHeadingTrue;
        public double PlaneTouchdownHeadingMagnetic;
        public double PlaneTouchdownLatitude;
        public double PlaneTouchdownLongitude;
    }

    /// <summary>
    /// Registers the variables in the exact order of the AircraftData fields. Units decide the
    /// numbers received: headings, track, pitch and bank come in radians and are converted later,
    /// while touchdown angles and wind direction come in degrees.
    /// </summary>
    private static void DefineAircraftData(SimConnect sc)
    {
        // TITLE takes no unit and the STRING256 type, which is why Title is a 256-byte fixed
        // string.
        Add(sc, "TITLE", null, SIMCONNECT_DATATYPE.STRING256);
        Add(sc, "SIM ON GROUND", "Bool");
        Add(sc, "PLANE LATITUDE", "degrees");
        Add(sc, "PLANE LONGITUDE", "degrees");
        Add(sc, "PLANE ALTITUDE", "feet");
        Add(sc, "INDICATED ALTITUDE", "feet");
        Add(sc, "RADIO HEIGHT", "feet");
        Add(sc, "AIRSPEED INDICATED", "knots");
        Add(sc, "AIRSPEED TRUE", "knots");
        Add(sc, "GROUND VELOCITY", "knots");
        Add(sc, "VERTICAL SPEED", "feet per minute");
        Add(sc, "PLANE HEADING DEGREES TRUE", "radians");
        Add(sc, "PLANE HEADING DEGREES MAGNETIC", "radians");
        Add(sc, "GPS GROUND TRUE TRACK", "radians");
        Add(sc, "PLANE PITCH DEGREES", "radians");
        Add(sc, "PLANE BANK DEGREES", "radians");
        Add(sc, "FLAPS HANDLE INDEX", "Number");
        Add(sc, "TRAILING EDGE FLAPS LEFT PERCENT", "Percent");
        Add(sc, "TRAILING EDGE FLAPS RIGHT PERCENT", "Percent");
        Add(sc, "GEAR HANDLE POSITION", "Bool");
        Add(sc, "GEAR POSITION:0", "Percent");
        Add(sc, "GEAR POSITION:1", "Percent");
        Add(sc, "GEAR POSITION:2", "Percent");
        Add(sc, "BRAKE PARKING POSITION", "Bool");
        Add(sc, "SPOILERS HANDLE POSITION", "Percent");
        Add(sc, "SPOILERS LEFT POSITION", "Percent");
        Add(sc, "SPOILERS RIGHT POSITION", "Percent");
        Add(sc, "SPOILERS ARMED", "Bool");
        Add(sc, "SPOILER AVAILABLE", "Bool");
        Add(sc, "GENERAL ENG REVERSE THRUST ENGAGED:1", "Bool");
        Add(sc, "GENERAL ENG REVERSE THRUST ENGAGED:2", "Bool");
        Add(sc, "GENERAL ENG THROTTLE LEVER POSITION:1", "Percent");
        Add(sc, "GENERAL ENG THROTTLE LEVER POSITION:2", "Percent");
        Add(sc, "TURB ENG REVERSE NOZZLE PERCENT:1", "Percent");
        Add(sc, "TURB ENG REVERSE NOZZLE PERCENT:2", "Percent");
        Add(sc, "GENERAL ENG COMBUSTION:1", "Bool");
        Add(sc, "GENERAL ENG COMBUSTION:2", "Bool");
        Add(sc, "GENERAL ENG COMBUSTION:3", "Bool");
        Add(sc, "GENERAL ENG COMBUSTION:4", "Bool");
        Add(sc, "TURB ENG N1:1", "Percent");
        Add(sc, "TURB ENG N1:2", "Percent");
        Add(sc, "TURB ENG FUEL FLOW PPH:1", "Pounds per hour");
        Add(sc, "TURB ENG FUEL FLOW PPH:2", "Pounds per hour");
        Add(sc, "GENERAL ENG FUEL VALVE:1", "Bool");
        Add(sc, "GENERAL ENG FUEL VALVE:2", "Bool");
        Add(sc, "FUEL TOTAL QUANTITY WEIGHT", "Pounds");
        Add(sc, "FUEL TOTAL QUANTITY", "Gallons");
        Add(sc, "APU PCT RPM", "Percent");
        Add(sc, "CABIN SEATBELTS ALERT SWITCH", "Bool");
        Add(sc, "CABIN NO SMOKING ALERT SWITCH", "Bool");
        Add(sc, "COM ACTIVE FREQUENCY:1", "MHz");
        Add(sc, "COM ACTIVE FREQUENCY:2", "MHz");
        Add(sc, "COM STANDBY FREQUENCY:1", "MHz");
        Add(sc, "COM STANDBY FREQUENCY:2", "MHz");
        Add(sc, "NAV ACTIVE FREQUENCY:1", "MHz");
        Add(sc, "NAV ACTIVE FREQUENCY:2", "MHz");
        Add(sc, "NAV STANDBY FREQUENCY:1", "MHz");
        Add(sc, "NAV STANDBY FREQUENCY:2", "MHz");
        Add(sc, "TRANSPONDER CODE:1", "Number");
        Add(sc, "EXIT OPEN:0", "Percent");
        Add(sc, "EXIT OPEN:1", "Percent");
        Add(sc, "EXIT OPEN:2", "Percent");
        Add(sc, "EXIT OPEN:3", "Percent");
        Add(sc, "EXIT OPEN:4", "Percent");
        Add(sc, "EXIT OPEN:5", "Percent");
        Add(sc, "EXIT OPEN:6", "Percent");
        Add(sc, "EXIT OPEN:7", "Percent");
        Add(sc, "EXIT OPEN:8", "Percent");
        Add(sc, "EXIT OPEN:9", "Percent");
        Add(sc, "LIGHT BEACON", "Bool");
        Add(sc, "LIGHT TAXI", "Bool");
        Add(sc, "LIGHT LANDING", "Bool");
        Add(sc, "LIGHT STROBE", "Bool");
        Add(sc, "LIGHT NAV", "Bool");
        Add(sc, "SIMULATION RATE", "Number");
        Add(sc, "IS SLEW ACTIVE", "Bool");
        Add(sc, "CRASH FLAG", "Bool");
        Add(sc, "ABSOLUTE TIME", "Seconds");
        Add(sc, "ZULU TIME", "Seconds");
        Add(sc, "AMBIENT WIND DIRECTION", "degrees");
        Add(sc, "AMBIENT WIND VELOCITY", "knots");
        Add(sc, "AMBIENT TEMPERATURE", "Celsius");
        Add(sc, "TOTAL AIR TEMPERATURE", "Celsius");
        Add(sc, "SEA LEVEL PRESSURE", "Millibars");
        Add(sc, "KOHLSMAN SETTING MB", "Millibars");
        Add(sc, "SURFACE TYPE", "Enum");
        Add(sc, "PLANE TOUCHDOWN NORMAL VELOCITY", "feet per second");
        Add(sc, "PLANE TOUCHDOWN PITCH DEGREES", "degrees");
        Add(sc, "PLANE TOUCHDOWN BANK DEGREES", "degrees");
        Add(sc, "PLANE TOUCHDOWN HEADING DEGREES TRUE", "degrees");
        Add(sc, "PLANE TOUCHDOWN HEADING DEGREES MAGNETIC", "degrees");
        Add(sc, "PLANE TOUCHDOWN LATITUDE", "degrees");
        Add(sc, "PLANE TOUCHDOWN LONGITUDE", "degrees");
    }

    /// <summary>
    /// All variables except the title use FLOAT64, matching the double fields. Epsilon 0 and
    /// SIMCONNECT_UNUSED as the datum id add nothing beyond the plain definition.
    /// </summary>
    private static void Add(SimConnect sc, string name, string? unit, SIMCONNECT_DATATYPE type = SIMCONNECT_DATATYPE.FLOAT64)
    {
        sc.AddToDataDefinition(Definitions.AircraftData, name, unit, type, 0.0f, SimConnect.SIMCONNECT_UNUSED);
    }

    /// <summary>
    /// Example: π/2 radians gives 90 degrees.
    /// </summary>
    private static double RadToDeg(double radians) => radians * 180.0 / Math.PI;

    /// <summary>
    /// Counts reverse as commanded only when the throttle lever percent is below -1. For example,
    /// -0.5 gives false and -20 gives true, which leaves a small band around zero that does not
    /// count.
    /// </summary>
    private static bool IsReverseLeverCommanded(double throttleLeverPercent)
    {
        return throttleLeverPercent < -1.0;
    }

    /// <summary>
    /// A closed fuel valve (0.5 or below) means not running whatever the other readings are. With
    /// the valve open, any one sign is enough: combustion set, N1 above 5%, or fuel flow above 100
    /// pph. For example, valve 1, combustion 0 and N1 20 gives true.
    /// </summary>
    private static bool IsEngineRunning(double fuelValveRaw, double combustionRaw, double n1Percent, double fuelFlowPph)
    {
        if (fuelValveRaw <= 0.5) return false;
        return combustionRaw > 0.5 || n1Percent > 5.0 || fuelFlowPph > 100.0;
    }

    /// <summary>
    /// NaN or infinity becomes 0. Values in (0, 1] are read as fractions and scaled, and everything
    /// is clamped to 0–100. For example, 0.5 gives 50, 80 gives 80, 150 gives 100 and -5 gives 0.
    /// An exact reading of 1 is treated as a fraction and becomes 100.
    /// </summary>
    private static double NormalizePercent(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
        if (value > 0 && value <= 1.0) return Math.Max(0, Math.Min(100, value * 100.0));
        return Math.Max(0, Math.Min(100, value));
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so negative results are shifted up. For example, -30 gives
    /// 330, 725 gives 5 and 360 gives 0. NaN stays NaN.
    /// </summary>
    private static double NormalizeDegrees(double degrees)
    {
        var result = degrees % 360.0;
        return result < 0 ? result + 360.0 : result;
    }

    /// <summary>
    /// Same quiet teardown as DisconnectAsync, with no ConnectionLost event.
    /// </summary>
    public void Dispose() => DisconnectInternal();
}
