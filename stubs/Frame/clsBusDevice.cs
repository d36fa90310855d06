// Stand-in for a field device plugged into a channel's bus: what it reports to a bus scan and to a
// hardware identification.
using System;
using System.Collections.Generic;
using System.Security;

using Fdt.Dtm;
using Fdt.Dtm.Network;
using PWID.Classes;

namespace FrameStandIn
{
    public class clsBusDevice
    {
        public clsBusDevice(string address, string manufacturer, string devicetype, params QuaneVelProtocol[] protocols)
        {
            Address = address;
            Manufacturer = manufacturer;
            DeviceType = devicetype;
            Protocols = new List<QuaneVelProtocol>(protocols);
            Tag = "";
            SerialNumber = "";
            HardwareRevision = "";
            SoftwareRevision = "";
            IdentDeviceType = "";
            ConfiguredState = "";
            Message = "";
        }

        /// <summary>The protocols the device answers on.</summary>
        public List<QuaneVelProtocol> Protocols { get; private set; }
        public string Address { get; set; }
        public string Manufacturer { get; set; }
        /// <summary>Device type as a bus scan reports it; "" when a bus scan cannot read it.</summary>
        public string DeviceType { get; set; }
        /// <summary>Device type that only a hardware identification reads; "" when it is DeviceType.</summary>
        public string IdentDeviceType { get; set; }
        public string Tag { get; set; }
        public string SerialNumber { get; set; }
        public string HardwareRevision { get; set; }
        public string SoftwareRevision { get; set; }
        /// <summary>FDT configuredState reported by the master, "" when it reports none.</summary>
        public string ConfiguredState { get; set; }
        /// <summary>A question the DTM asks the user when it scans this device, "" for none.</summary>
        public string Message { get; set; }

        private string ReportedDeviceType(bool identification)
        {
            return identification && IdentDeviceType != "" ? IdentDeviceType : DeviceType;
        }

        /// <summary>The device element of an FDT 1.x DTM's scan or hardware identification response.</summary>
        internal string ToXml(bool identification)
        {
            return "<Device" + Attribute("address", Address) + Attribute("tag", Tag) + Attribute("serialNumber", SerialNumber)
                + Attribute("manufacturer", Manufacturer) + Attribute("deviceType", ReportedDeviceType(identification))
                + Attribute("hardwareRevision", HardwareRevision) + Attribute("softwareRevision", SoftwareRevision)
                + Attribute("configuredState", ConfiguredState) + "/>";
        }

        private static string Attribute(string name, string value)
        {
            return value == "" ? "" : " " + name + "=\"" + SecurityElement.Escape(value) + "\"";
        }

        /// <summary>What an FDT 2.0 DTM reads from the device for the protocol.</summary>
        internal DeviceScanInfo ToScanInfo(QuaneVelProtocol protocol, bool identification)
        {
            return new DeviceScanInfo
            {
                Address = new DeviceAddress(Address),
                ProtocolId = new Guid(protocol.Id),
                ManufacturerId = Value("Manufacturer", Manufacturer),
                DeviceTypeId = Value("DeviceType", ReportedDeviceType(identification)),
                Tag = Value("Tag", Tag),
                SerialNumber = Value("SerialNumber", SerialNumber),
                HardwareRevision = Value("HardwareRevision", HardwareRevision),
                SoftwareRevision = Value("SoftwareRevision", SoftwareRevision)
            };
        }

        private static DeviceScanValue Value(string name, string value)
        {
            return value == "" ? null : new DeviceScanValue(name, value);
        }

        /// <summary>A scan response of an FDT 1.x DTM with the given device elements.</summary>
        internal static string Response(string resultstate, string devices)
        {
            return "<FDT><ScanResponse resultState=\"" + resultstate + "\">" + devices + "</ScanResponse></FDT>";
        }
    }
}
