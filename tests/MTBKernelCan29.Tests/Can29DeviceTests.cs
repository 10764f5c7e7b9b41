/*
 * Checks the CAN29 device layer: creating devices on the shared port, routing node frames, reading
 * and caching identity strings, descriptors, raw hex messages, and multi-answer reads. Start fills
 * extra device attributes into the configuration and answers only identity reads through Identity.
 * Individual tests then replace bench.Answer to script the node for the call under test. The
 * second device at node 0x2A only reports its application name, and whether that name is accepted
 * decides its initialization.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace MTBKernelCan29.Tests
{
    public class Can29DeviceTests
    {
        /// <summary>
        /// {0} takes extra attributes of the stand device, such as an Accessibility setting; it is
        /// empty by default.
        /// </summary>
        private const string Config =
            "<MTBConfiguration>" +
            "<Device Class='MTBCtrlCan29Device' ID='MTBStand' Name='Stand' CanNodeAddress='0x19' CanProcID='0x11' {0}>" +
            "<Component Class='MTBCtrlCan29Component' ID='MTBPart' CanID='3' />" +
            "</Device>" +
            "<Device Class='MTBCtrlCorrObjectiveDevice' ID='MTBCorrObjective' CanNodeAddress='0x2A' CanProcID='0x12' />" +
            "</MTBConfiguration>";

        /// <summary>
        /// Identity strings travel as null-terminated ASCII.
        /// </summary>
        private static byte[] Text(string text)
        {
            return Encoding.ASCII.GetBytes(text + "\0");
        }

        /// <summary>
        /// Answers only class 0x18 number 2. Node 0x2A gets just its application name on sub 6. The
        /// stand node gets one string per sub, and null for any other sub, which leaves that read
        /// unanswered.
        /// </summary>
        private static object Identity(Frame f, string objectiveApplication)
        {
            if (f.Class != 0x18 || f.Nr != 0x02)
                return null;

            if (f.Dest == 0x2A)
                return f.Sub == 0x06 ? Text(objectiveApplication) : null;

            switch (f.Sub)
            {
                case 0x06: return Text("STAND");
                // The text after the version number is dropped: IdentityIsReadFromTheNodeAndCached
                // expects 1.0061 both as a string and as a float.
                case 0x07: return Text("1.0061xx");
                case 0x08: return Text("2020-01-02");
                case 0x03: return Text("BIOS29");
                case 0x05: return Text("2.01");
                case 0x09: return Text("2019-05-06");
                case 0x0A: return Text("C167");
            }

            return null;
        }

        private static CanBench Start(string deviceAttributes = "", string objectiveApplication = "OBJ")
        {
            return new CanBench(string.Format(Config, deviceAttributes), f => Identity(f, objectiveApplication));
        }

        [Fact]
        public void StartCreatesDevicesOnThePortAndNodeMessagesReachThem()
        {
            CanBench bench = Start();

            MTBCtrlCan29Device stand = bench.Device<MTBCtrlCan29Device>("MTBStand");
            Assert.IsType<MTBCtrlCorrObjectiveDevice>(bench.Device<MTBCtrlDevice>("MTBCorrObjective"));
            Assert.Same(bench.Port, stand.CanPort);
            Assert.Equal(0x19, stand.CanNodeAddress);
            Assert.Equal(0x11, stand.CanProcID);
            Assert.Same(stand, bench.Get<MTBCtrlComponent>("MTBPart").Device);
            Assert.True(bench.Root.IsInitializedFromHardware("MTBCorrObjective"));

            // The replacement returns null at once and posts the two frames from a task 50 ms
            // later, so SendReadMultipleCan29Msg must wait for them. It returns the payloads in
            // order: 3,0x10 from the 0x05 frame, then 3 from the closing 0x09 frame.
            bench.Answer = f =>
            {
                if (f.Class == 0x15)
                    Task.Run(() => { Thread.Sleep(50); bench.Post(0x19, 0x05, 0xC0, 0x07, 0x11, 3, 0x10); bench.Post(0x19, 0x09, 0xC0, 0x07, 0x11, 3); });
                return null;
            };
            object answer;
            Assert.True(stand.SendReadMultipleCan29Msg(0x19, 0x10, 0x15, 0xC0, 0x07, CanBench.B(3), out answer, 0x11));
            Assert.Equal(new[] { new byte[] { 3, 0x10 }, new byte[] { 3 } }, ((object[])answer).Cast<byte[]>());
        }

        /// <summary>
        /// A class 0x08 frame from node 0x2A does not reach the stand. From 0x19, its second data
        /// byte 0x42 arrives as the code, checked right after Post without waiting.
        /// </summary>
        [Fact]
        public void NodeAlertRaisesCan29Error()
        {
            CanBench bench = Start();
            byte received = 0;
            bench.Device<MTBCtrlCan29Device>("MTBStand").OnCan29Error += (code, data) => received = code;

            bench.Post(0x2A, 0x08, 0x02, 0x01, 0, 0x33);
            Assert.Equal(0, received);
            bench.Post(0x19, 0x08, 0x02, 0x01, 0, 0x42, 0x01);
            Assert.Equal(0x42, received);
        }

        /// <summary>
        /// Together the identity getters send exactly one sub 6 read, addressed to 0x19. After
        /// ClearSent the same getters send nothing, so the values are kept after the first read.
        /// </summary>
        [Fact]
        public void IdentityIsReadFromTheNodeAndCached()
        {
            CanBench bench = Start();
            MTBCtrlDevice stand = bench.Device<MTBCtrlDevice>("MTBStand");
            bench.ClearSent();

            Assert.Equal("STAND", stand.GetApplicationName());
            Assert.Equal("1.0061", stand.GetApplicationVersion());
            Assert.Equal(1.0061f, stand.ApplicationVersion);
            Assert.Equal("2020-01-02", stand.GetApplicationDate());
            Assert.Equal("BIOS29", stand.GetBIOSName());
            Assert.Equal("2.01", stand.GetBIOSVersion());
            Assert.Equal("2019-05-06", stand.GetBIOSDate());
            Assert.Equal("C167", stand.GetCPUType(false));
            Assert.Equal(0x19, bench.SentTo(0x18, 0x02, 0x06).Single().Dest);

            bench.ClearSent();
            Assert.Equal("STAND", stand.GetApplicationName());
            Assert.Equal("2.01", stand.GetBIOSVersion());
            Assert.Empty(bench.Sent);
        }

        /// <summary>
        /// With Monitorable access the identity getters return empty strings and version 0, and
        /// send nothing.
        /// </summary>
        [Fact]
        public void IdentityWithoutHardwareAccessIsEmpty()
        {
            CanBench bench = Start("Accessibility='Monitorable'");
            MTBCtrlDevice stand = bench.Device<MTBCtrlDevice>("MTBStand");
            bench.ClearSent();

            Assert.Equal("", stand.GetApplicationName());
            Assert.Equal("", stand.GetBIOSVersion());
            Assert.Equal("", stand.GetCPUType(false));
            Assert.Equal(0f, stand.ApplicationVersion);
            Assert.Empty(bench.Sent);
        }

        /// <summary>
        /// Descriptor 0x2003 entry 0x16 is requested with the bytes 20 03 16. The last four answer
        /// bytes FF FF FF FE give -2 as an int, while the same answer read as ushort gives 0xFFFF.
        /// Entry 0x17 gets no answer: the try variant with the extra true returns null, and the
        /// other returns an exception naming the node and device. With false as the first argument
        /// the read throws, even for entry 0x16.
        /// </summary>
        [Fact]
        public void DescriptorsAreReadWithTheNodesOrAGivenType()
        {
            CanBench bench = Start();
            MTBCtrlCan29Device stand = bench.Device<MTBCtrlCan29Device>("MTBStand");
            bench.Answer = f => f.Is(0x18, 0x15, 0x04) && f.Bytes[2] == 0x16 ? CanBench.B(0x20, 0x03, 0x16, 0x06, 0xFF, 0xFF, 0xFF, 0xFE) : null;

            Assert.Equal(-2, stand.ReadDescriptor(true, 0x2003, 0x16));
            Assert.Equal(new byte[] { 0x20, 0x03, 0x16 }, bench.SentTo(0x18, 0x15, 0x04).Last().Bytes);
            Assert.Equal((ushort)0xFFFF, stand.ReadDescriptorCmd(true, 0x2003, 0x16, typeof(ushort)));

            Assert.Null(stand.TryReadDescriptorCmd(true, true, 0x2003, 0x17, typeof(int)));
            MTBException error = Assert.IsType<MTBException>(stand.TryReadDescriptorCmd(true, 0x2003, 0x17, typeof(int)));
            Assert.Equal("Descriptor 0x2003 entry 0x17 of CAN node 0x19 (Stand) could not be accessed.", error.Message);
            Assert.Throws<MTBException>(() => stand.ReadDescriptorCmd(false, 0x2003, 0x16));
        }

        /// <summary>
        /// Type byte 0x11 followed by eight value bytes makes a double descriptor; setting
        /// DataSystemType switches DataType between FloatD and DoubleD.
        /// </summary>
        [Fact]
        public void DescriptorOfTypeDoubleHasTheDoubleSystemType()
        {
            MTBCan29Descriptor descriptor = new MTBCan29Descriptor(CanBench.B(0x20, 0x03, 0x16, 0x11, 0x40, 0x09, 0x21, 0xFB, 0x54, 0x44, 0x2D, 0x18));
            Assert.Equal(typeof(double), descriptor.DataSystemType);

            descriptor.DataSystemType = typeof(float);
            Assert.Equal(MTBCan29Descriptor.DescriptorDataType.FloatD, descriptor.DataType);
            descriptor.DataSystemType = typeof(double);
            Assert.Equal(MTBCan29Descriptor.DescriptorDataType.DoubleD, descriptor.DataType);
        }

        /// <summary>
        /// Only the begin frame 0x19/0x15/0x20 gets 1; every other frame gets 0,0. Inside the
        /// session a write by another client throws. The client's write of 5 goes out as 0x2000
        /// entry 0x16, type byte 0x06, then 5 in four big-endian bytes.
        /// </summary>
        [Fact]
        public void WriteSessionLocksWritesAndUnlocks()
        {
            CanBench bench = Start();
            MTBCtrlCan29Device stand = bench.Device<MTBCtrlCan29Device>("MTBStand");
            bench.Answer = f => f.Is(0x19, 0x15, 0x20) ? CanBench.B(1) : CanBench.B(0, 0);
            bench.ClearSent();

            Assert.True(stand.BeginWriteSession("client"));
            Assert.Throws<MTBException>(() => stand.WriteDescriptor("other", true, 0x2000, 0x16, 5));
            Assert.True(stand.WriteDescriptor("client", true, 0x2000, 0x16, 5));
            Assert.True(stand.EndWriteSession("client"));

            Assert.Equal(new[] { "19/15/20 [01]", "19/15/0B [20-00-16-06-00-00-00-05]", "19/15/1F []" },
                         bench.Sent.Select(f => string.Format("{0:X2}/{1:X2}/{2:X2} [{3}]", f.Class, f.Nr, f.Sub, BitConverter.ToString(f.Bytes))));
        }

        /// <summary>
        /// Every reply is 0,1 here, unlike the accepted 0,0 of the session test, so the write
        /// throws errDescriptor with the descriptor and entry in its message.
        /// </summary>
        [Fact]
        public void RejectedDescriptorWriteThrowsTheDescriptorError()
        {
            CanBench bench = Start();
            MTBCtrlCan29Device stand = bench.Device<MTBCtrlCan29Device>("MTBStand");
            bench.Answer = f => CanBench.B(0, 1);

            MTBException error = Assert.Throws<MTBException>(() => stand.WriteDescriptorCmd(false, 0x2000, 0x16, (short)7));
            Assert.Equal((MTBExceptionCode)MTBResource.XException.errDescriptor, error.ErrorCode);
            Assert.Contains("0x2000 entry 0x16", error.Message);
        }

        /// <summary>
        /// Raw text is hex bytes in the order destination, source, class, number, sub, then data.
        /// The answer returns as hex with a space after each byte, and the sent frame carries the
        /// stand's CanProcID 0x11 as PID. An unanswered read returns false, as do texts with
        /// non-hex pairs such as zz or 1G.
        /// </summary>
        [Fact]
        public void RawMessagesTravelAsHexText()
        {
            CanBench bench = Start();
            MTBCtrlDevice stand = bench.Device<MTBCtrlDevice>("MTBStand");
            bench.Answer = f => f.Is(0x18, 0x02, 0x06) ? CanBench.B(0x41, 0x0B) : null;
            bench.ClearSent();

            string answer;
            Assert.True(stand.SendRead("19 10 18 02 06", out answer));
            Assert.Equal("41 0B ", answer);
            Assert.True(stand.Send("19 10 1B 02 06 01 FF"));
            Assert.Equal(new byte[] { 1, 0xFF }, bench.SentTo(0x1B, 0x02, 0x06).Single().Bytes);
            Assert.Equal(0x11, bench.Sent.Last().PID);

            Assert.False(stand.SendRead("19 10 18 02 07", out answer));
            Assert.False(stand.Send("19 10 zz"));
            Assert.False(stand.SendRead("19 10 1B 02 1G", out answer));
        }

        /// <summary>
        /// Monitorable access refuses raw sends and reads before any frame goes out.
        /// </summary>
        [Fact]
        public void RawMessagesAreRefusedWithoutHardwareAccess()
        {
            CanBench bench = Start("Accessibility='Monitorable'");
            MTBCtrlDevice stand = bench.Device<MTBCtrlDevice>("MTBStand");
            bench.ClearSent();

            string answer;
            Assert.False(stand.Send("19 10 1B 02 06"));
            Assert.False(stand.SendRead("19 10 18 02 06", out answer));
            Assert.Empty(bench.Sent);
        }

        /// <summary>
        /// Only a 0x05 frame is posted and never the closing 0x09 frame, so both multi-answer reads
        /// give up after the 100 ms timeout and return false.
        /// </summary>
        [Fact]
        public void MultiAnswerReadWithoutFinalAnswerTimesOut()
        {
            CanBench bench = Start();
            MTBCtrlCan29Device stand = bench.Device<MTBCtrlCan29Device>("MTBStand");
            bench.Answer = f => { bench.Post(0x19, 0x05, 0xC0, 0x07, 0x11, 3, 0x10); return null; };

            object answer;
            Assert.False(stand.SendReadMultipleCan29Msg(0x19, 0x10, 0x15, 0xC0, 0x07, CanBench.B(3), out answer, 0x11, 100));
            Assert.False(stand.SendReadMultipleCan29Msg(0x19, 0x10, 0x18, 0xC0, 0x07, CanBench.B(3), out answer, 0x11, 100));
        }

        /// <summary>
        /// The correction objective reporting STAND instead of OBJ as its application counts as a
        /// changed configuration and stays uninitialized, while the stand still initializes.
        /// </summary>
        [Fact]
        public void CorrectionObjectiveRunningAnotherApplicationIsAChangedConfiguration()
        {
            CanBench bench = Start(objectiveApplication: "STAND");
            MTBCtrlDevice objective = bench.Device<MTBCtrlDevice>("MTBCorrObjective");

            Assert.True(objective.ConfigurationHasChanged);
            Assert.False(bench.Root.IsInitializedFromHardware("MTBCorrObjective"));
            Assert.True(bench.Root.IsInitializedFromHardware("MTBStand"));
        }
    }
}
