/*
 * Checks the behaviour every CAN29 component shares: client locking with its change events,
 * monitoring kept per client, and frames to its own node with error reporting. Each test starts
 * its own bench on a one-component configuration with a 50 ms SyncTimeout.
 */
using System.Threading;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace MTBKernelCan29.Tests
{
    public class ComponentTests
    {
        private const string Config =
            "<MTBConfiguration>" +
            "<Device Class='MTBCtrlCan29Device' ID='MTBStand' CanNodeAddress='0x19' CanProcID='0x11'>" +
            "<Component Class='MTBCtrlCan29Component' ID='MTBPart' CanID='3' SyncTimeout='50' />" +
            "</Device>" +
            "</MTBConfiguration>";

        [Fact]
        public void LockingFollowsTheClients()
        {
            // Only registered clients can lock. A second Lock by the holder returns false, another
            // client gets AlreadyLocked, and only the holder can unlock. The counted change
            // events, one for the lock and one for the unlock, may arrive later, hence WaitFor.
            CanBench bench = new CanBench(Config);
            MTBCtrlComponent part = bench.Get<MTBCtrlComponent>("MTBPart");
            int lockEvents = 0;
            part.MTBLockingChangedEvent += locked => Interlocked.Increment(ref lockEvents);
            MTBClientMgr.Register("lockA");
            MTBClientMgr.Register("lockB");

            Assert.Equal(MTBExceptionCode.ClientNotAvailable, Assert.Throws<MTBException>(() => part.Lock("unknown")).ErrorCode);
            Assert.True(part.Lock("lockA"));
            Assert.False(part.Lock("lockA"));
            Assert.Equal(MTBExceptionCode.AlreadyLocked, Assert.Throws<MTBException>(() => part.Lock("lockB")).ErrorCode);
            Assert.True(part.IsLockedForOtherClient("lockB"));
            Assert.False(part.Unlock("lockB"));
            Assert.True(part.Unlock("lockA"));
            Assert.False(part.IsLocked);
            Assert.True(CanBench.WaitFor(() => lockEvents == 2));
        }

        [Fact]
        public void MonitoringIsKeptPerClient()
        {
            // MainCtrl is accepted without registration, and monitoring stays on until the last
            // client stops.
            MTBCtrlComponent part = new CanBench(Config).Get<MTBCtrlComponent>("MTBPart");
            MTBClientMgr.Register("monitorA");

            Assert.False(part.StartMonitoring("unknown"));
            Assert.True(part.StartMonitoring("monitorA"));
            Assert.True(part.StartMonitoring("MainCtrl"));
            Assert.True(part.StopMonitoring("monitorA"));
            Assert.True(part.IsMonitoring);
            Assert.True(part.StopMonitoring("MainCtrl"));
            Assert.False(part.IsMonitoring);
        }

        [Fact]
        public void ComponentSendsToItsNodeAndReportsErrors()
        {
            // Only class 0x18 frames are answered, so the class 0x19 read returns false.
            // SendMessage's 0x33 replaces the device's CanProcID as PID, and the frame goes from
            // the PC at 0x10 to node 0x19.
            CanBench bench = new CanBench(Config, f => f.Class == 0x18 ? CanBench.B(3, 9) : null);
            MTBCtrlComponent part = bench.Get<MTBCtrlComponent>("MTBPart");
            string error = null;
            part.MTBErrorEvent += (code, text) => error = code + ": " + text;

            object answer;
            Assert.True(part.SendReadMessage(0x18, 0x5F, 0x01, CanBench.B(3), out answer));
            Assert.Equal(new byte[] { 3, 9 }, answer);
            Assert.False(part.SendReadMessage(0x19, 0x5F, 0x01, CanBench.B(3), out answer));
            Assert.True(part.SendMessage(0x1B, 0x5F, 0x02, 0x33, CanBench.B(3)));
            Frame sent = bench.Sent[bench.Sent.Length - 1];
            Assert.Equal("10->19 1B/5F/02 [03]", sent.ToString());
            Assert.Equal(0x33, sent.PID);

            // The test waits because the error event may arrive later on the thread pool.
            part.OnMTBError(MTBExceptionCode.CPL_CAN_COMMAND_FAILED, "failed");
            Assert.True(CanBench.WaitFor(() => error == "CPL_CAN_COMMAND_FAILED: failed"));
        }
    }
}
