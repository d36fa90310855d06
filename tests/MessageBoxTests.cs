/*
 * Covers message boxes that a DTM raises during a scan. MasterAsking places a device with the
 * message "Firmware outdated" under a new master, and Box fetches the node's one
 * clsIssueMessageBox, or null. The tests answer a box by setting MessageReturn and switching the
 * issue's state to Changed. They then check that the answer is reused on the next scan or for
 * another master of the same type, and that a failed identification in Verify mode yields a
 * filled-in message.
 */
using System.Linq;

using FrameStandIn;
using PWBaseAddin.TopologyScan;
using PWBaseAddin.TopologyScan.Classes;
using PWBaseAddin.TopologyScan.Classes.Issues;
using PWID.Enumerations;
using Xunit;

namespace Tests
{
    /// <summary>Message boxes that the DTMs raise during a scan, answered by the user as issues.</summary>
    public class MessageBoxTests
    {
        private static clsIssueMessageBox Box(clsTestProject test, string tag)
        {
            // SingleOrDefault gives null when the node has no box issue and throws when it has
            // two.
            return test.Node(tag).IssueList.OfType<clsIssueMessageBox>().SingleOrDefault();
        }

        private static clsFrameProjectNode MasterAsking(clsTestProject test, string tag)
        {
            clsBusDevice device = clsTestProject.BusDevice("5", "26", "0x0815", "PT-" + tag);
            device.Message = "Firmware outdated";
            return test.AddMaster(test.Master121, tag, device);
        }

        [Fact]
        public void AnsweredBoxIsAnsweredAgainWithTheStoredAnswer()
        {
            using (clsTestProject test = new clsTestProject())
            {
                MasterAsking(test, "M");
                test.CreateEngine();
                test.Scan();
                clsIssueMessageBox box = Box(test, "M");
                // The box is raised as an issue, not as an error log entry.
                Assert.Empty(test.Node("M").ErrorLogList);

                box.MsgBoxData.MessageReturn = QuaneVelEnumMessageReturn.No;
                // Setting the state to Changed takes the answer and removes the issue at once, as
                // the next assertion shows.
                box.State = enumIssueState.Changed;
                Assert.Empty(test.Node("M").IssueList);
                test.Scan();

                Assert.Null(Box(test, "M"));
                // Split(':')[1] keeps the text after the first colon, for example "Firmware
                // outdated -> No": Yes for the first scan, then the stored No.
                Assert.Equal(new[] { "Firmware outdated -> Yes", "Firmware outdated -> No" }, test.Frame.Log.Where(line => line.StartsWith("MessageBox")).Select(line => line.Split(':')[1].Trim()));
            }
        }

        [Fact]
        public void AnswerGoesToEqualBoxesOfTheSameDeviceType()
        {
            using (clsTestProject test = new clsTestProject())
            {
                MasterAsking(test, "M1");
                MasterAsking(test, "M2");
                test.CreateEngine();
                test.Scan();
                clsIssueMessageBox box = Box(test, "M1");
                Assert.NotNull(Box(test, "M2"));

                box.MsgBoxData.MessageReturn = QuaneVelEnumMessageReturn.No;
                // ApplySameDeviceType extends the answer to M2, whose device has the same type
                // 0x0815.
                box.ApplySameDeviceType = true;
                box.State = enumIssueState.Changed;

                Assert.Null(Box(test, "M2"));
                // M2's box is gone and M2 is reset to NotScanned. Scanning it again answers the
                // box from the add-in's stored answer, as the log shows.
                Assert.Equal(enumTopologyNodeScanState.NotScanned, test.Node("M2").ScanState);
                test.Scan("M2");
                Assert.Null(Box(test, "M2"));
                Assert.Contains("MessageBox answered by the add-in: Firmware outdated -> No", test.Frame.Log);
            }
        }

        [Fact]
        public void VerifyLogsTheFilledMessageOfAFailedIdentification()
        {
            using (clsTestProject test = new clsTestProject())
            {
                // Factories that return plain objects give DTMs without hardware identification.
                HardwareIdentTests.Candidate(test, "Valve A", "0x0A01", clsFrame.Profibus, false, node => new object());
                HardwareIdentTests.Candidate(test, "Valve B", "0x0A02", clsFrame.Profibus, false, node => new object());
                test.AddMaster(test.Master121, "M", HardwareIdentTests.Valve(clsFrame.Profibus));
                test.CreateEngine();

                test.Scan(null, enumScanMode.Verify);

                string text = "A necessary device identification for the project item was not possible. The device reported the following error: "
                    + "<Manufacturer Ident: IDtmHardwareIdentification not supported!>. Pobably the scanned device does not support more than one added sub device. "
                    + "For solving this problem remove the already added sub device and repeat the scan.";
                Assert.Equal(text, Box(test, "M").MsgBoxData.Message);
                Assert.Equal("QuaneVel", Box(test, "M").MsgBoxData.Title);
                // The same text is also logged on M as a UserMessage entry.
                Assert.Contains(test.Node("M").ErrorLogList, entry => entry.ErrorLogClass == enumErrorLogClass.UserMessage && entry.ErrorText == text);
            }
        }
    }
}
