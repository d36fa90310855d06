/*
 * Each test builds a project through clsTestProject, puts reported devices on the bus of the
 * master's first channel, creates the engine and scans the whole project in one mode. It then
 * checks the engine's node list, the project tree, scan states and issues. CreateEngine has to
 * come after the project is built and before Scan, because Scan starts the scan on Engine. Scan
 * returns only after the finished event and a settle of the GUI thread, so the asserts see the
 * final state.
 */
using System.Linq;

using FrameStandIn;
using PWBaseAddin.TopologyScan.Classes;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWBaseAddin.TopologyScan.Interfaces;
using Xunit;

namespace Tests
{
    /// <summary>What a scan does in the modes Verify, Lifelist and New.</summary>
    public class ScanModeTests
    {
        [Fact]
        public void VerifyChecksTheProjectDevicesAndAddsNothing()
        {
            using (clsTestProject test = new clsTestProject())
            {
                // The bus reports the Pressure type (0x0815) at address 5 and the Temperature type
                // (0x0816) at address 9. The project has P as Pressure at 5, T as Temperature at 7
                // where nothing answers, and W as Pressure at 9 where the other type answers.
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M",
                    clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"),
                    clsTestProject.BusDevice("9", "26", "0x0816", "TT-1"));
                test.AddDevice(master, test.Pressure, "P", "5");
                test.AddDevice(master, test.Temperature, "T", "7");
                test.AddDevice(master, test.Pressure, "W", "9");
                test.CreateEngine();

                // A null tag scans from the root, so every project device is checked.
                test.Scan(null, enumScanMode.Verify);

                Assert.Equal(new[] { "P", "T", "W" }, master.Children[0].Children.Select(device => device.Tagname));
                Assert.Equal(enumTopologyNodeScanState.Verified, test.Node("P").ScanState);
                Assert.Equal(enumTopologyNodeScanState.NotVerified, test.Node("T").ScanState);
                // W's address answers, but with a different device type, so W gets exactly one
                // issue, of type OtherDeviceFound.
                Assert.Equal(enumIssueType.OtherDeviceFound, test.Node("W").IssueList.Single().IssueType);
                // The list holds the master plus the three project devices, so Verify adds no node
                // for the bus devices.
                Assert.Equal(4, test.Engine.NodeListCount);
            }
        }

