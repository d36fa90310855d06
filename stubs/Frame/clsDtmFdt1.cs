// Stand-in for FDT 1.x device drivers (DTMs): an FDT 1.2.1 DTM (IDtm) whose channels scan with
// IFdtChannelScan, and an FDT 1.2 DTM (IDtm2) whose channels scan with IFdtChannelSubTopology. Both
// answer from the devices on their channels' buses, set the addresses of the devices below them,
// keep their own bus address as parameter and identify the device at that address. Answers come
// later on the frame's thread and reach the frame's callback observers of the DTM's project node.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using Jigfdt.Fdt100;
using PWID.Classes;
using PWID.Enumerations;
using PWID.Interfaces;

namespace FrameStandIn
{
    public abstract class clsDtmFdt1 : IDtmChannel, IDtmParameter, IDtmHardwareIdentification
    {
        protected clsDtmFdt1(clsFrameProjectNode node)
        {
            Node = node;
        }

        internal clsFrameProjectNode Node { get; private set; }

        protected abstract clsFdtChannel CreateChannel(clsFrameProjectNode channel);

        #region IDtmChannel

        public IFdtChannelCollection GetChannels()
        {
            List<IFdtChannel> channels = new List<IFdtChannel>();
            foreach (IQuaneVelProjectNode channel in Node.Children)
            {
                channels.Add(CreateChannel((clsFrameProjectNode)channel));
            }
            return new clsFdtChannelCollection(channels);
        }

        #endregion

        #region IDtmParameter

        public string GetParameters(string parameterPath)
        {
            return "<FDT xmlns=\"x-schema:DTMParameterSchema.xml\"><DtmDevice><BusInformation><SlaveAddress slaveAddress=\""
                + System.Security.SecurityElement.Escape(Node.Address) + "\"/></BusInformation></DtmDevice></FDT>";
        }

