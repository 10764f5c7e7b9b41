using System;
using System.Threading;
using System.Reflection;
using CZCANSRVLib;
using log4net;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Api.Can;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Can29Device implementation of an Trigger for Changer
	/// Warning: Should be interacted by only one MTBCtrlTrigger. Multi-
	/// connections are no longer supported, even if controller tries to. 
    /// </summary>
    public class MTBCan29ChangerTrigger : MTBChangerTrigger
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This command number goes into every message of this trigger. Incoming replies are also
        /// filtered by it.
        /// </summary>
        private short m_CmdNr;
        /// <summary>
        /// Signalled by AnalyseMessage and awaited in SetTriggerModeCmd.
        /// </summary>
        private ManualResetEvent m_CompletionEvent;

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBCan29ChangerTrigger"/> class.
        /// </summary>
        /// <param name="changer">Changer the trigger belongs to.</param>
		/// <param name="cmdNr">Command number used for the specific Trigger.</param>
		public MTBCan29ChangerTrigger(MTBCtrlChanger changer, short cmdNr)
			: base(changer)
        {
			m_CmdNr = cmdNr;
			m_CompletionEvent = new ManualResetEvent(false);
		}

        #region message analyzer

        /// <summary>
        /// Implementation for OnDataMessage.
        /// </summary>
        /// <param name="msgType">Message type.</param>
        /// <param name="destAddr">Destination address.</param>
        /// <param name="sourceAddr">Source address.</param>
        /// <param name="cmdClass">Command class.</param>
        /// <param name="cmdNr">Command number.</param>
        /// <param name="cmdSubNr">Command sub number.</param>
        /// <param name="PID">PID.</param>
        /// <param name="message">Message data.</param>
        public void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
		{
			byte[] msgData = null;
			if (message != DBNull.Value) msgData = (byte[])message;
			if (msgData == null || msgData.Length == 0) return;	// message without data not usable

			// Only replies from the owner's CAN node carrying this trigger's command number are
			// handled, and only when the first data byte is the owner's CAN ID, 0 or 1. Everything
			// else is dropped without notice.
			if ((msgData[0] != m_OwnerChanger.CanID && msgData[0] != 0 && msgData[0] != 1) || msgType != CZCom_MessageType.CZCom_MessageType_Reply || sourceAddr != ((MTBCtrlCanPortDevice)m_OwnerChanger.Device).CanNodeAddress || cmdNr != m_CmdNr) return;

			switch (cmdClass)
			{
				case 7:	// get
					if (cmdSubNr != 0x90) return;
					MTBTriggerMode retTriggerMode = DeviceToMTBTriggerMode(msgData[1]);
					// The change is raised before m_TriggerMode is updated, so handlers that read
					// m_TriggerMode still see the previous mode.
					OnTriggerModeChanged(retTriggerMode);
					m_TriggerMode = retTriggerMode;
					return;
				case 9: // set state
					// Releases the wait in SetTriggerModeCmd. The event stays set until the next
					// Reset there.
					if (cmdSubNr == 0x90) m_CompletionEvent.Set();
					return;
				case 8: // alert
					return;
				default:
					return;
			}
        }

        #endregion message analyzer

		#region trigger

		/// <summary>
		/// StartPosition, SingleStep and UserStep are sent as 0, the same byte as Disabled. Setting
		/// UserStep and reading the mode back therefore yields Disabled.
		/// </summary>
		private byte MTBToDeviceTriggerMode(MTBTriggerMode mtbTriggerMode)
		{
			switch (mtbTriggerMode)
			{
				case MTBTriggerMode.Disabled: return 0;
				case MTBTriggerMode.StartPosition: return 0;
				case MTBTriggerMode.SingleStep: return 0;
				case MTBTriggerMode.UserStep: return 0;
				case MTBTriggerMode.UserSteps: return 1;
				case MTBTriggerMode.UserList: return 2;
				default: return 0;
			}
		}

		/// <summary>
		/// Any byte other than 1 or 2 reads as Disabled.
		/// </summary>
		private MTBTriggerMode DeviceToMTBTriggerMode(byte deviceTriggerMode)
		{
			switch (deviceTriggerMode)
			{
				case 0x00: return MTBTriggerMode.Disabled;
				case 0x01: return MTBTriggerMode.UserSteps;
				case 0x02: return MTBTriggerMode.UserList;
				default: return MTBTriggerMode.Disabled;
			}
		}

		#region general

		/// <summary>
		/// Reads the trigger mode.
		/// </summary>
		/// <returns>Trigger mode.</returns>
		protected override MTBTriggerMode ReadTriggerMode()
		{
			object deviceData;
			byte[] msgData = new byte[] { (byte)m_OwnerChanger.CanID };
			// On a failed read the cached mode is returned, not an error.
			if (!m_OwnerChanger.SendReadMessage(24, m_CmdNr, 0x90, msgData, out deviceData)) return m_TriggerMode;

			// The mode sits at offset 1, after the leading byte.
			return DeviceToMTBTriggerMode(((byte[])deviceData)[1]);
		}

		/// <summary>
		/// Sets the trigger mode command.
		/// </summary>
		/// <param name="triggerMode">Trigger mode.</param>
		/// <param name="cmdSetMode">Command set mode.</param>
		/// <param name="timeout">Timeout in ms. If the timeout is -1, the default timeout will be taken.</param>
		/// <returns>If command is successful.</returns>
		protected override bool SetTriggerModeCmd(MTBTriggerMode triggerMode, MTBCmdSetModes cmdSetMode, int timeout)
		{
			byte[] msgData = new byte[2] { (byte)m_OwnerChanger.CanID, MTBToDeviceTriggerMode(triggerMode) };

			bool confirmed = true;
			// Reset before sending, so a signal left over from an earlier command cannot satisfy
			// this wait, and a reply that arrives before WaitOne is still caught.
			m_CompletionEvent.Reset();
			if (!m_OwnerChanger.SendMessage(25, m_CmdNr, 0x90, msgData)) return false;
			// Disabling always waits for the confirmation, even without WaitUntilHasChanged.
			if ((cmdSetMode & MTBCmdSetModes.WaitUntilHasChanged) == MTBCmdSetModes.WaitUntilHasChanged || triggerMode == MTBTriggerMode.Disabled)
			{
				// A negative timeout selects the owner's SyncTimeout. A timeout of 0 only checks
				// whether the reply has already arrived.
				if (!m_CompletionEvent.WaitOne(timeout < 0 ? m_OwnerChanger.SyncTimeout : timeout, false))
				{
					log.ErrorFormat("Timeout on setting trigger mode synchronously for {0}", m_OwnerChanger.ID);
					confirmed = false;
				}
			}
			// Runs after a disable even when the confirmation timed out, so the owner's position
			// is refreshed either way.
			if (triggerMode == MTBTriggerMode.Disabled) m_OwnerChanger.UpdatePosition(m_OwnerChanger.ReadPosition());

			return confirmed;
		}

		#endregion general

		#region UserList

		/// <summary>
		/// Reads the maximum length of the position list.
		/// </summary>
		/// <returns>Number of entries.</returns>
		protected override int ReadMaxTriggerPositionListLength()
		{
			object deviceData;
			byte[] msgData = new byte[] { (byte)m_OwnerChanger.CanID };
			// Returns 0 on failure, the same value as a device reporting no capacity.
			if (!m_OwnerChanger.SendReadMessage(24, m_CmdNr, 0x94, msgData, out deviceData)) return 0;
			return MTBTool.ConvertCan29UShort((byte[])deviceData, 1);
		}

		/// <summary>
		/// Reads the length of the position list.
		/// </summary>
		/// <returns>Number of entries.</returns>
		protected override int ReadTriggerPositionListLength()
		{
			object deviceData;
			byte[] msgData = new byte[] { (byte)m_OwnerChanger.CanID };
			// Returns 0 on failure, indistinguishable from an empty list.
			if (!m_OwnerChanger.SendReadMessage(24, m_CmdNr, 0x93, msgData, out deviceData)) return 0;
			return MTBTool.ConvertCan29UShort((byte[])deviceData, 1);
		}

		/// <summary>
		/// Reads the trigger position list.
		/// </summary>
		/// <param name="mode">Specifies which list should be read. If mode contains multiple modes the list will be concatenated (the order of the modes is not garanteed).</param>
		/// <returns>Array of integer.</returns>
		protected override short[] ReadTriggerPositionList(MTBTriggerMode mode)
		{
			// read with multi message
			object deviceData;
			byte[] msgData = new byte[] { (byte)m_OwnerChanger.CanID };
			if (!((MTBCtrlCan29Device)m_OwnerChanger.Device).SendReadMultipleCan29Msg(((MTBCtrlCanPortDevice)m_OwnerChanger.Device).CanNodeAddress, 16, (short)MTBCmdClass.READ, m_CmdNr, 0x98, msgData, out deviceData, ((MTBCtrlCanPortDevice)m_OwnerChanger.Device).CanProcID)) return new short[0];

            object[] deviceArray = (object[])deviceData;
            // The array has one element fewer than the reply, so the last reply element is never
            // read as a position. The loop stops at the first short.MinValue, which marks the end
            // of the used entries.
            short[] posArr = new short[deviceArray.Length - 1];
            int i = 0;
            for (i = 0; i < deviceArray.Length - 1; i++)
            {
                short pos = MTBTool.ConvertCan29Short((byte[])deviceArray[i], 3);
                if (pos == short.MinValue) break;
                posArr[i] = pos;
            }
            // Trims the array to the entries actually copied. A reply of 5 elements with the end
            // marker at index 2 gives 2 positions; without a marker the length stays 4.
            Array.Resize(ref posArr, i);

			return posArr;
		}

		/// <summary>
		/// Sets the trigger position list.
		/// </summary>
		/// <param name="list">Array of integer.</param>
		/// <returns>True if no error accours.</returns>
		protected override bool SetTriggerPositionListCmd(short[] list)
		{
			// Entries are written from index 0, and the loop stops at the first failure, leaving
			// the entries already sent on the device. No clear is sent, so this alone never
			// shortens the stored list.
			for (int i = 0; i < list.Length; i++)
			{
				if (!SetTriggerPositionListEntryCmd(i, list[i])) return false;
			}
			return true;
		}

		/// <summary>
		/// Reads an entry of the position list.
		/// </summary>
		/// <param name="index">Index of the entry.</param>
		/// <returns>Value of the entry.</returns>
		protected override short ReadTriggerPositionListEntry(int index)
		{
			object deviceData;
			// The index is sent as an unsigned 16-bit value: 65536 wraps to 0 and -1 to 65535.
			byte[] msgData = MTBTool.ConvertCan29Data((byte)m_OwnerChanger.CanID, (ushort)index);
			// Returns 0 on failure, indistinguishable from a stored position of 0.
			if (!m_OwnerChanger.SendReadMessage(24, m_CmdNr, 0x91, msgData, out deviceData)) return 0;
			return MTBTool.ConvertCan29Short((byte[])deviceData, 3);
		}

		/// <summary>
		/// Sets an entry of a position list.
		/// </summary>
		/// <param name="index">Index of the entry.</param>
		/// <param name="entry">Value of the entry.</param>
		/// <returns>True if no error accours.</returns>
		protected override bool SetTriggerPositionListEntryCmd(int index, short entry)
		{
			object deviceData;
			byte[] msgData = MTBTool.ConvertCan29Data((byte)m_OwnerChanger.CanID, (ushort)index, entry);
			// The reply data is discarded. Only whether the exchange succeeded counts.
			if (!m_OwnerChanger.SendReadMessage(25, m_CmdNr, 0x91, msgData, out deviceData)) return false;
			return true;
		}

		/// <summary>
		/// Clears the trigger position list.
		/// </summary>
		/// <returns>True if no error accours.</returns>
		protected override bool ClearTriggerPositionListCmd()
		{
			object deviceData;
			byte[] msgData = new byte[] { (byte)m_OwnerChanger.CanID };
			if (!m_OwnerChanger.SendReadMessage(25, m_CmdNr, 0x92, msgData, out deviceData)) return false;
			return true;
		}

		/// <summary>
		/// Reads the internal trigger step pointer.
		/// </summary>
		/// <returns>Pointer value.</returns>
		protected override int ReadTriggerPositionListPointer()
		{
			object deviceData;
			byte[] msgData = new byte[] { (byte)m_OwnerChanger.CanID };
			if (!m_OwnerChanger.SendReadMessage(24, m_CmdNr, 0x95, msgData, out deviceData)) return 0;
			return MTBTool.ConvertCan29UShort((byte[])deviceData, 1);
		}

		/// <summary>
		/// Sets the internal trigger eg. step pointer.
		/// </summary>
		/// <param name="pointer">Pointer value.</param>
		/// <returns>True if no error accours.</returns>
		protected override bool SetTriggerPositionListPointerCmd(int pointer)
		{
			object deviceData;
			byte[] msgData = MTBTool.ConvertCan29Data((byte)m_OwnerChanger.CanID, (ushort)pointer);
			if (!m_OwnerChanger.SendReadMessage(25, m_CmdNr, 0x95, msgData, out deviceData)) return false;
			return true;
		}

		#endregion UserList

		#region UserStep

		/// <summary>
		/// Reads the trigger step definition.
		/// </summary>
		/// <param name="startPosition">Start position.</param>
		/// <param name="stepSize">Step size as largest motor position diverence between two offset positions.</param>
		/// <param name="numOfSteps">Number of trigger steps. Not all steps must be used.</param>
		/// <returns>True if no error accours.</returns>
		protected override bool ReadTriggerStepDefinition(out short startPosition, out short stepSize, out int numOfSteps)
		{
			object deviceData;
			byte[] msgData = new byte[] { (byte)m_OwnerChanger.CanID };
			if (!m_OwnerChanger.SendReadMessage(24, m_CmdNr, 0x96, msgData, out deviceData))
			{
				startPosition = 0;
				stepSize = 0;
				numOfSteps = 0;
				return false;
			}
			// Reply layout after the leading byte: start at offset 1, step size at 3, step count
			// at 5, two bytes each. Only the count is unsigned.
			startPosition = MTBTool.ConvertCan29Short((byte[])deviceData, 1);
			stepSize = MTBTool.ConvertCan29Short((byte[])deviceData, 3);
			numOfSteps = MTBTool.ConvertCan29UShort((byte[])deviceData, 5);
			return true;
		}

		/// <summary>
		/// Sets the trigger step definition.
		/// </summary>
		/// <param name="startPosition">Start position.</param>
		/// <param name="stepSize">Step size as largest motor position diverence between two offset positions.</param>
		/// <param name="numOfSteps">Number of trigger steps. Not all steps must be used.</param>
		/// <returns>True if no error accours.</returns>
		protected override bool SetTriggerStepDefinitionCmd(short startPosition, short stepSize, int numOfSteps)
		{
			object deviceData;
			// The step count is sent as an unsigned 16-bit value, so counts above 65535 wrap.
			byte[] msgData = MTBTool.ConvertCan29Data((byte)m_OwnerChanger.CanID, startPosition, stepSize, (ushort)numOfSteps);
			if (!m_OwnerChanger.SendReadMessage(25, m_CmdNr, 0x96, msgData, out deviceData)) return false;
			return true;
		}

		/// <summary>
		/// Reads the trigger step number.
		/// </summary>
		/// <returns>Step number.</returns>
		protected override int ReadTriggerStepNumber()
		{
			object deviceData;
			byte[] msgData = new byte[] { (byte)m_OwnerChanger.CanID };
			if (!m_OwnerChanger.SendReadMessage(24, m_CmdNr, 0x97, msgData, out deviceData)) return 0;
			return MTBTool.ConvertCan29UShort((byte[])deviceData, 1);
		}

		/// <summary>
		/// Sets the trigger step number.
		/// </summary>
		/// <param name="stepNumber">Step number.</param>
		/// <returns>True if no error accours.</returns>
		protected override bool SetTriggerStepNumberCmd(int stepNumber)
		{
			object deviceData;
			byte[] msgData = MTBTool.ConvertCan29Data((byte)m_OwnerChanger.CanID, (ushort)stepNumber);
			if (!m_OwnerChanger.SendReadMessage(25, m_CmdNr, 0x97, msgData, out deviceData)) return false;
			return true;
		}
		#endregion UserStep

		#endregion trigger
    }
}
