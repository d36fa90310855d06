/*
 * Drives a scanned node's context menu through the Mono WinForms stack. UseMenu shows a form,
 * opens the menu on the GUI thread, finds the open popup windows by reflection and clicks items
 * with xdotool at their screen centres. Popups reads Mono's window table, OpenItems reads each new
 * popup's items with their bounds and enabled state, and WaitForItem polls until an item shows up.
 * ShowContextMenu is started with BeginInvoke, and its completion marks the menu as closed. The
 * tests then check the frame log, the issues raised, the node list or the enabled state of the
 * items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using FrameStandIn;
using PWBaseAddin.TopologyScan.Classes;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWID.Classes;
using PWID.Enumerations;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The node context menu, clicked as a user does: Mono's ContextMenu.Show is modal, and a real
    /// mouse click (xdotool) at an item selects it. The open menus are found through Mono's window list.
    /// </summary>
    public class MenuTests
    {
        /// <summary>
        /// The static field windows of this type is read as a Hashtable whose values carry a handle
        /// field.
        /// </summary>
        private static readonly Type s_Hwnd = typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd");
        /// <summary>
        /// Private fields, static or instance, are read with these flags.
        /// </summary>
        private const BindingFlags CFLAGS = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

        /// <summary>A scanned master with PT-1, whose type offers commissioning, replacing and DTM menus.</summary>
        private static clsTestProject ScannedProject(bool withgateway = false)
        {
            clsTestProject test = new clsTestProject();
            test.Pressure.UseCases.AddRange(new[] { QuaneVelEnumDeviceUseCase.Commissioning, QuaneVelEnumDeviceUseCase.Replacing });
            // Tests is a submenu item: Self test names it as its parent, which gives the path DTM
            // functions|Tests|Self test. Diagnose is the only item built with true, and the test
            // that clicks it expects a UI issue.
            QuaneVelMenuItem tests = new QuaneVelMenuItem(2, null, "Tests", false, "");
            test.Pressure.DiagnosisMenu.AddRange(new[] { new QuaneVelMenuItem(1, null, "Diagnose", true, "diagnose"), tests, new QuaneVelMenuItem(3, tests, "Self test", false, "selftest") });
            test.Pressure.AssetsMenu.Add(new QuaneVelMenuItem(1, null, "Asset info", false, "assets"));
            test.AddMaster(test.Master121, "M", clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"));
            if (withgateway)
            {
                // Optional gateway G with channels A and B, used only by the enabled-state test.
                test.AddMaster(test.Master("Gateway", node => new clsDtmFdt121(node), "A", "B"), "G");
            }
            test.CreateEngine();
            // Only M is scanned; the gateway stays unscanned.
            test.Scan("M");
            return test;
        }

        /// <summary>The open menus.</summary>
        private static List<Control> Popups(clsTestProject test)
        {
            List<Control> popups = new List<Control>();
            test.OnGui(() =>
            {
                // Runs inside OnGui, like every other access to controls in these helpers.
                foreach (DictionaryEntry entry in (Hashtable)s_Hwnd.GetField("windows", CFLAGS).GetValue(null))
                {
                    Control popup = Control.FromHandle((IntPtr)s_Hwnd.GetField("handle", CFLAGS).GetValue(entry.Value));
                    // Only visible PopUpWindow controls count. The Contains check skips a control
                    // that several table entries lead to.
                    if (popup != null && popup.GetType().Name == "PopUpWindow" && popup.Visible && !popups.Contains(popup))
                    {
                        popups.Add(popup);
                    }
                }
            });
            return popups;
        }

        /// <summary>The items of the menus opened since old by text: their screen centre and whether enabled.</summary>
        private static Dictionary<string, Tuple<Point, bool>> OpenItems(clsTestProject test, List<Control> old)
        {
            Dictionary<string, Tuple<Point, bool>> items = new Dictionary<string, Tuple<Point, bool>>();
            // Except(old) keeps only the popups opened after old was taken, so menus already open
            // are ignored.
            foreach (Control popup in Popups(test).Except(old))
            {
                test.OnGui(() =>
                {
                    foreach (MenuItem item in ((Menu)popup.GetType().GetField("menu", CFLAGS).GetValue(popup)).MenuItems)
                    {
                        // bounds is the item's rectangle in popup coordinates. Its centre is
                        // mapped to the screen, for example X 0 and width 120 give 60. All new
                        // popups fill one dictionary by item text, so a later popup overwrites an
                        // equal text.
                        Rectangle bounds = (Rectangle)typeof(MenuItem).GetField("bounds", CFLAGS).GetValue(item);
                        items[item.Text] = Tuple.Create(popup.PointToScreen(new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2)), item.Enabled);
                    }
                });
            }
            return items;
        }

        private static void Click(Point point)
        {
            // Moves one pixel to the right first, then onto the point, pausing 0.1 s each time,
            // and clicks there. WaitForExit keeps the clicks in order.
            Process.Start(new ProcessStartInfo("xdotool", "mousemove " + (point.X + 1) + " " + point.Y + " sleep 0.1 mousemove " + point.X + " " + point.Y + " sleep 0.1 click 1") { UseShellExecute = false }).WaitForExit();
        }

        /// <summary>The items of the menus opened since old, once the one with the text is laid out on the screen.</summary>
        private static Dictionary<string, Tuple<Point, bool>> WaitForItem(clsTestProject test, List<Control> old, string text)
        {
            // Polls up to 200 times at 20 ms, about 4 s, and goes on without failing if the item
            // does not appear. The extra 200 ms passes before the positions are read again.
            for (int i = 0; i < 200 && !OpenItems(test, old).ContainsKey(text); i++)
            {
                Thread.Sleep(20);
            }
            Thread.Sleep(200);
            return OpenItems(test, old);
        }

        /// <summary>
        /// Opens the node's menu on a form and clicks the items of path one after the other; an empty
        /// path clicks beside the menu. Returns the enabled state of every item of the first menu.
        /// </summary>
        private static Dictionary<string, bool> UseMenu(clsTestProject test, string tag, params string[] path)
        {
            Form form = null;
            test.OnGui(() =>
            {
                // The form sits at the screen origin and measures 300 by 300, so the click at 250,
                // 250 for an empty path lands on the form beside the menu opened at 10, 10.
                form = new Form { StartPosition = FormStartPosition.Manual, Location = Point.Empty, Size = new Size(300, 300) };
                form.Show();
            });
            clsTopologyNode node = test.Node(tag);
            // The popups open before the menu is shown; later lookups leave them out.
            List<Control> old = Popups(test);
            // BeginInvoke returns at once while ShowContextMenu runs modally on the GUI thread.
            // shown completes when the menu closes.
            IAsyncResult shown = test.Frame.GUIThreadInvoker.BeginInvoke(new Action(() => node.ShowContextMenu(form, new Point(10, 10))));
            // Waiting for "DTM functions" means the first menu is laid out. The enabled states are
            // taken here, before any click.
            Dictionary<string, bool> enabled = WaitForItem(test, old, "DTM functions").ToDictionary(item => item.Key, item => item.Value.Item2);
            // A click that comes before the menu takes the mouse is lost and repeated.
            for (int step = 0; step < Math.Max(path.Length, 1); step++)
            {
                // A step is done when the next item of the path is listed or, for the last step,
                // when the menu call has returned. Up to 5 clicks are tried for each step.
                string next = step + 1 < path.Length ? path[step + 1] : null;
                for (int attempt = 0; attempt < 5 && (next == null ? !shown.IsCompleted : !OpenItems(test, old).ContainsKey(next)); attempt++)
                {
                    Click(path.Length == 0 ? new Point(250, 250) : WaitForItem(test, old, path[step])[path[step]].Item1);
                    // After each click, waits up to 50 times 20 ms for that outcome.
                    for (int wait = 0; wait < 50 && (next == null ? !shown.IsCompleted : !OpenItems(test, old).ContainsKey(next)); wait++)
                    {
                        Thread.Sleep(20);
                    }
                }
            }
            // Allows 5 s for the modal call to return before the form is disposed on the GUI
            // thread.
            Assert.True(shown.AsyncWaitHandle.WaitOne(5000), "The menu did not close.");
            test.OnGui(() => form.Dispose());
            test.Settle();
            return enabled;
        }

        /// <summary>
        /// Each path is split at "|" into the items clicked in order. The log line names the frame
        /// call the entry leads to.
        /// </summary>
        [Theory]
        [InlineData("Load from device", "Upload PT-1")]
        [InlineData("Store to device", "Download PT-1")]
        [InlineData("DTM functions|Tests|Self test", "Function selftest: PT-1")]
        [InlineData("DTM functions|Asset info", "Function assets: PT-1")]
        public void EntryRunsItsFunctionAtTheFrame(string path, string log)
        {
            using (clsTestProject test = ScannedProject())
            {
                UseMenu(test, "PT-1", path.Split('|'));

                Assert.Contains(log, test.Frame.Log);
            }
        }

        [Fact]
        public void DtmFunctionWithAUserInterfaceRaisesAnIssue()
        {
            using (clsTestProject test = ScannedProject())
            {
                List<clsIssueBase> issues = new List<clsIssueBase>();
                // Collects the issues the engine starts. Clicking Diagnose must raise exactly one,
                // carrying the item's UI info and PT-1's project node as its source.
                test.Engine.OnStartIssue += (source, issue) => issues.Add(issue);

                UseMenu(test, "PT-1", "DTM functions", "Diagnose");

                clsIssueShowDtmUi ui = (clsIssueShowDtmUi)issues.Single();
                Assert.Equal("diagnose", ui.UiTypInfo);
                Assert.Same(test.Node("PT-1").ProjectNode, ui.UiSource);
            }
        }

        [Fact]
        public void ExchangeEntryListsTheNewDevice()
        {
            using (clsTestProject test = ScannedProject())
            {
                // The frame answers the exchange with this node: specific support, same
                // manufacturer and type.
                test.Frame.ExchangeCatalogueNode = test.DeviceType("Pressure V2", Fdt.Dtm.DeviceSupportLevel.specificSupport, "26", "0x0815");

                UseMenu(test, "PT-1", "Exchange device");

                // Order and tags are kept; PT-1 now has the new type at the same address.
                Assert.Equal(new[] { "M", "PT-1" }, test.Engine.NodeList.Select(node => node.DeviceTag));
                Assert.Equal("Pressure V2", test.Node("PT-1").DeviceName);
                Assert.Equal("5", test.Node("PT-1").DeviceAddress);
            }
        }

        [Fact]
        public void MarkAsNotScannedEntryRemovesTheDevicesBelow()
        {
            using (clsTestProject test = ScannedProject())
            {
                UseMenu(test, "M", "Mark as not scanned");

                Assert.Equal(new[] { "M" }, test.Engine.NodeList.Select(node => node.DeviceTag));
                Assert.Equal(enumTopologyNodeScanState.NotScanned, test.Node("M").ScanState);
                // The frame answers the confirmation with Yes, as its log records.
                Assert.Contains("MessageBox: Mark node as not scanned? All devices below this node will be removed. -> Yes", test.Frame.Log);
            }
        }

        [Fact]
        public void ScanEntryScansTheNode()
        {
            using (clsTestProject test = new clsTestProject())
            {
                test.AddMaster(test.Master121, "M", clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"));
                test.CreateEngine();
                ManualResetEvent finished = new ManualResetEvent(false);
                test.Engine.OnScanFinished += source => finished.Set();

                UseMenu(test, "M", "Start scan for this channel");

                // The menu returns before the scan ends, so the test waits up to 10 s for
                // OnScanFinished.
                Assert.True(finished.WaitOne(10000));
                test.Settle();
                Assert.Equal(new[] { "M", "PT-1" }, test.Engine.NodeList.Select(node => node.DeviceTag));
            }
        }

        [Fact]
        public void EntriesAreEnabledByTheNodesState()
        {
            using (clsTestProject test = ScannedProject(true))
            {
                // Replacing on the master type shows that Exchange device still stays disabled for
                // a master with devices below it.
                test.Master121.UseCases.Add(QuaneVelEnumDeviceUseCase.Replacing);

                // An empty path only reads the menus, and closes each with a click beside it.
                Dictionary<string, bool> device = UseMenu(test, "PT-1");
                Dictionary<string, bool> channel = UseMenu(test, "A");
                Dictionary<string, bool> gateway = UseMenu(test, "G");
                Dictionary<string, bool> master = UseMenu(test, "M");

                Assert.False(device["Mark as not scanned"]);
                Assert.True(device["Exchange device"] && device["Load from device"] && device["Store to device"] && device["DTM functions"]);
                // The channel-scan entry is absent from a device's menu, not just disabled.
                Assert.False(device.ContainsKey("Start scan for this channel"));
                Assert.True(channel["Start scan for this channel"]);
                Assert.False(channel["Mark as not scanned"]);
                Assert.True(gateway["Start scan for this device"]);
                Assert.True(master["Mark as not scanned"]);
                // A device with devices below it is not exchanged.
                Assert.False(master["Exchange device"]);
                Assert.False(master["Start scan for this channel"]);
            }
        }
    }
}
