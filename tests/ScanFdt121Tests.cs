/*
 * Scans FDT 1.2.1 masters on the simulated frame and checks the topology, project tree, issues,
 * progress and frame log that result. Each test sets catalogue entries, add-in options or injected
 * faults on a fresh clsTestProject, creates the engine, calls Scan and reads results through
 * test.Engine.NodeList, test.Node and the master's channel children. Describe, Issues and Log turn
 * a node into strings so that a whole result compares in one assertion. Bus devices are given as
 * address, manufacturer, device type and tag; manufacturer 26 with type 0x0815 matches Pressure,
 * with 0x0816 Temperature, and 77 with 0x4711 matches no entry.
 */
using System.Collections.Generic;
using System.Linq;

using Fdt.Dtm;
using FrameStandIn;
using PWBaseAddin.TopologyScan.Classes;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWBaseAddin.TopologyScan.Interfaces;
using PWID.Classes;
using PWID.Enumerations;
using Xunit;

namespace Tests
{
    /// <summary>Scan of an FDT 1.2.1 channel: find, match and add devices, raise issues.</summary>
    public class ScanFdt121Tests
    {
        /// <summary>
        /// Tree level, name, tag, address and scan state joined by single spaces; the master has no
        /// address, so its line reads "1 FDT 1.2.1 master M  Scanned" with two spaces before the
        /// state.
        /// </summary>
        private static string Describe(clsTopologyNode node)
        {
            return node.TreeLevel + " " + node.DeviceName + " " + node.DeviceTag + " " + node.DeviceAddress + " " + node.ScanState;
        }

        private static string[] Issues(clsTopologyNode node)
        {
            // One "type: reason" string per issue, the form used in the fault cases' data.
            return node.IssueList.Select(issue => issue.IssueType + ": " + issue.Reason).ToArray();
        }

        private static string[] Log(clsTopologyNode node)
        {
            // The error texts of the node's log entries, in order.
            return node.ErrorLogList.Select(entry => entry.ErrorText).ToArray();
        }

        [Fact]
        public void ScanAddsMatchedDevicesAndAPlaceholderForAnUnknownOne()
        {
            using (clsTestProject test = new clsTestProject())
            {
                // Giving Pressure the LoadFromDevice use case makes the scan upload PT-1, which
                // the frame log check at the end expects; Temperature gets no upload.
                test.Pressure.UseCases.Add(QuaneVelEnumDeviceUseCase.LoadFromDevice);
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M",
                    clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"),
                    clsTestProject.BusDevice("7", "26", "0x0816", "TT-1"),
                    clsTestProject.BusDevice("9", "77", "0x4711", "XY-1"));
                test.CreateEngine();
                List<int> progress = new List<int>();
                List<string> started = new List<string>();
                // Progress is taken from the master's topology node, started nodes from the
                // engine.
                test.Node("M").ScanProgress += (source, node, percent, text) => progress.Add(percent);
                test.Engine.OnScanNodeStart += (source, node) => started.Add(node.DeviceTag);

                test.Scan();

                // Only master M is started as a scan node; the devices under it come from scanning
                // it.
                Assert.Equal(new[] { "M" }, started);
                // The placeholder for the device at address 9 comes before the matched devices at
                // 5 and 7, and only the matched two are added to the channel.
                Assert.Equal(new[]
                {
                    "1 FDT 1.2.1 master M  Scanned",
                    "2 Unknown Device Unknown Device 9 Issue",
                    "2 Pressure PT-1 5 Scanned",
                    "2 Temperature TT-1 7 Scanned"
                }, test.Engine.NodeList.Select(Describe));
                Assert.Equal(new[] { "PT-1", "TT-1" }, master.Children[0].Children.Select(device => device.Tagname));
                Assert.Equal(new[] { "5", "7" }, master.Children[0].Children.Select(device => device.Address));
                clsIssueDeviceMatch issue = (clsIssueDeviceMatch)test.Engine.NodeList[1].IssueList.Single();
                // The placeholder's issue keeps the scanned ids, here manufacturer 77, and offers
                // no full catalogue match.
                Assert.Equal("77", issue.SemanticIdList.GetItem("IdManufacturer").Value);
                Assert.Empty(issue.FullCatalogueMatchList);
                // Progress reaches 100 and ends there.
                Assert.Equal(100, progress.Max());
                Assert.Equal(100, progress.Last());
                // After the scan the master is offline again, and the log shows PT-1's upload,
                // then PT-1 disconnected before M.
                Assert.Equal(QuaneVelEnumNodeOnlineState.Offline, master.OnlineState);
                Assert.Equal(new[] { "Upload PT-1", "Disconnect PT-1", "Disconnect M" }, test.Frame.Log.Where(line => line.StartsWith("Upload") || line.StartsWith("Disconnect")));
            }
        }

