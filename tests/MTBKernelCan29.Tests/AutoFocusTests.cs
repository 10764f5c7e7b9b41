/*
 * Drives the auto-focus component of a configured stand against the scripted CAN bench and checks
 * both the frames it sends and the values and events it reports. Start builds a bench whose node
 * answers the class 0x15 query on sub 5 itself and hands every other frame to a per-test answer,
 * usually Reads, which replies with fixed payloads. Events subscribes to every component event and
 * records them as text, and Raised waits for those texts because events arrive on the thread pool.
 * Busy reads the private busy flag by reflection so tests can check it directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using static MTBKernelCan29.Tests.CanBench;

namespace MTBKernelCan29.Tests
{
    public class AutoFocusTests
    {
        /// <summary>
        /// Command number of the auto-focus component; Reads answers frames on this number and
        /// otherwise only on numbers 2 and 0x15.
        /// </summary>
        private const int AF = 0xB2;
        private const string Id = "MTBAutoFocus";
        /// <summary>
        /// The {0} placeholder takes the Accessibility value given to Start. CanID 4 matches the
        /// leading byte 4 of every payload to and from the component, and the focus axis's
        /// PositionOffset of 100 equals the gap between raw and reported cycle positions in
        /// FocusNowWaitsForTheCompletionAndReportsTheCycle.
        /// </summary>
        private const string Config =
            "<MTBConfiguration>" +
            "<Device Class='MTBCtrlCan29Device' ID='MTBStand' CanNodeAddress='0x19' CanProcID='0x11'>" +
            "<Component Class='MTBCtrlCan29Axis' ID='MTBFocus' CanID='1' PositionOffset='100' />" +
            "<Component Class='MTBCtrlCan29AutoFocus' ID='MTBAutoFocus' CanID='4' SyncTimeout='3000' Accessibility='{0}' />" +
            "</Device>" +
            "</MTBConfiguration>";

        /// <summary>
        /// The class 0x15 query on sub 5 gets null as its direct reply, then a 0x05 frame with the
        /// data and a closing 0x09 frame. This is the two-part answer that SendReadMultipleCan29Msg
        /// collects. Every other frame goes to answer.
        /// </summary>
        private static CanBench Start(Func<Frame, object> answer, bool monitoring = false, string accessibility = "Full")
        {
            return new CanBench(string.Format(Config, accessibility), f =>
            {
                if (!f.Is(0x15, AF, 5))
                    return answer(f);

                // Data byte 0x10 is what InitFromHardwareMonitorsWhenTheNodeDoes expects to leave
                // IsMonitoring set; 0x01 leaves it clear.
                f.Bench.Post(0x19, 0x05, AF, 5, 0x11, 4, monitoring ? 0x10 : 0x01);
                f.Bench.Post(0x19, 0x09, AF, 5, 0x11, 4, 0);
                return null;
            });
        }

        /// <summary>
        /// Plays the stand node with fixed replies, and a null return means no answer. Payloads on
        /// the auto-focus number start with the component's CAN ID 4. Sub 7 of class 0x18 on number
        /// 2 gives the application version, which decides whether the mounting-angle descriptor is
        /// used.
        /// </summary>
        private static object Reads(Frame f, string version)
        {
            if (f.Is(0x18, 2, 7))
                return Encoding.ASCII.GetBytes(version + "\0");
            // Read of descriptor 0x2000 entry 0x30: the last four bytes 0x41,0x48,0,0 are 12.5 as
            // a big-endian float, the angle the tests expect.
            if (f.Is(0x18, 0x15, 4))
                return B(0x20, 0, 0x30, 0x10, 0x41, 0x48, 0, 0);
            // Write-session frames on number 0x15: sub 0x20 is accepted with 1, and the write and
            // closing frames get 0,0, the same replies WriteSessionLocksWritesAndUnlocks uses.
            if (f.Class == 0x19 && f.Nr == 0x15)
                return f.Sub == 0x20 ? B(1) : B(0, 0);
            if (f.Nr != AF)
                return null;
            // Every class 0x19 command to the component gets the same reply of 4,0.
            if (f.Class == 0x19)
                return B(4, 0);
            if (f.Class != 0x18)
                return null;

            // The getters assert these decoded values: sub 1 gives On with reason 2, sub 4 a
            // period of 0x03E8 = 1000, sub 15 mode 2, sub 14 specimen 3, sub 18 offset 50, sub 13
            // additional position 7, and sub 12 signal quality 0x55.
            switch (f.Sub)
            {
                // Sub 0x10 is read once while the component starts, as
                // InitAndStatusEventsSetBusyAndReportTheError checks.
                case 0x10: return B(4, 0, 1, 0, 0);
                case 1: return B(4, 1, 2);
                case 4: return B(4, 0, 0, 0x03, 0xE8);
                case 15: return B(4, 2);
                case 14: return B(4, 3);
                case 18: return B(4, 0, 0, 0, 50);
                case 13: return B(4, 0, 0, 0, 7);
                case 12: return B(4, 0x55);
            }

            return null;
        }

        /// <summary>
        /// Default version 0.0120, which takes the mounting-angle descriptor path; 0.0110 does not.
        /// </summary>
        private static object Reads(Frame f)
        {
            return Reads(f, "0.0120");
        }

        private static MTBCtrlAutoFocus AutoFocus(CanBench bench)
        {
            return bench.Get<MTBCtrlAutoFocus>(Id);
        }

        /// <summary>
        /// Looks the field up by its name m_IsBusy on the MTBCtrlComponent base class, so renaming
        /// that field breaks every test calling this.
        /// </summary>
        private static BusyState Busy(MTBCtrlAutoFocus a)
        {
            return (BusyState)typeof(MTBCtrlComponent).GetField("m_IsBusy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(a);
        }

        /// <summary>
        /// Records each event as text, with enum values cast to int. The list is filled from event
        /// threads, so every access locks the list itself. Call this before the action under test,
        /// or its events are missed.
        /// </summary>
        private static List<string> Events(MTBCtrlAutoFocus a)
        {
            List<string> events = new List<string>();
            Action<string> add = e => { lock (events) events.Add(e); };
            a.MTBPeriodicallyOnOffChangedEvent += (onOff, reason) => add("onOff " + (int)onOff + " " + (int)reason);
            a.MTBAutoFocusCycleFinishedEvent += (result, signal, position, additional, code) => add(string.Format("cycle {0} {1} {2} {3} {4}", (int)result, signal, position, additional, code));
            a.MTBPeriodChangedEvent += period => add("period " + period);
            a.MTBAdditionalFocusPositionChangedEvent += position => add("additional " + position);
            a.MTBFocusPositionOffsetChangedEvent += offset => add("offset " + offset);
            a.MTBSpecimenTypeChangedEvent += type => add("specimen " + (int)type);
            a.MTBOperationModeChangedEvent += mode => add("mode " + (int)mode);
            // Invariant culture writes 12.5 with a point, so the expected texts match on any
            // machine.
            a.MTBMountingAngleChangedEvent += angle => add("angle " + angle.ToString(CultureInfo.InvariantCulture));
            a.MTBErrorEvent += (code, text) => add("error " + code);
            a.MTBLockingChangedEvent += locked => add("locked " + locked);
            return events;
        }

        /// <summary>
        /// Waits up to the 3000 ms WaitFor default for each text in turn. Arrival order is not
        /// checked, and the missing text becomes the assertion message.
        /// </summary>
        private static void Raised(List<string> events, params string[] expected)
        {
            foreach (string e in expected)
                Assert.True(WaitFor(() => { lock (events) return events.Contains(e); }), e);
        }

        /// <summary>
        /// With the node answering 0x10, the start leaves monitoring on, sends one class 0x1B sub 5
        /// frame with 4,0x10, and keeps the busy flag set. The getters after ClearSent send
        /// nothing, so they return values held since the start.
        /// </summary>
        [Fact]
        public void InitFromHardwareMonitorsWhenTheNodeDoes()
        {
            CanBench bench = Start(Reads, true);
            MTBCtrlAutoFocus a = AutoFocus(bench);

            Assert.True(bench.Root.IsInitializedFromHardware(Id));
            Assert.True(a.IsMonitoring);
            Assert.Equal(B(4, 0x10), Assert.Single(bench.SentTo(0x1B, AF, 5)).Bytes);
            Assert.Equal(BusyState.Busy, Busy(a));
            bench.ClearSent();
            Assert.Equal(3, (int)a.GetSpecimenType());
            Assert.Equal(50, a.GetFocusPositionOffset());
            Assert.Equal(12.5, a.GetMountingAngle());
            Assert.Empty(bench.Sent);
        }

        /// <summary>
        /// Without monitoring only the sub 0x10 read goes out. Class 0x07 status frames on sub 0x10
        /// drive the busy flag: all zeros clears it. 0,2 followed by error bytes 0x01,0x63 sets it
        /// and raises the error mapped to AutoFocusLimitNotReached.
        /// </summary>
        [Fact]
        public void InitAndStatusEventsSetBusyAndReportTheError()
        {
            CanBench bench = Start(Reads);
            Assert.False(AutoFocus(bench).IsMonitoring);
            Assert.Single(bench.SentTo(0x18, AF, 0x10));
            Assert.Empty(bench.SentTo(0x1B, AF, 5));
            MTBCtrlAutoFocus a = AutoFocus(bench);
            List<string> events = Events(a);
            Assert.Equal(BusyState.Busy, Busy(a));

            bench.Post(0x19, 0x07, AF, 0x10, 0x11, 4, 0, 0, 0, 0);
            Assert.Equal(BusyState.Free, Busy(a));
            bench.Post(0x19, 0x07, AF, 0x10, 0x11, 4, 0, 2, 0x01, 0x63);
            Assert.Equal(BusyState.Busy, Busy(a));
            Raised(events, "error " + MTBExceptionCode.AutoFocusLimitNotReached);

            // A node that answers nothing leaves the component not initialized from hardware and
            // marks its configuration as changed.
            bench = Start(f => null);
            Assert.False(bench.Root.IsInitializedFromHardware(Id));
            Assert.True(AutoFocus(bench).ConfigurationHasChanged);
        }

        [Fact]
        public void FocusNowWaitsForTheCompletionAndReportsTheCycle()
        {
            // The command on class 0x19 sub 3 is closed by a 0x09 frame with error bytes 0,0, so
            // the synchronous FocusNow returns true and the busy flag is free.
            CanBench bench = Start(f =>
            {
                if (f.Is(0x19, AF, 3))
                    f.Bench.Post(0x19, 0x09, AF, 3, 0x11, 0, 0, 0);
                return Reads(f);
            });
            MTBCtrlAutoFocus a = AutoFocus(bench);
            List<string> events = Events(a);

            Assert.True(a.FocusNow(MTBCmdSetModes.Synchronous, -1));
            Assert.Equal(B(4), Assert.Single(bench.SentTo(0x19, AF, 3)).Bytes);
            Assert.Equal(BusyState.Free, Busy(a));

            // Cycle report: result 1, signal 0x40 = 64, raw position 0x0000044C = 1100, additional
            // position 7, code 0x0065 = 101. The position is expected as 1000, which is 100 below
            // the raw value, the PositionOffset of the configured focus axis. Code 101 maps to
            // AutoFocusMaximumNotReached, as in the theory below.
            bench.Post(0x19, 0x07, AF, 3, 0x11, 4, 1, 0x40, 0, 0, 0x04, 0x4C, 0, 0, 0, 7, 0, 0x65);
            Raised(events, "cycle 1 64 1000 7 " + MTBExceptionCode.AutoFocusMaximumNotReached);
        }

        [Theory]
        [InlineData(96, MTBExceptionCode.IndividualObjectiveTypeFailure)]
        [InlineData(101, MTBExceptionCode.AutoFocusMaximumNotReached)]
        [InlineData(0x150, MTBExceptionCode.AutoFocusFault)]
        public void FocusNowFailsWithTheMappedError(int error, MTBExceptionCode code)
        {
            // The error is split into high and low byte, e.g. 0x150 becomes 0x01,0x50 and 96
            // becomes 0,0x60; each one makes FocusNow return false and raises its mapped error.
            CanBench bench = Start(f =>
            {
                if (f.Is(0x19, AF, 3))
                    f.Bench.Post(0x19, 0x09, AF, 3, 0x11, 0, error >> 8, error & 0xFF);
                return Reads(f);
            });
            MTBCtrlAutoFocus a = AutoFocus(bench);
            List<string> events = Events(a);

            Assert.False(a.FocusNow(MTBCmdSetModes.Synchronous, -1));
            Raised(events, "error " + code);
        }

        [Fact]
        public void PeriodicFocusingStopAndOffsetsAreSetAndRead()
        {
            // Last byte of the 0x09 answer to sub 8. Zero means success, and 97 makes the next
            // offset write fail with FocusLocked.
            int offsetError = 0;
            CanBench bench = Start(f =>
            {
                // Subs 2 and 9 are closed by echoing the sub in a zero-error 0x09 frame.
                if (f.Is(0x19, AF, 2) || f.Is(0x19, AF, 9))
                    f.Bench.Post(0x19, 0x09, AF, f.Sub, 0x11, 0, 0, 0);
                if (f.Is(0x19, AF, 8))
                    f.Bench.Post(0x19, 0x09, AF, 8, 0x11, 4, 0, 0, 0, 0, 0, offsetError);
                return Reads(f);
            });
            MTBCtrlAutoFocus a = AutoFocus(bench);
            List<string> events = Events(a);

            // 500 goes out as four big-endian bytes after the on flag 1: 0,0,1,0xF4 = 0x01F4.
            Assert.True(a.FocusPeriodically(MTBOnOff.On, 500));
            Assert.Equal(B(4, 1, 0, 0, 1, 0xF4), Assert.Single(bench.SentTo(0x1B, AF, 1)).Bytes);
            // 2000 = 0x07D0, sent in four big-endian bytes.
            Assert.True(a.SetPeriod(2000));
            Assert.Equal(B(4, 0, 0, 7, 0xD0), Assert.Single(bench.SentTo(0x1B, AF, 4)).Bytes);
            Assert.True(a.Stop(MTBCmdSetModes.Synchronous, -1));
            Assert.True(a.SetFocusPositionOffsetForCurrentPosition(MTBCmdSetModes.Synchronous, -1));
            Assert.Equal(B(4), Assert.Single(bench.SentTo(0x19, AF, 9)).Bytes);
            // -2 is sent as its 32-bit two's complement FF FF FF FE.
            Assert.True(a.SetFocusPositionOffset(-2, MTBCmdSetModes.Synchronous, -1));
            Assert.Equal(B(4, 0xFF, 0xFF, 0xFF, 0xFE), Assert.Single(bench.SentTo(0x19, AF, 8)).Bytes);
            offsetError = 97;
            Assert.False(a.SetFocusPositionOffset(-2, MTBCmdSetModes.Synchronous, -1));

            // These getters return what Reads answers: the period is 1000, not the 2000 set above.
            // Each value read also raises its change event.
            MTBAutoFocusResultType reason;
            Assert.Equal(MTBOnOff.On, a.GetFocusPeriodically(out reason));
            Assert.Equal(2, (int)reason);
            Assert.Equal(1000u, a.GetPeriod());
            Assert.Equal(50, a.GetFocusPositionOffset());
            Assert.Equal(0x55, a.GetSignalQuality());
            Assert.Equal(7, a.GetAdditionalFocusPosition());
            Raised(events, "error " + MTBExceptionCode.FocusLocked, "onOff 1 2", "period 1000", "offset 50", "additional 7");
        }

        /// <summary>
        /// Setters send the component ID and the value to class 0x1B, sub 15 for the mode and sub
        /// 14 for the specimen. The getters return 2 and 3 from Reads, and class 0x07 frames posted
        /// on the same subs report 1 and 6.
        /// </summary>
        [Fact]
        public void OperationModeAndSpecimenTypeAreSetReadAndReported()
        {
            CanBench bench = Start(Reads);
            MTBCtrlAutoFocus a = AutoFocus(bench);
            List<string> events = Events(a);

            Assert.True(a.SetOperationMode((MTBAutoFocusOperationMode)1));
            Assert.Equal(B(4, 1), Assert.Single(bench.SentTo(0x1B, AF, 15)).Bytes);
            Assert.True(a.SetSpecimenType((MTBAutoFocusSpecimenType)5));
            Assert.Equal(B(4, 5), Assert.Single(bench.SentTo(0x1B, AF, 14)).Bytes);
            Assert.Equal(2, (int)a.GetOperationMode());
            Assert.Equal(3, (int)a.GetSpecimenType());
            Raised(events, "mode 2", "specimen 3");

            bench.Post(0x19, 0x07, AF, 15, 0x11, 4, 1);
            bench.Post(0x19, 0x07, AF, 14, 0x11, 4, 6);
            Raised(events, "mode 1", "specimen 6");
        }

        /// <summary>
        /// From version 0.0120 the angle lives in descriptor 0x2000 entry 0x30. Setting 30.0 runs a
        /// full write session: sub 0x20 with 1, then sub 0x0B carrying 0x41F00000 = 30.0 as a
        /// float, then sub 0x1F. A posted descriptor frame with 0x42480000 reports 50.
        /// </summary>
        [Fact]
        public void MountingAngleUsesThePermanentDescriptorFromVersion0012()
        {
            CanBench bench = Start(Reads);
            MTBCtrlAutoFocus a = AutoFocus(bench);
            List<string> events = Events(a);

            Assert.Equal(12.5, a.GetMountingAngle());
            Assert.Equal(B(0x20, 0, 0x30), Assert.Single(bench.SentTo(0x18, 0x15, 4)).Bytes);
            Assert.True(a.SetMountingAngle(30.0));
            Assert.Equal(B(1), Assert.Single(bench.SentTo(0x19, 0x15, 0x20)).Bytes);
            Assert.Equal(B(0x20, 0, 0x30, 0x10, 0x41, 0xF0, 0, 0), Assert.Single(bench.SentTo(0x19, 0x15, 0x0B)).Bytes);
            Assert.Single(bench.SentTo(0x19, 0x15, 0x1F));

            bench.Post(0x19, 0x07, 0x15, 0x01, 0x11, 0x20, 0, 0x30, 0x10, 0x42, 0x48, 0, 0);
            Raised(events, "angle 12.5", "angle 50");

            // With version 0.0110 the angle reads as 0, setting it fails, and no descriptor frame
            // is sent at all.
            bench = Start(f => Reads(f, "0.0110"));
            a = AutoFocus(bench);
            Assert.Equal(0.0, a.GetMountingAngle());
            Assert.False(a.SetMountingAngle(30.0));
            Assert.Empty(bench.SentTo(0x18, 0x15, 4));
            Assert.Empty(bench.SentTo(0x19, 0x15, 0x0B));
        }

        /// <summary>
        /// StartMonitoring sends sub 5 with 4,0x10 and reports the current values read from the
        /// node as events. Posted class 0x07 frames then update them: sub 4 with 0x07D0 = 2000, sub
        /// 1 with off and reason 3, sub 13 with 9, and sub 18 with FF FF FF FF = -1. A second
        /// StopMonitoring by the same client returns false, and the stop goes out as sub 6 with
        /// 4,0x10.
        /// </summary>
        [Fact]
        public void MonitoringStartsWithTheInitialReadsAndFollowsTheNode()
        {
            MTBClientMgr.Register("afMonitor");
            CanBench bench = Start(Reads);
            MTBCtrlAutoFocus a = AutoFocus(bench);
            List<string> events = Events(a);

            Assert.True(a.StartMonitoring("afMonitor"));
            Assert.Equal(B(4, 0x10), Assert.Single(bench.SentTo(0x1B, AF, 5)).Bytes);
            Raised(events, "onOff 1 0", "period 1000", "mode 2", "specimen 3", "offset 50", "additional 7", "angle 12.5");

            bench.Post(0x19, 0x07, AF, 4, 0x11, 4, 0, 0, 0x07, 0xD0);
            bench.Post(0x19, 0x07, AF, 1, 0x11, 4, 0, 3);
            bench.Post(0x19, 0x07, AF, 13, 0x11, 4, 0, 0, 0, 9);
            bench.Post(0x19, 0x07, AF, 18, 0x11, 4, 0xFF, 0xFF, 0xFF, 0xFF);
            Raised(events, "period 2000", "onOff 0 3", "additional 9", "offset -1");

            Assert.True(a.StopMonitoring("afMonitor"));
            Assert.False(a.StopMonitoring("afMonitor"));
            Assert.Equal(B(4, 0x10), Assert.Single(bench.SentTo(0x1B, AF, 6)).Bytes);
        }

        /// <summary>
        /// A lock set by the node (class 0x07 sub 17 with 1) blocks FocusNow with Locked, and the
        /// component sends no sub 17 frame of its own for it. A client lock sends sub 17 with 4,1,
        /// and calls carrying the locking ID add 0x80 to the sub, so FocusNow goes out as 3 | 0x80
        /// = 0x83. Unlock sends 4,0 as the second sub 17 frame, and afLockB's Unlock still fails
        /// while the node holds the lock.
        /// </summary>
        [Fact]
        public void LockingAuthorizesTheSequenceAndFollowsTheNode()
        {
            MTBClientMgr.Register("afLockA");
            MTBClientMgr.Register("afLockB");
            CanBench bench = Start(Reads);
            MTBCtrlAutoFocus a = AutoFocus(bench);
            List<string> events = Events(a);

            bench.Post(0x19, 0x07, AF, 17, 0x11, 4, 1);
            Assert.True(a.IsLocked);
            Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => a.FocusNow(MTBCmdSetModes.NoWait, -1)).ErrorCode);
            bench.Post(0x19, 0x07, AF, 17, 0x11, 4, 0);
            Assert.False(a.IsLocked);
            Assert.Empty(bench.SentTo(0x19, AF, 17));

            Assert.True(a.Lock("afLockA"));
            Assert.Equal(B(4, 1), Assert.Single(bench.SentTo(0x19, AF, 17)).Bytes);
            Raised(events, "locked True");
            Assert.False(a.Lock("afLockA"));
            Assert.Equal(MTBExceptionCode.AlreadyLocked, Assert.Throws<MTBException>(() => a.Lock("afLockB")).ErrorCode);
            Assert.True(a.FocusNow("afLockA", MTBCmdSetModes.NoWait, -1));
            Assert.Equal(B(4), Assert.Single(bench.SentTo(0x19, AF, 3 | 0x80)).Bytes);
            Assert.Equal(MTBExceptionCode.WrongLockingID, Assert.Throws<MTBException>(() => a.FocusNow("afLockB", MTBCmdSetModes.NoWait, -1)).ErrorCode);
            Assert.False(a.Unlock("afLockB"));
            Assert.True(a.Unlock("afLockA"));
            Assert.Equal(B(4, 0), bench.SentTo(0x19, AF, 17)[1].Bytes);
            Assert.Equal(MTBExceptionCode.ClientNotAvailable, Assert.Throws<MTBException>(() => a.Lock("afUnknown")).ErrorCode);
            bench.Post(0x19, 0x07, AF, 17, 0x11, 4, 1);
            Assert.True(a.IsLocked);
            Assert.False(a.Unlock("afLockB"));
            bench.Post(0x19, 0x07, AF, 17, 0x11, 4, 0);
            Assert.False(a.IsLocked);

            // A component configured as Monitorable refuses reads from its node with
            // NotControllable.
            a = AutoFocus(Start(Reads, false, "Monitorable"));
            Assert.Equal(MTBExceptionCode.NotControllable, Assert.Throws<MTBException>(() => a.GetPeriod()).ErrorCode);
        }
    }
}
