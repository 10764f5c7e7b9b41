/*
 * Tests the focus axis's analog control and the microscope manager's UI controller against a
 * CanBench that answers each sent frame through a delegate and lets a test post frames as the
 * node. Each test builds a bench from the configuration and wires the change and error events into
 * one queue. It then checks return values, the exact frames sent (rendered by Frames) and the
 * events raised. Events are compared as sorted sets because UpdateDialog and UpdatePopup raise
 * them through AsyncHelper.FireAndForget. With monitoring started, the getters answer from what
 * the posted frames set.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using static MTBKernelCan29.Tests.CanBench;

namespace MTBKernelCan29.Tests
{
    public class AnalogControlUIControllerTests
    {
        /// <summary>
        /// The {0} placeholder gives the focus axis and the microscope manager the same
        /// Accessibility, so one argument to Start sets both.
        /// </summary>
        private const string Config =
            "<MTBConfiguration>" +
            "<Device Class='MTBCtrlCan29Device' ID='MTBStand' CanNodeAddress='0x19' CanProcID='0x11'>" +
            "<Component Class='MTBCtrlCan29Axis' ID='MTBFocus' CanID='1' Accessibility='{0}'>" +
            "<AnalogControl Class='MTBCan29AxisAnalogControl' />" +
            "</Component>" +
            "<Component Class='MTBCtrlCan29MicroscopeManager' ID='MTBMicroscopeManager' Accessibility='{0}'>" +
            "<UIController Class='MTBCan29UIController' />" +
            "</Component>" +
            "</Device>" +
            "</MTBConfiguration>";

        /// <summary>
        /// All handlers of a test share this queue; xUnit makes a new instance per test, so events
        /// don't carry over between tests.
        /// </summary>
        private readonly ConcurrentQueue<string> m_Events = new ConcurrentQueue<string>();

        private static CanBench Start(Func<Frame, object> answer, string accessibility = "Full")
        {
            return new CanBench(string.Format(Config, accessibility), answer);
        }

        private MTBAxisAnalogControl AnalogControl(CanBench bench)
        {
            MTBAxisAnalogControl analogControl = bench.Get<MTBCtrlAxis>("MTBFocus").AnalogControl;

            analogControl.MTBAxisAnalogControlOnOffChangedEvent += onOff => m_Events.Enqueue("onOff " + (int)onOff);
            analogControl.MTBAxisAnalogControlScaleChangedEvent += scale => m_Events.Enqueue("scale " + scale);
            return analogControl;
        }

        private MTBUIController UIController(CanBench bench)
        {
            MTBCtrlMicroscopeManager manager = bench.Get<MTBCtrlMicroscopeManager>("MTBMicroscopeManager");

            manager.MTBErrorEvent += (code, text) => m_Events.Enqueue(code + " " + text);
            manager.UIController.MTBDialogChangedEvent += id => m_Events.Enqueue("dialog " + id);
            manager.UIController.MTBPopupChangedEvent += id => m_Events.Enqueue("popup " + id);
            return manager.UIController;
        }

        /// <summary>
        /// Waits until at least as many events arrived as expected, then compares them sorted:
        /// order doesn't matter, but any extra event that came by then fails the test.
        /// </summary>
        private void AssertEvents(params string[] expected)
        {
            Assert.True(WaitFor(() => m_Events.Count >= expected.Length));
            Assert.Equal(expected.OrderBy(e => e), m_Events.OrderBy(e => e));
        }

        private static string Frames(CanBench bench)
        {
            // Each frame renders as class/number/sub in two hex digits, then its data bytes; for
            // example, an execute (class 0x19) on 0x5F, sub 0xB8, with bytes 00 02 becomes
            // 19/5F/B8:00-02.
            return string.Join(" ", bench.Sent.Select(f => string.Format("{0:X2}/{1:X2}/{2:X2}:{3}", f.Class, f.Nr, f.Sub, BitConverter.ToString(f.Bytes))));
        }

        [Fact]
        public void AnalogControlSwitchesAndScales()
        {
            // Only command number 0x5F is answered: an execute (class 0x19) echoes its bytes, a
            // read of sub 184 (0xB8) returns 1,2 and any other read returns 0x01C6 in its last two
            // bytes.
            CanBench bench = Start(f => f.Nr != 0x5F ? null : f.Class == 0x19 ? f.Bytes : f.Sub == 184 ? B(1, 2) : B(0, 0, 0, 0x01, 0xC6));
            MTBAxisAnalogControl analogControl = AnalogControl(bench);
            bench.ClearSent();

            Assert.True(analogControl.SetAxisAnalogControlOnOff(MTBOnOff.On));
            Assert.True(analogControl.SetAxisAnalogControlOnOff(MTBOnOff.Off));
            Assert.True(analogControl.SetAxisAnalogControlScale(45));
            Assert.Equal(MTBOnOff.On, analogControl.GetAxisAnalogControlOnOff());
            Assert.Equal(45, analogControl.GetAxisAnalogControlScale());

            // Scale 45 goes out as 0x01C2 = 450, and the read answer 0x01C6 = 454 comes back as
            // 45. Reads go out as class 0x18 with the single byte 00.
            Assert.Equal("19/5F/B8:00-02 19/5F/B8:00-01 19/5F/B9:00-00-00-01-C2 18/5F/B8:00 18/5F/B9:00", Frames(bench));
            AssertEvents("onOff 1", "scale 45");
        }

        [Fact]
        public void AnalogControlWithoutAnswerIsOffAtFullScale()
        {
            MTBAxisAnalogControl analogControl = AnalogControl(Start(f => null));

            // With no answer the setter returns false and the getters give Off and 100; 101 and -1
            // throw, so the accepted scale runs from 0 to 100.
            Assert.False(analogControl.SetAxisAnalogControlOnOff(MTBOnOff.On));
            Assert.Equal(MTBOnOff.Off, analogControl.GetAxisAnalogControlOnOff());
            Assert.Equal(100, analogControl.GetAxisAnalogControlScale());
            Assert.Throws<ArgumentOutOfRangeException>(() => analogControl.SetAxisAnalogControlScale(101));
            Assert.Throws<ArgumentOutOfRangeException>(() => analogControl.SetAxisAnalogControlScale(-1));
        }

        [Fact]
        public void AnalogControlFollowsTheNodeEventsOfItsAxis()
        {
            CanBench bench = Start(f => null);
            MTBAxisAnalogControl analogControl = AnalogControl(bench);
            bench.Get<MTBCtrlAxis>("MTBFocus").StartMonitoring("MainCtrl");

            // Only the first two posts should count. The later ones each differ in one place: the
            // first argument (0x18 instead of the node address 0x19), the command number (0x5E),
            // the first value (2 instead of 1) or the class (0x09 instead of the event class
            // 0x07). Scale 0x0320 = 800 gives 80.
            bench.Post(0x19, 0x07, 0x5F, 184, 0, 1, 2);
            bench.Post(0x19, 0x07, 0x5F, 185, 0, 0, 0, 0, 0x03, 0x20);
            bench.Post(0x18, 0x07, 0x5F, 184, 0, 1, 1);
            bench.Post(0x19, 0x07, 0x5E, 184, 0, 1, 1);
            bench.Post(0x19, 0x07, 0x5F, 184, 0, 2, 1);
            bench.Post(0x19, 0x09, 0x5F, 184, 0, 1, 1);

            AssertEvents("scale 80", "onOff 1");
            bench.ClearSent();
            Assert.Equal(MTBOnOff.On, analogControl.GetAxisAnalogControlOnOff());
            Assert.Equal(80, analogControl.GetAxisAnalogControlScale());
            // Once monitoring runs, the getters return what the events set without sending a
            // frame.
            Assert.Empty(bench.Sent);
        }

        [Fact]
        public void AnalogControlAndUIControllerCheckTheirOwner()
        {
            CanBench bench = Start(f => null);
            // Locked by client MainCtrl, so these calls must fail with Locked; the UI controller's
            // setters check this through CheckWritable.
            bench.Get<MTBCtrlAxis>("MTBFocus").Lock("MainCtrl");
            bench.Get<MTBCtrlMicroscopeManager>("MTBMicroscopeManager").Lock("MainCtrl");

            Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => AnalogControl(bench).SetAxisAnalogControlScale(5)).ErrorCode);
            Assert.Equal(MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => UIController(bench).SetPopup(5)).ErrorCode);

            // On a Monitorable bench the getters fail with NotControllable, which GetDialog checks
            // through CheckControllable.
            bench = Start(f => null, "Monitorable");
            Assert.Equal(MTBExceptionCode.NotControllable, Assert.Throws<MTBException>(() => AnalogControl(bench).GetAxisAnalogControlOnOff()).ErrorCode);
            Assert.Equal(MTBExceptionCode.NotControllable, Assert.Throws<MTBException>(() => UIController(bench).GetDialog()).ErrorCode);
        }

        [Fact]
        public void UIControllerReadsAndRequestsDialogsAndPopups()
        {
            // Only command number 0xA0 is answered. Executes return 0,5,0,0, whose last two bytes
            // are the error code 0 (compare 0x1234 below); a read of sub 0x70 returns 0x0123 and
            // other reads return 9.
            CanBench bench = Start(f => f.Nr != 0xA0 ? null : f.Class == 0x19 ? B(0, 5, 0, 0) : f.Sub == 0x70 ? B(0x01, 0x23) : B(0, 9));
            MTBUIController controller = UIController(bench);
            bench.ClearSent();

            Assert.Equal(0x123, controller.GetDialog());
            Assert.Equal(9, controller.GetPopup());
            Assert.True(controller.SetDialog(5));
            Assert.True(controller.SetPopup(0x102));

            // Reads carry no data bytes; IDs go out as two big-endian bytes, so 0x102 becomes
            // 01-02.
            Assert.Equal("18/A0/70: 18/A0/71: 19/A0/70:00-05 19/A0/71:01-02", Frames(bench));
            // Dialog 291 is 0x0123 as read; the expected events come from the two reads only.
            AssertEvents("dialog 291", "popup 9");
        }

        [Fact]
        public void UIControllerReportsTheNodesErrorCode()
        {
            MTBUIController controller = UIController(Start(f => f.Class == 0x19 ? B(0, 5, 0x12, 0x34) : null));

            Assert.False(controller.SetDialog(5));
            Assert.False(controller.SetPopup(5));
            // 0x1234 = 4660: each failed execute raises one MTBErrorEvent with the node's error
            // code and makes the setter return false.
            AssertEvents("CPL_CAN_COMMAND_FAILED CAN29 command failed with error code 4660.",
                         "CPL_CAN_COMMAND_FAILED CAN29 command failed with error code 4660.");

            controller = UIController(Start(f => null));
            Assert.False(controller.SetDialog(5));
            // Without an answer the popup stays at its initial 0.
            Assert.Equal(0, controller.GetPopup());
        }

        [Fact]
        public void UIControllerFollowsTheNodeEvents()
        {
            CanBench bench = Start(f => null);
            MTBUIController controller = UIController(bench);
            bench.Get<MTBCtrlMicroscopeManager>("MTBMicroscopeManager").StartMonitoring("MainCtrl");

            bench.Post(0x19, 0x07, 0xA0, 0x70, 0, 0, 7);
            bench.Post(0x19, 0x07, 0xA0, 0x71, 0, 0x01, 0x02);
            // These two should be ignored: 0x18 is not the node address, and 0x05 is not the event
            // class 0x07. The popup bytes 0x01,0x02 above give 258.
            bench.Post(0x18, 0x07, 0xA0, 0x70, 0, 0, 8);
            bench.Post(0x19, 0x05, 0xA0, 0x70, 0, 0, 8);

            AssertEvents("dialog 7", "popup 258");
            bench.ClearSent();
            Assert.Equal(7, controller.GetDialog());
            Assert.Equal(258, controller.GetPopup());
            // With monitoring on, GetDialog and GetPopup skip ReadDialog and ReadPopup and return
            // the kept IDs, so no frame is sent.
            Assert.Empty(bench.Sent);
        }
    }
}