        [Fact]
        public void LifelistListsWhatAnswersAndLogsMessageBoxes()
        {
            using (clsTestProject test = new clsTestProject())
            {
                // The second device has manufacturer 77, which no catalogue type carries, and
                // carries a Message that the scan turns into a master issue.
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M",
                    clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"),
                    new clsBusDevice("9", "77", "0x4711", clsFrame.Profibus) { Message = "Firmware outdated" });
                test.CreateEngine();

                test.Scan(null, enumScanMode.Lifelist);

                // A lifelist lists the master at level 1, then one placeholder per answering
                // device at level 2, in bus order, each tagged "Device".
                Assert.Equal(new[] { "M 1", "Device 2", "Device 2" }, test.Engine.NodeList.Select(node => node.DeviceTag + " " + node.TreeLevel));
                Assert.Equal(new[] { "5", "9" }, test.Engine.NodeList.Skip(1).Select(node => node.DeviceAddress));
                // A lifelist raises no matching issues; the placeholders hold what the devices reported.
                Assert.All(test.Engine.NodeList.Skip(1), node => Assert.Empty(node.IssueList));
                Assert.Equal("PT-1", test.Engine.NodeList[1].IdList.GetItem(enumSemanticId.IdDeviceTag).Value);
                // The project channel stays empty, so a lifelist adds nothing to the project.
                Assert.Empty(master.Children[0].Children);
                Assert.Equal(enumIssueType.MessageBox, test.Node("M").IssueList.Single().IssueType);
                // The device's message becomes one error log entry on the master, of class
                // UserMessage, with the text unchanged.
                Assert.Equal("UserMessage Firmware outdated", test.Node("M").ErrorLogList.Select(entry => entry.ErrorLogClass + " " + entry.ErrorText).Single());
            }
        }

        [Fact]
        public void NewLeavesTheScanOfAGatewayToItsChild()
        {
            using (clsTestProject test = new clsTestProject())
            {
                // The master's bus reports PT-1 at 5, but the project has no device there; the sub
                // master S at 3 is the only project child.
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M", clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"));
                clsFrameCatalogueNode subtype = test.Master("Sub master", node => new clsDtmFdt121(node), "Sub channel");
                subtype.RequiredProtocols.Add(clsFrame.Profibus);
                clsFrameProjectNode sub = test.AddDevice(master, subtype, "S", "3");
                ((clsFrameProjectNode)master.Children[0]).Bus.Add(new clsBusDevice("3", "26", "", clsFrame.Profibus));
                ((clsFrameProjectNode)sub.Children[0]).Bus.Add(clsTestProject.BusDevice("7", "26", "0x0816", "TT-1"));
                test.CreateEngine();

                test.Scan(null, enumScanMode.New);

                // TT-1, reported below S, gets a node after S, while PT-1 on the master's own bus
                // gets none.
                Assert.Equal(new[] { "M", "S", "TT-1" }, test.Engine.NodeList.Select(node => node.DeviceTag));
                // New mode leaves the project tree as it was: the channel still holds only S.
                Assert.Equal(new[] { "S" }, master.Children[0].Children.Select(device => device.Tagname));
                Assert.Equal(enumTopologyNodeScanState.Scanned, test.Node("M").ScanState);
            }
        }

        /// <summary>Which reported devices a scan takes, by their configuredState (A none, C configured but absent, P present but not configured).</summary>
        [Theory]
        [InlineData(enumScanMode.Scan, enumMasterConfiguration.Plugged, "A P", false)]
        [InlineData(enumScanMode.Scan, enumMasterConfiguration.Configured, "A C", false)]
        [InlineData(enumScanMode.Scan, enumMasterConfiguration.Issue, "A", true)]
        [InlineData(enumScanMode.Lifelist, enumMasterConfiguration.Issue, "A P", false)]
        public void ConfiguredStateAndMasterConfigurationDecideWhatIsTaken(enumScanMode mode, enumMasterConfiguration configuration, string taken, bool masterissue)
        {
            using (clsTestProject test = new clsTestProject())
            {
                // The configuration must be set before the engine is created. Rows: Plugged takes
                // A and P; Configured takes A and C; Issue in Scan mode takes only A and adds a
                // MasterConfiguration issue to the master; Lifelist with Issue takes A and P and
                // adds no such issue.
                test.Addin.MasterConfiguration = configuration;
                // A has no ConfiguredState, C is configured but absent, and P is present but not
                // configured; all carry manufacturer 77.
                test.AddMaster(test.Master121, "M",
                    new clsBusDevice("1", "77", "0x01", clsFrame.Profibus) { Tag = "A" },
                    new clsBusDevice("2", "77", "0x02", clsFrame.Profibus) { Tag = "C", ConfiguredState = "configuredAndNotPhysicallyAvailable" },
                    new clsBusDevice("3", "77", "0x03", clsFrame.Profibus) { Tag = "P", ConfiguredState = "availableButNotConfigured" });
                test.CreateEngine();

                test.Scan(null, mode);

                // The tags of every node after the master are sorted and joined, so the row's
                // expected string does not depend on bus order.
                Assert.Equal(taken, string.Join(" ", test.Engine.NodeList.Skip(1).Select(node => node.IdList.GetItem(enumSemanticId.IdDeviceTag).Value).OrderBy(tag => tag)));
                Assert.Equal(masterissue, test.Node("M").IssueList.Any(issue => issue.IssueType == enumIssueType.MasterConfiguration));
            }
        }
    }
}
