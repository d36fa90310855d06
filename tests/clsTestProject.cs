using System;
using System.Threading;

using Example;
using Fdt.Dtm;
using FrameStandIn;
using PWBaseAddin.TopologyScan.Classes;
using PWID.Enumerations;
using PWID.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A project on the stand-in frame, the example add-in and a scan engine, used the way the add-in
    /// uses the library: engine calls run on the frame's GUI thread.
    /// </summary>
    public class clsTestProject : IDisposable
    {
        public readonly clsFrame Frame = new clsFrame();
        public readonly clsExampleAddin Addin;
        public readonly clsFrameCatalogueNode Master121;
        public readonly clsFrameCatalogueNode Pressure;
        public readonly clsFrameCatalogueNode Temperature;
        public clsScanEngine Engine;

        public clsTestProject()
        {
            Addin = new clsExampleAddin(Frame);
            Master121 = Master("FDT 1.2.1 master", node => new clsDtmFdt121(node), "Channel1");
            Pressure = DeviceType("Pressure", DeviceSupportLevel.specificSupport, "26", "0x0815");
            Temperature = DeviceType("Temperature", DeviceSupportLevel.specificSupport, "26", "0x0816");
        }

        public void Dispose()
        {
            if (Engine != null)
            {
                OnGui(() => Engine.Dispose());
            }
            Addin.Dispose();
            Frame.Dispose();
            Assert.Empty(Frame.Exceptions);
        }

        /// <summary>A communication DTM type of the catalogue with the given channels.</summary>
        public clsFrameCatalogueNode Master(string name, Func<clsFrameProjectNode, object> dtmfactory, params string[] channels)
        {
            clsFrameCatalogueNode type = new clsFrameCatalogueNode(name, QuaneVelEnumObjectTyp.CT_Communication, dtmfactory) { SupportedProtocols = { clsFrame.Profibus } };
            type.ChannelNames.AddRange(channels);
            Frame.Catalogue.Nodes.Add(type);
            return type;
        }

        /// <summary>A PROFIBUS device type of the catalogue with an FDT 1.2.1 DTM.</summary>
        public clsFrameCatalogueNode DeviceType(string name, DeviceSupportLevel level, string manufacturer, string devicetype)
        {
            clsFrameCatalogueNode type = new clsFrameCatalogueNode(name, QuaneVelEnumObjectTyp.CT_Device, node => new clsDtmFdt121(node))
            {
                SupportedProtocols = { clsFrame.Profibus },
                RequiredProtocols = { clsFrame.Profibus },
                DeviceTypes = { Identification(level, manufacturer, devicetype) }
            };
            Frame.Catalogue.Nodes.Add(type);
            return type;
        }

        public static DeviceIdentInfo Identification(DeviceSupportLevel level, string manufacturer, string devicetype)
        {
            return new DeviceIdentInfo
            {
                SupportLevel = level,
                ManufacturerId = new DeviceIdentValue<string>("Manufacturer", manufacturer),
                DeviceTypeId = devicetype == null ? null : new DeviceIdentValue<string>("DeviceType", devicetype)
            };
        }

        public static clsBusDevice BusDevice(string address, string manufacturer, string devicetype, string tag)
        {
            return new clsBusDevice(address, manufacturer, devicetype, clsFrame.Profibus) { Tag = tag, SerialNumber = "S" + address };
        }

        /// <summary>Adds a root device of the type whose first channel's bus holds the devices.</summary>
        public clsFrameProjectNode AddMaster(clsFrameCatalogueNode type, string tag, params clsBusDevice[] devices)
        {
            clsFrameProjectNode master = Frame.AddNode(null, type, tag);
            ((clsFrameProjectNode)master.Children[0]).Bus.AddRange(devices);
            return master;
        }

        /// <summary>Adds a device to the project, as the user does in the frame.</summary>
        public clsFrameProjectNode AddDevice(IQuaneVelProjectNode parent, IQuaneVelCatalogueNode type, string tag, string address)
        {
            clsFrameProjectNode device = Frame.AddNode(parent, type, tag);
            device.SetAddress(address);
            return device;
        }

        public void OnGui(Action action)
        {
            Frame.Invoke(action);
        }

        public void CreateEngine(IQuaneVelProjectNode root = null)
        {
            OnGui(() =>
            {
                Engine = new clsScanEngine(Addin, root, true);
                Addin.ScanEngine = Engine;
            });
        }

        /// <summary>The listed node with the tag.</summary>
        public clsTopologyNode Node(string tag)
        {
            return Engine.NodeList.Find(node => node.DeviceTag == tag);
        }

        /// <summary>Scans from the node with the tag (the whole project for null) and waits for the end.</summary>
        public void Scan(string tag = null, enumScanMode mode = enumScanMode.Scan, bool scansinglenode = false)
        {
            ManualResetEvent finished = new ManualResetEvent(false);
            DelegateOnScanFinished handler = source => finished.Set();
            OnGui(() =>
            {
                Engine.OnScanFinished += handler;
                Engine.StartScan(tag == null ? null : Node(tag), mode, scansinglenode);
            });
            Assert.True(finished.WaitOne(30000), "The scan did not finish.");
            OnGui(() => Engine.OnScanFinished -= handler);
            Settle();
        }

        /// <summary>Lets the GUI thread run what is queued and what that queues in turn.</summary>
        public void Settle()
        {
            for (int i = 0; i < 10; i++)
            {
                OnGui(() => { });
                Thread.Sleep(10);
            }
        }
    }
}
