/*
 * Exercises the continual-position components of a CAN29 device (axis, servo, lamp, zoom) and the
 * components bound to the same node, against a CanBench built from one shared XML configuration.
 * Each test builds a fresh bench, optionally with Node as its answering function, and gets
 * components by ID. It then calls them and checks return values, events and the frames the bench
 * recorded through SentTo and Sent. Limits collects hardware-limit events into a concurrent queue.
 * AssertLimits waits on that queue with WaitFor, so events raised on another thread are still
 * counted.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using CZCANSRVLib;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace MTBKernelCan29.Tests
{
    public class ContinualTests
    {
        /// <summary>
        /// One stand node (CanNodeAddress 0x19) carries every component used here. MTBFocus has
        /// PositionOffset 50 and Factor 0.025, MTBHandFocus has no motor and MTBStageX is only
        /// Monitorable. The objective changer holds two objectives around a plain Element, which
        /// gives three positions.
        /// </summary>
        private const string Config =
            "<MTBConfiguration>" +
            "<Device Class='MTBCtrlCan29Device' ID='MTBStand' CanNodeAddress='0x19' CanProcID='0x11'>" +
            "<Component Class='MTBCtrlCan29Axis' ID='MTBFocus' CanID='1' CmdNr='0x5F' PositionOffset='50' SyncTimeout='50'>" +
            "<Scale Unit='µm' Factor='0.025' /></Component>" +
            "<Component Class='MTBCtrlCan29Axis' ID='MTBHandFocus' CanID='4' CmdNr='0x5F' Motorization='InstalledNo' />" +
            "<Component Class='MTBCtrlCan29Axis' ID='MTBStageX' CanID='5' CmdNr='0x5F' Accessibility='Monitorable' />" +
            "<Component Class='MTBCtrlCan29Servo' ID='MTBServo' CanID='2' CmdNr='0x70' MaxPositionADValue='1000' MaxADDeviation='5' />" +
            "<Component Class='MTBCtrlCan29Lamp' ID='MTBLamp' CanID='6' MaxPositionADValue='1000' MaxADDeviation='5' />" +
            "<Component Class='MTBCtrlCan29Zoom' ID='MTBZoom' CanID='7' MaxPositionADValue='1000' MaxADDeviation='5' />" +
            "<Component Class='MTBCtrlCan29MicroscopeManager' ID='MTBMicroscopeManager' ObjectiveCorrFocusCorrection='1,3' />" +
            "<Component Class='MTBCtrlCan29Changer' ID='MTBObjectiveChanger' CanID='8'>" +
            "<Objective OrderNumber='420990-9901' /><Element /><Objective OrderNumber='421490-9900' /></Component>" +
            "<Component Class='MTBCtrlCan29IncubationSensor' ID='MTBIncubationSensor' CanID='9' />" +
            "<Component Class='MTBCtrlCan29IncubationFan' ID='MTBIncubationFan' CanID='10' />" +
            "<Component Class='MTBCtrlCan29CoupledZoom' ID='MTBCoupledZoom' CanID='11' />" +
            "</Device>" +
            "</MTBConfiguration>";

        /// <summary>
        /// Answering function for the bench: it gets each outgoing frame and returns the reply
        /// bytes, or null for no reply. AxisPositioningRules builds a bench without any answer
        /// function, and there unanswered commands end in CPL_CAN_COMMAND_FAILED.
        /// </summary>
        private static object Node(Frame f)
        {
            // Class 0x19 writes are acknowledged by echoing only the first data byte.
            if (f.Class == 0x19)
                return CanBench.B(f.Bytes[0]);

            // Position reads for command 0x5F answer 0x3039, which is 12345, the value GetPosition
            // returns in the axis test.
            if (f.Class == 0x18 && f.Nr == 0x5F)
                return CanBench.B(f.Bytes[0], 0, 0, 0x30, 0x39);

            // Servo reads for command 0x70 answer 0x01F4, which is 500; any other frame gets no
            // reply.
            if (f.Class == 0x18 && f.Nr == 0x70)
                return CanBench.B(f.Bytes[0], 0x01, 0xF4);

            return null;
        }

        private static ConcurrentQueue<string> Limits(MTBCtrlContinual continual)
        {
            ConcurrentQueue<string> limits = new ConcurrentQueue<string>();
            // The ConcurrentQueue lets handlers raised off the test thread add entries without a
            // lock; each entry is the reached flag and the limit as a number.
            continual.MTBHWLimitReachedEvent += (reached, limit) => limits.Enqueue(reached + " " + (int)limit);
            return limits;
        }

        /// <summary>Limits as "reached limit", MTBLimits.Min = 1, Max = 2 whatever name generation the driver uses.</summary>
        private static void AssertLimits(ConcurrentQueue<string> limits, params string[] expected)
        {
            // Waits until at least as many events as expected have arrived, then sleeps 50 ms so
            // that surplus events also land before the comparison. Sorting both sides ignores
            // arrival order but still catches extra or missing entries.
            Assert.True(CanBench.WaitFor(() => limits.Count >= expected.Length));
            Thread.Sleep(50);
            Assert.Equal(expected.OrderBy(s => s), limits.OrderBy(s => s));
        }

        [Fact]
        public void LampZoomAndServoReportTheirHardwareLimits()
        {
            CanBench bench = new CanBench(Config, Node);

            // Lamp, zoom and servo share MaxPositionADValue 1000 and MaxADDeviation 5, so the same
            // position sequence must yield the same limit events for each of them.
            foreach (string id in new[] { "MTBLamp", "MTBZoom", "MTBServo" })
            {
                MTBCtrlContinual continual = bench.Get<MTBCtrlContinual>(id);
                ConcurrentQueue<string> limits = Limits(continual);

                // Updates near and at 1000, near 0 and twice in the middle must produce exactly
                // the three events below, in any order.
                continual.UpdatePosition(998);
                continual.UpdatePosition(1000);
                continual.UpdatePosition(4);
                continual.UpdatePosition(500);
                continual.UpdatePosition(600);

                AssertLimits(limits, "True 1", "True 2", "False 2");
            }
        }

        [Fact]
        public void AxisMovesOverCanAndReadsItsPosition()
        {
            CanBench bench = new CanBench(Config, Node);
            MTBCtrlAxis focus = bench.Get<MTBCtrlAxis>("MTBFocus");
            int settled = 0;
            focus.MTBPositionSettledEvent += position => settled = position;

            // The target is written after the CanID byte and a move-mode byte (00) as 4 big-endian
            // bytes: 1000 is 00-00-03-E8. Node acknowledges the write, so the synchronous call
            // succeeds and the axis is ready at once.
            Assert.True(focus.SetPosition(1000, MTBCmdSetModes.Synchronous, -1));
            Assert.Equal("10->19 19/5F/01 [01-00-00-00-03-E8]", bench.SentTo(0x19, 0x5F, 0x01).Single().ToString());
            Assert.True(focus.WaitReady(0));
            Assert.True(CanBench.WaitFor(() => settled == 1000));

            // GetPosition sends a read (18/5F/01 with the CanID) and returns Node's 12345 rather
            // than the target just set.
            Assert.Equal(12345, focus.GetPosition());
            Assert.Equal("10->19 18/5F/01 [01]", bench.SentTo(0x18, 0x5F, 0x01).Single().ToString());

            // 2.5 µm at Factor 0.025 is 100 steps. A second position read goes out, and the final
            // write 0x309D equals 12345 + 100 = 12445.
            Assert.True(((IMTBFocus)focus).SetPosition(2.5, "µm", MTBCmdSetModes.NoWait));
            Assert.Equal(2, bench.SentTo(0x18, 0x5F, 0x01).Length);
            Assert.True(focus.WaitReady(3000));
            Assert.Equal(new byte[] { 1, 0, 0, 0, 0x30, 0x9D }, bench.SentTo(0x19, 0x5F, 0x01).Last().Bytes);
            // With PositionOffset 50, Steps subtracts the offset (12345 - 50 = 12295) and
            // MTBUO_UnusedToOffset adds it (12345 + 50 = 12395).
            Assert.Equal(12295, focus.UseOffset(12345, MTBCtrlContinual.UseOffsetReturn.Steps));
            Assert.Equal(12395, focus.UseOffset(12345, MTBCtrlContinual.UseOffsetReturn.MTBUO_UnusedToOffset));
            // Scaling uses the value as given: 12345 * 0.025 = 308.625, compared to six decimal
            // places.
            Assert.Equal(308.625, (double)focus.GetScaledPositions(12345)["µm"], 6);
        }

        [Theory]
        [InlineData(MTBCmdSetModes.IMMEDIATE | MTBCmdSetModes.NO_CHANGE, 1)]
        [InlineData(MTBCmdSetModes.NO_CHANGE | MTBCmdSetModes.AFTER_USER, 2)]
        [InlineData(MTBCmdSetModes.AFTER_USER | MTBCmdSetModes.SKIP_TEST_REMOTE_MOVE, 7)]
        [InlineData(MTBCmdSetModes.TEST_ON_EVENT, 8)]
        public void AxisMoveModeByteFollowsTheSetMode(MTBCmdSetModes mode, int moveMode)
        {
            CanBench bench = new CanBench(Config, Node);

            // -1 is written as FF-FF-FF-FF, so only the second byte varies; each row pairs a
            // combination of set-mode flags with the move-mode byte expected there.
            Assert.True(bench.Get<MTBCtrlAxis>("MTBFocus").SetPosition(-1, mode | MTBCmdSetModes.Synchronous, -1));
            Assert.Equal(new byte[] { 1, (byte)moveMode, 0xFF, 0xFF, 0xFF, 0xFF }, bench.SentTo(0x19, 0x5F, 0x01).Single().Bytes);
        }

        [Fact]
        public void AxisPositioningRules()
        {
            // Without an answer function every command goes unanswered.
            CanBench bench = new CanBench(Config);
            MTBCtrlAxis focus = bench.Get<MTBCtrlAxis>("MTBFocus");

            // An unacknowledged synchronous write returns false, leaves the axis not ready and
            // records CPL_CAN_COMMAND_FAILED; an unanswered read yields 0.
            Assert.False(focus.SetPosition(1000, MTBCmdSetModes.Synchronous, -1));
            Assert.False(focus.WaitReady(0));
            Assert.Equal(MTBExceptionCode.CPL_CAN_COMMAND_FAILED, focus.LastErrorCode);
            Assert.Equal(0, focus.GetPosition());

            // Clearing first ensures that the empty check below sees only the hand focus call,
            // which has Motorization InstalledNo and must send nothing.
            bench.ClearSent();
            Assert.False(bench.Get<MTBCtrlAxis>("MTBHandFocus").SetPosition(1000, MTBCmdSetModes.NoWait, -1));
            Assert.Empty(bench.Sent);

            // Monitorable and locked axes throw instead of returning false; once MainCtrl holds
            // the lock, a call without a locking ID is refused with Locked.
            Assert.Equal(MTBExceptionCode.NotControllable,
                Assert.Throws<MTBException>(() => bench.Get<MTBCtrlAxis>("MTBStageX").SetPosition(1, MTBCmdSetModes.NoWait, -1)).ErrorCode);
            focus.Lock("MainCtrl");
            Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => focus.SetPosition(1, MTBCmdSetModes.NoWait, -1)).ErrorCode);
        }

        [Fact]
        public void ServoPositionsOverCanWithLimitDetection()
        {
            CanBench bench = new CanBench(Config, Node);
            MTBCtrlServo servo = bench.Get<MTBCtrlServo>("MTBServo");
            ConcurrentQueue<string> limits = Limits(servo);

            // 998 is 0x03E6 after CanID 2; the servo uses sub-command 0x02 for both writes and
            // reads.
            Assert.True(servo.SetPositionCmd(998, MTBCmdSetModes.Synchronous, -1));
            Assert.Equal("10->19 19/70/02 [02-03-E6]", bench.SentTo(0x19, 0x70, 0x02).Single().ToString());
            // The acknowledged synchronous write leaves SettledEvent set. The read returns Node's
            // 500, and together the move and read produce one reached and one released event for
            // limit 1.
            Assert.True(servo.SettledEvent.WaitOne(0));
            Assert.Equal(500, servo.GetPosition());
            Assert.Equal("10->19 18/70/02 [02]", bench.SentTo(0x18, 0x70, 0x02).Single().ToString());
            AssertLimits(limits, "True 1", "False 1");

            // Once locked, writes go to sub-command 0x12 (0x02 with 0x10 set), carrying 300 as
            // 0x012C.
            servo.Lock("MainCtrl");
            Assert.True(servo.SetPositionCmd(300, MTBCmdSetModes.Synchronous, -1));
            Assert.Equal(new byte[] { 2, 0x01, 0x2C }, bench.SentTo(0x19, 0x70, 0x12).Single().Bytes);
        }

        [Fact]
        public void ServoWriteWithoutAnswerFailsUnsettledOrSettlesWithTheErrorWithoutWaiting()
        {
            MTBCtrlServo servo = new CanBench(Config).Get<MTBCtrlServo>("MTBServo");

            // Without answers a synchronous write fails and never sets SettledEvent.
            Assert.False(servo.SetPositionCmd(300, MTBCmdSetModes.Synchronous, -1));
            Assert.False(servo.SettledEvent.WaitOne(0));
            Assert.Equal(MTBExceptionCode.CPL_CAN_COMMAND_FAILED, servo.LastErrorCode);

            // A NoWait write returns true at once; SettledEvent is set later, within 3 s, while
            // LastErrorCode still reports the failed command.
            Assert.True(servo.SetPositionCmd(300, MTBCmdSetModes.NoWait, -1));
            Assert.True(servo.SettledEvent.WaitOne(3000));
            Assert.Equal(MTBExceptionCode.CPL_CAN_COMMAND_FAILED, servo.LastErrorCode);
        }

        [Fact]
        public void MicroscopeManagerReportsNodeAlerts()
        {
            CanBench bench = new CanBench(Config);
            MTBCtrlMicroscopeManager manager = bench.Get<MTBCtrlMicroscopeManager>("MTBMicroscopeManager");
            string error = null;
            manager.MTBErrorEvent += (code, text) => error = code + ": " + text;

            // Posts an unsolicited frame from the stand node; its 0x2A byte ends up, formatted as
            // "2A", in the errCan29 text carried by MTBErrorEvent.
            bench.Post(0x19, 0x08, 0xA0, 0x01, 0x00, 0x2A, 0x01);

            string expected = MTBExceptionCode.SpecificCommandNotSupported + ": " + string.Format(MTBResource.Instance.GetResString("errCan29"), "2A");
            Assert.True(CanBench.WaitFor(() => error == expected));
            // ObjectiveCorrFocusCorrection '1,3' lets position 3 pass while position 2 does not.
            Assert.True(manager.ObjectiveCorrFocusCorrectionAllowed(3));
            Assert.False(manager.ObjectiveCorrFocusCorrectionAllowed(2));
        }

        [Fact]
        public void ChangerHoldsItsObjectivesAndComponentsReceiveTheirNodesMessages()
        {
            CanBench bench = new CanBench(Config);
            MTBCtrlChanger changer = bench.Get<MTBCtrlChanger>("MTBObjectiveChanger");

            // Changer position 3 is element index 2, the second objective, which yet reports
            // Position 2; index 1 is the plain Element and index 3 lies past the end.
            changer.UpdatePosition(3);
            MTBCtrlObjective objective = Assert.IsType<MTBCtrlObjective>(changer.GetElement((short)(changer.Position - 1)));
            Assert.Equal("421490-9900", objective.OrderNumber);
            Assert.Equal(2, objective.Position);
            Assert.IsType<MTBCtrlChangerElement>(changer.GetElement(1));
            Assert.Null(changer.GetElement(3));

            MTBCtrlCanPortDevice device = bench.Device<MTBCtrlCanPortDevice>("MTBStand");
            // Reads the private m_Receivers list by reflection. Each receiver has public Answer
            // and Other MsgOutHandler fields, whose delegate targets show which component a
            // handler belongs to.
            IList receivers = (IList)typeof(MTBCtrlCanPortDevice).GetField("m_Receivers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(device);
            object[] bound = receivers.Cast<object>().SelectMany(r => new[] { "Answer", "Other" }
                .Select(name => ((MsgOutHandler)r.GetType().GetField(name).GetValue(r)).Target)).ToArray();

            // Each of these four components must be the target of exactly two of the collected
            // handlers.
            foreach (string id in new[] { "MTBObjectiveChanger", "MTBIncubationSensor", "MTBIncubationFan", "MTBCoupledZoom" })
                Assert.Equal(2, bound.Count(target => target == bench.Root.GetComponentFullConfig(id)));

            // The incubation fan is created as an IMTBIncubationFan implementation.
            Assert.IsAssignableFrom<IMTBIncubationFan>(bench.Root.GetComponentFullConfig("MTBIncubationFan"));
        }
    }
}
