/*
 * Each test creates the scan engine over a project built with clsTestProject and compares the
 * engine's flat NodeList with the expected depth-first order, using Describe as the textual form.
 * The later tests change the project through OnGui, so every change runs on the frame's GUI
 * thread. They then check that the node list, the add and remove events and the node properties
 * follow. Event handlers are attached only after CreateEngine, so they count later changes only.
 */
using System.Collections.Generic;
using System.Linq;

using FrameStandIn;
using PWBaseAddin.TopologyScan.Classes;
using PWID.Enumerations;
using Xunit;

namespace Tests
{
    /// <summary>The scan engine mirrors the project as a flat node list and follows its changes.</summary>
    public class TopologyTests
    {
        /// <summary>
        /// Joins level, node type, name, tag and address with single spaces. A gateway or a channel
        /// has an empty address, so its text ends in a space, as in "1 ProjectGateway FDT 1.2.1
        /// master M ".
        /// </summary>
        private static string Describe(clsTopologyNode node)
        {
            return node.TreeLevel + " " + node.NodeType + " " + node.DeviceName + " " + node.DeviceTag + " " + node.DeviceAddress;
        }

        [Fact]
        public void EngineListsTheProjectDepthFirst()
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M");
                clsFrameProjectNode pressure = test.AddDevice(master, test.Pressure, "P1", "5");
                test.AddDevice(master, test.Temperature, "T1", "7");
                ((clsFrameProjectNode)master.Children[0]).Bus.Add(clsTestProject.BusDevice("5", "26", "0x0815", "P1"));
                pressure.EndSetOnlineState(pressure.BeginSetOnlineState("", QuaneVelEnumNodeOnlineState.Online, false, null, null));

                test.CreateEngine();

