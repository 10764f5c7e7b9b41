/*
 * Tests the objective correction controller, which drives one or two correction servos and can
 * move the focus axis from per-mode parameters that the node supplies as XML. Start fills three
 * placeholders in Config and answers the XML request (0x15, 0xA5, 0x10) by posting the text split
 * after 20 characters into two frames, or posts nothing when xml is null. The placeholders are the
 * manager's focus correction setting, the second-servo attribute and extra servo attributes. Node
 * serves the per-servo calibration reads and the focus position read, and answers each 0x19
 * command with its first byte. Ring, Busy and Controller let the tests inspect ring commands, the
 * private busy state and the raised events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using static MTBKernelCan29.Tests.CanBench;

namespace MTBKernelCan29.Tests
{
    public class ObjectiveCorrectionTests
    {
        private const string Id = "MTBObjCorr";
        /// <summary>
        /// Mode 1 sets both corrections, while mode 2 sets only Correction1 and a larger working
        /// distance, so switching from 1 to 2 can move the focus.
        /// </summary>
        private const string Modes =
            "<Modes><Mode ID='1' WorkingDistance='170' Correction1='12.5' Correction2='0.1' />" +
            "<Mode ID='2' WorkingDistance='200' Correction1='25' /></Modes>";
        /// <summary>
        /// Placeholders: {0} is ObjectiveCorrFocusCorrection, {1} is the CorrectionServo2 attribute
        /// (with its trailing space, or empty for a one-servo setup) and {2} holds extra attributes
        /// for both servos.
        /// </summary>
        private const string Config =
            "<MTBConfiguration>" +
            "<Device Class='MTBCtrlCan29Device' ID='MTBStand' CanNodeAddress='0x19' CanProcID='0x11'>" +
            "<Component Class='MTBCtrlCan29Axis' ID='MTBFocus' CanID='1' CmdNr='0x5F'><Scale Unit='µm' Factor='0.025' /></Component>" +
            "<Component Class='MTBCtrlCan29MicroscopeManager' ID='MTBMicroscopeManager' ObjectiveCorrFocusCorrection='{0}' />" +
            "<Component Class='MTBCtrlCan29Changer' ID='MTBObjectiveChanger'>" +
            "<Objective OrderNumber='420990-9901' /><Objective OrderNumber='421490-9900' /></Component>" +
            "<Component Class='MTBCtrlCan29Servo' ID='MTBCorr1' CanID='2' CmdNr='0x70' {2}/>" +
            "<Component Class='MTBCtrlCan29Servo' ID='MTBCorr2' CanID='3' CmdNr='0x70' {2}/>" +
            "<Component Class='MTBCtrlCan29ObjCorrController' ID='MTBObjCorr' CorrectionServo1='MTBCorr1' {1}" +
            "ObjectiveChanger='MTBObjectiveChanger' ObjectivePosition='2' SyncTimeout='3000' />" +
            "</Device>" +
            "</MTBConfiguration>";

        private static CanBench Start(Func<Frame, object> answer, string xml = Modes, string focusCorrection = "2", string ring2 = "CorrectionServo2='MTBCorr2' ", string rings = "")
        {
            return new CanBench(string.Format(Config, focusCorrection, ring2, rings), f =>
            {
                if (!f.Is(0x15, 0xA5, 0x10))
                    return answer(f);

                if (xml != null)
                {
                    // Each character is posted as one int, so the XML reaches the controller only
                    // once both frames are joined.
                    f.Bench.Post(0x19, 0x05, 0xA5, 0x10, 0x11, Encoding.ASCII.GetBytes(xml.Substring(0, 20)).Select(b => (int)b).ToArray());
                    f.Bench.Post(0x19, 0x09, 0xA5, 0x10, 0x11, Encoding.ASCII.GetBytes(xml.Substring(20)).Select(b => (int)b).ToArray());
                }

                return null;
            });
        }

        private static object Node(Frame f)
        {
            // The calibration answer is chosen by f.Bytes[1], which is 2 for MTBCorr1 and 3 for
            // MTBCorr2.
            if (f.Is(0x18, 0x15, 0x04))
                return f.Bytes[1] == 2 ? B(0x20, 2, 0x16, 6, 0, 0, 0, 40) : B(0x20, 3, 0x16, 6, 0, 0, 0x07, 0xD0);

            // 0x2710 is 10000, the focus position the working-distance move starts from.
            if (f.Is(0x18, 0x5F, 0x01))
                return B(1, 0, 0, 0x27, 0x10);

            // Commands of class 0x19 are acknowledged by echoing their first byte. Unknown reads
            // get no answer.
            return f.Class == 0x19 ? B(f.Bytes[0]) : null;
        }

        private static MTBCtrlCan29ObjCorrController Controller(CanBench bench, List<string> events)
        {
            MTBCtrlCan29ObjCorrController controller = bench.Get<MTBCtrlCan29ObjCorrController>(Id);
            controller.MTBIsAppliedChangedEvent += applied => { lock (events) events.Add("applied " + applied); };
            controller.MTBWorkingDistanceChangedEvent += distance => { lock (events) events.Add("distance " + distance); };
            return controller;
        }

        private static void Raised(List<string> events, params string[] expected)
        {
            foreach (string e in expected)
                Assert.True(WaitFor(() => { lock (events) return events.Contains(e); }), e);
        }

        private static byte[] Ring(CanBench bench, int canID, int index = 0)
        {
            // ElementAtOrDefault gives null when fewer frames exist, which lets tests wait for a
            // resend or assert that a ring was never driven.
            return bench.SentTo(0x19, 0x70, 0x02).Where(f => f.Bytes[0] == canID).Select(f => f.Bytes).ElementAtOrDefault(index);
        }

        private static BusyState Busy(MTBCtrlComponent component)
        {
            // Reads the private m_IsBusy field by name, so renaming that field breaks this helper.
            return (BusyState)typeof(MTBCtrlComponent).GetField("m_IsBusy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(component);
        }

        [Fact]
        public void InitFromHardwareReadsTheCorrectionXmlAndTheCalibration()
        {
            CanBench bench = Start(Node);

            Assert.True(bench.Root.IsInitializedFromHardware(Id));
            // Exactly one XML request is sent, with a fixed payload that is compared byte for
            // byte.
            Assert.Equal("10->19 15/A5/10 [34-32-31-34-39-30-2D-39-39-30-30-00]", bench.SentTo(0x15, 0xA5, 0x10).Single().ToString());
            // One calibration read is sent per configured servo, in servo order.
            Assert.Equal(new[] { "20-02-16", "20-03-16" }, bench.SentTo(0x18, 0x15, 0x04).Select(f => BitConverter.ToString(f.Bytes)));
        }

        [Fact]
        public void InitFromHardwareFailsOnInvalidXmlMissingCalibrationOrNoAnswer()
        {
            // A non-numeric WorkingDistance makes the XML invalid and initialisation fails.
            Assert.False(Start(Node, "<Modes><Mode ID='1' WorkingDistance='x' /></Modes>").Root.IsInitializedFromHardware(Id));

            // Only servo 2's calibration is answered, so the missing servo 3 calibration fails
            // initialisation and marks the configuration changed.
            CanBench bench = Start(f => f.Is(0x18, 0x15, 0x04) && f.Bytes[1] == 2 ? Node(f) : null);
            Assert.False(bench.Root.IsInitializedFromHardware(Id));
            Assert.True(bench.Get<MTBCtrlComponent>(Id).ConfigurationHasChanged);

            // Without the XML answer, initialisation stops before any calibration read.
            bench = Start(Node, null);
            Assert.False(bench.Root.IsInitializedFromHardware(Id));
            Assert.Empty(bench.SentTo(0x18, 0x15, 0x04));
        }

        [Fact]
        public void ApplyDrivesBothRingsAndCompletes()
        {
            CanBench bench = Start(f =>
            {
                // Delaying the ring acknowledgement by 400 ms shows that NoWait returns before the
                // rings finish (under 300 ms) and that IsApplied is still false then.
                if (f.Is(0x19, 0x70, 0x02))
                    Thread.Sleep(400);
                return Node(f);
            });
            List<string> events = new List<string>();
            MTBCtrlCan29ObjCorrController controller = Controller(bench, events);
            Stopwatch watch = Stopwatch.StartNew();

            Assert.True(controller.ApplyParameters(1, MTBCmdSetModes.NoWait));
            Assert.True(watch.ElapsedMilliseconds < 300);
            Assert.False(controller.IsApplied);
            Raised(events, "applied True", "distance 170");
            Assert.True(WaitFor(() => Busy(controller) == BusyState.NotBusy));
            // Mode 1 yields 0x1F4 = 500 for ring 1 and 0xC8 = 200 for ring 2. No focus command
            // follows, because this is the first mode applied.
            Assert.Equal(B(2, 0x01, 0xF4), Ring(bench, 2));
            Assert.Equal(B(3, 0x00, 0xC8), Ring(bench, 3));
            Assert.Empty(bench.SentTo(0x19, 0x5F, 0x01));

            // Mode 3 is not in the XML, so applying it returns false.
            Assert.False(controller.ApplyParameters(3, MTBCmdSetModes.Synchronous));
            controller.Lock("MainCtrl");
            Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => controller.ApplyParameters(1, MTBCmdSetModes.NoWait)).ErrorCode);
        }

        [Fact]
        public void CompletionRecommandsARingThatDidNotAnswer()
        {
            int ring1Writes = 0;
            // The counter leaves only the first command to ring 1 (CanID 2) unanswered. The
            // controller must then resend it while ring 2 gets exactly one command.
            CanBench bench = Start(f => f.Is(0x19, 0x70, 0x02) && f.Bytes[0] == 2 && ring1Writes++ == 0 ? null : Node(f));
            List<string> events = new List<string>();
            MTBCtrlCan29ObjCorrController controller = Controller(bench, events);

            Assert.True(controller.ApplyParameters(1, MTBCmdSetModes.Synchronous));
            Assert.True(WaitFor(() => Ring(bench, 2, 1) != null));
            Assert.Equal(B(2, 0x01, 0xF4), Ring(bench, 2, 1));
            Assert.Single(bench.SentTo(0x19, 0x70, 0x02), f => f.Bytes[0] == 3);
            Assert.True(controller.IsApplied);
            Assert.Equal(BusyState.NotBusy, Busy(controller));
            Raised(events, "applied True", "distance 170");
        }

        [Theory]
        [InlineData("2", true)]
        [InlineData("1", false)]
        public void FocusFollowsTheWorkingDistanceWhereTheManagerAllowsIt(string focusCorrection, bool moves)
        {
            CanBench bench = Start(Node, Modes, focusCorrection);
            List<string> events = new List<string>();
            MTBCtrlCan29ObjCorrController controller = Controller(bench, events);

            Assert.True(controller.ApplyParameters(1, MTBCmdSetModes.Synchronous));
            Assert.Empty(bench.SentTo(0x19, 0x5F, 0x01));
            Assert.True(controller.ApplyParameters(2, MTBCmdSetModes.Synchronous));

            // Mode 2's Correction1 of 25 goes out as 0x3E8 = 1000.
            Assert.Equal(B(2, 0x03, 0xE8), Ring(bench, 2, 1));
            Raised(events, "distance 200");
            if (moves)
                Assert.Equal(B(1, 0, 0, 0, 0x2B, 0xC0), bench.SentTo(0x19, 0x5F, 0x01).Single().Bytes);
            else
                Assert.Empty(bench.SentTo(0x19, 0x5F, 0x01));
        }

        [Fact]
        public void RingOneOnlyObjectiveDrivesRingOneWithoutCalibration()
        {
            // With no second servo and no answers to any 0x18 read, initialisation still succeeds.
            // Only one calibration read is sent, and ring 1 receives 0x0C = 12 for Correction1
            // 12.5.
            CanBench bench = Start(f => f.Class == 0x19 ? Node(f) : null, Modes, "2", string.Empty);
            List<string> events = new List<string>();
            MTBCtrlCan29ObjCorrController controller = Controller(bench, events);

            Assert.True(bench.Root.IsInitializedFromHardware(Id));
            Assert.True(controller.ApplyParameters(1, MTBCmdSetModes.Synchronous));
            Assert.Equal(B(2, 0x00, 0x0C), Ring(bench, 2));
            Assert.Null(Ring(bench, 3));
            Assert.Single(bench.SentTo(0x18, 0x15, 0x04));
            Raised(events, "applied True", "distance 170");
        }

        [Fact]
        public void RingsThatAllRejectTheirPositionFailUnapplied()
        {
            // Motorization='InstalledNo' on both servos makes every apply fail without sending
            // ring or focus commands, leaving the controller not busy and not applied.
            CanBench bench = Start(Node, Modes, "2", "CorrectionServo2='MTBCorr2' ", "Motorization='InstalledNo' ");
            List<string> events = new List<string>();
            MTBCtrlCan29ObjCorrController controller = Controller(bench, events);

            Assert.False(controller.ApplyParameters(1, MTBCmdSetModes.Synchronous));
            Assert.False(controller.ApplyParameters(2, MTBCmdSetModes.Synchronous));
            Assert.False(controller.IsApplied);
            Assert.Equal(BusyState.NotBusy, Busy(controller));
            Assert.Empty(bench.SentTo(0x19, 0x70, 0x02));
            Assert.Empty(bench.SentTo(0x19, 0x5F, 0x01));
            // Waits so that any event raised late would show up in the Assert.Empty below.
            Thread.Sleep(100);
            Assert.Empty(events);
        }
    }
}
