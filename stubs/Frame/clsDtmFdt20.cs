// Stand-in for FDT 2.0 device drivers (DTMs): a communication DTM whose channels scan their bus per
// protocol with progress, and a device DTM that identifies the device at its address. Answers and
// callbacks come later on the frame's thread.
using System;
using System.Collections.Generic;

using Fdt;
using Fdt.Communication;
using Fdt.Dtm;
using Fdt.Dtm.Channels;
using PWID.Classes;
using PWID.Enumerations;
using PWID.Exceptions;
using PWID.Interfaces;

namespace FrameStandIn
{
    /// <summary>FDT 2.0 communication DTM: its channels are the channel nodes of its project node.</summary>
    public class clsDtmFdt20 : IDtm, IChannels
    {
        private readonly clsFrameProjectNode m_Node;

        public clsDtmFdt20(clsFrameProjectNode node)
        {
            m_Node = node;
        }

        public IChannels Channels
        {
            get { return this; }
        }

        public IHardwareInformation HardwareInformation
        {
            get { return null; }
        }

        public IDictionary<string, ICommunicationChannel> CommunicationChannels
        {
            get
            {
                Dictionary<string, ICommunicationChannel> channels = new Dictionary<string, ICommunicationChannel>();
                foreach (IQuaneVelProjectNode channel in m_Node.Children)
                {
                    channels.Add(((clsFrameProjectNode)channel).ChannelName, new clsCommunicationChannel20((clsFrameProjectNode)channel));
                }
                return channels;
            }
        }
    }

    /// <summary>FDT 2.0 device DTM: it has no channels and identifies the device at its address.</summary>
    public class clsDtmFdt20Device : IDtm, IHardwareInformation
    {
        private readonly clsFrameProjectNode m_Node;

        public clsDtmFdt20Device(clsFrameProjectNode node)
        {
            m_Node = node;
        }

        public IChannels Channels
        {
            get { return null; }
        }

        public IHardwareInformation HardwareInformation
        {
            get { return this; }
        }

        /// <summary>Needs a connected device; no device at the address ends the scan with an exception.</summary>
        public IAsyncResult BeginHardwareScan(Guid protocolId, ProgressCallback progressCallback, AsyncCallback callback, object asyncState)
        {
            if (m_Node.OnlineState == QuaneVelEnumNodeOnlineState.Offline)
            {
                return null;
            }
            clsFrameResult result = new clsFrameResult(asyncState);
            m_Node.Frame.RunLater(result, () =>
            {
                clsBusDevice device = m_Node.FindBusDevice();
                if (device == null)
                {
                    result.Complete(null, new QuaneVelException("No device answers at address <" + m_Node.Address + ">"));
                }
                else
                {
                    result.Complete(device.ToScanInfo(new QuaneVelProtocol(protocolId.ToString(), ""), true), null);
                }
                callback(result);
            });
            return result;
        }

        public DeviceScanInfo EndHardwareScan(IAsyncResult result)
        {
            return (DeviceScanInfo)((clsFrameResult)result).End();
        }

        public void CancelHardwareScan(IAsyncResult result)
        {
            m_Node.Frame.CancelRequest(result);
        }
    }

    /// <summary>A channel of an FDT 2.0 communication DTM; its key is the DTM's name of the channel.</summary>
    public class clsCommunicationChannel20 : ICommunicationChannel, IScanning
    {
        private readonly clsFrameProjectNode m_Channel;

        public clsCommunicationChannel20(clsFrameProjectNode channel)
        {
            m_Channel = channel;
        }

        public IScanning Scanning
        {
            get { return this; }
        }

        /// <summary>
        /// Reports 50 and 100 percent, then the devices on the bus that answer on the protocol. Not
        /// started (null) on a channel without bus; a faulty bus ends the scan with an exception.
        /// </summary>
        public IAsyncResult BeginScanRequest(ScanRequest request, ProgressCallback progressCallback, AsyncCallback callback, object asyncState)
        {
            if (m_Channel.Bus == null)
            {
                return null;
            }
            QuaneVelProtocol protocol = new QuaneVelProtocol(request.ProtocolId.ToString(), "");
            clsFrameResult result = new clsFrameResult(asyncState);
            m_Channel.Frame.WriteLog("ScanRequest " + m_Channel.Caption);
            m_Channel.Frame.RunLater(result, () =>
            {
                progressCallback(new ProgressInfo(50), asyncState);
                progressCallback(new ProgressInfo(100), asyncState);
                FdtList<DeviceScanInfo> devices = new FdtList<DeviceScanInfo>();
                foreach (clsBusDevice device in m_Channel.Bus)
                {
                    if (device.Protocols.Contains(protocol))
                    {
                        devices.Add(device.ToScanInfo(protocol, false));
                    }
                }
                result.Complete(devices, m_Channel.BusFault ? new QuaneVelException("Bus fault on " + m_Channel.Caption) : null);
                callback(result);
            });
            return result;
        }

        public FdtList<DeviceScanInfo> EndScanRequest(IAsyncResult result)
        {
            return (FdtList<DeviceScanInfo>)((clsFrameResult)result).End();
        }

        public void CancelScanRequest(IAsyncResult result)
        {
            m_Channel.Frame.CancelRequest(result);
        }
    }
}
