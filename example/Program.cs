/*
 * Builds a frame whose catalogue holds one PROFIBUS communication type and three device types,
 * adds a master with three bus devices, runs a topology scan through clsExampleAddin and prints
 * the resulting node list. Main starts the scan and prints through frame.Invoke, and in between
 * waits on an event that OnScanFinished sets. It returns 1 when no finish comes within the time
 * limit, else 0.
 */
using System;
using System.Threading;

using Fdt.Dtm;
using FrameStandIn;
using PWBaseAddin.TopologyScan;
using PWBaseAddin.TopologyScan.Classes;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWID.Enumerations;

namespace Example
{
    /// <summary>
    /// Scans a project of one FDT 1.2.1 communication DTM whose bus holds three devices, two of them
    /// in the catalogue, and prints the topology.
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            using (clsFrame frame = new clsFrame())
            {
                // Catalogue entry 0 is the communication type with one channel name. AddNode below
                // refers to it by that index, so it must stay first.
                frame.Catalogue.Nodes.Add(new clsFrameCatalogueNode("PROFIBUS master", QuaneVelEnumObjectTyp.CT_Communication, node => new clsDtmFdt121(node))
                {
                    SupportedProtocols = { clsFrame.Profibus },
                    ChannelNames = { "Channel1" }
                });
                // Device types 0x0815 and 0x0816 match the first two bus devices (manufacturer
                // 26). 0x0900 matches no bus device, and the third bus device, manufacturer 77
                // type 0x4711, has no catalogue entry.
                frame.Catalogue.Nodes.Add(DeviceType("Pressure transmitter", "0x0815"));
                frame.Catalogue.Nodes.Add(DeviceType("Temperature transmitter", "0x0816"));
                frame.Catalogue.Nodes.Add(DeviceType("Flow meter", "0x0900"));

                // The bus devices go to the master's first child, not to the master itself; the
                // cast assumes that child is a clsFrameProjectNode.
                clsFrameProjectNode master = frame.AddNode(null, frame.Catalogue.Nodes[0], "Master");
                ((clsFrameProjectNode)master.Children[0]).Bus.AddRange(new[]
                {
                    new clsBusDevice("5", "26", "0x0815", clsFrame.Profibus) { Tag = "PT-101", SerialNumber = "1001" },
                    new clsBusDevice("7", "26", "0x0816", clsFrame.Profibus) { Tag = "TT-102", SerialNumber = "1002" },
                    new clsBusDevice("9", "77", "0x4711", clsFrame.Profibus) { Tag = "XY-103", SerialNumber = "1003" }
                });

                // Disposed before the frame, so its handler leaves the frame's message-box event
                // while the frame still exists. The early return below runs both disposals too.
                using (clsExampleAddin addin = new clsExampleAddin(frame))
                {
                    clsScanEngine engine = null;
                    ManualResetEvent finished = new ManualResetEvent(false);
                    frame.Invoke(() =>
                    {
                        engine = new clsScanEngine(addin, null, true);
                        addin.ScanEngine = engine;
                        // Subscribed before StartScan so that a finish raised during that call is
                        // not missed.
                        engine.OnScanFinished += source => finished.Set();
                        engine.StartScan(null, false);
                    });
                    // Waits at most 60000 ms, that is 60 seconds; on timeout nothing is printed.
                    if (!finished.WaitOne(60000))
                    {
                        Console.WriteLine("The scan did not finish.");
                        return 1;
                    }
                    frame.Invoke(() => Print(engine));
                }
            }
            return 0;
        }

        private static clsFrameCatalogueNode DeviceType(string name, string devicetype)
        {
            return new clsFrameCatalogueNode(name, QuaneVelEnumObjectTyp.CT_Device, node => new clsDtmFdt121(node))
            {
                SupportedProtocols = { clsFrame.Profibus },
                RequiredProtocols = { clsFrame.Profibus },
                DeviceTypes =
                {
                    new DeviceIdentInfo
                    {
                        SupportLevel = DeviceSupportLevel.specificSupport,
                        ManufacturerId = new DeviceIdentValue<string>("Manufacturer", "26"),
                        DeviceTypeId = new DeviceIdentValue<string>("DeviceType", devicetype)
                    }
                }
            };
        }

        private static void Print(clsScanEngine engine)
        {
            foreach (clsTopologyNode node in engine.NodeList)
            {
                // Each tree level indents by two spaces, so a node at TreeLevel 2 starts after
                // four. Its issues and log entries get two spaces more.
                Console.WriteLine("{0}{1} | tag {2} | address {3} | {4}", new string(' ', 2 * node.TreeLevel), node.DeviceName, node.DeviceTag, node.DeviceAddress, node.ScanState);
                foreach (clsIssueBase issue in node.IssueList)
                {
                    Console.WriteLine("{0}  issue: {1} {2}", new string(' ', 2 * node.TreeLevel), issue.Title, issue.Reason);
                }
                foreach (clsErrorLogEntry entry in node.ErrorLogList)
                {
                    Console.WriteLine("{0}  log: {1} {2}", new string(' ', 2 * node.TreeLevel), entry.ErrorLogClass, entry.ErrorText);
                }
            }
        }
    }
}
