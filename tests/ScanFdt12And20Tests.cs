/*
 * Runs scans through an FDT 1.2 master with a sub-topology channel and through FDT 2.0 masters,
 * checking the nodes added, the progress reported, the verification of a pipe-separated address
 * and the issue each channel fault leaves. Fdt20DeviceType registers FDT 2.0 device entries for
 * given protocols so FDT 2.0 masters have devices to match. Each test builds its own
 * clsTestProject, creates the engine, scans and inspects NodeList, the channel's children or the
 * master node's issues and log.
 */
using System.Collections.Generic;
using System.Linq;

using Fdt.Dtm;
using FrameStandIn;
using PWBaseAddin.TopologyScan.Classes;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWID.Enumerations;
using Xunit;

namespace Tests
{
    /// <summary>Scans of an FDT 1.2 sub-topology channel and of an FDT 2.0 channel.</summary>
    public class ScanFdt12And20Tests
    {
        /// <summary>
        /// Creates an entry for manufacturer 26 and the given type, marks it FDT 2.0, lists the
        /// protocols as both supported and required, and adds it to the frame catalogue; the
        /// returned entry lets a test add project devices of it.
        /// </summary>
        private static clsFrameCatalogueNode Fdt20DeviceType(clsTestProject test, string name, string devicetype, params PWID.Classes.QuaneVelProtocol[] protocols)
        {
            clsFrameCatalogueNode type = new clsFrameCatalogueNode(name, QuaneVelEnumObjectTyp.CT_Device, node => new clsDtmFdt20Device(node))
            {
                Fdt20 = true,
                DeviceTypes = { clsTestProject.Identification(DeviceSupportLevel.specificSupport, "26", devicetype) }
            };
            type.SupportedProtocols.AddRange(protocols);
            type.RequiredProtocols.AddRange(protocols);
            test.Frame.Catalogue.Nodes.Add(type);
            return type;
        }

        [Fact]
        public void SubTopologyChannelOfAnFdt12DtmIsScanned()
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameProjectNode master = test.AddMaster(test.Master("FDT 1.2 master", node => new clsDtmFdt12(node), "Channel1"), "M",
                    clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"),
                    clsTestProject.BusDevice("9", "77", "0x4711", "XY-1"));
                test.CreateEngine();
                List<int> progress = new List<int>();
                test.Node("M").ScanProgress += (source, node, percent, text) => progress.Add(percent);

                test.Scan();

