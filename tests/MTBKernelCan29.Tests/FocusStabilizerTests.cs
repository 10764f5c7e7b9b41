/*
 * Tests the CAN focus stabilizer component against a simulated bench that answers frames addressed
 * to node 0x19. Start builds the bench from the XML configuration and handles the frame (0x15,
 * 179, 5) itself. It posts two replies whose payload decides whether the node reports monitoring.
 * Every other frame goes to a per-test answer function, usually Reads, which serves fixed register
 * values. Events records the component's events as strings under a lock, and Raised waits for each
 * expected string because events can arrive on other threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using static MTBKernelCan29.Tests.CanBench;

namespace MTBKernelCan29.Tests
{
    public class FocusStabilizerTests
    {
        /// <summary>
        /// Must equal the ID attribute of the stabilizer component in Config, or the lookups in
        /// Stabilizer and IsInitializedFromHardware find nothing.
        /// </summary>
        private const string Id = "MTBFocusStabilizer";
        /// <summary>
        /// The {0} placeholder is filled with the Accessibility value by string.Format in Start, so
        /// any literal brace added here would make that call throw.
        /// </summary>
        private const string Config =
            "<MTBConfiguration>" +
            "<Device Class='MTBCtrlCan29Device' ID='MTBStand' CanNodeAddress='0x19' CanProcID='0x11'>" +
            "<Component Class='MTBCtrlCan29FocusStabilizer' ID='MTBFocusStabilizer' CanID='3' SyncTimeout='3000' Accessibility='{0}' />" +
            "</Device>" +
            "</MTBConfiguration>";

        /// <summary>
        /// A null return from the answer function means the bench gets no direct reply. The
        /// monitoring flag only changes the first reply posted for (0x15, 179, 5).
        /// </summary>
        private static CanBench Start(Func<Frame, object> answer, bool monitoring = false, string accessibility = "Full")
        {
            return new CanBench(string.Format(Config, accessibility), f =>
            {
                if (!f.Is(0x15, 179, 5))
                    return answer(f);

                // The last payload byte is 0x10 when monitoring is requested and 0x01 otherwise.
                // With 0x10, initialisation reports IsMonitoring and the component sends B(3,
                // 0x10) to (0x1B, 179, 5).
                f.Bench.Post(0x19, 0x05, 179, 5, 0x11, 3, monitoring ? 0x10 : 0x01);
                f.Bench.Post(0x19, 0x09, 179, 5, 0x11, 3, 0);
                return null;
            });
        }

        /// <summary>
        /// Fixed answers for the component's reads. Frames that are not of class 0x18 get null,
        /// except the (0x18, 2, 7) version read.
        /// </summary>
        private static object Reads(Frame f)
        {
            // StabilizerDataDeviationAndExclusiveMode overrides this version answer with "1.0060",
            // which makes GetStabilizerData also read sub 19.
            if (f.Class == 0x18 && f.Nr == 2 && f.Sub == 7)
                return Encoding.ASCII.GetBytes("1.0100\0");

            if (f.Class != 0x18 || f.Nr != 179)
                return null;

            switch (f.Sub)
            {
                // The status read made during initialisation. A monitored status frame in
                // MonitoringFollowsTheNodeEvents carries 99 in this last position and raises
                // FocusStabilizerFocusOnLimit.
                case 16: return B(3, 0, 0x20, 0, 0);
                case 1: return B(3, 1, 2);
                // 0x03E8 is 1000, the period that GetPeriod reports.
                case 4: return B(3, 0, 0, 0x03, 0xE8);
                // Read as a signed 32-bit big-endian value, 0xFFFFFFF6 is -10, the deviation the
                // tests expect.
                case 7: return B(3, 0xFF, 0xFF, 0xFF, 0xF6);
                case 10: return B(3, 1);
                // The bytes 0x11 and 0x22 after the 2 are the result data that GetStabilizerData
                // returns.
                case 2: return B(3, 2, 0x11, 0x22);
                case 11: return B(3, 5, 0x44);
                case 19: return B(3, 0x33);
            }

            return null;
        }

        private static MTBCtrlCan29FocusStabilizer Stabilizer(CanBench bench)
        {
            return bench.Get<MTBCtrlCan29FocusStabilizer>(Id);
        }

        /// <summary>
        /// Each handler turns its arguments into a string that the tests match exactly, with enums
        /// cast to int. The lock is needed because handlers may run on bench threads while Raised
        /// is reading the list.
        /// </summary>
        private static List<string> Events(MTBCtrlCan29FocusStabilizer s)
        {
            List<string> events = new List<string>();
            Action<string> add = e => { lock (events) events.Add(e); };
            s.MTBPeriodicallyOnOffChangedEvent += (onOff, reason) => add("onOff " + (int)onOff + " " + (int)reason);
            s.MTBDataChangedEvent += (data, type) => add(type + " " + BitConverter.ToString(data));
            s.MTBPeriodChangedEvent += period => add("period " + period);
            s.MTBDeviationChangedEvent += deviation => add("deviation " + deviation);
            s.MTBExclusiveModeChangedEvent += onOff => add("exclusive " + (int)onOff);
            s.MTBErrorEvent += (code, text) => add("error " + code);
            s.MTBLockingChangedEvent += locked => add("locked " + locked);
            return events;
        }

        /// <summary>
        /// Checks only that each string appears, not their order or count. WaitFor returning false
        /// fails the assertion with the missing string as its message.
        /// </summary>
        private static void Raised(List<string> events, params string[] expected)
        {
            foreach (string e in expected)
                Assert.True(WaitFor(() => { lock (events) return events.Contains(e); }), e);
        }

        [Fact]
        public void InitFromHardwareMonitorsWhenTheNodeDoes()
        {
            CanBench bench = Start(Reads, true);
            MTBCtrlCan29FocusStabilizer s = Stabilizer(bench);

            Assert.True(bench.Root.IsInitializedFromHardware(Id));
            Assert.True(s.IsMonitoring);
            // The component sends exactly one frame to re-enable monitoring after finding the node
            // already monitoring. Its leading 3 matches CanID='3'.
            Assert.Equal(B(3, 0x10), Assert.Single(bench.SentTo(0x1B, 179, 5)).Bytes);
            // Clearing here lets the final Assert.Empty prove that every getter below is served
            // from state cached during initialisation.
            bench.ClearSent();
            MTBFocusStabilizerPeriodicallyOnOffChangedReason reason;
            Assert.Equal(MTBOnOff.On, s.GetStabilizePeriodically(out reason));
            Assert.Equal(2, (int)reason);
            Assert.Equal(1000u, s.GetPeriod());
            Assert.Equal(-10, s.GetDeviation());
            Assert.Equal(MTBOnOff.On, s.GetExclusiveMode());
            Assert.Empty(bench.Sent);
        }

        [Fact]
        public void InitFromHardwareReadsTheStatusAndFailsWithoutAnswer()
        {
            CanBench bench = Start(Reads);
            Assert.True(bench.Root.IsInitializedFromHardware(Id));
            Assert.False(Stabilizer(bench).IsMonitoring);
            // Without monitoring, initialisation sends one status read (sub 16) and no monitoring
            // command.
            Assert.Single(bench.SentTo(0x18, 179, 16));
            Assert.Empty(bench.SentTo(0x1B, 179, 5));

            // With no answers at all, initialisation fails and the component is flagged as having
            // a changed configuration.
            bench = Start(f => null);
            Assert.False(bench.Root.IsInitializedFromHardware(Id));
            Assert.True(Stabilizer(bench).ConfigurationHasChanged);
        }

        [Fact]
        public void PeriodicStabilizingAndPeriodAreSetAndRead()
        {
            CanBench bench = Start(Reads);
            MTBCtrlCan29FocusStabilizer s = Stabilizer(bench);
            List<string> events = Events(s);

            Assert.True(s.StabilizePeriodically(MTBOnOff.On, 500));
            // 500 is 0x1F4, so the period goes out as four big-endian bytes 0, 0, 1, 0xF4 after
            // the on flag 1.
            Assert.Equal(B(3, 1, 0, 0, 1, 0xF4), Assert.Single(bench.SentTo(0x1B, 179, 1)).Bytes);
            Assert.True(s.SetPeriod(2000));
            // 2000 is 0x7D0, giving 0, 0, 7, 0xD0.
            Assert.Equal(B(3, 0, 0, 7, 0xD0), Assert.Single(bench.SentTo(0x1B, 179, 4)).Bytes);

            MTBFocusStabilizerPeriodicallyOnOffChangedReason reason;
            // The getters report what Reads returns (On, reason 2, period 1000), not the values
            // just written, and those reads raise the events checked below.
            Assert.Equal(MTBOnOff.On, s.GetStabilizePeriodically(out reason));
            Assert.Equal(2, (int)reason);
            Assert.Equal(1000u, s.GetPeriod());
            Raised(events, "onOff 1 2", "period 1000");
        }

        [Fact]
        public void StabilizeNowWaitsForTheCompletion()
        {
            // Set on a worker thread 50 ms before the completion frame is posted. It is true after
            // the call only if StabilizeNow really blocked until completion.
            bool completed = false;
            CanBench bench = Start(f =>
            {
                if (f.Is(0x19, 179, 3))
                    Task.Run(() => { Thread.Sleep(50); completed = true; f.Bench.Post(0x19, 0x09, 179, 3, 0x11, 3, 0, 0); });
                return Reads(f);
            });

            Assert.True(Stabilizer(bench).StabilizeNow(MTBCmdSetModes.Synchronous, -1));
            Assert.True(completed);
            Assert.Equal(B(3), Assert.Single(bench.SentTo(0x19, 179, 3)).Bytes);
        }

        /// <summary>
        /// Each node error code in the last byte of the completion frame maps to an exception code.
        /// 80, which has no row of its own here, maps to the generic FocusStabilizerError.
        /// </summary>
        [Theory]
        [InlineData(13, MTBExceptionCode.CommandToHardwareNotAllowed)]
        [InlineData(14, MTBExceptionCode.DeviceNotInitialized)]
        [InlineData(37, MTBExceptionCode.DeviceMotionIsDisabled)]
        [InlineData(96, MTBExceptionCode.FocusStabilizerPositionInit)]
        [InlineData(97, MTBExceptionCode.FocusStabilizerFocusLocked)]
        [InlineData(98, MTBExceptionCode.FocusStabilizerFocusLockingFailed)]
        [InlineData(99, MTBExceptionCode.FocusStabilizerFocusOnLimit)]
        [InlineData(100, MTBExceptionCode.FocusStabilizerCameraStabilizerError)]
        [InlineData(101, MTBExceptionCode.FocusStabilizerMaximum)]
        [InlineData(80, MTBExceptionCode.FocusStabilizerError)]
        public void StabilizeNowFailsWithTheMappedError(int error, MTBExceptionCode code)
        {
            CanBench bench = Start(f =>
            {
                if (f.Is(0x19, 179, 3))
                    f.Bench.Post(0x19, 0x09, 179, 3, 0x11, 3, 0, error);
                return Reads(f);
            });
            MTBCtrlCan29FocusStabilizer s = Stabilizer(bench);
            List<string> events = Events(s);

            // A failed completion makes StabilizeNow return false instead of throwing, and the
            // mapped code is reported through MTBErrorEvent.
            Assert.False(s.StabilizeNow(MTBCmdSetModes.Synchronous, -1));
            Raised(events, "error " + code);
        }

        [Fact]
        public void InitStabilizerPositionReturnsTheCompletionData()
        {
            int error = 0;
            CanBench bench = Start(f =>
            {
                if (f.Is(0x19, 179, 2))
                    Task.Run(() => f.Bench.Post(0x19, 0x09, 179, 2, 0x11, 3, 2, 0xAA, 0xBB, 0, error));
                return Reads(f);
            });
            MTBCtrlCan29FocusStabilizer s = Stabilizer(bench);

            Assert.Equal(B(0xAA, 0xBB), s.InitStabilizerPosition(B(1, 2), MTBCmdSetModes.Synchronous, -1));
            // The request carries the CanID 3, the data length 2 and the data bytes 1, 2.
            Assert.Equal(B(3, 2, 1, 2), Assert.Single(bench.SentTo(0x19, 179, 2)).Bytes);
            s.InitStabilizerPosition(null, MTBCmdSetModes.Synchronous, -1);
            // Null input data is sent as length 0.
            Assert.Equal(B(3, 0), bench.SentTo(0x19, 179, 2)[1].Bytes);

            error = 96;
            Assert.Empty(s.InitStabilizerPosition(null, MTBCmdSetModes.Synchronous, -1));
            // Two frames came from the successful calls and one from the error-96 call, so the
            // count of 3 shows that the 256-byte input was rejected without sending anything and
            // returned an empty array.
            Assert.Empty(s.InitStabilizerPosition(new byte[256], MTBCmdSetModes.Synchronous, -1));
            Assert.Equal(3, bench.SentTo(0x19, 179, 2).Length);
        }

        [Fact]
        public void StabilizerDataDeviationAndExclusiveMode()
        {
            // With version "1.0060" the result data becomes 0x11 0x22 from sub 2 plus 0x33 from
            // sub 19.
            CanBench bench = Start(f => f.Is(0x18, 2, 7) ? Encoding.ASCII.GetBytes("1.0060\0") : Reads(f));
            MTBCtrlCan29FocusStabilizer s = Stabilizer(bench);
            List<string> events = Events(s);

            Assert.Equal(B(0x11, 0x22, 0x33), s.GetStabilizerData(MTBFocusStabilizerDataType.MTBDATA_RESULT_DATA));
            Assert.Single(bench.SentTo(0x18, 179, 19));
            Assert.Equal(-10, s.GetDeviation());
            Assert.Equal(MTBOnOff.On, s.GetExclusiveMode());
            Assert.True(s.SetExclusiveMode(MTBOnOff.Off));
            Assert.Equal(B(3, 0), Assert.Single(bench.SentTo(0x1B, 179, 10)).Bytes);
            // "exclusive 1" comes from the earlier GetExclusiveMode read, not from the Off that
            // was written.
            Raised(events, "deviation -10", "exclusive 1");

            bench = Start(Reads);
            Assert.Equal(B(0x11, 0x22), Stabilizer(bench).GetStabilizerData(MTBFocusStabilizerDataType.MTBDATA_RESULT_DATA));
            // With the Reads answer B(3, 5, 0x44) for sub 11, the init data read yields null.
            Assert.Null(Stabilizer(bench).GetStabilizerData(MTBFocusStabilizerDataType.MTBDATA_INIT_DATA));
            Assert.Single(bench.SentTo(0x18, 179, 11));
            Assert.Empty(bench.SentTo(0x18, 179, 19));
        }

        [Fact]
        public void MonitoringFollowsTheNodeEvents()
        {
            CanBench bench = Start(Reads);
            MTBCtrlCan29FocusStabilizer s = Stabilizer(bench);
            List<string> events = Events(s);
            // The client must be registered before StartMonitoring accepts its ID.
            MTBClientMgr.Register("stabilizerMonitor");

            Assert.True(s.StartMonitoring("stabilizerMonitor"));
            Assert.Equal(B(3, 0x10), Assert.Single(bench.SentTo(0x1B, 179, 5)).Bytes);
            Raised(events, "onOff 1 2", "period 1000", "deviation -10", "exclusive 1");

            // Unsolicited frames from the node. The byte after the 0 is the CanID, and the rest is
            // the new value: on/off 0 with reason 4, result data 09-08, init data 07, period 5,
            // deviation 1, exclusive 0, and status with 99.
            bench.Post(0x19, 0x07, 179, 1, 0, 3, 0, 4);
            bench.Post(0x19, 0x07, 179, 2, 0, 3, 2, 9, 8);
            bench.Post(0x19, 0x07, 179, 11, 0, 3, 1, 7);
            bench.Post(0x19, 0x07, 179, 4, 0, 3, 0, 0, 0, 5);
            bench.Post(0x19, 0x07, 179, 7, 0, 3, 0, 0, 0, 1);
            bench.Post(0x19, 0x07, 179, 10, 0, 3, 0);
            bench.Post(0x19, 0x07, 179, 16, 0, 3, 0, 0x20, 0, 99);
            // Carries CanID 4 instead of 3, so the component ignores it and the period stays 5
            // rather than 6.
            bench.Post(0x19, 0x07, 179, 4, 0, 4, 0, 0, 0, 6);
            Raised(events, "onOff 0 4", "MTBDATA_RESULT_DATA 09-08", "MTBDATA_INIT_DATA 07", "period 5", "deviation 1",
                   "exclusive 0", "error FocusStabilizerFocusOnLimit");
            bench.ClearSent();
            Assert.Equal(5u, s.GetPeriod());
            Assert.Equal(1, s.GetDeviation());
            Assert.Equal(MTBOnOff.Off, s.GetExclusiveMode());
            // While monitoring, the getters return the values taken from the node events without
            // sending any frame.
            Assert.Empty(bench.Sent);

            // A sub-17 event with 1 locks the component for "MainCtrl", so unlocked calls such as
            // SetPeriod throw Locked until a 0 arrives.
            bench.Post(0x19, 0x07, 179, 17, 0, 3, 1);
            Assert.Equal("MainCtrl", s.LockerClientID);
            Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => s.SetPeriod(1)).ErrorCode);
            bench.Post(0x19, 0x07, 179, 17, 0, 3, 0);
            Assert.False(s.IsLocked);
            Raised(events, "locked True", "locked False");

            Assert.True(s.StopMonitoring("stabilizerMonitor"));
            Assert.Equal(B(3, 0x10), Assert.Single(bench.SentTo(0x1B, 179, 6)).Bytes);
            // A lock change reported by the node is not echoed back as a lock command.
            Assert.Empty(bench.SentTo(0x19, 179, 17));
        }

        [Fact]
        public void LockerSendsTheLockedCommands()
        {
            // Lock and unlock commands to sub 17 are answered with B(3). Everything else falls
            // through to Reads.
            CanBench bench = Start(f => f.Is(0x19, 179, 17) ? B(3) : Reads(f));
            MTBCtrlCan29FocusStabilizer s = Stabilizer(bench);
            MTBClientMgr.Register("stabilizerA");
            MTBClientMgr.Register("stabilizerB");

            // Locking with an unregistered client throws ClientNotAvailable before any frame is
            // sent.
            Assert.Equal(MTBExceptionCode.ClientNotAvailable, Assert.Throws<MTBException>(() => s.Lock("stabilizerX")).ErrorCode);
            Assert.True(s.Lock("stabilizerA"));
            Assert.Equal(B(3, 1), Assert.Single(bench.SentTo(0x19, 179, 17)).Bytes);
            Assert.Equal(MTBExceptionCode.AlreadyLocked, Assert.Throws<MTBException>(() => s.Lock("stabilizerB")).ErrorCode);
            Assert.Equal(MTBExceptionCode.WrongLockingID, Assert.Throws<MTBException>(() => s.SetPeriod("stabilizerB", 1)).ErrorCode);

            Assert.True(s.StabilizePeriodically("stabilizerA", MTBOnOff.On, 1));
            Assert.True(s.SetPeriod("stabilizerA", 1));
            Assert.True(s.SetExclusiveMode("stabilizerA", MTBOnOff.On));
            Assert.True(s.StabilizeNow("stabilizerA", MTBCmdSetModes.NoWait, 0));
            s.InitStabilizerPosition("stabilizerA", null, MTBCmdSetModes.NoWait, 0);
            // While the component is locked, each command goes out with 0x80 added to its sub:
            // 1→0x81, 4→0x84, 10→0x8A, 3→0x83, 2→0x82. Substring(7, 8) cuts the class/nr/sub part
            // out of the frame text.
            Assert.Equal(new[] { "1B/B3/81", "1B/B3/84", "1B/B3/8A", "19/B3/83", "19/B3/82" },
                         bench.Sent.Where(f => f.Sub > 128).Select(f => f.ToString().Substring(7, 8)));

            // Unlocking with a client that does not hold the lock returns false rather than
            // throwing.
            Assert.False(s.Unlock("stabilizerB"));
            Assert.True(s.Unlock("stabilizerA"));
            Assert.Equal(B(3, 0), bench.SentTo(0x19, 179, 17)[1].Bytes);

            s = Stabilizer(Start(Reads, false, "Monitorable"));
            // With Accessibility 'Monitorable', even a getter throws NotControllable.
            Assert.Equal(MTBExceptionCode.NotControllable, Assert.Throws<MTBException>(() => s.GetPeriod()).ErrorCode);
        }
    }
}
