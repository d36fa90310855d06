/*
 * Drives the steps a caller takes after a scan to resolve its results, and checks the project and
 * topology state each step leaves behind. Each test builds a fresh clsTestProject in a using
 * block, adds a master with simulated bus devices, creates the engine and scans. It then acts on
 * the resulting topology nodes: choosing a type for a placeholder, exchanging a mismatched project
 * device, pasting a clipboard device, reusing a saved device assignment or changing an issue's
 * state. Work on frame or topology nodes goes through test.OnGui, mostly followed by test.Settle
 * before assertions, and actions run through Run, which blocks until the action reports a final
 * state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using FrameStandIn;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Classes;
using PWBaseAddin.TopologyScan.Classes.Actions;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWID.Interfaces;
using Xunit;

namespace Tests
{
    /// <summary>What a caller's UI does with the results of a scan.</summary>
    public class ResolveTests
    {
        /// <summary>Starts the action on the GUI thread and waits for its end state.</summary>
        private static enumActionState Run(clsTestProject test, clsBaseAction action)
        {
            // Stays NotStarted until the handler sees a final state; ManualResetEvent's Set and
            // WaitOne order the handler's write before the read after the wait.
            enumActionState end = enumActionState.NotStarted;
            ManualResetEvent ended = new ManualResetEvent(false);
            action.StateChanged += (sender, state) =>
            {
                // Every state ordered at or after Done counts as final, so Failed ends the wait
                // too, as the online exchange case needs; intermediate states are ignored.
                if (state >= enumActionState.Done)
                {
                    end = state;
                    ended.Set();
                }
            };
            // The handler is attached before the action starts, so a final state raised while
            // StartAction is still running on the GUI thread is not missed.
            test.OnGui(() => action.StartAction());
            // After ten seconds without a final state the test fails here instead of hanging.
            Assert.True(ended.WaitOne(10000), "The action did not end.");
            // Settles the project after the wait, as the tests do after their own GUI calls,
            // before the end state goes to the assertions.
            test.Settle();
            return end;
        }

        /// <summary>
        /// The only bus device, at address 9 with manufacturer 77 and type 0x4711, matches no
        /// catalogue entry, so the scan leaves the master at NodeList[0] and a placeholder with one
        /// issue at NodeList[1]; the returned master's first child is the channel that later holds
        /// added devices.
        /// </summary>
        private static clsFrameProjectNode ScanUnknownDevice(clsTestProject test)
        {
            clsFrameProjectNode master = test.AddMaster(test.Master121, "M", new clsBusDevice("9", "77", "0x4711", clsFrame.Profibus) { Tag = "XY-1" });
            test.CreateEngine();
            test.Scan();
            return master;
        }

        [Fact]
        public void ChosenDeviceTypeReplacesThePlaceholder()
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameProjectNode master = ScanUnknownDevice(test);
                // The placeholder left for the unmatched device at address 9.
                clsTopologyNode placeholder = test.Engine.NodeList[1];

                // Passes the placeholder's own scanned id list along with the chosen Temperature
                // entry.
                test.OnGui(() => placeholder.SetNewDevice(test.Temperature, placeholder.IdList));
                test.Settle();

                // The placeholder node itself becomes the project device rather than being
                // replaced: its issue is gone, it points at the new frame node and the node count
                // stays two.
                Assert.Equal(enumTopologyNodeType.ProjectDevice, placeholder.NodeType);
                Assert.Equal(enumTopologyNodeScanState.Scanned, placeholder.ScanState);
                Assert.Empty(placeholder.IssueList);
                IQuaneVelProjectNode device = master.Children[0].Children.Single();
                Assert.Same(device, placeholder.ProjectNode);
                // Tag XY-1 and address 9 come from the scan, the name Temperature from the chosen
                // catalogue entry.
                Assert.Equal("XY-1 9 Temperature", device.Tagname + " " + device.Address + " " + device.DeviceName);
                Assert.Equal(2, test.Engine.NodeListCount);
            }
        }

        [Fact]
        public void PlaceholderKeepsItsIssueWhenTheChosenDeviceCannotBeAdded()
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameProjectNode master = ScanUnknownDevice(test);
                clsTopologyNode placeholder = test.Engine.NodeList[1];
                clsIssueBase issue = placeholder.IssueList.Single();
                // Taking Temperature out of the catalogue is what makes adding the chosen type
                // fail in this case.
                test.Frame.Catalogue.Nodes.Remove(test.Temperature);

                test.OnGui(() => placeholder.SetNewDevice(test.Temperature, placeholder.IdList));
                test.Settle();

                // Assert.Same checks that the very issue object survives, not one equal to it; the
                // node stays a placeholder and nothing is added under the channel.
                Assert.Same(issue, placeholder.IssueList.Single());
                Assert.Equal(enumTopologyNodeType.ScanPlaceholder, placeholder.NodeType);
                Assert.Empty(master.Children[0].Children);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProjectDeviceIsExchangedWithTheScanResult(bool online)
        {
            using (clsTestProject test = new clsTestProject())
            {
                // The bus holds a Temperature device (type 0x0816) at address 9, while the project
                // already has Pressure device W there, so the scan raises clsIssueOtherDeviceFound
                // on W's node.
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M", clsTestProject.BusDevice("9", "26", "0x0816", "TT-1"));
                clsFrameProjectNode wrong = test.AddDevice(master, test.Pressure, "W", "9");
                test.CreateEngine();
                test.Scan();
                clsTopologyNode node = test.Node("W");
                clsIssueOtherDeviceFound issue = (clsIssueOtherDeviceFound)node.IssueList.Single();
                // Setting W online through the frame's begin/end pair is the case in which the
                // exchange must fail.
                if (online)
                {
                    test.OnGui(() => wrong.EndSetOnlineState(wrong.BeginSetOnlineState("", PWID.Enumerations.QuaneVelEnumNodeOnlineState.Online, false, null, null)));
                }
                // The replacement is the issue's only full catalogue match, created with the
                // issue's semantic ids.
                clsActionExchangeNodeWithScanResult action = new clsActionExchangeNodeWithScanResult(test.Addin, node, issue.FullCatalogueMatchList.Single(), issue.SemanticIdList);

                enumActionState end = Run(test, action);

                if (online)
                {
                    // Failure ends the action in Failed with the reason in action.Exception, and W
                    // stays the channel's only child.
                    Assert.Equal(enumActionState.Failed, end);
                    Assert.Equal("W is online and cannot be deleted", action.Exception.Message);
                    Assert.Same(wrong, master.Children[0].Children.Single());
                }
                else
                {
                    // On success W is replaced by the scanned Temperature device, and the existing
                    // topology node points at it and takes the scanned tag TT-1.
                    Assert.Equal(enumActionState.Done, end);
                    IQuaneVelProjectNode device = master.Children[0].Children.Single();
                    Assert.Equal("TT-1 9 Temperature", device.Tagname + " " + device.Address + " " + device.DeviceName);
                    Assert.Same(device, node.ProjectNode);
                    Assert.Equal("TT-1", node.DeviceTag);
                }
            }
        }

        /// <summary>
        /// Three cases: an FDT 1.2.1 master with address 9 free, an FDT 2.0 master with it free,
        /// and an FDT 1.2.1 master whose address 9 is already taken.
        /// </summary>
        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void ClipboardDeviceIsPastedWithTheScannedAddress(bool fdt20, bool addressinuse)
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameCatalogueNode mastertype = fdt20 ? test.Master("FDT 2.0 master", node => new clsDtmFdt20(node), "Channel1") : test.Master121;
                clsFrameProjectNode master = test.AddMaster(mastertype, "M", new clsBusDevice("9", "77", "0x4711", clsFrame.Profibus) { Tag = "XY-1" });
                test.CreateEngine();
                test.Scan();
                clsTopologyNode placeholder = test.Engine.NodeList[1];
                if (addressinuse)
                {
                    // Adding Temperature T at address 9 after the scan takes the scanned address
                    // before the paste.
                    test.OnGui(() => test.AddDevice(master, test.Temperature, "T", "9"));
                }
                // Pastes a Pressure clipboard node tagged PT-CLIP onto the placeholder under
                // master M, together with the placeholder's scanned ids.
                clsActionAddClipboardNodeWithAddressInfo action = new clsActionAddClipboardNodeWithAddressInfo(test.Addin, placeholder, master, new clsFrameClipboardNode(test.Pressure, "PT-CLIP"), placeholder.IdList, false);

                Assert.Equal(enumActionState.Done, Run(test, action));

                Assert.Equal("PT-CLIP", action.NewDevice.Tagname);
                // With address 9 free the pasted device gets it and no issue is raised; with it
                // taken the address stays empty and NewNodeIssue carries the set-address reason.
                Assert.Equal(addressinuse ? "" : "9", action.NewDevice.Address);
                Assert.Equal(addressinuse ? "Automatic setting of dtm address was not possible" : null, action.NewNodeIssue == null ? null : action.NewNodeIssue.Reason);
            }
        }

        [Fact]
        public void RememberedChoiceIsTakenBeforeTheCatalogue()
        {
            using (clsTestProject test = new clsTestProject())
            {
                // A unique folder under the temp path, ending in a separator, so this run's
                // assignment list is kept apart from any other; it is deleted at the end.
                string listpath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(listpath);
                // A second entry with the same manufacturer 26 and type 0x0815 makes PT-1 match
                // two entries, so the first scan leaves a clsIssueDeviceMatch listing both.
                test.DeviceType("Pressure V2", Fdt.Dtm.DeviceSupportLevel.specificSupport, "26", "0x0815");
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M", clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"));
                test.CreateEngine();
                test.Scan();
                clsIssueDeviceMatch issue = (clsIssueDeviceMatch)test.Engine.NodeList[1].IssueList.Single();
                // Records Pressure V2 as the choice for these semantic ids and writes it to the
                // folder.
                clsDeviceAssignmentList chosen = new clsDeviceAssignmentList(listpath, test.Frame.Catalogue.Collection);
                chosen.AddDeviceAssignment(issue.FullCatalogueMatchList.Single(match => match.CatalogueNode.Name == "Pressure V2"), issue.SemanticIdList);
                chosen.SaveList();

                // The add-in gets a list newly loaded from the folder, so the second scan can only
                // use what was saved; the engine is disposed on the GUI thread and created again
                // before rescanning.
                test.Addin.DeviceAssignmentList = new clsDeviceAssignmentList(listpath, test.Frame.Catalogue.Collection);
                test.OnGui(() => test.Engine.Dispose());
                test.CreateEngine();
                test.Scan();

                // This time Pressure V2 is added directly instead of the ambiguity being raised
                // again.
                Assert.Equal("Pressure V2", master.Children[0].Children.Single().DeviceName);
                // Removing the only entry reports true, and after saving, a list read back from
                // the folder is empty.
                Assert.True(chosen.RemoveDeviceAssignment(chosen.List.Single()));
                chosen.SaveList();
                Assert.Empty(new clsDeviceAssignmentList(listpath, test.Frame.Catalogue.Collection).List);
                Directory.Delete(listpath, true);
            }
        }

        [Fact]
        public void IssueStateMovesItsNode()
        {
            using (clsTestProject test = new clsTestProject())
            {
                ScanUnknownDevice(test);
                clsTopologyNode placeholder = test.Engine.NodeList[1];
                clsIssueBase issue = placeholder.IssueList.Single();

                // Setting the issue to Changed moves the node's scan state to Changed, and
                // removing the issue on the GUI thread sets it back to NotScanned.
                Assert.Equal("Matching issue", issue.Title);
                issue.State = enumIssueState.Changed;
                Assert.Equal(enumTopologyNodeScanState.Changed, placeholder.ScanState);
                test.OnGui(() => placeholder.RemoveIssue(issue));
                Assert.Equal(enumTopologyNodeScanState.NotScanned, placeholder.ScanState);
                // The set-address reason is checked on a stand-alone issue; the paste case expects
                // the same text.
                Assert.Equal("Automatic setting of dtm address was not possible", new clsIssueSetAddress(test.Addin).Reason);
            }
        }
    }
}