                // The single-channel master gets no channel node: its devices sit at level 2
                // directly under the gateway.
                Assert.Equal(new[]
                {
                    "1 ProjectGateway FDT 1.2.1 master M ",
                    "2 ProjectDevice Pressure P1 5",
                    "2 ProjectDevice Temperature T1 7"
                }, test.Engine.NodeList.Select(Describe));
                Assert.True(test.Node("P1").InitialConnected);
                Assert.False(test.Node("T1").InitialConnected);
                Assert.Equal(new[] { test.Node("P1"), test.Node("T1") }, test.Engine.GetChildren(test.Node("M")));
                // Passing null to GetChildren returns the root nodes.
                Assert.Equal(new[] { test.Node("M") }, test.Engine.GetChildren(null));
                // A node's position, given back to GetNode, returns the same node instance.
                Assert.Same(test.Node("T1"), test.Engine.GetNode(test.Engine.GetNodePosition(test.Node("T1"))));
            }
        }

        [Fact]
        public void DeviceWithSeveralChannelsListsItsChannels()
        {
            using (clsTestProject test = new clsTestProject())
            {
                // M is in the project, but the engine is rooted at the gateway, so M is not
                // listed.
                test.AddMaster(test.Master121, "M");
                clsFrameProjectNode gateway = test.AddMaster(test.Master("Gateway", node => new clsDtmFdt121(node), "A", "B"), "G");
                test.AddDevice(gateway.Children[0], test.Pressure, "P2", "3");

                test.CreateEngine(gateway);

                // With two channels, each channel gets a ProjectChannel node at level 2. That node
                // carries the gateway's name and the channel name as its tag, and P2 sits below
                // channel A at level 3.
                Assert.Equal(new[]
                {
                    "1 ProjectGateway Gateway G ",
                    "2 ProjectChannel Gateway A ",
                    "3 ProjectDevice Pressure P2 3",
                    "2 ProjectChannel Gateway B "
                }, test.Engine.NodeList.Select(Describe));
                // GetChildren(false) reaches past the channel nodes to the devices;
                // GetChildren(true) returns the channels, as the engine's GetChildren does.
                Assert.Equal(new[] { test.Node("P2") }, test.Node("G").GetChildren(false));
                Assert.Equal(new[] { test.Node("A"), test.Node("B") }, test.Node("G").GetChildren(true));
                Assert.Equal(new[] { test.Node("A"), test.Node("B") }, test.Engine.GetChildren(test.Node("G")));
            }
        }

        [Fact]
        public void EngineWithoutALoadedProjectListsNothing()
        {
            using (clsTestProject test = new clsTestProject())
            {
                // With no loaded project the engine builds an empty list.
                test.Frame.ProjectLoaded = false;

                test.CreateEngine();

                Assert.Empty(test.Engine.NodeList);
            }
        }

        [Fact]
        public void ProjectChangesReachTheNodeList()
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M");
                clsFrameProjectNode pressure = test.AddDevice(master, test.Pressure, "P1", "5");
                clsFrameProjectNode gateway = test.AddMaster(test.Master("Gateway", node => new clsDtmFdt121(node), "A", "B"), "G");
                test.CreateEngine();
                List<string> added = new List<string>();
                List<string> removed = new List<string>();
                test.Engine.OnNodeAdded += (source, node) => added.Add(node.DeviceTag);
                test.Engine.OnNodeRemoved += (source, node) => removed.Add(node.DeviceTag);

                test.OnGui(() => test.AddDevice(master, test.Temperature, "T1", "7"));
                test.OnGui(() => test.AddDevice(gateway.Children[0], test.Temperature, "T2", "8"));

                Assert.Equal(new[] { "T1", "T2" }, added);
                // T1 is inserted after P1 in M's branch, and T2 is inserted after channel A and
                // before channel B.
                Assert.Equal(new[] { "M", "P1", "T1", "G", "A", "T2", "B" }, test.Engine.NodeList.Select(node => node.DeviceTag));
                // T2 is at level 3 because it lies under a channel of the two-channel gateway.
                Assert.Equal(3, test.Node("T2").TreeLevel);

                test.OnGui(() => master.EndSetOnlineState(master.BeginSetOnlineState("", QuaneVelEnumNodeOnlineState.Offline, false, null, null)));
                test.OnGui(() => test.Frame.EndRemoveProjectNode(test.Frame.BeginRemoveProjectNode("", master, null, null)));

                // Removing the master reports the children before the master, the later-added T1
                // first. The gateway's branch stays in the list unchanged.
                Assert.Equal(new[] { "T1", "P1", "M" }, removed);
                Assert.Equal(new[] { "G", "A", "T2", "B" }, test.Engine.NodeList.Select(node => node.DeviceTag));
            }
        }

        [Fact]
        public void AddressTagAndErrorsOfAProjectNodeReachItsNode()
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M");
                clsFrameProjectNode pressure = test.AddDevice(master, test.Pressure, "P1", "5");
                test.CreateEngine();
                clsTopologyNode node = test.Node("P1");
                int changes = 0;
                // The address change and the tag change each raise their event once, which gives
                // the expected count of 2.
                node.OnDeviceAddressChange += source => changes++;
                node.OnDeviceTagChange += source => changes++;

                test.OnGui(() =>
                {
                    pressure.SetAddress("6");
                    pressure.EndSetTagname(pressure.BeginSetTagname("", "P9", null, null));
                });
                bool ongui = false;
                // This records whether the error log entry was added on the GUI thread, where
                // InvokeRequired is false.
                node.ErrorLogList.CollectionChanged += (sender, e) => ongui = !test.Frame.GUIThreadInvoker.InvokeRequired;
                // No device answers at address 6: the frame reports the failed connection, here on
                // the test's thread.
                pressure.BeginSetOnlineState("", QuaneVelEnumNodeOnlineState.Online, false, null, null);
                // Settle lets the GUI thread run the queued work, so the error entry exists before
                // the asserts.
                test.Settle();

                Assert.Equal(2, changes);
                Assert.Equal("6", node.DeviceAddress);
                Assert.Equal("P9", node.DeviceTag);
                Assert.Contains("no device answers at address <6>", Assert.Single(node.ErrorLogList).ErrorText);
                // The failure is reported on the test's thread, yet the entry reaches the node's
                // list on the GUI thread. It stays on P1's node, and the master gets none.
                Assert.True(ongui);
                Assert.Empty(test.Node("M").ErrorLogList);
            }
        }
    }
}
