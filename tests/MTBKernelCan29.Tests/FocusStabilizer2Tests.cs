/*
 * Tests MTBCtrlCan29FocusStabilizer2 (CanID 3, command 179) on the stand node, next to a focus
 * axis and a piezo axis whose scale factors turn steps into um. Start fills the configuration's
 * placeholders and wraps the test's answer function. It answers the 0x15/179/5 frame by posting a
 * state frame and a completion. A DBNull.Value answer suppresses any reply, and a null answer
 * falls back to the default reads in Reads. Completes posts a completion for a matching write.
 * Events and Raised record and await the stabilizer's events as strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using static MTBKernelCan29.Tests.CanBench;

namespace MTBKernelCan29.Tests
{
    public class FocusStabilizer2Tests
    {
        /// <summary>
        /// {0} is the stabilizer's Accessibility and {1} the piezo axis ID. The focus axis has
        /// PositionOffset 100 and Factor 0.5 and the piezo axis Factor 0.25. The changer's second
        /// objective has no order number.
        /// </summary>
        private const string Config =
            "<MTBConfiguration>" +
            "<Device Class='MTBCtrlCan29Device' ID='MTBStand' CanNodeAddress='0x19' CanProcID='0x11'>" +
            "<Component Class='MTBCtrlCan29Axis' ID='MTBFocus' PositionOffset='100'><Scale Unit='um' Factor='0.5' /></Component>" +
            "<Component Class='MTBCtrlCan29Axis' ID='{1}'><Scale Unit='um' Factor='0.25' /></Component>" +
            "<Component Class='MTBCtrlCan29Changer' ID='MTBObjectiveChanger'><Objective OrderNumber='4207' /><Objective /></Component>" +
            "<Component Class='MTBCtrlCan29FocusStabilizer2' ID='MTBFocusStabilizer2' CanID='3' SyncTimeout='3000' Accessibility='{0}' />" +
            "</Device>" +
            "</MTBConfiguration>";

        private static CanBench Start(Func<Frame, object> answer, bool monitoring = false, string accessibility = "Full", string piezo = "MTBPiezoFocusCan")
        {
            return new CanBench(string.Format(Config, accessibility, piezo), f =>
            {
                // Frames other than 0x15/179/5 go to the test's answer; DBNull.Value means no
                // reply at all, while null lets Reads supply the default.
                if (!f.Is(0x15, 179, 5))
                {
                    object reply = answer(f);
                    return reply == DBNull.Value ? null : reply ?? Reads(f);
                }

                // The state frame ends in 0x10 when monitoring and in 0x01 otherwise; a completion
                // with 0 follows.
                f.Bench.Post(0x19, 0x05, 179, 5, 0x11, 3, monitoring ? 0x10 : 0x01);
                f.Bench.Post(0x19, 0x09, 179, 5, 0x11, 3, 0);
                return null;
            });
        }

        private static object Reads(Frame f)
        {
            // Default answers exist only for reads (class 0x18) of command 179; writes get no
            // default reply.
            if (f.Class != 0x18 || f.Nr != 179)
                return null;
            switch (f.Sub)
            {
                case 16: return B(3, 0, 0, 0, 0);
                case 1: case 12: return B(3, 1, f.Sub == 1 ? 2 : 1);
                // Sub 4 answers 0x03E8 = 1000, the period GetPeriod returns. Sub 2 answers 0x20 =
                // 32, used for offset and stabilizer data. Sub 20 gives signal quality 77 and sub
                // 21 suitability 2.
                case 4: return B(3, 0, 0, 0x03, 0xE8);
                case 2: return B(3, 0, 0, 0, 0x20);
                case 20: return B(3, 77);
                case 21: return B(3, 2);
            }

            // Any other read answers 1 after the CanID, which is what GetOperationMode and the
            // usage getters report.
            return B(3, 1);
        }

        /// <summary>
        /// Posts a completion (0x09) for a class 0x19 write to command 179 whose sub-command, with
        /// 0x80 masked off, equals sub. The completion keeps the frame's own sub, so locked
        /// variants complete too. The method always returns null, so Start falls back to Reads,
        /// which leaves writes unanswered.
        /// </summary>
        private static object Completes(Frame f, int sub, params int[] data)
        {
            if (f.Class == 0x19 && f.Nr == 179 && (f.Sub & 0x7F) == sub)
                f.Bench.Post(0x19, 0x09, 179, f.Sub, 0x11, data);

            return null;
        }

        private static MTBCtrlCan29FocusStabilizer2 Stabilizer(CanBench bench)
        {
            return bench.Get<MTBCtrlCan29FocusStabilizer2>("MTBFocusStabilizer2");
        }

        private static List<string> Events(MTBCtrlCan29FocusStabilizer2 s)
        {
            List<string> events = new List<string>();
            Action<string> add = e => { lock (events) events.Add(e); };
            s.MTBPeriodicallyOnOffChangedEvent += (onOff, reason) => add("onOff " + (int)onOff + " " + (int)reason);
            s.MTBPeriodChangedEvent += period => add("period " + period);
            s.MTBOperationModeChangedEvent += mode => add("mode " + (int)mode);
            s.MTBDataChangedEvent += data => add("data " + BitConverter.ToString(data));
            // The cycle event is logged as result, quality, the focus and piezo positions in um,
            // and the error code.
            s.MTBStabilizingCycleFinishedEvent += (result, quality, focus, piezo, code) =>
                add("cycle " + (int)result + " " + quality + " " + "um=" + focus["um"] + " um=" + piezo["um"] + " " + (int)code);
            s.MTBLocateModeOnOffChangedEvent += (onOff, reason) => add("locate " + (int)onOff + " " + (int)reason);
            s.MTBVariableTubelensUsageChangedEvent += onOff => add("tubelens " + (int)onOff);
            s.MTBReferenceModeUsageChangedEvent += onOff => add("reference " + (int)onOff);
            s.MTBPiezoFocusUsageChangedEvent += onOff => add("piezo " + (int)onOff);
            s.MTBErrorEvent += (code, text) => add("error " + (int)code);
            return events;
        }

        private static void Fails(MTBExceptionCode code, Action call)
        {
            Assert.Equal(code, Assert.Throws<MTBException>(call).ErrorCode);
        }

        private static void Raised(List<string> events, params string[] expected)
        {
            foreach (string e in expected)
                Assert.True(WaitFor(() => { lock (events) return events.Contains(e); }), e);
        }

        [Fact]
        public void InitMonitorsWhenTheNodeDoesAndFindsThePiezoFocus()
        {
            // The monitoring state makes the driver monitor and send 0x1B/179/5 with 0x10. After
            // ClearSent, period and operation mode are returned without any frame.
            CanBench bench = Start(f => null, true);
            MTBCtrlCan29FocusStabilizer2 s = Stabilizer(bench);

            Assert.True(bench.Root.IsInitializedFromHardware("MTBFocusStabilizer2"));
            Assert.True(s.IsMonitoring);
            Assert.Equal(B(3, 0x10), Assert.Single(bench.SentTo(0x1B, 179, 5)).Bytes);
            bench.ClearSent();
            Assert.Equal(1000u, s.GetPeriod());
            Assert.Equal((MTBFocusStabilizer2OperationMode)1, s.GetOperationMode());
            Assert.Empty(bench.Sent);
            Assert.True(s.FinishInitialization());
            // FinishInitialization succeeds with the piezo axis MTBPiezoFocusCan and fails when
            // the piezo is MTBOtherFocus.
            Assert.False(Stabilizer(Start(f => null, piezo: "MTBOtherFocus")).FinishInitialization());
        }

        [Fact]
        public void InitReadsTheStatusAndFailsWithoutAnswer()
        {
            // Without monitoring, initialization reads the status (sub 16) once. With every frame
            // unanswered it fails and sets ConfigurationHasChanged.
            CanBench bench = Start(f => null);

            Assert.False(Stabilizer(bench).IsMonitoring);
            Assert.Single(bench.SentTo(0x18, 179, 16));

            bench = Start(f => DBNull.Value);
            Assert.False(bench.Root.IsInitializedFromHardware("MTBFocusStabilizer2"));
            Assert.True(Stabilizer(bench).ConfigurationHasChanged);
        }

        [Fact]
        public void FindFocusReturnsOnTheCompletionWithTheScaledPositionsOrAborts()
        {
            bool completed = false;
            // The FindFocus write is answered 50 ms later from a task, so the synchronous call,
            // which returns true, must have waited for it and finds completed set.
            CanBench bench = Start(f =>
            {
                if (f.Is(0x19, 179, 9))
                    Task.Run(() =>
                    {
                        Thread.Sleep(50);
                        completed = true;
                        // The expected event matches these bytes: 0x012C = 300 steps gives (300 -
                        // 100) * 0.5 = 100 um, 20 * 0.25 = 5 um on the piezo, and quality 77.
                        f.Bench.Post(0x19, 0x09, 179, 9, 0x11, 3, 0, 0, 1, 0x2C, 0, 0, 0, 20, 77, 0, 0);
                    });
                return null;
            });
            MTBCtrlCan29FocusStabilizer2 s = Stabilizer(bench);
            List<string> events = Events(s);

            Assert.True(s.FindFocus(MTBCmdSetModes.Synchronous));
            Assert.True(completed);
            Assert.Equal(B(3, 1), Assert.Single(bench.SentTo(0x19, 179, 9)).Bytes);
            Raised(events, "cycle 0 77 um=100 um=5 0");

            // Answer is swapped mid-test. This completion gives quality 5 and zero steps, so the
            // focus is (0 - 100) * 0.5 = -50 um. The call fails, and error and cycle events carry
            // MTBNegativeStabFocusLocked.
            bench.Answer = f => Completes(f, 9, 3, 0, 0, 0, 0, 0, 0, 0, 0, 5, 0, 0x61);
            Assert.False(s.FindFocus("df2Any", MTBCmdSetModes.Synchronous, -1));
            int code = (int)MTBExceptionCode.MTBNegativeStabFocusLocked;
            Raised(events, "error " + code, "cycle 1 5 um=-50 um=0 " + code);
        }

        [Fact]
        public void StabilizingDataIsInitializedOffsetAndRead()
        {
            int error = 0;
            bool withData = true;
            // Sub 2 completions carry CanID, two data bytes, 0 and the error value; with withData
            // false they carry only CanID and two zeros.
            CanBench bench = Start(f => Completes(f, 2, withData ? new[] { 3, 0xAA, 0xBB, 0, error } : new[] { 3, 0, 0 }));
            MTBCtrlCan29FocusStabilizer2 s = Stabilizer(bench);
            byte[] data;

            // Returns data AA BB. The init variants send just B(3), the data variant appends the
            // data, and the offset variant appends 5.0 um / 0.5 = 10 steps as four big-endian
            // bytes.
            Assert.True(s.InitOnCurrentFocusPosition(out data));
            Assert.Equal(B(0xAA, 0xBB), data);
            Assert.True(s.InitOnCurrentFocusPosition(MTBCmdSetModes.Synchronous));
            Assert.True(s.InitWithStabilizingData(MTBCmdSetModes.Synchronous, B(1, 2)));
            Assert.True(s.SetFocusPositionOffset(MTBCmdSetModes.Synchronous, B(1, 2), 5.0, "um"));
            Assert.Equal(new[] { B(3), B(3), B(3, 1, 2), B(3, 1, 2, 0, 0, 0, 10) }, bench.SentTo(0x19, 179, 2).Select(f => f.Bytes));
            // Stabilizer data comes from the default sub 2 read (0x20).
            Assert.Equal(B(0, 0, 0, 0x20), s.GetStabilizerData());

            // A nonzero error in the completion makes the call fail with empty data; 256 bytes are
            // rejected before sending, since the count stays at 5.
            error = 0x60;
            Assert.False(s.SetFocusPositionOffset(B(1), 1.0, "um", out data));
            Assert.Empty(data);
            Assert.False(s.InitWithStabilizingData(MTBCmdSetModes.Synchronous, new byte[256]));
            Assert.Equal(5, bench.SentTo(0x19, 179, 2).Length);

            // A completion without data bytes gives an empty array even on success.
            withData = false;
            Assert.True(s.InitOnCurrentFocusPosition(out data));
            Assert.Empty(data);
        }

        [Fact]
        public void PeriodicStabilizingPeriodStopSignalQualityOperationModeAndOffset()
        {
            // Completes always returns null, so ?? runs both calls and writes to sub 3 and sub 8
            // both get completed.
            CanBench bench = Start(f => Completes(f, 3, 3, 0, 0) ?? Completes(f, 8, 3, 0, 0));
            MTBCtrlCan29FocusStabilizer2 s = Stabilizer(bench);
            List<string> events = Events(s);
            MTBFocusStabilizer2ResultType reason;

            // 500 = 0x000001F4 follows the on flag; SetPeriod(2000) sends 0x000007D0 on sub 4.
            Assert.True(s.StabilizePeriodically(MTBOnOff.On, 500));
            Assert.Equal(B(3, 1, 0, 0, 1, 0xF4), Assert.Single(bench.SentTo(0x1B, 179, 1)).Bytes);
            Assert.True(s.SetPeriod(2000));
            Assert.Equal(B(3, 0, 0, 7, 0xD0), Assert.Single(bench.SentTo(0x1B, 179, 4)).Bytes);
            // These getters report the node's defaults rather than the written values: reason
            // CmdPeriodically, and period 1000, not 2000.
            Assert.Equal(MTBOnOff.On, s.GetStabilizePeriodicallyOnOff(out reason));
            Assert.Equal(MTBFocusStabilizer2ResultType.CmdPeriodically, reason);
            Assert.Equal(1000u, s.GetPeriod());
            Assert.True(s.StabilizeNow(MTBCmdSetModes.Synchronous, -1));
            // Stop writes B(3) on sub 8.
            Assert.True(s.Stop(MTBCmdSetModes.Synchronous));
            Assert.Equal(B(3), Assert.Single(bench.SentTo(0x19, 179, 8)).Bytes);
            Assert.Equal(77, s.SignalQuality);
            Assert.Equal((MTBFocusStabilizer2OperationMode)1, s.GetOperationMode());
            // Continuous is written as 0 on sub 13; the offset reads 0x20 = 32.
            Assert.True(s.SetOperationMode(MTBFocusStabilizer2OperationMode.Continuous));
            Assert.Equal(B(3, 0), Assert.Single(bench.SentTo(0x1B, 179, 13)).Bytes);
            Assert.Equal(32, s.GetFocusPositionOffset());
            Raised(events, "onOff 1 2", "period 1000", "mode 1");
        }

        [Fact]
        public void LocateModeTubelensReferenceModeAndPiezoFocusUsage()
        {
            CanBench bench = Start(f => null);
            MTBCtrlCan29FocusStabilizer2 s = Stabilizer(bench);
            List<string> events = Events(s);
            MTBFocusStabilizer2ResultType reason;

            Assert.True(s.StabilizeInLocateMode(MTBOnOff.On));
            Assert.True(s.SetVariableTubelensUsage(MTBOnOff.On));
            Assert.True(s.SetReferenceModeUsage("df2Any", MTBOnOff.Off));
            Assert.True(s.SetPiezoFocusUsage(MTBOnOff.On));
            // Each setter writes its sub with the on/off flag in byte 1: 0x0C locate, 0x0E
            // tubelens, 0x0F reference, 0x12 piezo.
            Assert.Equal(new[] { "0C 1", "0E 1", "0F 0", "12 1" }, bench.Sent.Where(f => f.Class == 0x19).Select(f => f.Sub.ToString("X2") + " " + f.Bytes[1]));
            // The getters return the node's defaults (1, and reason Aborted for locate mode), so
            // reference mode reads On even though Off was written.
            Assert.Equal(MTBOnOff.On, s.GetStabilizeInLocateModeOnOff(out reason));
            Assert.Equal(MTBFocusStabilizer2ResultType.Aborted, reason);
            Assert.Equal(MTBOnOff.On, s.GetVariableTubelensUsage());
            Assert.Equal(MTBOnOff.On, s.GetReferenceModeUsage());
            Assert.Equal(MTBOnOff.On, s.GetPiezoFocusUsage());
            Raised(events, "locate 1 1", "tubelens 1", "reference 1", "piezo 1");

            // A completion on sub 18 and node frames on subs 12, 14 and 15 switch the four usages
            // off; the completion also raises MTBNegativeCmdStop.
            bench.Post(0x19, 0x09, 179, 18, 0x11, 3, 0, 0, 0x11);
            bench.Post(0x19, 0x07, 179, 12, 0, 3, 0, 0);
            bench.Post(0x19, 0x07, 179, 14, 0, 3, 0);
            bench.Post(0x19, 0x07, 179, 15, 0, 3, 0);
            Raised(events, "piezo 0", "locate 0 0", "tubelens 0", "reference 0", "error " + (int)MTBExceptionCode.MTBNegativeCmdStop);
        }

        [Fact]
        public void ObjectiveSuitabilityForAnOrderNumberOrTheCurrentObjective()
        {
            CanBench bench = Start(f => null);
            MTBCtrlCan29FocusStabilizer2 s = Stabilizer(bench);
            MTBCtrlChanger changer = bench.Get<MTBCtrlChanger>("MTBObjectiveChanger");

            // Null with no changer position is NotSuitable without a query. An order number goes
            // out on sub 21 as ASCII plus a terminating 0, and Reads answers 2.
            Assert.Equal(MTBFocusStabilizer2ObjectiveSuitability.NotSuitable, s.ObjectiveSuitability(null));
            Assert.Equal((MTBFocusStabilizer2ObjectiveSuitability)2, s.ObjectiveSuitability("1234"));
            changer.UpdatePosition(1);
            // An empty string falls back to the current objective, 4207 at position 1. The
            // objective at position 2 has no order number and is NotSuitable without a query, so
            // only two queries go out.
            Assert.Equal((MTBFocusStabilizer2ObjectiveSuitability)2, s.ObjectiveSuitability(""));
            changer.UpdatePosition(2);
            Assert.Equal(MTBFocusStabilizer2ObjectiveSuitability.NotSuitable, s.ObjectiveSuitability(null));
            Assert.Equal(new[] { B(3, '1', '2', '3', '4', 0), B(3, '4', '2', '0', '7', 0) }, bench.SentTo(0x18, 179, 21).Select(f => f.Bytes));
        }

        [Fact]
        public void MonitoringEventsUpdateTheState()
        {
            CanBench bench = Start(f => null, true);
            MTBCtrlCan29FocusStabilizer2 s = Stabilizer(bench);
            List<string> events = Events(s);

            // These node frames change state without any read: on/off, data 09-08, a cycle with
            // quality 60, period 5, mode 0 and two error statuses.
            bench.Post(0x19, 0x07, 179, 1, 0, 3, 0, 1);
            bench.Post(0x19, 0x07, 179, 2, 0, 3, 9, 8);
            bench.Post(0x19, 0x07, 179, 3, 0, 3, 0, 60, 0, 0, 0, 102, 0, 0, 0, 8, 0, 0);
            bench.Post(0x19, 0x07, 179, 4, 0, 3, 0, 0, 0, 5);
            bench.Post(0x19, 0x07, 179, 13, 0, 0, 0);
            // This period frame names CanID 4, not 3, so it is ignored and the period stays 5.
            bench.Post(0x19, 0x07, 179, 4, 0, 4, 0, 0, 0, 6);
            bench.Post(0x19, 0x07, 179, 16, 0, 3, 0, 0, 1, 0x63);
            bench.Post(0x19, 0x07, 179, 16, 0, 3, 0, 0, 0, 0x50);
            Raised(events, "onOff 0 1", "data 09-08", "cycle 0 60 um=1 um=2 0", "period 5", "mode 0",
                   "error " + (int)MTBExceptionCode.MTBNegativeStabFocusOnLimit, "error " + (int)MTBExceptionCode.MTBNegativeStab);
            bench.ClearSent();
            Assert.Equal(5u, s.GetPeriod());
            Assert.Equal(60, s.SignalQuality);
            Assert.Empty(bench.Sent);

            // Sub 17 from the node reports the lock: 1 locks it for MainCtrl, 0 releases it.
            bench.Post(0x19, 0x07, 179, 17, 0, 3, 1);
            Assert.Equal("MainCtrl", s.LockerClientID);
            bench.Post(0x19, 0x07, 179, 17, 0, 3, 0);
            Assert.False(s.IsLocked);

            // StopMonitoring sends 0x10 on sub 6.
            Assert.True(s.StopMonitoring("MainCtrl"));
            Assert.Equal(B(3, 0x10), Assert.Single(bench.SentTo(0x1B, 179, 6)).Bytes);
        }

        [Fact]
        public void LockingAndAccessRules()
        {
            // Lock writes on sub 17 are acknowledged; everything else gets the defaults.
            CanBench bench = Start(f => f.Is(0x19, 179, 17) ? B(3) : null);
            MTBCtrlCan29FocusStabilizer2 s = Stabilizer(bench);
            // Only registered client IDs can lock; df2X is never registered and is refused with
            // ClientNotAvailable.
            MTBClientMgr.Register("df2A");
            MTBClientMgr.Register("df2B");

            Assert.True(s.Lock("df2A"));
            // While df2A holds the lock, calls without an ID throw Locked and calls with another
            // ID throw WrongLockingID.
            Assert.Equal(B(3, 1), Assert.Single(bench.SentTo(0x19, 179, 17)).Bytes);
            Fails(MTBExceptionCode.Locked, () => s.SetPeriod(1));
            Fails(MTBExceptionCode.WrongLockingID, () => s.SetOperationMode("df2B", MTBFocusStabilizer2OperationMode.Continuous));

            // Commands sent while locked go out with 0x80 set in the sub: 0x88 stop, 0x89 find
            // focus, 0x8C locate, including the locate call made without an ID.
            Assert.True(s.Stop("df2A", MTBCmdSetModes.NoWait));
            Assert.True(s.FindFocus("df2A", MTBCmdSetModes.NoWait));
            Assert.True(s.StabilizeInLocateMode(MTBOnOff.Off));
            Assert.Equal(new[] { "19 88", "19 89", "19 8C" }, bench.Sent.Where(f => f.Sub > 128).Select(f => f.Class.ToString("X2") + " " + f.Sub.ToString("X2")));
            Assert.True(s.Unlock("df2A"));
            Assert.Equal(B(3, 0), bench.SentTo(0x19, 179, 17)[1].Bytes);
            Fails(MTBExceptionCode.ClientNotAvailable, () => s.Lock("df2X"));
            // A lock reported by the node can't be released by df2B; the node's 0 releases it.
            bench.Post(0x19, 0x07, 179, 17, 0, 3, 1);
            Assert.True(s.IsLocked);
            Assert.False(s.Unlock("df2B"));
            bench.Post(0x19, 0x07, 179, 17, 0, 3, 0);
            Assert.False(s.IsLocked);

            // With Accessibility Monitorable, even reading the period throws NotControllable.
            s = Stabilizer(Start(f => null, false, "Monitorable"));
            Fails(MTBExceptionCode.NotControllable, () => s.GetPeriod());
            Fails(MTBExceptionCode.NotControllable, () => s.FindFocus(MTBCmdSetModes.NoWait));
        }
    }
}
