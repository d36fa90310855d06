// Replacement for the frame application's interface library (PWID.Enumerations).
namespace PWID.Enumerations
{
    public enum QuaneVelEnumMessageTypes
    {
        YesNo,
        Error
    }

    public enum QuaneVelEnumMessageReturn
    {
        Yes,
        No
    }

    /// <summary>Kind of DTM user interface; the plug-in only passes it on.</summary>
    public enum QuaneVelEnumUserinterfaceType
    {
    }

    /// <summary>
    /// Device: a DTM node. Gateway: one of several channels of a device. CommunicationChannel: the
    /// only channel of a device. Channel: a node that is no DTM.
    /// </summary>
    public enum QuaneVelEnumProjectNodeTyp
    {
        Device,
        Gateway,
        Channel,
        CommunicationChannel,
        pacChannel = Gateway
    }

    public enum QuaneVelEnumNodeOnlineState
    {
        Offline,
        Online,
        OnlineForced,
        PartialOnline
    }

    public enum QuaneVelEnumDeviceUseCase
    {
        pacTopologyPlacement,
        Commissioning,
        Replacing,
        LoadFromDevice
    }

    public enum QuaneVelEnumMenuTyp
    {
        Diagnosis,
        Assets
    }

    public enum QuaneVelEnumObjectTyp
    {
        CT_Communication,
        CT_Device,
        DialogExport,
        pactyProject,
        Addin
    }

    public enum QuaneVelEnumProjectViewSort
    {
        ByProjectTree
    }
}
