/*
 * Exercises BeginSetNotScanned and EndSetNotScanned on topology nodes, and the engine's rule of
 * one action at a time. ScanMaster builds master M with three bus devices, one of which ends as
 * the Unknown Device placeholder. SetNotScanned runs the asynchronous marking to its end and then
 * settles. Further tests cover marking in Verify mode, marking refused while another action runs,
 * marking a node outside the engine's list, the action state events, and stopping a scan while its
 * request is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using FrameStandIn;
using PWBaseAddin.ActionClasses;
using PWBaseAddin.BaseClasses;
using PWBaseAddin.TopologyScan.Classes;
using PWID.Enumerations;
using PWID.Exceptions;
using Xunit;

namespace Tests
{
    /// <summary>Marking nodes as not scanned, stopping a scan and the engine's one action at a time.</summary>
    public class NotScannedTests
    {
        /// <summary>A scanned master with two devices and a placeholder below it.</summary>
        private static clsFrameProjectNode ScanMaster(clsTestProject test)
        {
            // After the scan the node list is M, Unknown Device (XY-1), PT-1 and TT-1, with two
            // project devices below the channel.
            clsFrameProjectNode master = test.AddMaster(test.Master121, "M",
                clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"),
                clsTestProject.BusDevice("7", "26", "0x0816", "TT-1"),
                clsTestProject.BusDevice("9", "77", "0x4711", "XY-1"));
            test.CreateEngine();
            test.Scan();
            return master;
        }

        private static void SetNotScanned(clsTestProject test, string tag, bool verbose, enumScanMode mode)
        {
            clsTopologyNode node = test.Node(tag);
            // EndSetNotScanned blocks until the marking started by BeginSetNotScanned has
            // finished.
            node.EndSetNotScanned(node.BeginSetNotScanned(verbose, mode, true, null, null));
            test.Settle();
        }

        [Theory]
        [InlineData(false, QuaneVelEnumMessageReturn.Yes)]
        [InlineData(true, QuaneVelEnumMessageReturn.Yes)]
        [InlineData(true, QuaneVelEnumMessageReturn.No)]
        public void MarkingAsNotScannedRemovesTheDevicesBelow(bool verbose, QuaneVelEnumMessageReturn answer)
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameProjectNode master = ScanMaster(test);
                // The frame answers the confirmation with this value. Without verbose no box is
                // logged and the nodes are removed.
                test.Frame.MessageBoxAnswer = answer;
                // A device that is online is disconnected before it is removed.
                IList<PWID.Interfaces.IQuaneVelProjectNode> devices = master.Children[0].Children;
                // PT-1 is put online on the GUI thread, so removing it must log "Disconnect PT-1".
                test.OnGui(() => devices[0].EndSetOnlineState(devices[0].BeginSetOnlineState("", QuaneVelEnumNodeOnlineState.Online, false, null, null)));

                SetNotScanned(test, "M", verbose, enumScanMode.Scan);

                bool removed = answer == QuaneVelEnumMessageReturn.Yes;
                Assert.Equal(verbose, test.Frame.Log.Contains("MessageBox: Mark node as not scanned? All devices below this node will be removed. -> " + answer));
                // Answering No keeps everything: the placeholder, both placed devices and the
                // Scanned state.
                Assert.Equal(removed ? new[] { "M" } : new[] { "M", "Unknown Device", "PT-1", "TT-1" }, test.Engine.NodeList.Select(node => node.DeviceTag));
                Assert.Equal(removed ? 0 : 2, master.Children[0].Children.Count);
                Assert.Equal(removed, test.Frame.Log.Contains("Disconnect PT-1"));
                Assert.Equal(removed ? enumTopologyNodeScanState.NotScanned : enumTopologyNodeScanState.Scanned, test.Node("M").ScanState);
            }
        }

        [Fact]
        public void OutsideScanModeTheEntriesBelowAreReset()
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M", clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"));
                test.AddDevice(master, test.Pressure, "P", "5");
                test.CreateEngine();
                test.Scan(null, enumScanMode.Verify);
                Assert.Equal(enumTopologyNodeScanState.Verified, test.Node("P").ScanState);

                // In Verify mode marking keeps P in the project and only resets its scan state.
                SetNotScanned(test, "M", false, enumScanMode.Verify);

                Assert.Equal(enumTopologyNodeScanState.NotScanned, test.Node("P").ScanState);
                Assert.Equal("P", master.Children[0].Children.Single().Tagname);
            }
        }

        [Fact]
        public void RefusedActionEndsMarkingWithAnException()
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameProjectNode master = ScanMaster(test);
                Exception exception = null;

                // The connect started first ends only after this GUI call returns.
                test.OnGui(() =>
                {
                    // The connect is accepted. Within the same GUI call the marking cannot start
                    // its own action, so EndSetNotScanned throws.
                    Assert.True(test.Engine.StartAction(new clsActionConnectNode(test.Addin, master, false)));
                    clsTopologyNode node = test.Node("M");
                    exception = Assert.Throws<QuaneVelException>(() => node.EndSetNotScanned(node.BeginSetNotScanned(false, enumScanMode.Scan, true, null, null)));
                });
                test.Settle();

                Assert.Equal("clsScanEngine->StartAction failed.", exception.Message);
                // Nothing was removed; both devices stay.
                Assert.Equal(2, master.Children[0].Children.Count);
            }
        }

        [Fact]
        public void MarkingANodeOutsideTheListEnds()
        {
            using (clsTestProject test = new clsTestProject())
            {
                test.AddMaster(test.Master121, "M");
                test.CreateEngine();
                clsTopologyNode placeholder = null;
                // The placeholder is built on the GUI thread with M as its parent but is never
                // added to the engine's list. Marking it must still finish within 5 s.
                test.OnGui(() => placeholder = new clsTopologyNode(test.Addin, test.Engine, test.Node("M"), 2, null, null));

                IAsyncResult result = placeholder.BeginSetNotScanned(false, enumScanMode.Scan, true, null, null);

                Assert.True(result.AsyncWaitHandle.WaitOne(5000));
                placeholder.EndSetNotScanned(result);
            }
        }

        [Fact]
        public void EngineRunsOneActionAtATime()
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M");
                test.CreateEngine();
                List<bool> changes = new List<bool>();
                // Records each change of ActionActive. One accepted and one refused action give
                // exactly true, then false.
                test.Engine.OnActionActiveChange += (source, active) => changes.Add(active);
                clsBaseAction first = new clsActionConnectNode(test.Addin, master, false);

                test.OnGui(() =>
                {
                    Assert.True(test.Engine.StartAction(first));
                    Assert.True(test.Engine.ActionActive);
                    // A second action is refused while the first is running.
                    Assert.False(test.Engine.StartAction(new clsActionDisconnectNode(test.Addin, master, false)));
                });
                test.Settle();

                Assert.Equal(new[] { true, false }, changes);
                Assert.False(test.Engine.ActionActive);
                // After settling, the first action has ended, been disposed and left M online.
                Assert.True(first.IsDisposed);
                Assert.Equal(QuaneVelEnumNodeOnlineState.Online, master.OnlineState);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StoppedScanCancelsTheRequestAndEnds(bool fdt20)
        {
            using (clsTestProject test = new clsTestProject())
            {
                test.Frame.ScanTime = 500;
                clsFrameCatalogueNode mastertype = fdt20 ? test.Master("FDT 2.0 master", node => new clsDtmFdt20(node), "Channel1") : test.Master121;
                clsFrameProjectNode master = test.AddMaster(mastertype, "M", clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"));
                test.CreateEngine();
                // A pool thread waits for the frame's "ScanRequest Channel1" line, then stops the
                // scan on the GUI thread while the request is still pending.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    while (!test.Frame.Log.Contains("ScanRequest Channel1"))
                    {
                        Thread.Sleep(5);
                    }
                    test.OnGui(() => test.Engine.StopScan());
                });

                test.Scan();
                Thread.Sleep(700);
                test.Settle();

                // Stopping cancels the request at the frame, leaves M unscanned and the engine
                // idle, and adds no devices.
                Assert.Contains("Cancel request", test.Frame.Log);
                Assert.Equal(enumTopologyNodeScanState.NotScanned, test.Node("M").ScanState);
                Assert.False(test.Engine.ScanActive);
                Assert.Empty(master.Children[0].Children);
            }
        }
    }
}
