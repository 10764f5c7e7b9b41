/*
 * Runs xunit tests for the trigger and focus-mapping parts attached to axis, changer and servo
 * lamp components on one CAN device. The answer function replies to reads from m_Reads, which is
 * keyed by command number and sub ID, and to list reads from m_Multi. m_Completes decides whether
 * set frames get a reply at all. Frames filters the sent frames by command number so each test
 * sees only its own trigger's traffic. The expected byte strings show the PositionOffset values
 * being added to positions on the way out and subtracted on the way back.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using static MTBKernelCan29.Tests.CanBench;

namespace MTBKernelCan29.Tests
{
    public class TriggerTests
    {
        /// <summary>
        /// MTBFocus has offset 100, MTBStageX 1000 and MTBStageY 2000; the offset arithmetic in the
        /// tests below follows from these.
        /// </summary>
        private const string Config =
            "<MTBConfiguration>" +
            "<Device Class='MTBCtrlCan29Device' ID='MTBStand' CanNodeAddress='0x19' CanProcID='0x11'>" +
            "<Component Class='MTBCtrlCan29Axis' ID='MTBFocus' CanID='1' PositionOffset='100' {0}>" +
            "<Trigger Class='MTBCan29AxisTrigger' cmdNr='0x5F' subIDOffset='0x10' />" +
            "<FocusMapping Class='MTBCan29FocusMapping' xAxis='MTBStageX' yAxis='MTBStageY' cmdNr='0x5F' />" +
            "</Component>" +
            "<Component Class='MTBCtrlCan29Axis' ID='MTBStageX' CanID='2' PositionOffset='1000' />" +
            "<Component Class='MTBCtrlCan29Axis' ID='MTBStageY' CanID='3' PositionOffset='2000' />" +
            "<Component Class='MTBCtrlCan29Changer' ID='MTBReflector' CanID='4'>" +
            "<Trigger Class='MTBCan29ChangerTrigger' cmdNr='0x2A' />" +
            "</Component>" +
            "<Component Class='MTBCtrlCan29Servo' ID='MTBLamp' CanID='5'>" +
            "<Trigger Class='MTBCan29ServoLampTrigger' cmdNr='0x30' />" +
            "</Component>" +
            "</Device>" +
            "</MTBConfiguration>";

        /// <summary>
        /// Key is command number shifted left 8 bits OR sub ID, so 0x5F70 answers a read of command
        /// 0x5F, sub 0x70; a key that is missing means that read gets no reply.
        /// </summary>
        private readonly Dictionary<int, byte[]> m_Reads = new Dictionary<int, byte[]>();
        /// <summary>
        /// The frames posted one after another in reply to a list read (class 0x15), ahead of the
        /// final completion frame.
        /// </summary>
        private byte[][] m_Multi = new byte[0][];
        /// <summary>
        /// When false, class 0x19 set frames get no reply, which the tests use to make every set
        /// return false.
        /// </summary>
        private bool m_Completes = true;
        private readonly ConcurrentQueue<string> m_Events = new ConcurrentQueue<string>();

        private CanBench Start(string attributes = "")
        {
            return new CanBench(string.Format(Config, attributes), f =>
            {
                byte[] read;
                if (f.Class == 0x15)
                {
                    // Each list entry goes out through Port.Post as a class 0x10 frame with the
                    // request's command and sub. The completion frame carrying the first request
                    // byte follows, so the list is complete once it arrives.
                    foreach (byte[] answer in m_Multi)
                        f.Bench.Port.Post(0x10, 0x19, 0x05, f.Nr, f.Sub, 0x11, answer);
                    f.Bench.Post(0x19, 0x09, f.Nr, f.Sub, 0x11, f.Bytes[0]);
                }
                else if (f.Class == 0x18 && m_Reads.TryGetValue(f.Nr << 8 | f.Sub, out read))
                    return read;
                else if (f.Class == 0x19 && m_Completes)
                {
                    // Sub 0x90 is the changer mode; posting an extra class 0x09 frame for it lets
                    // a WaitUntilHasChanged set finish.
                    if (f.Sub == 0x90)
                        f.Bench.Post(0x19, 0x09, f.Nr, 0x90, 0x11, f.Bytes[0]);
                    return B(f.Bytes[0]);
                }
                return null;
            });
        }

        private static string Frames(CanBench bench, int nr)
        {
            // Same "class/sub:bytes" hex format as in the controller tests, but only for frames
            // whose command number is nr.
            return string.Join(" ", bench.Sent.Where(f => f.Nr == nr).Select(f => string.Format("{0:X2}/{1:X2}:{2}", f.Class, f.Sub, BitConverter.ToString(f.Bytes))));
        }

        private void Raised(params string[] expected)
        {
            // Events collect across the whole test and are compared sorted, so each call repeats
            // the earlier events too.
            Assert.True(WaitFor(() => m_Events.Count >= expected.Length));
            Assert.Equal(expected.OrderBy(e => e), m_Events.OrderBy(e => e));
        }

        private MTBContinualTrigger AxisTrigger(CanBench bench)
        {
            // Subscribes to mode changes and clears the sent frames, so the test sees only the
            // frames it sends itself.
            MTBContinualTrigger trigger = bench.Get<MTBCtrlAxis>("MTBFocus").Trigger;
            trigger.MTBTriggerModeChangedEvent += mode => m_Events.Enqueue("mode " + (int)mode);
            bench.ClearSent();
            return trigger;
        }

        [Fact]
        public void AxisTriggerModeIsMappedSetSynchronouslyWhenAskedOrOffAndTakenFromEvents()
        {
            CanBench bench = Start();
            MTBContinualTrigger trigger = AxisTrigger(bench);

            // Slave with NoWait goes out as class 0x1B, byte 05. Step with Synchronous goes out as
            // class 0x19, byte 0A. Off goes out as class 0x19, byte 00, even with NoWait.
            Assert.True(trigger.SetTriggerMode(MTBTriggerMode.MTBTriggerModeSlave, MTBCmdSetModes.NoWait, -1));
            Assert.True(trigger.SetTriggerMode(MTBTriggerMode.MTBTriggerModeStep, MTBCmdSetModes.Synchronous, -1));
            Assert.True(trigger.SetTriggerMode(MTBTriggerMode.MTBTriggerModeOff, MTBCmdSetModes.NoWait, -1));
            Assert.Equal("1B/70:01-05 19/70:01-0A 19/70:01-00", Frames(bench, 0x5F));

            // Reply byte 7 reads back as Fifo. After m_Reads is cleared the read gets no answer
            // and the value from before stays; only the one "mode 6" event is raised.
            m_Reads[0x5F70] = B(1, 7);
            Assert.Equal(MTBTriggerMode.MTBTriggerModeFifo, trigger.GetTriggerMode());
            m_Reads.Clear();
            Assert.Equal(MTBTriggerMode.MTBTriggerModeFifo, trigger.GetTriggerMode());
            Raised("mode 6");

            Assert.True(bench.Get<MTBCtrlAxis>("MTBFocus").StartMonitoring("MainCtrl"));
            bench.ClearSent();

            // While monitoring, the class 0x2A frame with mode 3 is ignored. The class 0x19 frame
            // with mode 8 sets SRext, raising "mode 7" without sending any read.
            bench.Post(0x2A, 0x07, 0x5F, 0x70, 0x22, 1, 3);
            bench.Post(0x19, 0x07, 0x5F, 0x70, 0x22, 1, 8);
            Assert.Equal(MTBTriggerMode.MTBTriggerModeSRext, trigger.GetTriggerMode());
            Assert.Empty(bench.Sent);
            Raised("mode 6", "mode 7");
        }

        [Fact]
        public void AxisTriggerListCarriesTheAxisOffsetBothWays()
        {
            CanBench bench = Start();
            MTBContinualTrigger trigger = AxisTrigger(bench);

            Assert.True(trigger.SetTriggerPositionList(MTBTriggerMode.MTBTriggerModeStep, new[] { 10, -20, 30 }));
            Assert.True(trigger.SetTriggerPositionListEntry(MTBTriggerMode.MTBTriggerModeFifo, 3, 5));
            Assert.True(trigger.SetTriggerPositionListEntry(MTBTriggerMode.MTBTriggerModeStep, 4, int.MinValue));
            // Step-mode positions get the 100 offset: 10 becomes 0x6E (110), -20 becomes 0x50 (80)
            // and 30 becomes 0x82 (130). The first entry goes as class 0x1B and the rest as 0x19.
            // The Fifo entry 5 and int.MinValue are sent unchanged.
            Assert.Equal("1B/71:01-00-00-00-00-00-6E 1B/71:01-00-01-00-00-00-50 19/71:01-00-02-00-00-00-82 " +
                         "19/71:01-00-03-00-00-00-05 19/71:01-00-04-80-00-00-00", Frames(bench, 0x5F));

            // The entry 0x80000000 ends the list, so only 110 and 80 come back, as 10 and -20 once
            // the offset is removed.
            m_Multi = new[] { B(1, 0, 0, 0, 0, 0, 0x6E), B(1, 0, 1, 0, 0, 0, 0x50), B(1, 0, 2, 0x80, 0, 0, 0), B(1) };
            Assert.Equal(new[] { 10, -20 }, trigger.GetTriggerPositionList(MTBTriggerMode.MTBTriggerModeStep));

            m_Reads[0x5F71] = B(1, 0, 1, 0, 0, 0, 0x6E);
            // The same stored 110 is returned as 10 in Step mode and unchanged in Fifo mode.
            Assert.Equal(10, trigger.GetTriggerPositionListEntry(MTBTriggerMode.MTBTriggerModeStep, 1));
            Assert.Equal(110, trigger.GetTriggerPositionListEntry(MTBTriggerMode.MTBTriggerModeFifo, 1));

            m_Completes = false;
            Assert.False(trigger.SetTriggerPositionList(MTBTriggerMode.MTBTriggerModeStep, new[] { 1 }));
        }

        [Fact]
        public void AxisTriggerStepsPointerAndLimits()
        {
            CanBench bench = Start();
            MTBContinualTrigger trigger = AxisTrigger(bench);
            // Step definition 110,5,3 reads as 10,5,3, so only its first value carries the offset.
            // The out window 100..300 (0x64, 0x12C) reads as 0..200. The pointer and step number
            // limits have no offset.
            m_Reads[0x5F76] = B(1, 0, 0, 0, 0x6E, 0, 0, 0, 5, 0, 3);
            m_Reads[0x5F99] = B(1, 0, 2, 0, 9);
            m_Reads[0x5F9A] = B(1, 0, 1, 0, 8);
            m_Reads[0x5F9B] = B(1, 0, 0, 0, 0x64, 0, 0, 1, 0x2C);
            int a, b, c;

            Assert.True(trigger.GetTriggerStepDefinition(out a, out b, out c));
            Assert.Equal(new[] { 10, 5, 3 }, new[] { a, b, c });
            Assert.True(trigger.GetTriggerPositionListPointerLimits(out a, out b) && a == 2 && b == 9);
            Assert.True(trigger.GetTriggerStepNumberLimits(out a, out b) && a == 1 && b == 8);
            Assert.True(trigger.GetTriggerOutWindowLimits(out a, out b) && a == 0 && b == 200);
            bench.ClearSent();

            Assert.True(trigger.ClearTriggerPositionList() && trigger.SetTriggerPositionListPointer(2) && trigger.SetTriggerStepDefinition(10, 5, 3));
            Assert.True(trigger.SetTriggerStepNumber(1) && trigger.SetTriggerPositionListPointerLimits(2, 9));
            Assert.True(trigger.SetTriggerStepNumberLimits(1, 8) && trigger.SetTriggerOutWindowLimits(0, 200));
            // The sets write back the same bytes the reads returned, so the offset is added again:
            // 10 goes out as 0x6E, and 0 and 200 go out as 0x64 and 0x12C.
            Assert.Equal("19/72:01 19/75:01-00-02 19/76:01-00-00-00-6E-00-00-00-05-00-03 19/77:01-00-01 19/99:01-00-02-00-09 " +
                         "19/9A:01-00-01-00-08 19/9B:01-00-00-00-64-00-00-01-2C", Frames(bench, 0x5F));

            m_Reads.Clear();
            m_Completes = false;
            // Without replies, each set and get returns false, and the pointer getter returns 0.
            Assert.False(trigger.ClearTriggerPositionList() || trigger.SetTriggerOutWindowLimits(0, 1) || trigger.GetTriggerOutWindowLimits(out a, out b));
            Assert.Equal(0, trigger.GetTriggerPositionListPointer());
        }

        [Fact]
        public void TriggersAndFocusMapGuardTheirComponent()
        {
            MTBCtrlAxis focus = Start().Get<MTBCtrlAxis>("MTBFocus");
            // Once MainCtrl holds the lock, trigger and focus-map calls without its ID throw
            // Locked. A Monitorable component refuses even reads with NotControllable.
            Assert.True(focus.Lock("MainCtrl"));

            Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => focus.Trigger.SetTriggerStepNumber(1)).ErrorCode);
            Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => focus.FocusMapping.ActivateFocusMap()).ErrorCode);

            focus = Start("Accessibility='Monitorable'").Get<MTBCtrlAxis>("MTBFocus");
            Assert.Equal(MTBExceptionCode.NotControllable, Assert.Throws<MTBException>(() => focus.Trigger.GetTriggerMode()).ErrorCode);
            Assert.Equal(MTBExceptionCode.NotControllable, Assert.Throws<MTBException>(() => focus.FocusMapping.GetMappingOnOff()).ErrorCode);
        }

        [Fact]
        public void ChangerTriggerWaitsForCompletionAndKeepsShortPositions()
        {
            CanBench bench = Start();
            MTBChangerTrigger trigger = bench.Get<MTBCtrlChanger>("MTBReflector").Trigger;
            trigger.MTBTriggerModeChangedEvent += mode => m_Events.Enqueue("mode " + (int)mode);
            bench.ClearSent();

            // The changer waits for the sub 0x90 completion that the answer function posts. Its
            // positions are 16-bit, so -3 goes out as FF-FD and no offset is added.
            Assert.True(trigger.SetTriggerMode(MTBTriggerMode.UserList, MTBCmdSetModes.WaitUntilHasChanged, 3000));
            Assert.True(trigger.SetTriggerPositionList(new short[] { 1, -3 }));
            Assert.Equal("19/90:04-02 19/91:04-00-00-00-01 19/91:04-00-01-FF-FD", Frames(bench, 0x2A));

            // 0x8000 ends a short list, so only 2 is returned. A single entry is read through
            // m_Reads.
            m_Multi = new[] { B(4, 0, 0, 0, 2), B(4, 0, 1, 0x80, 0) };
            m_Reads[0x2A91] = B(4, 0, 1, 0xFF, 0xFD);
            Assert.Equal(new short[] { 2 }, trigger.GetTriggerPositionList(MTBTriggerMode.UserList));
            Assert.Equal(-3, trigger.GetTriggerPositionListEntry(1));

            // A mode event with value 2 raises "mode 14". Reply byte 1 then reads as UserSteps.
            bench.Post(0x19, 0x07, 0x2A, 0x90, 0x22, 4, 2);
            Raised("mode 14");
            m_Reads[0x2A90] = B(4, 1);
            Assert.Equal(MTBTriggerMode.UserSteps, trigger.GetTriggerMode());

            m_Completes = false;
            // With no replies, the mode set fails even under NoWait, and so does the list write.
            Assert.False(trigger.SetTriggerMode(MTBTriggerMode.Disabled, MTBCmdSetModes.NoWait, 200));
            Assert.False(trigger.SetTriggerPositionList(new short[] { 1 }));
        }

        [Fact]
        public void ServoLampTriggerEndsItsListAt0x8000AndHasNoLimits()
        {
            CanBench bench = Start();
            MTBContinualTrigger trigger = bench.Get<MTBCtrlContinual>("MTBLamp").Trigger;
            bench.ClearSent();

            // The lamp list is written as 16-bit values without any offset, 5 and -2 (FF-FE).
            Assert.True(trigger.SetTriggerPositionList(MTBTriggerMode.UserList, new[] { 5, -2 }));
            int a, b;
            // This trigger type supports neither limit, so both calls return false without sending
            // any frame; Frames shows only the two list writes.
            Assert.False(trigger.SetTriggerOutWindowLimits(1, 2) || trigger.GetTriggerStepNumberLimits(out a, out b));
            Assert.Equal("19/91:05-00-00-00-05 19/91:05-00-01-FF-FE", Frames(bench, 0x30));

            // Here too the 0x8000 entry ends the list, so only 5 is returned.
            m_Multi = new[] { B(5, 0, 0, 0, 5), B(5, 0, 1, 0x80, 0), B(5) };
            Assert.Equal(new[] { 5 }, trigger.GetTriggerPositionList(MTBTriggerMode.UserList));
        }

        private MTBFocusMapping FocusMapping(CanBench bench)
        {
            // Records mode events as "mapping N" and on/off events as "onOff N", then clears the
            // sent frames.
            MTBFocusMapping mapping = bench.Get<MTBCtrlAxis>("MTBFocus").FocusMapping;
            mapping.MTBMappingModeChangedEvent += mode => m_Events.Enqueue("mapping " + (int)mode);
            mapping.MTBMappingOnOffChangedEvent += onOff => m_Events.Enqueue("onOff " + (int)onOff);
            bench.ClearSent();
            return mapping;
        }

        [Fact]
        public void FocusMapSwitchesWithItsOwnCommandOnNewFirmware()
        {
            // m_Reads answers the read at key 0x0207 with the text "7.010", the firmware the test
            // name calls new. With it, on/off uses its own sub 0xD6 and the mode uses sub 0xD0.
            m_Reads[0x0207] = Encoding.ASCII.GetBytes("7.010\0");
            CanBench bench = Start();
            MTBFocusMapping mapping = FocusMapping(bench);

            Assert.True(mapping.SetMappingOnOff(MTBOnOff.On) && mapping.SetMappingMode(MTBFocusMappingMode.MTBFocusMappingModeYFocus));
            Assert.True(mapping.ClearMappingPositionList() && mapping.ActivateFocusMap());
            Assert.Equal("19/D6:01-01 19/D0:01-02 19/D2:01 19/D5:01", Frames(bench, 0x5F));

            m_Reads[0x5FD6] = B(1, 1);
            m_Reads[0x5FD0] = B(1, 2);
            Assert.True(mapping.GetMappingOnOff() == MTBOnOff.On && mapping.GetMappingMode() == MTBFocusMappingMode.MTBFocusMappingModeYFocus);
            // A sub 0xD6 event with byte 0 raises "onOff 0".
            bench.Post(0x19, 0x07, 0x5F, 0xD6, 0x22, 1, 0);
            Raised("onOff 1", "mapping 2", "onOff 0");

            m_Completes = false;
            // Without replies, clearing the list, activating the map and switching it on all
            // return false.
            Assert.False(mapping.ClearMappingPositionList() || mapping.ActivateFocusMap() || mapping.SetMappingOnOff(MTBOnOff.On));
        }

        [Fact]
        public void FocusMapSwitchesThroughTheModeOnOldFirmware()
        {
            // Without that reply the firmware counts as old, so on/off is written through the mode
            // sub 0xD0: On as 01 and Off as 00.
            CanBench bench = Start();
            MTBFocusMapping mapping = FocusMapping(bench);

            Assert.True(mapping.SetMappingOnOff(MTBOnOff.On));
            // A mode event with value 2 is remembered, so the later On sends 02, not 01. The class
            // 0x09 frame with 0 raises mode 0 and off.
            bench.Post(0x19, 0x07, 0x5F, 0xD0, 0x22, 1, 2);
            Assert.True(mapping.SetMappingOnOff(MTBOnOff.Off));
            bench.Post(0x19, 0x09, 0x5F, 0xD0, 0x22, 1, 0);
            Raised("mapping 2", "onOff 1", "mapping 0", "onOff 0");
            Assert.True(mapping.SetMappingOnOff(MTBOnOff.On));
            Assert.Equal("19/D0:01-01 19/D0:01-00 19/D0:01-02", Frames(bench, 0x5F));

            // A stored mode of 3 still reads as On, and no sub 0xD6 read is sent.
            m_Reads[0x5FD0] = B(1, 3);
            Assert.Equal(MTBOnOff.On, mapping.GetMappingOnOff());
            Assert.Empty(bench.SentTo(0x18, 0x5F, 0xD6));
        }

        [Fact]
        public void FocusMapListCarriesTheStageAndFocusOffsets()
        {
            CanBench bench = Start();
            MTBFocusMapping mapping = FocusMapping(bench);

            // An empty list sends no frame; the first frame below belongs to the two-entry list.
            Assert.True(mapping.SetMappingPositionList(new ArrayList()));
            Assert.True(mapping.SetMappingPositionList(new ArrayList { new[] { 10, 1 }, new[] { 20, 2 } }));
            Assert.True(mapping.SetMappingMode(MTBFocusMappingMode.MTBFocusMappingModeXFocus));
            Raised("mapping 1");
            Assert.True(mapping.SetMappingPositionListEntry(0, new[] { 10, 1 }));
            Assert.True(mapping.SetMappingPositionListEntry(1, new[] { int.MinValue, 5 }));
            // Before the mode is set, stage values carry MTBStageY's 2000, so 10 becomes 0x7DA
            // (2010), and focus values carry 100, so 1 becomes 0x65. After XFocus, MTBStageX's
            // 1000 applies: 10 becomes 0x3F2 (1010). An int.MinValue entry is sent with no offset
            // on either value, so focus 5 stays 05.
            Assert.Equal("1B/D1:01-00-00-00-00-07-DA-00-00-00-65 19/D1:01-00-01-00-00-07-E4-00-00-00-66 19/D0:01-01 " +
                         "19/D1:01-00-00-00-00-03-F2-00-00-00-65 19/D1:01-00-01-80-00-00-00-00-00-00-05", Frames(bench, 0x5F));

            // The 0x80000000 entry ends the list, so the single remaining pair 1010,101 comes back
            // as 10,1.
            m_Multi = new[] { B(1, 0, 0, 0, 0, 3, 0xF2, 0, 0, 0, 0x65), B(1, 0, 1, 0x80, 0, 0, 0, 0, 0, 0, 0), B(1) };
            Assert.Equal(new[] { 10, 1 }, mapping.GetMappingPositionList().Cast<int[]>().Single());

            m_Reads[0x5FD1] = B(1, 0, 0, 0, 0, 3, 0xF2, 0, 0, 0, 0x65);
            Assert.Equal(new[] { 10, 1 }, mapping.GetMappingPositionListEntry(0));
        }
    }
}
