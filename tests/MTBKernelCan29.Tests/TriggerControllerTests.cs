/*
 * Runs xunit tests against the CAN trigger controller on a CanBench built from a one-device
 * configuration. The answer function passed to the bench replies from mutable fields, so each test
 * can change what the node "holds" between calls. Frames renders the sent frames as text so whole
 * command sequences can be compared at once. Watch hooks the change events into a shared queue,
 * and AssertEvents checks that queue. The tests cover the reads made at init, setting and reading
 * back channel and output records, taking state from node events while monitoring, and the lock
 * and accessibility checks.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace MTBKernelCan29.Tests
{
    public class TriggerControllerTests
    {
        /// <summary>
        /// The {0} slot takes extra component attributes; Start fills it with string.Format, so an
        /// empty string gives the plain configuration and the last test passes
        /// Accessibility='Monitorable'.
        /// </summary>
        private const string Config =
            "<MTBConfiguration>" +
            "<Device Class='MTBCtrlCan29Device' ID='MTBStand' CanNodeAddress='0x19' CanProcID='0x11'>" +
            "<Component Class='MTBCtrlCan29TriggerController' ID='MTBTrigger' CanID='3' {0} />" +
            "</Device>" +
            "</MTBConfiguration>";

        /// <summary>
        /// Collects one text line per raised event; the queue keeps growing for the whole test, so
        /// each AssertEvents call lists every earlier event again.
        /// </summary>
        private readonly ConcurrentQueue<string> m_Events = new ConcurrentQueue<string>();
        /// <summary>
        /// Sent as the last byte of the frame posted for a class 0x15 request; the init test shows
        /// that 0x10 leaves the controller already monitoring after init.
        /// </summary>
        private byte m_MonitoringStatus;
        /// <summary>
        /// Eleven bytes answer a channel read; byte 0 is never used, because the answer function
        /// puts the requested channel number there.
        /// </summary>
        private byte[] m_ChannelRecord = new byte[11];
        /// <summary>
        /// Six bytes answer an output read; byte 0 is never used, because the answer function puts
        /// the requested output number there, just as for channels.
        /// </summary>
        private byte[] m_OutputRecord = new byte[6];
        /// <summary>
        /// Returned as the third byte of the reply to every class 0x19 set frame; the channel test
        /// sets it to 1, and the set then returns false.
        /// </summary>
        private byte m_ErrorStatus;

        private CanBench Start(string attributes = "")
        {
            // Returning null means the bench gets no reply to the frame; InitWithoutAnswer builds
            // the bench with no answer function to show that case.
            return new CanBench(string.Format(Config, attributes), f =>
            {
                // A class 0x15 request is not answered by returning bytes; a separate frame is
                // posted instead, carrying CanID 3 and the monitoring status.
                if (f.Class == 0x15)
                    f.Bench.Post(0x19, 0x09, 0xC0, 0x07, 0x11, 3, m_MonitoringStatus);
                else if (f.Class == 0x18)
                    return new[] { f.Bytes[0] }.Concat((f.Sub == 0x02 ? m_ChannelRecord : m_OutputRecord).Skip(1)).ToArray();
                else if (f.Class == 0x19)
                    return CanBench.B(f.Bytes[0], 0, m_ErrorStatus);
                return null;
            });
        }

        private static string Frames(CanBench bench)
        {
            // Each frame becomes "class/sub:bytes" in hex, for example "19/02:02-07-00-..." for a
            // channel 2 write with input 7.
            return string.Join(" ", bench.Sent.Select(f => string.Format("{0:X2}/{1:X2}:{2}", f.Class, f.Sub, BitConverter.ToString(f.Bytes))));
        }

        private IMTBAMPTriggerChannel Watch(IMTBAMPTriggerChannel channel)
        {
            // The input handler enqueues "input N". The edge handler enqueues edge, duration and
            // delay separated by spaces, so "ecAMP_TriggerFallingEdge 1000 20" is one event.
            channel.MTBInputSelectionChangedEvent += input => m_Events.Enqueue("input " + input);
            channel.MTBEdgeModeConfigurationChangedEvent += (edge, duration, delay) => m_Events.Enqueue(edge + " " + duration + " " + delay);
            return channel;
        }

        private IMTBAMPTriggerOutput Watch(IMTBAMPTriggerOutput output)
        {
            // A mode event adds only the enum name, a direct input event adds "direct N", and a
            // channel input event adds the operation and the mask in decimal, so 0x0102 shows up
            // as "AND 258".
            output.MTBInputSignalModeChangedEvent += mode => m_Events.Enqueue(mode.ToString());
            output.MTBInvertSignalChangedEvent += invert => m_Events.Enqueue("invert " + invert);
            output.MTBDirectInputChangedEvent += input => m_Events.Enqueue("direct " + input);
            output.MTBChannelInputChangedEvent += (operation, mask) => m_Events.Enqueue(operation + " " + mask);
            return output;
        }

        private void AssertEvents(params string[] expected)
        {
            // Waits until at least as many events as expected have arrived and then compares both
            // sides sorted, so the order in which events were raised does not matter. Any extra
            // event makes the Equal fail.
            Assert.True(CanBench.WaitFor(() => m_Events.Count >= expected.Length));
            Assert.Equal(expected.OrderBy(e => e), m_Events.OrderBy(e => e));
        }

        [Fact]
        public void InitReadsEveryChannelAndOutput()
        {
            CanBench bench = Start();
            MTBCtrlCan29TriggerController trigger = bench.Get<MTBCtrlCan29TriggerController>("MTBTrigger");

            // Init sends exactly one class 0x15 query, carrying the controller's CanID 3.
            Assert.Equal(new byte[] { 3 }, bench.SentTo(0x15, 0xC0, 0x07).Single().Bytes);
            // One read per channel, numbered 1 to 12, and then one per output, numbered 1 to 32,
            // which is 44 reads in all; the monitoring test counts those 44 again.
            Assert.Equal(Enumerable.Range(1, 12), bench.SentTo(0x18, 0xC0, 0x02).Select(f => (int)f.Bytes[0]));
            Assert.Equal(Enumerable.Range(1, 32), bench.SentTo(0x18, 0xC0, 0x03).Select(f => (int)f.Bytes[0]));
            // With m_MonitoringStatus left at 0 the controller is not monitoring after init.
            Assert.False(trigger.IsMonitoring);
            Assert.True(bench.Root.IsInitializedFromHardware("MTBTrigger"));
        }

        [Fact]
        public void InitOfAMonitoringNodeStartsMonitoringForTheKernel()
        {
            // 0x10 in the status frame makes the kernel take over monitoring. No class 0x1B start
            // command (sub 0x05) is sent, yet all 32 outputs are still read.
            m_MonitoringStatus = 0x10;
            CanBench bench = Start();

            Assert.True(bench.Get<MTBCtrlComponent>("MTBTrigger").IsMonitoring);
            Assert.Empty(bench.SentTo(0x1B, 0xC0, 0x05));
            Assert.Equal(32, bench.SentTo(0x18, 0xC0, 0x03).Length);
        }

        [Fact]
        public void InitWithoutAnswerIsAChangedConfiguration()
        {
            // With no answer function nothing replies to the init query, so the component is
            // flagged as changed, not initialized from hardware, and reads no records.
            CanBench bench = new CanBench(string.Format(Config, ""));

            Assert.True(bench.Get<MTBCtrlComponent>("MTBTrigger").ConfigurationHasChanged);
            Assert.False(bench.Root.IsInitializedFromHardware("MTBTrigger"));
            Assert.Empty(bench.SentTo(0x18, 0xC0, 0x02));
        }

        [Fact]
        public void ChannelSetsItsRecordAndReadsItBack()
        {
            CanBench bench = Start();
            IMTBAMPTriggerChannel channel = Watch(bench.Get<IMTBAMPTrigger>("MTBTrigger").Channels[1]);
            // Drops the init traffic so that Frames shows only the frames sent by this test.
            bench.ClearSent();

            Assert.True(channel.SetInputSelection(7));
            // Setting the same input a second time still sends a full frame, as the expected
            // string shows two identical frames, but it raises no second event.
            Assert.True(channel.SetInputSelection(7));
            // Channels[1] is written as channel number 02, and unset fields are zero. In the third
            // frame the falling edge appears as byte 05, duration 1000 as 00-00-03-E8 and delay 20
            // as 00-00-00-14, both big-endian.
            Assert.True(channel.SetEdgeModeConfiguration(MTBAMPTriggerEdgeDetection.ecAMP_TriggerFallingEdge, 1000, 20));
            Assert.Equal("19/02:02-07-00-00-00-00-00-00-00-00-00 19/02:02-07-00-00-00-00-00-00-00-00-00 19/02:02-07-05-00-00-03-E8-00-00-00-14",
                         Frames(bench));
            AssertEvents("input 7", "ecAMP_TriggerFallingEdge 1000 20");

            // A full 11-byte record giving input 9, edge byte 3, duration 50 and delay 5. Byte 0
            // is ignored because the answer function writes the channel number there.
            m_ChannelRecord = CanBench.B(0, 9, 3, 0, 0, 0, 50, 0, 0, 0, 5);
            MTBAMPTriggerEdgeDetection edge;
            uint duration, delay;
            Assert.Equal(9, channel.GetInputSelection());
            channel.GetEdgeModeConfiguration(out edge, out duration, out delay);
            // Edge byte 3 reads back as the rising edge, and the changed values raise one input
            // event and one edge event.
            Assert.Equal(new object[] { MTBAMPTriggerEdgeDetection.ecAMP_TriggerRisingEdge, 50u, 5u }, new object[] { edge, duration, delay });
            AssertEvents("input 7", "ecAMP_TriggerFallingEdge 1000 20", "input 9", "ecAMP_TriggerRisingEdge 50 5");

            m_ErrorStatus = 1;
            // A nonzero error status byte in the reply makes the set return false.
            Assert.False(channel.SetInputSelection(4));
        }

        [Fact]
        public void ChannelKeepsItsRecordWhenTheReadFailsOrIsShort()
        {
            CanBench bench = Start();
            IMTBAMPTriggerChannel channel = Watch(bench.Get<IMTBAMPTrigger>("MTBTrigger").Channels[0]);
            Assert.True(channel.SetInputSelection(7) && channel.SetEdgeModeConfiguration(MTBAMPTriggerEdgeDetection.ecAMP_TriggerFallingEdge, 1000, 20));
            MTBAMPTriggerEdgeDetection edge;
            uint duration, delay;

            // A three-byte record is shorter than the 11 bytes a channel needs, so the read is
            // ignored and the values set earlier stay in place.
            m_ChannelRecord = CanBench.B(0, 9, 3);
            Assert.Equal(7, channel.GetInputSelection());
            channel.GetEdgeModeConfiguration(out edge, out duration, out delay);
            Assert.Equal(new object[] { MTBAMPTriggerEdgeDetection.ecAMP_TriggerFallingEdge, 1000u, 20u }, new object[] { edge, duration, delay });

            // Removing the answer function leaves the reads without any reply; the getters then
            // return the kept values and raise no event.
            Func<Frame, object> answer = bench.Answer;
            bench.Answer = null;
            Assert.Equal(7, channel.GetInputSelection());
            channel.GetEdgeModeConfiguration(out edge, out duration, out delay);
            Assert.Equal(new object[] { MTBAMPTriggerEdgeDetection.ecAMP_TriggerFallingEdge, 1000u, 20u }, new object[] { edge, duration, delay });

            bench.Answer = answer;
            // A full-length record restores normal reads, and input 9 replaces 7 and raises one
            // more event. The edge fields stay the same, so no new edge event is raised.
            m_ChannelRecord = new byte[11];
            m_ChannelRecord[1] = 9;
            Assert.Equal(9, channel.GetInputSelection());
            AssertEvents("input 7", "ecAMP_TriggerFallingEdge 1000 20", "input 9");
        }

        [Fact]
        public void OutputSetsItsRecordAndReadsItBack()
        {
            CanBench bench = Start();
            // Outputs[4] is output number 05 on the wire. Each frame below carries the whole
            // output record, so every set also repeats the fields set before it.
            IMTBAMPTriggerOutput output = Watch(bench.Get<IMTBAMPTrigger>("MTBTrigger").Outputs[4]);
            bench.ClearSent();

            Assert.True(output.SetDirectInput(3));
            Assert.True(output.SetInvertSignal(true));
            Assert.True(output.SetChannelInput(MTBAMPTriggerMaskOperation.AND, 0x0102));
            Assert.True(output.SetInputSignalMode(MTBAMPTriggerInput.SynthesizedImageValid));
            // Direct input 3 shows up in the last byte as 03. Inverting adds 0x40, giving 0x43.
            // The AND mask 0x0102 goes into bytes 1 and 2. The signal mode then changes the last
            // byte again, to 0x61.
            Assert.Equal("19/03:05-00-00-00-00-03 19/03:05-00-00-00-00-43 19/03:05-01-02-00-00-43 19/03:05-01-02-00-00-61", Frames(bench));
            AssertEvents("direct 3", "invert True", "AND 258", "SynthesizedImageValid");

            // The mask now sits in bytes 3 and 4 (0x8001) with bytes 1 and 2 zero, and is read
            // back as an OR mask of 32769. Flag byte 0x22 reads as SynthesizedImageInvalid, not
            // inverted, and direct input 3.
            m_OutputRecord = CanBench.B(0, 0, 0, 0x80, 0x01, 0x22);
            Assert.Equal(MTBAMPTriggerInput.SynthesizedImageInvalid, output.GetInputSignalMode());
            Assert.False(output.GetInvertSignal());
            Assert.Equal(0x8001, output.GetChannelInput(MTBAMPTriggerMaskOperation.OR));
            Assert.Equal(3, output.GetDirectInput());
            // Direct input 3 is unchanged, so no second "direct" event is expected.
            AssertEvents("direct 3", "invert True", "AND 258", "SynthesizedImageValid", "SynthesizedImageInvalid", "invert False", "OR 32769");
        }

        [Fact]
        public void MonitoringTakesTheNodesEvents()
        {
            CanBench bench = Start();
            IMTBAMPTrigger trigger = bench.Get<IMTBAMPTrigger>("MTBTrigger");
            MTBCtrlComponent component = (MTBCtrlComponent)trigger;
            IMTBAMPTriggerChannel channel = Watch(trigger.Channels[0]);
            IMTBAMPTriggerOutput output = Watch(trigger.Outputs[1]);
            // The monitoring client has to be registered before StartMonitoring accepts its name.
            MTBClientMgr.Register("triggerMonitor");
            bench.ClearSent();

            Assert.True(component.StartMonitoring("triggerMonitor"));
            // Start is a class 0x1B frame with sub 0x05, sent with process ID 0x11 and bytes CanID
            // 3 plus 0x10. It also rereads all 12 channels and 32 outputs.
            Assert.Equal(0x11, bench.SentTo(0x1B, 0xC0, 0x05).Single().PID);
            Assert.Equal(new byte[] { 3, 0x10 }, bench.SentTo(0x1B, 0xC0, 0x05).Single().Bytes);
            Assert.Equal(44, bench.Sent.Count(f => f.Class == 0x18));

            bench.ClearSent();
            // While monitoring, sub 0x12 events update channel 1 (Channels[0]) and sub 0x03 events
            // update output 2 (Outputs[1]). The class 0x2A frame with input 9 changes nothing,
            // since no "input 9" event is expected.
            bench.Post(0x19, 0x07, 0xC0, 0x12, 0, 1, 6, 3, 0, 0, 0, 10, 0, 0, 0, 2);
            bench.Post(0x19, 0x07, 0xC0, 0x03, 0, 2, 0, 0, 0, 0, 0x45);
            bench.Post(0x2A, 0x07, 0xC0, 0x02, 0, 1, 9, 0, 0, 0, 0, 0, 0, 0, 0, 0);
            Assert.Equal(6, channel.GetInputSelection());
            Assert.True(output.GetInvertSignal());
            // The getters return values taken from the events without sending a read.
            Assert.Empty(bench.Sent);
            AssertEvents("input 6", "ecAMP_TriggerRisingEdge 10 2", "invert True", "direct 5");

            // An event with sub 0x00 makes the controller reread every record: 44 more class 0x18
            // frames.
            bench.Post(0x19, 0x07, 0xC0, 0x00, 0, 0);
            Assert.Equal(44, bench.Sent.Count(f => f.Class == 0x18));

            bench.ClearSent();
            // Stop is sent as sub 0x06 with the same two bytes. After it, a getter reads from the
            // node again, and the all-zero channel record gives input 0.
            Assert.True(component.StopMonitoring("triggerMonitor"));
            Assert.Equal(new byte[] { 3, 0x10 }, bench.SentTo(0x1B, 0xC0, 0x06).Single().Bytes);
            Assert.Equal(0, channel.GetInputSelection());
            Assert.Single(bench.SentTo(0x18, 0xC0, 0x02));
        }

        [Fact]
        public void LockingGuardsTheController()
        {
            CanBench bench = Start();
            MTBCtrlCan29TriggerController trigger = bench.Get<MTBCtrlCan29TriggerController>("MTBTrigger");
            MTBClientMgr.Register("triggerA");
            MTBClientMgr.Register("triggerB");
            bench.ClearSent();

            // Locking with a client that was never registered throws ClientNotAvailable. A second
            // client cannot take an existing lock.
            Assert.Equal(MTBExceptionCode.ClientNotAvailable, Assert.Throws<MTBException>(() => trigger.Lock("unknown")).ErrorCode);
            Assert.True(trigger.Lock("triggerA"));
            Assert.Equal(MTBExceptionCode.AlreadyLocked, Assert.Throws<MTBException>(() => trigger.Lock("triggerB")).ErrorCode);
            // While locked, calls without the lock ID throw Locked, and calls with a different
            // registered ID throw WrongLockingID.
            Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => trigger.Reset()).ErrorCode);
            Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => trigger.Channels[0].SetInputSelection(1)).ErrorCode);
            Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => trigger.Outputs[0].SetDirectInput(1)).ErrorCode);
            Assert.Equal(MTBExceptionCode.WrongLockingID,
                         Assert.Throws<MTBException>(() => trigger.Channels[0].SetInputSelection("triggerB", 1)).ErrorCode);
            Assert.True(trigger.Channels[0].SetInputSelection("triggerA", 1));
            Assert.True(trigger.Outputs[0].SetDirectInput("triggerA", 1));
            trigger.Reset("triggerA");
            Assert.True(trigger.Unlock("triggerA"));
            trigger.Reset();
            // Failed calls send nothing. Lock and unlock are sub 0x04 with 03-01 and 03-00. Sets
            // made with the lock ID go out as sub 0x12 and 0x13, not 0x02 and 0x03. Reset with the
            // ID is sub 0x10, and plain reset is sub 0x00.
            Assert.Equal("19/04:03-01 19/12:01-01-00-00-00-00-00-00-00-00-00 19/13:01-00-00-00-00-01 19/10:03 19/04:03-00 19/00:03", Frames(bench));

            // A Monitorable controller refuses every get, set and reset with NotControllable,
            // whether or not a lock ID is passed.
            trigger = Start("Accessibility='Monitorable'").Get<MTBCtrlCan29TriggerController>("MTBTrigger");
            Assert.Equal(MTBExceptionCode.NotControllable, Assert.Throws<MTBException>(() => trigger.Reset()).ErrorCode);
            Assert.Equal(MTBExceptionCode.NotControllable, Assert.Throws<MTBException>(() => trigger.Channels[0].GetInputSelection()).ErrorCode);
            Assert.Equal(MTBExceptionCode.NotControllable,
                         Assert.Throws<MTBException>(() => trigger.Outputs[0].SetInvertSignal("triggerA", true)).ErrorCode);
        }
    }
}
