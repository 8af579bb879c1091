// Stand-in for the simulator SDK's managed SimConnect types (no registry serves them): only the
// enums, structs and message classes WelneRix uses, with the members it reads.
namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { INT32 = 1, FLOAT64 = 4 }
public enum SIMCONNECT_PERIOD { ONCE = 1, VISUAL_FRAME = 2, SECOND = 4 }
public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT = 0 }
public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT = 0 }
public enum SIMCONNECT_EVENT_FLAG { GROUPID_IS_PRIORITY = 16 }
public enum SIMCONNECT_SIMOBJECT_TYPE { AIRCRAFT = 1 }
public enum SIMCONNECT_FACILITY_DATA_TYPE { AIRPORT = 0, APPROACH = 5, TAXI_PARKING = 15 }
public enum SIMCONNECT_EXCEPTION { NONE = 0, ERROR = 1, UNRECOGNIZED_ID = 3 }

public struct SIMCONNECT_DATA_INITPOSITION
{
    public double Latitude, Longitude, Altitude, Pitch, Bank, Heading;
    public uint OnGround, Airspeed;
}

/// <summary>
/// These message classes are plain field holders that nothing in the stub fills. The real library
/// builds them from the packets the simulator sends.
/// </summary>
public class SIMCONNECT_RECV { public uint dwSize, dwVersion, dwID; }
public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
    public string szApplicationName;
    public uint dwApplicationVersionMajor, dwApplicationVersionMinor;
}
public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException, dwSendID, dwIndex; }
public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV { public uint uGroupID, uEventID, dwData; }
public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV
{
    public uint dwRequestID, dwInteger;
    public float fFloat;
    public string szString;
}
public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID : SIMCONNECT_RECV { public uint dwRequestID, dwObjectID; }
public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID, dwObjectID, dwDefineID;
    public object[] dwData;
}
public class SIMCONNECT_RECV_FACILITY_DATA : SIMCONNECT_RECV
{
    public uint UserRequestId, Type;
    public object[] Data;
}
public class SIMCONNECT_RECV_FACILITY_DATA_END : SIMCONNECT_RECV { public uint RequestId; }
public class SIMCONNECT_RECV_ENUMERATE_SIMOBJECT_AND_LIVERY_LIST : SIMCONNECT_RECV
{
    public uint dwRequestID, dwArraySize, dwEntryNumber, dwOutOf;
    public object[] rgData;
}
public class SIMCONNECT_ENUMERATE_SIMOBJECT_LIVERY { public string AircraftTitle, LiveryName; }
