// Stand-in for the SimConnect class of the simulator SDK (Microsoft.FlightSimulator.SimConnect),
// used because the simulator cannot run on these machines. Instead of talking to a simulator it
// replays the flight in the file named by the environment variable SIMCONNECT_FEED (see
// FlightFeed). Only the members that the client's SimConnect provider uses are declared.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.FlightSimulator.SimConnect;

public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;

    public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
    public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
    public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);

    public event RecvOpenEventHandler? OnRecvOpen;
    public event RecvQuitEventHandler? OnRecvQuit;
#pragma warning disable CS0067 // A replayed flight raises no SimConnect exceptions.
    public event RecvExceptionEventHandler? OnRecvException;
#pragma warning restore CS0067
    public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;

    // The replay outlives single connections: the clock starts at the first connection, and a
    // quit keyframe ends one connection while the next one goes on after it. Naming another file
    // in SIMCONNECT_FEED starts that file's replay from its beginning at the next connection.
    private static readonly object s_gate = new();
    private static string? s_feedPath;
    private static FlightFeed? s_feed;
    private static Stopwatch? s_clock;
    private static int s_resumeIndex; // first keyframe after the last quit delivered

    private readonly IntPtr _hWnd;
    private readonly uint _userEventWin32;
    private readonly ConcurrentQueue<Action> _pending = new();
    private readonly Dictionary<uint, List<(string Name, string? Unit, SIMCONNECT_DATATYPE Type)>> _definitions = new();
    private readonly Dictionary<uint, Type> _structs = new();
    private bool _quitQueued;
    private bool _disposed;

    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex)
    {
        FlightFeed feed;
        lock (s_gate)
        {
            var path = Environment.GetEnvironmentVariable("SIMCONNECT_FEED");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw NoSimulator();
            if (s_feed is null || s_feedPath != path)
            {
                s_feed = FlightFeed.Load(path!);
                s_feedPath = path;
                s_clock = null;
                s_resumeIndex = 0;
            }
            // Connecting after the final quit is like connecting with no simulator running.
            if (s_resumeIndex >= s_feed.Keyframes.Count) throw NoSimulator();
            s_clock ??= Stopwatch.StartNew();
            feed = s_feed;
        }

        _hWnd = hWnd;
        _userEventWin32 = UserEventWin32;
        _pending.Enqueue(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN { szApplicationName = "SimConnect feed replay (" + feed.FileName + ")" }));
        Post();
    }

    private static double Now => s_clock!.Elapsed.TotalSeconds;

    // What the SDK throws when no simulator is running.
    private static COMException NoSimulator() =>
        new("Error HRESULT E_FAIL has been returned from a call to a COM component.", unchecked((int)0x80004005));

    public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
    {
        var id = Convert.ToUInt32(DefineID);
        if (!_definitions.TryGetValue(id, out var list)) _definitions[id] = list = new();
        list.Add((DatumName, UnitsName, DatumType));
    }

    public void RegisterDataDefineStruct<T>(Enum dwID) => _structs[Convert.ToUInt32(dwID)] = typeof(T);

    /// <summary>Queues one reply with the values at the current time and posts the window message.</summary>
    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
    {
        QueueQuitIfDue();
        if (!_quitQueued)
        {
            var requestId = Convert.ToUInt32(RequestID);
            var data = BuildData(Convert.ToUInt32(DefineID), Now);
            _pending.Enqueue(() => OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = requestId, dwData = data }));
        }
        Post();
    }

    /// <summary>Dispatches everything queued so far as events, stopping if a handler disposes this connection.</summary>
    public void ReceiveMessage()
    {
        QueueQuitIfDue();
        while (!_disposed && _pending.TryDequeue(out var dispatch)) dispatch();
    }

    public void Dispose()
    {
        _disposed = true;
        while (_pending.TryDequeue(out _)) { }
    }

    /// <summary>Queues OnRecvQuit once the clock has reached the next quit keyframe.</summary>
    private void QueueQuitIfDue()
    {
        if (_quitQueued) return;
        lock (s_gate)
        {
            var keyframes = s_feed!.Keyframes;
            int q = s_resumeIndex;
            while (q < keyframes.Count && !keyframes[q].Quit) q++;
            if (q >= keyframes.Count || keyframes[q].T > Now) return;
            s_resumeIndex = q + 1;
        }
        _quitQueued = true;
        _pending.Enqueue(() => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()));
    }

    /// <summary>
    /// Lays the values out as the SDK delivers them (doubles, 256-byte ANSI strings, in
    /// registration order) and reads the registered struct from that block.
    /// </summary>
    private object[] BuildData(uint defineId, double t)
    {
        if (!_definitions.TryGetValue(defineId, out var datums) || !_structs.TryGetValue(defineId, out var type)) return [];
        var size = datums.Sum(d => d.Type == SIMCONNECT_DATATYPE.STRING256 ? 256 : 8);
        var block = Marshal.AllocHGlobal(Math.Max(size, Marshal.SizeOf(type)));
        try
        {
            int offset = 0;
            foreach (var (name, unit, datumType) in datums)
            {
                if (datumType == SIMCONNECT_DATATYPE.STRING256)
                {
                    var text = new byte[256];
                    var bytes = Encoding.Default.GetBytes(s_feed!.StringAt(name, t));
                    Array.Copy(bytes, text, Math.Min(bytes.Length, 255));
                    Marshal.Copy(text, 0, block + offset, 256);
                    offset += 256;
                }
                else
                {
                    bool step = string.Equals(unit, "Bool", StringComparison.OrdinalIgnoreCase);
                    Marshal.WriteInt64(block, offset, BitConverter.DoubleToInt64Bits(s_feed!.NumberAt(name, t, step)));
                    offset += 8;
                }
            }
            return [Marshal.PtrToStructure(block, type)!];
        }
        finally
        {
            Marshal.FreeHGlobal(block);
        }
    }

    /// <summary>
    /// Posts the client's window message so its window procedure calls ReceiveMessage. Under Mono
    /// the Windows Forms driver's internal PostMessage is used; elsewhere user32's. Posting is
    /// best effort: the client can always call ReceiveMessage itself.
    /// </summary>
    private void Post()
    {
        if (_hWnd == IntPtr.Zero) return;
        try
        {
            if (s_xplatPostMessage.Value is { } post)
                post.Invoke(null, [_hWnd, Enum.ToObject(post.GetParameters()[1].ParameterType, (int)_userEventWin32), IntPtr.Zero, IntPtr.Zero]);
            else
                PostMessage(_hWnd, _userEventWin32, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
        }
    }

    private static readonly Lazy<MethodInfo?> s_xplatPostMessage = new(() =>
    {
        var forms = typeof(System.Windows.Forms.Control).Assembly;
        var xplat = forms.GetType("System.Windows.Forms.XplatUI");
        var msg = forms.GetType("System.Windows.Forms.Msg");
        if (xplat is null || msg is null) return null;
        return xplat.GetMethod("PostMessage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
            [typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr)], null);
    });

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
}
