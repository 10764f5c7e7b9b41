using System;
using ZENLELIO.MTB.Api;
using log4net;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Representation of an MTBCtrlAxisAnalogControl with CAN29 communication.
	/// </summary>
	public class MTBCan29AxisAnalogControl : MTBAxisAnalogControl
	{
		/// <summary>
        /// Default constructur.
		/// </summary>
        /// <param name="axis">Axis the AnalogControl element belongs too.</param>
        public MTBCan29AxisAnalogControl(MTBCtrlAxis axis)
            : base(axis)
		{
        }

        /// <summary>
        /// Handles spontaneous messages for this axis. Any message that fails the filter below is
        /// dropped without notice.
        /// </summary>
        public void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] msgBytes = null;
            if (message != DBNull.Value)
                msgBytes = (byte[])message;

            // The message is accepted only if byte 0 is this axis's CanID or 0, it is spontaneous,
            // it comes from the owner device's node address, and cmdNr is 95.
            if (msgBytes == null || msgBytes.Length == 0 ||
                ((msgBytes[0] != m_OwnerAxis.CanID) && (msgBytes[0] != 0)) ||
                (msgType != CZCom_MessageType.MSG_SPONTANEOUS) || ((m_OwnerAxis.Device as MTBCtrlCan29Device).CanNodeAddress != sourceAddr) || (cmdNr != 95))
            {
                return;
            }            

            switch (cmdClass)
            {
                case 7:
                    switch (cmdSubNr)
                    {
                        case 184:
                            MTBOnOff onOff;
                            // Only byte 1 equal to 2 means ON. Every other value, 1 included, is
                            // taken as OFF.
                            if (msgBytes[1] == 2)
                                onOff = MTBOnOff.ON;
                            else
                                onOff = MTBOnOff.OFF;
                            // The change event is raised before m_OnOff is updated. Handlers that
                            // read the stored field see the previous value.
                            base.OnAxisAnalogControlOnOffChanged(onOff);
                            m_OnOff = onOff;
                            break;
                        case 185:
                            // The device reports the scale in tenths. For example, raw 515 gives
                            // 51.5, which rounds to 52, and raw 505 gives 50.5, which rounds to 50
                            // because Math.Round rounds halves to even.
                            int scale = (int)Math.Round(MTBTool.ConvertCan29ULong(msgBytes, 1) / 10d);
                            base.OnAxisAnalogControlScaleChanged(scale);
                            m_Scale = scale;
                            break;
                    }
                    break;
                case 8:
                case 9:
                    break;
                default:
                    break;
            }          
          
        }

		#region MTBCtrlAxisAnalogControl implementation for CAN 2.0

		/// <summary>
		/// Implementation of the hardware specific code to read if the Analog control is switched on.
		/// </summary>
		/// <returns>On or Off.</returns>
        protected override MTBOnOff ReadAxisAnalogControlOnOff()
        {
            object answer;
            byte[] data = new byte[1];
            if (!m_OwnerAxis.SendReadMessage(0x18, /* cmdClass:manipulator */ 0x5F, /* cmdNr: control */ 184, data, out answer))
                return MTBOnOff.OFF;

            // This uses the same encoding as the spontaneous message: 0x02 in byte 1 is ON and
            // anything else is OFF.
            if (((byte[])answer)[1] != 0x02)
                return MTBOnOff.OFF;
            else
                return MTBOnOff.ON;
        }

		/// <summary>
		/// Implementation of the hardware specific code to turn on or off the Analog control.
		/// </summary>
        /// <param name="onOff">The setting of the main drive.</param>
		/// <returns>MTB_RETURN_OK if switched on or off. Otherwise an error ocurred.</returns>
        protected override bool SetAxisAnalogControlOnOffCmd(MTBOnOff onOff)
        {
            object answer;

            // Byte 0 is 0 and byte 1 is 0x02 for ON or 0x01 for OFF.
            byte[] data = new byte[] { 0x00, (onOff == MTBOnOff.ON) ? (byte)0x02 : (byte)0x01 };
            return m_OwnerAxis.SendReadMessage(0x19, /* cmdClass:manipulator */ 0x5F, /* cmdNr: control */ 184, data, out answer);
        }

		/// <summary>
		/// Implementation of the hardware specific code to read the scale of the Analog Control.
		/// </summary>
		/// <returns>Speed in percentages.</returns>
        protected override int ReadAxisAnalogControlScale()
        {
            object answer;
            // A failed read returns m_MaxScaleRange rather than an error. A successful answer is
            // tenths starting at byte 1, rounded as in AnalyseMessage.
            byte[] data = new byte[1];
            //send message for analog control in a step mode
            if (!m_OwnerAxis.SendReadMessage(0x18, /* cmdClass:manipulator */ 0x5F, /* cmdNr: control */ 185, data, out answer))
                return m_MaxScaleRange;
            //convert into a data elements
            return (int)Math.Round(MTBTool.ConvertCan29ULong((byte[])answer, 1) / 10.0);

        }
		/// <summary>
		/// Implementation of the hardware specific code to set the scale of the Analog Control.
		/// </summary>
        /// <param name="scale">Scale to be set. Must range the value between 0 to 100</param>
		/// <returns>true if Scale is set sucessfully. otherwise error occured.</returns>
        protected override bool SetAxisAnalogControlScaleCmd(int scale)
        {
            object answer;
            // This is the inverse of the read conversion. For example, scale 50 is sent as 500
            // after a 0x00 lead byte.
            byte[] data = MTBTool.ConvertCan29Data(new object[] { (byte)0x00, (uint)(scale * 10) });
            return m_OwnerAxis.SendReadMessage(0x19, /* cmdClass:manipulator */ 0x5F, /* cmdNr: control */ 185, data, out answer);
        }
		#endregion
	}
}
