// Stand-in for the data types of the simulator SDK assembly Microsoft.FlightSimulator.SimConnect,
// used because the simulator and its SDK cannot run on these machines. Only the members that
// the client's SimConnect provider uses are declared.
namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE
{
    FLOAT64 = 4,
    STRING256 = 9
}

public enum SIMCONNECT_PERIOD
{
    ONCE = 1
}

public enum SIMCONNECT_DATA_REQUEST_FLAG
{
    DEFAULT = 0
}

public class SIMCONNECT_RECV
{
}

public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
    public string szApplicationName = "";
}

public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
{
    public uint dwException;
    public uint dwSendID;
    public uint dwIndex;
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID;
    public object[] dwData = [];
}