                // As on FDT 1.2.1, the unmatched device's placeholder, tagged "Unknown Device",
                // comes before the added PT-1.
                Assert.Equal(new[] { "M", "Unknown Device", "PT-1" }, test.Engine.NodeList.Select(node => node.DeviceTag));
                Assert.Equal("5", master.Children[0].Children.Single().Address);
                Assert.Equal(enumTopologyNodeScanState.Scanned, test.Node("PT-1").ScanState);
                Assert.Equal(enumIssueType.DeviceMatch, test.Engine.NodeList[1].IssueList.Single().IssueType);
                // The DTM's 50 % arrive as 5 on top of the scan state's share.
                Assert.Contains(45, progress);
            }
        }

        [Fact]
        public void Fdt20ChannelIsScannedPerProtocolAndTheResultsMerged()
        {
            using (clsTestProject test = new clsTestProject())
            {
                // The master supports HART besides the protocol it is created with; Pressure 2.0
                // is matched only over Profibus, Valve 2.0 only over HART.
                clsFrameCatalogueNode mastertype = test.Master("FDT 2.0 master", node => new clsDtmFdt20(node), "Channel1");
                mastertype.SupportedProtocols.Add(clsFrame.Hart);
                Fdt20DeviceType(test, "Pressure 2.0", "0x2815", clsFrame.Profibus);
                Fdt20DeviceType(test, "Valve 2.0", "0x0100", clsFrame.Hart);
                // PT-2 answers on both protocols, YV-2 only on HART, and XY-2 on HART matches no
                // entry.
                clsBusDevice both = clsTestProject.BusDevice("5", "26", "0x2815", "PT-2");
                both.Protocols.Add(clsFrame.Hart);
                clsFrameProjectNode master = test.AddMaster(mastertype, "M", both,
                    new clsBusDevice("6", "26", "0x0100", clsFrame.Hart) { Tag = "YV-2" },
                    new clsBusDevice("9", "77", "0x4711", clsFrame.Hart) { Tag = "XY-2" });
                test.CreateEngine();
                List<int> progress = new List<int>();
                test.Node("M").ScanProgress += (source, node, percent, text) => progress.Add(percent);

                test.Scan();

                // PT-2, found on both protocols, is added once.
                Assert.Equal(new[] { "M", "Unknown Device", "PT-2", "YV-2" }, test.Engine.NodeList.Select(node => node.DeviceTag));
                // Only PT-2 at address 5 and YV-2 at address 6 reach the project.
                Assert.Equal(new[] { "5", "6" }, master.Children[0].Children.Select(device => device.Address));
                // 100 % of the first of two protocols count 5 on top of the scan state's share.
                Assert.Contains(45, progress);
            }
        }

        /// <summary>On the two network protocols a device is found by the last two fields of its pipe-separated address.</summary>
        [Fact]
        public void DeviceOfAPipeSeparatedAddressIsVerified()
        {
            using (clsTestProject test = new clsTestProject())
            {
                PWID.Classes.QuaneVelProtocol network = new PWID.Classes.QuaneVelProtocol("74D29D22-F752-40EF-A747-ACA72C791155", "Network");
                clsFrameCatalogueNode mastertype = test.Master("FDT 2.0 master", node => new clsDtmFdt20(node), "Channel1");
                // The Network protocol replaces the master's first supported protocol and is the
                // only protocol of the device entry.
                mastertype.SupportedProtocols[0] = network;
                clsFrameCatalogueNode type = Fdt20DeviceType(test, "Pressure 2.0", "0x2815", network);
                clsFrameProjectNode master = test.AddMaster(mastertype, "M", new clsBusDevice("a|b|c|d", "26", "0x2815", network) { Tag = "PT-2" });
                // Project device P gets address "c:d", the last two fields of the scanned
                // "a|b|c|d" joined by a colon.
                test.AddDevice(master.Children[0], type, "P", "c:d");
                test.CreateEngine();

                // In Verify mode P ends Verified, and the channel still holds only P.
                test.Scan(null, enumScanMode.Verify);

                Assert.Equal(enumTopologyNodeScanState.Verified, test.Node("P").ScanState);
                Assert.Equal(new[] { "P" }, master.Children[0].Children.Select(device => device.Tagname));
            }
        }

        /// <summary>
        /// Faults for an FDT 2.0 master: a device DTM with no channels, a channel renamed away from
        /// Channel1, no bus, and a bus that throws.
        /// </summary>
        public enum enumFault
        {
            NoChannels,
            RenamedChannel,
            NoBus,
            BusFault
        }

        [Theory]
        [InlineData(enumFault.NoChannels, enumIssueType.ScanNotSupported, "", "FDT 2.0 Dtm does not support IChannels")]
        [InlineData(enumFault.RenamedChannel, enumIssueType.ScanNotSupported, "", "Channel <Renamed> not found in IChannels.CommunicationChannel.")]
        [InlineData(enumFault.NoBus, enumIssueType.DTMConfiguration, "Scan request not accepted.", null)]
        [InlineData(enumFault.BusFault, enumIssueType.DTMConfiguration, "ScanRequest Exception: Bus fault on Channel1", "ScanRequest Exception: Bus fault on Channel1")]
        public void FaultOfAnFdt20MasterEndsInItsIssue(enumFault fault, enumIssueType issuetype, string reason, string log)
        {
            using (clsTestProject test = new clsTestProject())
            {
                // A master whose DTM is a device DTM has no channels to scan.
                clsFrameProjectNode master = test.Frame.AddNode(null, test.Master("FDT 2.0 master", node => fault == enumFault.NoChannels ? (object)new clsDtmFdt20Device(node) : new clsDtmFdt20(node), "Channel1"), "M");
                clsFrameProjectNode channel = (clsFrameProjectNode)master.Children[0];
                // Renaming to "Renamed" makes the lookup of Channel1 fail; the other cases set the
                // name back to Channel1.
                channel.EndSetTagname(channel.BeginSetTagname("", fault == enumFault.RenamedChannel ? "Renamed" : "Channel1", null, null));
                channel.Bus = fault == enumFault.NoBus ? null : channel.Bus;
                channel.BusFault = fault == enumFault.BusFault;
                test.CreateEngine();

                test.Scan();

                clsTopologyNode node = test.Node("M");
                Assert.Equal(new[] { issuetype + ": " + reason }, node.IssueList.Select(issue => issue.IssueType + ": " + issue.Reason));
                // NoBus leaves the log empty, while every other fault logs exactly one text.
                Assert.Equal(log == null ? new string[0] : new[] { log }, node.ErrorLogList.Select(entry => entry.ErrorText));
                Assert.Equal(enumTopologyNodeScanState.Issue, node.ScanState);
            }
        }
    }
}
