// Replacement for the FDT 2.0 common components (IEC 62453-42, namespaces Fdt.*): the types and
// members that the plug-in uses, as plain data classes and interfaces. The stand-in FDT 2.0 DTMs in
// stubs/Frame implement the interfaces.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Fdt.Communication;
using Fdt.Dtm.Channels;
using Fdt.Dtm.Network;

namespace Fdt
{
    public class FdtList<T> : Collection<T>
    {
    }

    public class ProgressInfo
    {
        public ProgressInfo(int percentcomplete)
        {
            PercentComplete = percentcomplete;
        }

        /// <summary>0..100</summary>
        public int PercentComplete { get; private set; }
    }

    public delegate void ProgressCallback(ProgressInfo progressInfo, object asyncState);
}

namespace Fdt.Dtm
{
    public interface IDtm
    {
        /// <summary>null when the DTM has no channels.</summary>
        IChannels Channels { get; }
        /// <summary>null when the DTM cannot identify its device.</summary>
        IHardwareInformation HardwareInformation { get; }
    }

    public interface IHardwareInformation
    {
        IAsyncResult BeginHardwareScan(Guid protocolId, ProgressCallback progressCallback, AsyncCallback callback, object asyncState);
        DeviceScanInfo EndHardwareScan(IAsyncResult result);
        void CancelHardwareScan(IAsyncResult result);
    }

    public enum DeviceSupportLevel
    {
        genericSupport,
        profileSupport,
        blockspecificProfileSupport,
        specificSupport,
        identSupport
    }

    public class RegularExpression
    {
        public RegularExpression(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    /// <summary>A value read from a device.</summary>
    public class DeviceScanValue
    {
        public DeviceScanValue(string protocolspecificname, string value)
        {
            ProtocolSpecificName = protocolspecificname;
            Value = value;
        }

        public string ProtocolSpecificName { get; private set; }
        public string Value { get; private set; }
    }

    /// <summary>A value a DTM declares for a device type, given plainly or by regular expressions.</summary>
    public class DeviceIdentValue<T>
    {
        public DeviceIdentValue(string protocolspecificname, T value)
        {
            ProtocolSpecificName = protocolspecificname;
            Value = value;
        }

        public string ProtocolSpecificName { get; private set; }
        public T Value { get; private set; }
        public FdtList<RegularExpression> RegularExpressions { get; set; }
    }

    /// <summary>What a DTM declares about one supported device type.</summary>
    public class DeviceIdentInfo
    {
        public DeviceSupportLevel SupportLevel { get; set; }
        public DeviceIdentValue<string> DeviceTypeId { get; set; }
        public DeviceIdentValue<string> HardwareRevision { get; set; }
        public DeviceIdentValue<string> SoftwareRevision { get; set; }
        public DeviceIdentValue<string> ManufacturerId { get; set; }
        public FdtList<DeviceIdentValue<string>> ProtocolSpecificProperties { get; set; }
        public FdtList<DeviceIdentValue<string>> DeviceSpecificProperties { get; set; }
    }

    /// <summary>What was read from one device.</summary>
    public class DeviceScanInfo
    {
        public DeviceScanValue DeviceTypeId { get; set; }
        public DeviceScanValue HardwareRevision { get; set; }
        public DeviceScanValue SoftwareRevision { get; set; }
        public DeviceScanValue ManufacturerId { get; set; }
        public DeviceScanValue Tag { get; set; }
        public DeviceScanValue SerialNumber { get; set; }
        public DeviceAddress Address { get; set; }
        public Guid ProtocolId { get; set; }
        public FdtList<DeviceScanValue> ProtocolSpecificProperties { get; set; }
        public FdtList<DeviceScanValue> DeviceSpecificProperties { get; set; }
    }
}

namespace Fdt.Dtm.Channels
{
    public interface IChannels
    {
        IDictionary<string, ICommunicationChannel> CommunicationChannels { get; }
    }
}

namespace Fdt.Dtm.Network
{
    public class DeviceAddress
    {
        public DeviceAddress(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
    }
}

namespace Fdt.Communication
{
    public interface ICommunicationChannel
    {
        IScanning Scanning { get; }
    }

    /// <summary>Sub-topology scan of a communication channel.</summary>
    public interface IScanning
    {
        IAsyncResult BeginScanRequest(ScanRequest request, ProgressCallback progressCallback, AsyncCallback callback, object asyncState);
        /// <summary>The devices found, or null.</summary>
        FdtList<Fdt.Dtm.DeviceScanInfo> EndScanRequest(IAsyncResult result);
        void CancelScanRequest(IAsyncResult result);
    }

    public enum ScanMode
    {
        IdentifyByFrame
    }

    public class ScanRequest
    {
        public ScanRequest(Guid protocolId, ScanMode scanMode)
        {
            ProtocolId = protocolId;
        }

        public Guid ProtocolId { get; private set; }
    }

    /// <summary>Address assignment for one child device, identified by its project-node id.</summary>
    public class DeviceAddressInfo
    {
        public DeviceAddressInfo(Guid deviceId)
        {
            DeviceId = deviceId;
        }

        public Guid DeviceId { get; private set; }
        public DeviceAddress Address { get; set; }
        public Guid ProtocolId { get; set; }
    }
}
