// Stand-in for the simulator SDK's managed SimConnect class (no registry serves it). Only the
// members WelneRix calls. No simulator runs here, so opening a connection fails with a
// COMException, as the real library does when the sim isn't running, and the program takes its
// own "no simulator" paths.
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

public delegate void SimConnectHandler<T>(SimConnect sender, T data);

public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;
    public const uint SIMCONNECT_UNUSED = 0xFFFFFFFF;
    public const uint SIMCONNECT_GROUP_PRIORITY_HIGHEST = 1;

    public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle hEventHandle, uint configIndex)
        => throw Fail();

    static COMException Fail() => new("No simulator is running (SimConnect stand-in)", unchecked((int)0x80004005));

    public event SimConnectHandler<SIMCONNECT_RECV_OPEN> OnRecvOpen;
    public event SimConnectHandler<SIMCONNECT_RECV> OnRecvQuit;
    public event SimConnectHandler<SIMCONNECT_RECV_EXCEPTION> OnRecvException;
    public event SimConnectHandler<SIMCONNECT_RECV_SIMOBJECT_DATA> OnRecvSimobjectData;
    public event SimConnectHandler<SIMCONNECT_RECV_FACILITY_DATA> OnRecvFacilityData;
    public event SimConnectHandler<SIMCONNECT_RECV_FACILITY_DATA_END> OnRecvFacilityDataEnd;
    public event SimConnectHandler<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID> OnRecvAssignedObjectId;
    public event SimConnectHandler<SIMCONNECT_RECV_ENUMERATE_SIMOBJECT_AND_LIVERY_LIST> OnRecvEnumerateSimobjectAndLiveryList;
    public event SimConnectHandler<SIMCONNECT_RECV_EVENT> OnRecvEvent;
    public event SimConnectHandler<SIMCONNECT_RECV_SYSTEM_STATE> OnRecvSystemState;

    public void ReceiveMessage() => throw Fail();
    /// <summary>
    /// Dispose does nothing here, while the real class closes its connection to the simulator.
    /// </summary>
    public void Dispose() { }
    public uint GetLastSentPacketID() => throw Fail();

    public void AddToDataDefinition(Enum defineID, string datumName, string unitsName,
        SIMCONNECT_DATATYPE datumType, float epsilon, uint datumID) => throw Fail();
    public void RegisterDataDefineStruct<T>(Enum defineID) => throw Fail();
    public void RequestDataOnSimObject(Enum requestID, Enum defineID, uint objectID, SIMCONNECT_PERIOD period,
        SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit) => throw Fail();
    public void SetDataOnSimObject(Enum defineID, uint objectID, SIMCONNECT_DATA_SET_FLAG flags, object data)
        => throw Fail();

    public void AddToFacilityDefinition(Enum defineID, string fieldName) => throw Fail();
    public void RegisterFacilityDataDefineStruct<T>(SIMCONNECT_FACILITY_DATA_TYPE type) => throw Fail();
    public void RequestFacilityData(Enum defineID, Enum requestID, string icao, string region) => throw Fail();

    public void MapClientEventToSimEvent(Enum eventID, string eventName) => throw Fail();
    public void TransmitClientEvent(uint objectID, Enum eventID, uint data, Enum groupID, SIMCONNECT_EVENT_FLAG flags)
        => throw Fail();
    public void SetNotificationGroupPriority(Enum groupID, uint priority) => throw Fail();
    public void SubscribeToSystemEvent(Enum eventID, string systemEventName) => throw Fail();
    public void RequestSystemState(Enum requestID, string state) => throw Fail();

    public void EnumerateSimObjectsAndLiveries(Enum requestID, SIMCONNECT_SIMOBJECT_TYPE type) => throw Fail();
    public void AICreateNonATCAircraft(string title, string tailNumber, SIMCONNECT_DATA_INITPOSITION initPos,
        Enum requestID) => throw Fail();
    public void AICreateNonATCAircraft_EX1(string title, string livery, string tailNumber,
        SIMCONNECT_DATA_INITPOSITION initPos, Enum requestID) => throw Fail();
    public void AIRemoveObject(uint objectID, Enum requestID) => throw Fail();
}
