/*
 * Tests hardware identification during a bus scan. Two catalogue candidates share manufacturer
 * "26" and differ only in device type, and the scanned valve reports type 0x0A02 through
 * IdentDeviceType. Candidate registers each type in the catalogue and Valve builds the bus device
 * at address 5. Each test then adds a master holding that device, creates the engine and scans.
 * The assertions check the node list, the project tree below the master's first child and the add
 * and remove lines of the frame log. Faults come in through the DTM factory given to Candidate or
 * through the master's ScanProgress event.
 */
using System;
using System.Linq;
using System.Threading;

using Fdt.Dtm;
using FrameStandIn;
using Jigfdt.Fdt100;
using PWBaseAddin.TopologyScan.Classes;
using PWBaseAddin.TopologyScan.Interfaces;
using PWID.Classes;
using PWID.Enumerations;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Hardware identification: two candidates of support level Ident match the manufacturer the
    /// bus scan reports; the identification reads the device type and decides.
    /// </summary>
    public class HardwareIdentTests
    {
        /// <summary>
        /// Registers a device type that supports and requires only the given protocol and carries
        /// one ident-level identification for manufacturer "26" with the given device type. The
        /// returned node lets a test place a device of that type directly. The tests use
        /// dtmfactory, which maps a project node to an object, to choose FDT 1.2.1, FDT 2.0 or
        /// refusing DTMs.
        /// </summary>
        internal static clsFrameCatalogueNode Candidate(clsTestProject test, string name, string devicetype, QuaneVelProtocol protocol, bool fdt20info, Func<clsFrameProjectNode, object> dtmfactory)
        {
            clsFrameCatalogueNode type = new clsFrameCatalogueNode(name, QuaneVelEnumObjectTyp.CT_Device, dtmfactory)
            {
                Fdt20 = fdt20info,
                SupportedProtocols = { protocol },
                RequiredProtocols = { protocol },
                DeviceTypes = { clsTestProject.Identification(DeviceSupportLevel.identSupport, "26", devicetype) }
            };
            test.Frame.Catalogue.Nodes.Add(type);
            return type;
        }

        /// <summary>A device that the bus scan reports with its manufacturer only.</summary>
        internal static clsBusDevice Valve(QuaneVelProtocol protocol)
        {
            // The device type of the scan result is left empty, so the manufacturer alone fits
            // both candidates. The identification then reads IdentDeviceType "0x0A02", which
            // matches only Valve B.
            return new clsBusDevice("5", "26", "", protocol) { IdentDeviceType = "0x0A02", Tag = "YV-1" };
        }

        /// <summary>
        /// Runs once with clsDtmFdt121 devices under the stock master, and once with
        /// clsDtmFdt20Device devices under an FDT 2.0 master whose one channel is Channel1.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void IdentificationPicksTheCandidateOfTheReportedType(bool fdt20)
        {
            using (clsTestProject test = new clsTestProject())
            {
                // Both candidates get the same factory, so only the device type in their
                // identification tells them apart.
                Func<clsFrameProjectNode, object> dtm = node => fdt20 ? (object)new clsDtmFdt20Device(node) : new clsDtmFdt121(node);
                Candidate(test, "Valve A", "0x0A01", clsFrame.Profibus, fdt20, dtm);
                Candidate(test, "Valve B", "0x0A02", clsFrame.Profibus, fdt20, dtm);
                clsFrameCatalogueNode mastertype = fdt20 ? test.Master("FDT 2.0 master", node => new clsDtmFdt20(node), "Channel1") : test.Master121;
                clsFrameProjectNode master = test.AddMaster(mastertype, "M", Valve(clsFrame.Profibus));
                test.CreateEngine();

                test.Scan();

                // Only one device node results: the candidate tried first does not stay in the
                // node list.
                Assert.Equal(new[] { "M", "YV-1" }, test.Engine.NodeList.Select(node => node.DeviceTag));
                Assert.Equal("Valve B", test.Node("YV-1").DeviceName);
                // The tree below the master's first child holds exactly one device, at the scanned
                // address 5.
                Assert.Equal("5", master.Children[0].Children.Single().Address);
                // The candidate tried first is added with the scanned tag and removed again.
                Assert.Equal(new[] { "Add Valve A", "Remove YV-1", "Add Valve B" }, test.Frame.Log.Where(line => line.StartsWith("Add ") || line.StartsWith("Remove ")));
            }
        }

        /// <summary>A device DTM that refuses every hardware identification request.</summary>
        internal class clsRefusingDtm : clsDtmFdt121, IDtmHardwareIdentification
        {
            public clsRefusingDtm(clsFrameProjectNode node) : base(node)
            {
            }

            /// <summary>
            /// Returning false is how this DTM refuses. The expected log texts of the fault tests
            /// name exactly this return value.
            /// </summary>
            bool IDtmHardwareIdentification.ScanHardwareRequest(string invokeId, string scanRequest)
            {
                return false;
            }

            /// <summary>
            /// Cancelling succeeds, so the refusal is the only failure this DTM brings in.
            /// </summary>
            bool IDtmHardwareIdentification.CancelAction(string invokeId)
            {
                return true;
            }
        }

        /// <summary>
        /// Each value selects one way of breaking the identification in
        /// FailedIdentificationEndsInAPlaceholderWithItsIssue.
        /// </summary>
        public enum enumFault
        {
            /// <summary>
            /// The DTM factory returns a plain object, which implements no identification
            /// interface.
            /// </summary>
            NoIdentification,
            /// <summary>
            /// The bus of the master's first child is emptied when identification starts, so no
            /// device answers at address 5.
            /// </summary>
            NotConnectable,
            /// <summary>
            /// The scan runs on clsFrame.Hart instead of Profibus.
            /// </summary>
            NoTransformation,
            /// <summary>
            /// The candidates' DTM is clsRefusingDtm.
            /// </summary>
            Refused,
            /// <summary>
            /// BusFault is set on the master's first child when identification starts.
            /// </summary>
            AddressBusFault
        }

        /// <summary>
        /// Each fault is paired with the one error log text the placeholder must carry.
        /// </summary>
        [Theory]
        [InlineData(enumFault.NoIdentification, "Manufacturer Ident: IDtmHardwareIdentification not supported!")]
        [InlineData(enumFault.NotConnectable, "Connection of YV-1 failed: no device answers at address <5>")]
        [InlineData(enumFault.NoTransformation, "No xsl transformation available.")]
        [InlineData(enumFault.Refused, "Manufacturer Ident: IDtmHardwareIdentification.ScanHardwareRequest returned false!")]
        [InlineData(enumFault.AddressBusFault, "Bus fault on Channel1")]
        public void FailedIdentificationEndsInAPlaceholderWithItsIssue(enumFault fault, string log)
        {
            using (clsTestProject test = new clsTestProject())
            {
                // Without a transformation: an FDT 2.0 master scans HART for FDT 1.x candidates.
                QuaneVelProtocol protocol = fault == enumFault.NoTransformation ? clsFrame.Hart : clsFrame.Profibus;
                // The factory is chosen per fault: a plain object, a refusing DTM, or an FDT 1.2.1
                // DTM for the remaining cases.
                Func<clsFrameProjectNode, object> dtm = node => fault == enumFault.NoIdentification ? new object() : fault == enumFault.Refused ? new clsRefusingDtm(node) : new clsDtmFdt121(node);
                Candidate(test, "Valve A", "0x0A01", protocol, true, dtm);
                Candidate(test, "Valve B", "0x0A02", protocol, true, dtm);
                clsFrameCatalogueNode mastertype = test.Master("FDT 2.0 master", node => new clsDtmFdt20(node), "Channel1");
                // Overwrites the master's first supported protocol so that master and candidates
                // agree on the protocol of the case.
                mastertype.SupportedProtocols[0] = protocol;
                clsFrameProjectNode master = test.AddMaster(mastertype, "M", Valve(protocol));
                test.CreateEngine();
                // The device leaves the bus, or the bus fails, when the identification starts.
                test.Node("M").ScanProgress += (source, node, percent, text) =>
                {
                    // The handler sees every progress report. Only the text "Hardware
                    // identification started" triggers a fault, so the bus scan has already
                    // reported the device.
                    if (fault == enumFault.NotConnectable && text == "Hardware identification started")
                    {
                        ((clsFrameProjectNode)master.Children[0]).Bus.Clear();
                    }
                    if (fault == enumFault.AddressBusFault && text == "Hardware identification started")
                    {
                        ((clsFrameProjectNode)master.Children[0]).BusFault = true;
                    }
                };

                test.Scan();

                // Index 1 is the first node after the master M.
                clsTopologyNode placeholder = test.Engine.NodeList[1];
                Assert.Equal("Unknown Device", placeholder.DeviceName);
                // Every fault gives the same address issue; only the error log tells the faults
                // apart.
                Assert.Equal("DeviceMatch: Error setting device address %s.", placeholder.IssueList.Select(issue => issue.IssueType + ": " + issue.Reason).Single());
                Assert.Equal(new[] { log }, placeholder.ErrorLogList.Select(entry => entry.ErrorText));
                // No device stays in the project below the channel.
                Assert.Empty(master.Children[0].Children);
            }
        }

        [Fact]
        public void VerifyReportsARefusedIdentificationAndFinishes()
        {
            using (clsTestProject test = new clsTestProject())
            {
                Candidate(test, "Valve A", "0x0A01", clsFrame.Profibus, false, node => new clsRefusingDtm(node));
                Candidate(test, "Valve B", "0x0A02", clsFrame.Profibus, false, node => new clsRefusingDtm(node));
                test.AddMaster(test.Master121, "M", Valve(clsFrame.Profibus));
                test.CreateEngine();

                // Verify mode with candidates that both refuse identification, under the FDT 1.2.1
                // master.
                test.Scan(null, enumScanMode.Verify);

                Assert.Contains(test.Frame.Log, line => line.Contains("The device reported the following error: <Manufacturer Ident: IDtmHardwareIdentification.ScanHardwareRequest returned false!>."));
                // Only Valve A is tried: after its refusal the scanned device is removed, Valve B
                // is not added, and the scan still finishes.
                Assert.Equal(new[] { "Add Valve A", "Remove YV-1" }, test.Frame.Log.Where(line => line.StartsWith("Add ") || line.StartsWith("Remove ")));
            }
        }

        [Fact]
        public void VerifyRemovesTheCandidateWhoseAddressIsRefused()
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameCatalogueNode valvea = Candidate(test, "Valve A", "0x0A01", clsFrame.Profibus, false, node => new clsDtmFdt121(node));
                Candidate(test, "Valve B", "0x0A02", clsFrame.Profibus, false, node => new clsDtmFdt121(node));
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M", Valve(clsFrame.Profibus));
                // A Valve A device tagged V already sits at address 5, while the bus reports Valve
                // B's type there.
                test.AddDevice(master.Children[0], valvea, "V", "5");
                test.CreateEngine();

                test.Scan(null, enumScanMode.Verify);

                Assert.Contains("Address 5 refused for YV-1", test.Frame.Log);
                // The placed device V stays and no scanned device is added beside it.
                Assert.Equal(new[] { "V" }, master.Children[0].Children.Select(device => device.Tagname));
            }
        }

        [Fact]
        public void StoppedIdentificationRemovesItsDeviceAndEndsTheScan()
        {
            using (clsTestProject test = new clsTestProject())
            {
                // ScanTime is raised so the scan is still running when the watcher below sees
                // "Connect YV-1".
                test.Frame.ScanTime = 500;
                Candidate(test, "Valve A", "0x0A01", clsFrame.Profibus, false, node => new clsDtmFdt121(node));
                Candidate(test, "Valve B", "0x0A02", clsFrame.Profibus, false, node => new clsDtmFdt121(node));
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M", Valve(clsFrame.Profibus));
                test.CreateEngine();
                // Stopped while the identification of the connected candidate runs.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // Polls the frame log from a pool thread every 5 ms, then posts StopScan to
                    // the GUI thread through OnGui.
                    while (!test.Frame.Log.Contains("Connect YV-1"))
                    {
                        Thread.Sleep(5);
                    }
                    test.OnGui(() => test.Engine.StopScan());
                });

                test.Scan();
                // Waits past the scan time of 500 before settling, so the stopped scan has ended.
                Thread.Sleep(700);
                test.Settle();

                // The master falls back to NotScanned with nothing below it, and the connected
                // candidate was removed from the frame.
                Assert.Equal(new[] { "M" }, test.Engine.NodeList.Select(node => node.DeviceTag));
                Assert.Equal(enumTopologyNodeScanState.NotScanned, test.Node("M").ScanState);
                Assert.Empty(master.Children[0].Children);
                Assert.Contains("Remove YV-1", test.Frame.Log);
            }
        }
    }
}