        /// <summary>The first added node only starts the minute; a later one after it saves, once.</summary>
        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, 0)]
        public void AddingNodesSavesASafetyCopyAtMostOnceAMinute(bool dosafecopy, int saves)
        {
            using (clsTestProject test = new clsTestProject())
            {
                test.Addin.DoSafeCopy = dosafecopy;
                test.AddMaster(test.Master121, "M",
                    clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"),
                    clsTestProject.BusDevice("7", "26", "0x0816", "TT-1"));
                test.CreateEngine();
                // A trigger before the scan saves nothing.
                test.OnGui(() => test.Engine.TriggerSafeCopy());
                Assert.DoesNotContain("SaveProject", test.Frame.Log);
                // Moves the private last-copy time two minutes back by reflection, so the scan
                // starts past the one-minute limit; with DoSafeCopy off there is still no save.
                typeof(clsScanEngine).GetField("m_LastSafeCopy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(test.Engine, System.DateTime.Now.AddMinutes(-2));

                test.Scan();

                // Two devices are added but at most one SaveProject is logged, so the second
                // addition does not save again.
                Assert.Equal(saves, test.Frame.Log.Count(line => line == "SaveProject"));
            }
        }

        [Fact]
        public void ProvisionalResultIsFollowedByTheFinalOne()
        {
            using (clsTestProject test = new clsTestProject())
            {
                // Setting the frame's ScanTime to 50 is the case under test; PT-1 must still be
                // added once and end Scanned.
                test.Frame.ScanTime = 50;
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M", clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"));
                test.CreateEngine();

                test.Scan();

                Assert.Equal("PT-1", master.Children[0].Children.Single().Tagname);
                Assert.Equal(enumTopologyNodeScanState.Scanned, test.Node("PT-1").ScanState);
            }
        }

        /// <summary>
        /// Faults injected into master F, chosen below: a protocol with no transformation, a
        /// refused scan request, an empty response, a failed connection and a DTM offering no scan
        /// support.
        /// </summary>
        public enum enumFault
        {
            NoTransformation,
            RefusedRequest,
            EmptyResponse,
            ConnectFailed,
            NotScannable
        }

        /// <summary>The faulty master ends with an issue and log entries; the scan goes on to the next one.</summary>
        [Theory]
        [InlineData(enumFault.NoTransformation, enumIssueType.ScanNotSupported, "", "No xml transformation available.|Not supported communication dtm. Scan request not startet.")]
        [InlineData(enumFault.RefusedRequest, enumIssueType.DTMConfiguration, "Scan request not accepted.", "Scan request not accepted.")]
        [InlineData(enumFault.EmptyResponse, enumIssueType.DTMConfiguration, "Invalid or empty scan response.", "Invalid or empty scan response.")]
        [InlineData(enumFault.ConnectFailed, enumIssueType.DTMConfiguration, "Online error", "Connection of F failed: hardware not plugged|Online error")]
        [InlineData(enumFault.NotScannable, enumIssueType.ScanNotSupported, "", "GetObjectPointer Invalid object type")]
        public void FaultOfAMasterEndsInItsIssue(enumFault fault, enumIssueType issuetype, string reason, string log)
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameCatalogueNode type = test.Master121;
                // An other master type whose only protocol is swapped for one with no
                // transformation, so the scan request is never started.
                if (fault == enumFault.NoTransformation)
                {
                    type = test.Master("Other master", node => new clsDtmFdt121(node), "Channel1");
                    type.SupportedProtocols[0] = new QuaneVelProtocol("6C1E2A40-1D0B-4C55-9B0A-6F1B3A9E1C01", "Other bus");
                }
                else if (fault == enumFault.NotScannable)
                {
                    // A plain object as DTM, which ends in the GetObjectPointer log entry and a
                    // ScanNotSupported issue.
                    type = test.Master("Other master", node => new object(), "Channel1");
                }
                clsFrameProjectNode faulty = test.AddMaster(type, "F", clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"));
                // A healthy master M after F shows that the scan goes on past the faulty one.
                test.AddMaster(test.Master121, "M", clsTestProject.BusDevice("7", "26", "0x0816", "TT-1"));
                clsFrameProjectNode channel = (clsFrameProjectNode)faulty.Children[0];
                // A null bus gets the request refused, BusFault gives an empty response and
                // unplugging F makes its connection fail; in every other case the channel keeps
                // its bus and F stays plugged.
                channel.Bus = fault == enumFault.RefusedRequest ? null : channel.Bus;
                channel.BusFault = fault == enumFault.EmptyResponse;
                faulty.Plugged = fault != enumFault.ConnectFailed;
                test.CreateEngine();

                test.Scan();

                Assert.Equal(new[] { issuetype + ": " + reason }, Issues(test.Node("F")));
                // Log texts are joined by '|' in the data, split here into one entry each.
                Assert.Equal(log.Split('|'), Log(test.Node("F")));
                Assert.Equal(enumTopologyNodeScanState.Issue, test.Node("F").ScanState);
                // Nothing is added under F's channel, and TT-1 under M still ends Scanned.
                Assert.Empty(channel.Children);
                Assert.Equal(enumTopologyNodeScanState.Scanned, test.Node("TT-1").ScanState);
            }
        }

        [Fact]
        public void DeviceMatchingSeveralEntriesBecomesAPlaceholderWithTheCandidates()
        {
            using (clsTestProject test = new clsTestProject())
            {
                // Pressure V2 with the same manufacturer 26 and type 0x0815 makes PT-1 match two
                // entries.
                test.DeviceType("Pressure V2", DeviceSupportLevel.specificSupport, "26", "0x0815");
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M", clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"));
                test.CreateEngine();

                test.Scan();

                clsTopologyNode placeholder = test.Engine.NodeList[1];
                // The ambiguous device gets "Device (ambiguous match)" as both name and tag, its
                // issue lists both candidates in catalogue order, and nothing is added.
                Assert.Equal("2 Device (ambiguous match) Device (ambiguous match) 5 Issue", Describe(placeholder));
                Assert.Equal(new[] { "Pressure", "Pressure V2" }, ((clsIssueDeviceMatch)placeholder.IssueList.Single()).FullCatalogueMatchList.Select(match => match.CatalogueNode.Name));
                Assert.Empty(master.Children[0].Children);
            }
        }

        [Fact]
        public void ProjectDeviceAtTheScannedAddressIsVerifiedOrGetsAnOtherDeviceIssue()
        {
            using (clsTestProject test = new clsTestProject())
            {
                clsFrameProjectNode master = test.AddMaster(test.Master121, "M",
                    clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"),
                    clsTestProject.BusDevice("7", "26", "0x0816", "TT-1"));
                // P-OLD is a Pressure at 5, where the scan finds Pressure; P-WRONG is a Pressure
                // at 7, where it finds Temperature.
                test.AddDevice(master, test.Pressure, "P-OLD", "5");
                test.AddDevice(master, test.Pressure, "P-WRONG", "7");
                test.CreateEngine();

                test.Scan();

                // Both project devices stay as they were: P-OLD is verified, and P-WRONG gets one
                // issue naming the Temperature found.
                Assert.Equal(new[] { "P-OLD", "P-WRONG" }, master.Children[0].Children.Select(device => device.Tagname));
                Assert.Equal(enumTopologyNodeScanState.Verified, test.Node("P-OLD").ScanState);
                clsIssueOtherDeviceFound issue = (clsIssueOtherDeviceFound)test.Node("P-WRONG").IssueList.Single();
                Assert.Equal("Other matching device (Temperature) found", issue.Title);
            }
        }

        /// <summary>Which catalogue entries a scanned device is added with, depending on the add-in's options.</summary>
        [Theory]
        [InlineData(DeviceSupportLevel.specificSupport, enumUseGenericDtm.Show, true, true, "Pressure")]
        [InlineData(DeviceSupportLevel.specificSupport, enumUseGenericDtm.Show, false, true, "Unknown Device")]
        [InlineData(DeviceSupportLevel.specificSupport, enumUseGenericDtm.Show, true, false, "Unknown Device")]
        [InlineData(DeviceSupportLevel.genericSupport, enumUseGenericDtm.Show, true, true, "Unknown Device")]
        [InlineData(DeviceSupportLevel.genericSupport, enumUseGenericDtm.ShowAndUse, true, true, "Pressure")]
        public void OptionsDecideBetweenAddAndPlaceholder(DeviceSupportLevel level, enumUseGenericDtm usegeneric, bool add100percent, bool visible, string name)
        {
            // In these cases Pressure is added only when its entry is visible and is either
            // specific with Add100PercentMatch on or generic with ShowAndUse; otherwise PT-1 is
            // left as Unknown Device.
            using (clsTestProject test = new clsTestProject())
            {
                // A generic identification carries only the manufacturer, with no device type.
                test.Pressure.DeviceTypes[0] = clsTestProject.Identification(level, "26", level == DeviceSupportLevel.genericSupport ? null : "0x0815");
                test.Pressure.Visible = visible;
                test.Addin.UseGenericDTM = usegeneric;
                test.Addin.Add100PercentMatch = add100percent;
                test.AddMaster(test.Master121, "M", clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"));
                test.CreateEngine();

                test.Scan();

                Assert.Equal(name, test.Engine.NodeList[1].DeviceName);
            }
        }

        /// <summary>A generic DTM is among the placeholder's matches unless generic DTMs are hidden.</summary>
        [Theory]
        [InlineData(enumUseGenericDtm.DoNotShow, 0)]
        [InlineData(enumUseGenericDtm.Show, 1)]
        public void GenericDtmIsOfferedUnlessHidden(enumUseGenericDtm usegeneric, int offered)
        {
            using (clsTestProject test = new clsTestProject())
            {
                // Pressure is generic for manufacturer 26, so PT-1 matches it only through that
                // generic identification.
                test.Pressure.DeviceTypes[0] = clsTestProject.Identification(DeviceSupportLevel.genericSupport, "26", null);
                test.Addin.UseGenericDTM = usegeneric;
                test.AddMaster(test.Master121, "M", clsTestProject.BusDevice("5", "26", "0x0815", "PT-1"));
                test.CreateEngine();

                test.Scan();

                clsIssueDeviceMatch issue = (clsIssueDeviceMatch)test.Engine.NodeList[1].IssueList.Single();
                // Counts how often Pressure appears among the placeholder's matches: 0 with
                // DoNotShow, 1 with Show.
                Assert.Equal(offered, issue.CatalogueMatchList.Count(match => match.CatalogueNode == test.Pressure));
            }
        }
    }
}
