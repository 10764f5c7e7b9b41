/*
 * Drives an MTBCtrlCan29FluoArcLamp on node 0x1A through CanBench, with the nested Lamp class
 * acting as the node. Lamp answers reads from its Values and Status, stores writes, and can play
 * back the status frames of a move through Settle. Start builds the bench and, unless the lamp is
 * warming up, waits for the five initial value reads before clearing the sent log, so each test
 * sees only its own frames. Events records the lamp's events as strings under a lock, and Raised
 * waits for each expected string regardless of order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using static MTBKernelCan29.Tests.CanBench;

namespace MTBKernelCan29.Tests
{
    public class FluorescenceLampTests
    {
        private const string Id = "MTBFluoLamp";
        private const string Config =
            "<MTBConfiguration>" +
            "<Device Class='MTBCtrlCan29Device' ID='MTBFluo' CanNodeAddress='0x1A' CanProcID='0x11'>" +
            "<Component Class='MTBCtrlCan29FluoArcLamp' ID='MTBFluoLamp' CanID='0' MaxPositionADValue='1000' SyncTimeout='3000' />" +
            "</Device>" +
            "</MTBConfiguration>";

        /// <summary>The lamp's node: values by index (0 position, 1 and 2 level positions, 3 level).</summary>
        private sealed class Lamp
        {
            /// <summary>
            /// By index: position 200, level 1 at 200, level 2 at 400, current level 1;
            /// level-position writes use the level as the index.
            /// </summary>
            public int[] Values = { 200, 200, 400, 1 };
            /// <summary>
            /// Status word for status reads. 0x4000 puts the driver into warming up, 0x0800 ends a
            /// move in Settle and ends warm-up, and Settle posts 0x0400 in between.
            /// </summary>
            public int Status = 0x0800;
            /// <summary>
            /// Whether the event adapter at 0x19 answers the probe.
            /// </summary>
            public bool Adapter = true;
            /// <summary>
            /// Invoked after each write has been stored, from the bench's answering path; tests use
            /// it to start Settle.
            /// </summary>
            public Action<Frame> OnWrite;
            /// <summary>
            /// Set by Settle just before the final status frame, so a synchronous call that returns
            /// only after that frame finds it true.
            /// </summary>
            public bool Settled;

            public object Answer(Frame f)
            {
                // The adapter probe goes to 0x19, not to the lamp node; returning null leaves it
                // unanswered.
                if (f.Dest == 0x19 && f.Is(0x18, 0xA0, 0x30))
                    return Adapter ? B(0) : null;
                // Everything else must be command 0x51 addressed to the lamp node.
                if (f.Dest != 0x1A || f.Nr != 0x51)
                    return null;
                if (f.Class == 0x18 && f.Sub == 0x01)
                    return B(0, Status >> 8, Status & 0xFF);
                // Lamp hours: 0x04D2 is 1234.
                if (f.Class == 0x18 && f.Sub == 0x41)
                    return B(0, 0x04, 0xD2);
                // Reads echo the index from Bytes[0] and return that value big-endian; for
                // example, index 2 gives 2, 0x01, 0x90 for 400.
                if (f.Class == 0x18 && f.Sub == 0x02)
                    return B(f.Bytes[0], Values[f.Bytes[0]] >> 8, Values[f.Bytes[0]] & 0xFF);
                if (f.Class == 0x19)
                {
                    // Writes store bytes 1 and 2 as a big-endian value at the index in byte 0 and
                    // get no reply, so later reads see the new value.
                    Values[f.Bytes[0]] = (f.Bytes[1] << 8) | f.Bytes[2];
                    if (OnWrite != null)
                        OnWrite(f);
                }
                return null;
            }

            /// <summary>
            /// Plays back a move from a background task after 50 ms: a busy status 0x0400, then an
            /// optional level-position frame with the given bytes, then the 0x0800 status that ends
            /// it. Because it runs on a task, a synchronous driver call can block while the frames
            /// arrive.
            /// </summary>
            public void Settle(CanBench bench, params int[] levelPosition)
            {
                Task.Run(() =>
                {
                    Thread.Sleep(50);
                    bench.Post(0x1A, 0x07, 0x51, 0x01, 0, 0, 0x04, 0x00);
                    if (levelPosition.Length > 0)
                        bench.Post(0x1A, 0x07, 0x51, 0x02, 0, levelPosition);
                    Settled = true;
                    bench.Post(0x1A, 0x07, 0x51, 0x01, 0, 0, 0x08, 0x00);
                });
            }
        }

        private static CanBench Start(Lamp lamp)
        {
            CanBench bench = new CanBench(Config, lamp.Answer);
            // A warming-up lamp skips the five initial reads, so waiting for them would fail.
            if ((lamp.Status & 0x4000) == 0)
                Assert.True(WaitFor(() => bench.SentTo(0x18, 0x51, 0x02).Length == 5));
            // Drops the initialization traffic so assertions see only the test's own frames.
            bench.ClearSent();
            return bench;
        }

        private static List<string> Events(MTBCtrlCan29FluorescenceLamp lamp)
        {
            List<string> events = new List<string>();
            // Events may arrive on other threads, so every access to the list, including the one
            // in Raised, takes its lock.
            Action<string> add = e => { lock (events) events.Add(e); };
            lamp.MTBPositionChangedEvent += position => add("position " + position);
            lamp.MTBPositionSettledEvent += position => add("settled " + position);
            lamp.MTBFluorescenceLampLevelChangedEvent += level => add("level " + level);
            lamp.MTBFluorescenceLampLevelPositionChangedEvent += (position, level) => add("level " + level + " at " + position);
            lamp.MTBFluorescenceLampWarmingUpChangedEvent += warmingUp => add("warming up " + warmingUp);
            return events;
        }

        private static void Raised(List<string> events, params string[] expected)
        {
            foreach (string e in expected)
                Assert.True(WaitFor(() => { lock (events) return events.Contains(e); }), e);
        }

        private static byte[][] Data(Frame[] frames)
        {
            return Array.ConvertAll(frames, f => f.Bytes);
        }

        [Fact]
        public void InitFromHardwareProbesTheEventAdapterAndReadsTheStatus()
        {
            // Initialization probes the adapter at 0x19 with B(0), then reads indices 0, 3, 1, 2
            // and 3 again; with Status 0x0800 the lamp is not warming up.
            CanBench bench = new CanBench(Config, new Lamp().Answer);
            Assert.True(bench.Root.IsInitializedFromHardware(Id));
            Frame probe = Assert.Single(bench.SentTo(0x18, 0xA0, 0x30));
            Assert.Equal(0x19, probe.Dest);
            Assert.Equal(B(0), probe.Bytes);
            Assert.True(WaitFor(() => bench.SentTo(0x18, 0x51, 0x02).Length == 5));
            Assert.Equal(new[] { B(0), B(3), B(1), B(2), B(3) }, Data(bench.SentTo(0x18, 0x51, 0x02)));
            Assert.False(bench.Get<MTBCtrlCan29FluorescenceLamp>(Id).GetWarmingUp());
        }

        [Fact]
        public void WithoutEventAdapterTheLampIsMonitoredFromThePCAndWithoutStatusInitFails()
        {
            // Without the adapter, StartMonitoring registers no masks, and the 0x1F frame carries
            // 0x10 where the adapter case carries 0x19.
            CanBench bench = Start(new Lamp { Adapter = false });
            Assert.True(bench.Get<MTBCtrlCan29FluorescenceLamp>(Id).StartMonitoring("MainCtrl"));
            Assert.Empty(bench.SentTo(0x19, 0xA0, 0x30));
            Assert.Equal(B(0, 18, 0, 100, 0x10, 0x11), Assert.Single(bench.SentTo(0x1B, 0x51, 0x1F)).Bytes);

            // With no answers at all, initialization fails and the component flags its
            // configuration as changed.
            bench = new CanBench(Config, f => null);
            Assert.False(bench.Root.IsInitializedFromHardware(Id));
            Assert.True(bench.Get<MTBCtrlCan29FluorescenceLamp>(Id).ConfigurationHasChanged);
        }

        [Fact]
        public void SynchronousSetPositionReturnsWhenTheLampIsSettled()
        {
            Lamp node = new Lamp();
            CanBench bench = Start(node);
            // Each write starts Settle with a level-position frame for level 1 at 0x01F4 = 500.
            node.OnWrite = f => node.Settle(bench, 1, 0x01, 0xF4);
            MTBCtrlCan29FluorescenceLamp lamp = bench.Get<MTBCtrlCan29FluorescenceLamp>(Id);
            List<string> events = Events(lamp);

            // The call returns only after the final status, so Settled is already true; the single
            // write is index 0 with 500.
            Assert.True(lamp.SetPosition(500, MTBCmdSetModes.Synchronous, -1));
            Assert.True(node.Settled);
            Assert.Equal(B(0, 0x01, 0xF4), Assert.Single(bench.SentTo(0x19, 0x51, 0x02)).Bytes);
            Raised(events, "settled 500", "position 500", "level 1 at 500");
        }

        [Fact]
        public void SetPositionRefusesOutOfRangeOrSamePositionAndSendsTheLockedVariant()
        {
            CanBench bench = Start(new Lamp());
            MTBCtrlCan29FluorescenceLamp lamp = bench.Get<MTBCtrlCan29FluorescenceLamp>(Id);

            // 1001 exceeds MaxPositionADValue 1000, -1 is below zero and 200 equals the current
            // position, so all three are refused without a write.
            Assert.False(lamp.SetPosition(1001, MTBCmdSetModes.NoWait, -1));
            Assert.False(lamp.SetPosition(-1, MTBCmdSetModes.NoWait, -1));
            Assert.False(lamp.SetPosition(200, MTBCmdSetModes.NoWait, -1));
            Assert.Empty(bench.SentTo(0x19, 0x51, 0x02));

            // Lock and Unlock send 1 and 0 on 0x61. While locked, a call without an ID throws
            // Locked, and the MainCtrl call goes out on sub-command 0x12 (600 = 0x0258). A call
            // with another ID throws WrongLockingID.
            Assert.True(lamp.Lock("MainCtrl"));
            Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => lamp.SetPosition(600, MTBCmdSetModes.NoWait, -1)).ErrorCode);
            Assert.True(lamp.SetPosition("MainCtrl", 600, MTBCmdSetModes.NoWait, -1));
            Assert.Equal(B(0, 0x02, 0x58), Assert.Single(bench.SentTo(0x19, 0x51, 0x12)).Bytes);
            Assert.Equal(MTBExceptionCode.WrongLockingID, Assert.Throws<MTBException>(() => lamp.SetPosition("flOther", 700, MTBCmdSetModes.NoWait, -1)).ErrorCode);
            Assert.True(lamp.Unlock("MainCtrl"));
            Assert.Equal(new[] { B(0, 1), B(0, 0) }, Data(bench.SentTo(0x1B, 0x51, 0x61)));
        }

        [Fact]
        public void SwitchingTheLevelWaitsOnlyWhenTheLevelPositionsDiffer()
        {
            Lamp node = new Lamp();
            CanBench bench = Start(node);
            // Settle without level-position bytes posts only status frames, so the position stays
            // 200.
            node.OnWrite = f => node.Settle(bench);
            MTBCtrlCan29FluorescenceLamp lamp = bench.Get<MTBCtrlCan29FluorescenceLamp>(Id);
            List<string> events = Events(lamp);

            // The level is written at index 3; the call returns after the settle frames, and the
            // settled event reports the unchanged 200.
            Assert.True(lamp.SetLevel(2, MTBCmdSetModes.Synchronous, -1));
            Assert.Equal(B(3, 0, 2), Assert.Single(bench.SentTo(0x19, 0x51, 0x02)).Bytes);
            Raised(events, "level 2", "settled 200");

            // With OnWrite removed no settle frames come, so the true result within the 100 ms
            // timeout shows this switch did not wait for settling.
            node.OnWrite = null;
            node.Values[1] = 400;
            Assert.True(lamp.SetLevel(1, MTBCmdSetModes.Synchronous, 100));
            Raised(events, "level 1");
            // Selecting the same level again and selecting level 3 are both refused; only the two
            // earlier writes were sent.
            Assert.False(lamp.SetLevel(1, MTBCmdSetModes.NoWait, -1));
            Assert.False(lamp.SetLevel(3, MTBCmdSetModes.NoWait, -1));
            Assert.Equal(2, bench.SentTo(0x19, 0x51, 0x02).Length);
        }

        [Fact]
        public void LevelPositionsAreSetAndRead()
        {
            Lamp node = new Lamp();
            CanBench bench = Start(node);
            MTBCtrlCan29FluorescenceLamp lamp = bench.Get<MTBCtrlCan29FluorescenceLamp>(Id);
            List<string> events = Events(lamp);

            // Level 2 is not the current level, so setting its position completes within 100 ms
            // without settle frames. Level 1 is current, so its change waits for Settle, which
            // posts level 1 at 0x00FA = 250.
            Assert.True(lamp.SetLevelPosition(300, 2, MTBCmdSetModes.Synchronous, 100));
            Raised(events, "level 2 at 300");
            node.OnWrite = f => node.Settle(bench, 1, 0x00, 0xFA);
            Assert.True(lamp.SetLevelPosition(250, 1, MTBCmdSetModes.Synchronous, -1));
            Raised(events, "level 1 at 250", "settled 250");
            // Writes carry the level as the index: 300 = 0x012C for level 2, 250 = 0x00FA for
            // level 1.
            Assert.Equal(new[] { B(2, 0x01, 0x2C), B(1, 0x00, 0xFA) }, Data(bench.SentTo(0x19, 0x51, 0x02)));

            // An unchanged level position and level 3 are refused; GetLevelPosition(0) returns -1.
            Assert.False(lamp.SetLevelPosition(250, 1, MTBCmdSetModes.NoWait, -1));
            Assert.False(lamp.SetLevelPosition(250, 3, MTBCmdSetModes.NoWait, -1));
            Assert.Equal(1, lamp.GetLevel());
            Assert.Equal(250, lamp.GetLevelPosition(1));
            Assert.Equal(300, lamp.GetLevelPosition(2));
            Assert.Equal(-1, lamp.GetLevelPosition(0));
        }

        [Fact]
        public void WarmingUpRefusesCommandsAndItsEndReadsTheLampAgain()
        {
            // Status 0x4000 makes the lamp warming up from initialization on.
            Lamp node = new Lamp { Status = 0x4000 };
            CanBench bench = Start(node);
            MTBCtrlCan29FluorescenceLamp lamp = bench.Get<MTBCtrlCan29FluorescenceLamp>(Id);
            List<string> events = Events(lamp);

            Assert.True(lamp.GetWarmingUp());
            // All three commands are refused while warming up and send no write; lamp hours are
            // still read with B(0) and return 1234.
            Assert.False(lamp.SetPosition(500, MTBCmdSetModes.NoWait, -1));
            Assert.False(lamp.SetLevel(2, MTBCmdSetModes.NoWait, -1));
            Assert.False(lamp.SetLevelPosition(300, 2, MTBCmdSetModes.NoWait, -1));
            Assert.Empty(bench.SentTo(0x19, 0x51, 0x02));
            Assert.Equal(1234, lamp.GetLampHours());
            Assert.Equal(B(0), Assert.Single(bench.SentTo(0x18, 0x51, 0x41)).Bytes);

            bench.ClearSent();
            // The node reports idle before the frame is posted, so the re-reads that follow see
            // 0x0800.
            node.Status = 0x0800;
            // This status ends warm-up: the event fires and the five initial reads are repeated.
            bench.Post(0x1A, 0x07, 0x51, 0x01, 0, 0, 0x08, 0x00);
            Raised(events, "warming up False");
            Assert.True(WaitFor(() => bench.SentTo(0x18, 0x51, 0x02).Length == 5));
            Assert.Equal(new[] { B(0), B(3), B(1), B(2), B(3) }, Data(bench.SentTo(0x18, 0x51, 0x02)));
        }

        [Fact]
        public void MonitoringRegistersAtTheEventAdapterAndFollowsTheNodeEvents()
        {
            CanBench bench = Start(new Lamp());
            MTBCtrlCan29FluorescenceLamp lamp = bench.Get<MTBCtrlCan29FluorescenceLamp>(Id);
            List<string> events = Events(lamp);

            // Registers three masks for node 0x1A (bytes 0 to 2) at the adapter, then sends 0x1F
            // with 18 in the second byte; StopMonitoring later sends 0 there.
            Assert.True(lamp.StartMonitoring("MainCtrl"));
            Frame[] masks = bench.SentTo(0x19, 0xA0, 0x30);
            Assert.All(masks, f => Assert.Equal(0x19, f.Dest));
            Assert.Equal(new[] { B(0, 0x1A, 0), B(0, 0x1A, 1), B(0, 0x1A, 2) }, Data(masks));
            Assert.Equal(B(0, 18, 0, 100, 0x19, 0x11), Assert.Single(bench.SentTo(0x1B, 0x51, 0x1F)).Bytes);

            bench.ClearSent();
            // A posted level-position frame for level 2 at 0x012C = 300 updates both the level
            // position and the position; the getters answer without sending anything.
            bench.Post(0x1A, 0x07, 0x51, 0x02, 0, 2, 0x01, 0x2C);
            Raised(events, "level 2 at 300", "position 300");
            Assert.Equal(300, lamp.GetLevelPosition(2));
            Assert.Equal(300, lamp.GetPosition());
            Assert.Empty(bench.Sent);
            // A busy status followed by an idle status raises the settled event at 300.
            bench.Post(0x1A, 0x07, 0x51, 0x01, 0, 0, 0x04, 0x00);
            bench.Post(0x1A, 0x07, 0x51, 0x01, 0, 0, 0x08, 0x00);
            Raised(events, "settled 300");

            Assert.True(lamp.StopMonitoring("MainCtrl"));
            Assert.Equal(B(0, 0, 0, 100, 0x19, 0x11), Assert.Single(bench.SentTo(0x1B, 0x51, 0x1F)).Bytes);
        }
    }
}