        /// <summary>A changed slave address is set through the channel the device is in.</summary>
        public bool SetParameters(string parameterPath, string xmlDocument)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlDocument);
            XmlElement address = (XmlElement)doc.GetElementsByTagName("SlaveAddress", "x-schema:DTMParameterSchema.xml")[0];
            return address != null && Node.Container != null && Node.Container.SetChildAddress(Node, address.GetAttribute("slaveAddress"));
        }

        #endregion

        #region IDtmHardwareIdentification

        /// <summary>A connected DTM reads the device at its address; no device gives an empty answer.</summary>
        public bool ScanHardwareRequest(string invokeId, string scanRequest)
        {
            if (Node.OnlineState == QuaneVelEnumNodeOnlineState.Offline)
            {
                return false;
            }
            Node.Frame.RunLater(invokeId, () =>
            {
                clsBusDevice device = Node.FindBusDevice();
                string response = device == null ? "" : clsBusDevice.Response("final", device.ToXml(true));
                Node.Notify<IDtmScanEvents>(observer => observer.OnScanHardwareResponse(invokeId, response));
            });
            return true;
        }

        public bool CancelAction(string invokeId)
        {
            Node.Frame.CancelRequest(invokeId);
            return true;
        }

        #endregion
    }

    public class clsDtmFdt121 : clsDtmFdt1, IDtm
    {
        public clsDtmFdt121(clsFrameProjectNode node) : base(node)
        {
        }

        protected override clsFdtChannel CreateChannel(clsFrameProjectNode channel)
        {
            return new clsFdtChannel121(channel);
        }
    }

    public class clsDtmFdt12 : clsDtmFdt1, IDtm2
    {
        public clsDtmFdt12(clsFrameProjectNode node) : base(node)
        {
        }

        protected override clsFdtChannel CreateChannel(clsFrameProjectNode channel)
        {
            return new clsFdtChannel12(channel);
        }
    }

    /// <summary>The channel collection of an FDT 1.x DTM; indexes run from 1.</summary>
    internal class clsFdtChannelCollection : IFdtChannelCollection
    {
        private readonly List<IFdtChannel> m_Channels;

        public clsFdtChannelCollection(List<IFdtChannel> channels)
        {
            m_Channels = channels;
        }

        public IFdtChannel this[in object pvarIndex]
        {
            get { return m_Channels[Convert.ToInt32(pvarIndex) - 1]; }
        }

        public int Count
        {
            get { return m_Channels.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_Channels.GetEnumerator();
        }
    }

    /// <summary>A channel of an FDT 1.x DTM: its path is the DTM's name of the channel.</summary>
    public abstract class clsFdtChannel : IFdtChannel, IFdtChannelSubTopology2
    {
        private const string CDEVICELISTNS = "x-schema:DTMDeviceListSchema.xml";
        private const string CFDTNS = "x-schema:FDTDataTypesSchema.xml";

        protected clsFdtChannel(clsFrameProjectNode channel)
        {
            Channel = channel;
        }

        protected clsFrameProjectNode Channel { get; private set; }

        /// <summary>The device node whose DTM owns this channel.</summary>
        protected clsFrameProjectNode Device
        {
            get { return Channel.Container; }
        }

        public string GetChannelPath()
        {
            return Channel.ChannelName;
        }

        /// <summary>Sets the bus address of each listed device; errorInfo is "ok" or why it was refused.</summary>
        public string SetChildrenAdresses(string dtmDeviceList)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(dtmDeviceList);
            foreach (XmlElement device in doc.GetElementsByTagName("Device", CDEVICELISTNS))
            {
                XmlElement busaddress = (XmlElement)device.GetElementsByTagName("BusAddress", CDEVICELISTNS)[0];
                clsFrameProjectNode child = Device.FindChild(device.GetAttribute("systemTag", CFDTNS));
                bool ok = child != null && child.Container == Channel && busaddress != null && Channel.SetChildAddress(child, busaddress.GetAttribute("busAddress", CFDTNS));
                device.SetAttribute("errorInfo", ok ? "ok" : "address refused");
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// The device elements of the devices on the bus that answer on one of the protocols; the
        /// DTM asks the user about each device that reports a message. null on a faulty bus.
        /// </summary>
        protected string ScanBus(List<QuaneVelProtocol> protocols)
        {
            if (Channel.BusFault)
            {
                return null;
            }
            StringBuilder devices = new StringBuilder();
            foreach (clsBusDevice device in Channel.Bus)
            {
                if (device.Protocols.Exists(p => protocols.Contains(p)))
                {
                    if (device.Message != "")
                    {
                        Channel.Frame.ShowMessageBox(device.Message, Device.CatalogueObject.Name, QuaneVelEnumMessageTypes.YesNo);
                    }
                    devices.Append(device.ToXml(false));
                }
            }
            return devices.ToString();
        }
    }

    /// <summary>
    /// FDT 1.2.1 channel: scans per protocol (busCategory); a scan that takes time reports a
    /// provisional result before the final one.
    /// </summary>
    public class clsFdtChannel121 : clsFdtChannel, IFdtChannelScan
    {
        public clsFdtChannel121(clsFrameProjectNode channel) : base(channel)
        {
        }

        /// <summary>Refused for a protocol the DTM does not support and on a channel without bus.</summary>
        public bool ScanRequest(string invokeId, string scanRequest)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(scanRequest);
            string buscategory = ((XmlElement)doc.GetElementsByTagName("ScanMode", "x-schema:FDTTopologyScanRequestSchema.xml")[0]).GetAttribute("busCategory", "x-schema:FDTDataTypesSchema.xml");
            QuaneVelProtocol protocol = ((clsFrameCatalogueNode)Device.CatalogueObject).SupportedProtocols.Find(p => p.Equals(new QuaneVelProtocol(buscategory, "")));
            if (protocol == null || Channel.Bus == null)
            {
                return false;
            }
            Channel.Frame.WriteLog("ScanRequest " + Channel.Caption);
            Channel.Frame.RunLater(invokeId, () =>
            {
                string devices = ScanBus(new List<QuaneVelProtocol> { protocol });
                if (devices != null && Channel.Frame.ScanTime > 0)
                {
                    Device.Notify<IDtmScanEvents>(observer => observer.OnScanResponse(invokeId, clsBusDevice.Response("provisional", devices)));
                }
                Device.Notify<IDtmScanEvents>(observer => observer.OnScanResponse(invokeId, devices == null ? "" : clsBusDevice.Response("final", devices)));
            });
            return true;
        }

        public bool CancelAction(string invokeId)
        {
            Channel.Frame.CancelRequest(invokeId);
            return true;
        }
    }

    /// <summary>FDT 1.2 channel: scans all protocols of the DTM, reports progress and one result.</summary>
    public class clsFdtChannel12 : clsFdtChannel, IFdtChannelSubTopology
    {
        public clsFdtChannel12(clsFrameProjectNode channel) : base(channel)
        {
        }

        public bool ScanRequest(string invokeId)
        {
            if (Channel.Bus == null)
            {
                return false;
            }
            Channel.Frame.RunLater(invokeId, () =>
            {
                Device.Notify<IDtmEvents>(observer => observer.OnProgress(Device.Id, "Scan", 50, true));
                string devices = ScanBus(((clsFrameCatalogueNode)Device.CatalogueObject).SupportedProtocols);
                Device.Notify<IDtmEvents>(observer => observer.OnScanResponse(invokeId, devices == null ? "" : clsBusDevice.Response("final", devices)));
            });
            return true;
        }
    }
}
