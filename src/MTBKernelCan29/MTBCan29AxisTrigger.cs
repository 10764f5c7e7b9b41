/*
 * Drives the hardware trigger of one CAN29 axis by turning the base trigger class's read and write
 * requests into CAN messages on command number m_CmdNr, and by updating the cached trigger mode
 * from unrequested device messages. The trigger sub-numbers 0x60 to 0x68 are shifted by
 * m_SubIDOffset, while the limit sub-numbers 0x99, 0x9A and 0x9B are sent unshifted. Positions
 * cross the wire in offset form: outgoing values pass through UseOffset with UnusedToOffset and
 * incoming ones with OffsetToUnused, except Fifo-mode list entries and the undefined-list marker.
 * When an exchange fails, reads return 0, false, an empty array or the cached mode.
 */
using System;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Api.Can;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Derived continual trigger class
    /// </summary>
    public class MTBCan29AxisTrigger : MTBContinualTrigger
    {
        /// <summary>
        /// log4net logger for this object.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Attributes
        /// <summary>
        /// Hardware dependent: command number 
        /// </summary>
        Int16 m_CmdNr;

        /// <summary>
        /// Added to every trigger sub-number from 0x60 to 0x68, both when sending and when matching
        /// received messages; with an offset of 0x10 the trigger mode travels on sub-number 0x70.
        /// The limit commands 0x99, 0x9A and 0x9B do not use it.
        /// </summary>
        Int16 m_SubIDOffset; 
        #endregion

        #region Construction

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="axis">Corresponding axis</param>
        public MTBCan29AxisTrigger(MTBCtrlAxis axis, Int16 cmdNr, Int16 subIDOffset) : base(axis)
        {
            // Both values stay fixed for the object's lifetime; AnalyseMessage compares each
            // incoming cmdNr against m_CmdNr, so messages on any other command number are ignored.
            m_CmdNr = cmdNr;
            m_SubIDOffset = subIDOffset;
        }
        #endregion

        #region Internals

        /// <summary>
        /// analyses one CAN-message, the managed object delegateAnalyseMessage() calls this function and not analyse Message directly.
        /// This has advantages, because for all registered (by registerForMessages()) CANMessages analyseMessage is only called once.
        /// This prevents multiple CANMessage to analyse.
        /// AnalyseMessage is called after ownerDevice is available and synchron after analyseMessage() of owner.
        /// This prevents access violations. So ownerDevice is available in analyseMessage and does not have to be checked.
        /// </summary>
        /// <param name="msgType">can message type</param>
        /// <param name="destAddr">receiver address</param>
        /// <param name="sourceAddr">sender address</param>
        /// <param name="cmdClass">command class</param>
        /// <param name="cmdNr">command number</param>
        /// <param name="cmdSubNr">command subnumber</param>
        /// <param name="PID">Process ID</param>
        /// <param name="message">the data</param>
        public void AnalyseMessage(CZCom_MessageType msgType,
                                   Int16 destAddr,
                                   Int16 sourceAddr,
                                   Int16 cmdClass,
                                   Int16 cmdNr,
                                   Int16 cmdSubNr,
                                   Int16 PID,
                                   object message)
        {
            // The payload arrives as an object; DBNull.Value leaves data null, and the next check
            // treats that like an empty payload.
            byte[] data = null;
            if (message != System.DBNull.Value)
            {
                data = (byte[])message;
            }

            // Without at least the address byte in data[0] nothing can be checked, so missing or
            // empty payloads are dropped without effect.
            if ((null == data) || (0 == data.Length))
            {
                return;
            }
            // A message is used only when both halves pass: the address byte is this axis's CanID,
            // 0 or 1, and the message is an unrequested answer from the device's CAN node address
            // on m_CmdNr. With CanID 5, a payload starting with 5 but sent under another command
            // number is still ignored.
            if (((data[0] != m_OwnerContinual.CanID)                                  // command to me
                && (data[0] != 0)                                           // command to all
                && (data[0] != 1)) ||                                       // command to focus
                (msgType         != CZCom_MessageType.czmsUnrequestedAnswer ||  // message type is command
                 sourceAddr     != ((MTBCtrlCanPortDevice)m_OwnerContinual.Device).CanNodeAddress  ||  // Message sender was MCU address
                 cmdNr          != m_CmdNr))                                   // Command number is as set in ctor
            {
                return;
            }

            // Only command class 7 is handled; messages of any other class pass the filter but
            // change nothing.
            switch (cmdClass)
            {
                case 7:
                    // Subtracting the offset maps the received sub-number back onto the base
                    // numbering of the inner switch; with an offset of 0x10, a received 0x70
                    // becomes 0x60.
                    int relativeSubNr = cmdSubNr - m_SubIDOffset;
                    switch (relativeSubNr)
                    {
                        case 0x60:      // TRIGGER_MODE
                            // data[1] holds the device's mode code, which DeviceToMTBTriggerMode
                            // turns into the API enum, with unknown codes becoming Off.
                            MTBTriggerMode triggerMode = this.DeviceToMTBTriggerMode(data[1]);
                            // The notification runs before m_TriggerMode is assigned, so the field
                            // still holds the previous mode while OnTriggerModeChanged executes.
                            this.OnTriggerModeChanged(triggerMode);
                            m_TriggerMode = triggerMode;
                            break;


                    }
                    break;
            }
        }
        #endregion

        #region Object methods
        /// <summary>
        /// Encodes an API trigger mode as the device's mode byte; code 4 is never produced, and any
        /// enum value not listed falls back to 0, the same code as Off. For the listed modes it is
        /// the exact inverse of DeviceToMTBTriggerMode.
        /// </summary>
        private byte MTBToDeviceTriggerMode(MTBTriggerMode mtbTriggerMode)
        {
            switch (mtbTriggerMode)
            {
                case MTBTriggerMode.MTBTriggerModeOff:
                    return 0;

                case MTBTriggerMode.MTBTriggerModeSingle:
                    return 1;

                case MTBTriggerMode.MTBTriggerModeContinual:
                    return 2;

                case MTBTriggerMode.MTBTriggerModeMaster:
                    return 3;

                case MTBTriggerMode.MTBTriggerModeSlave:
                    return 5;

                case MTBTriggerMode.MTBTriggerModeMasterSlave:
                    return 6;

                case MTBTriggerMode.MTBTriggerModeFifo:
                    return 7;

                case MTBTriggerMode.MTBTriggerModeSRext:
                    return 8;

                case MTBTriggerMode.MTBTriggerModeSREps:
                    return 9;

                case MTBTriggerMode.MTBTriggerModeStep:
                    return 10;
            }
            return 0;
        }


        /// <summary>
        /// Decodes a device mode byte using the same table as MTBToDeviceTriggerMode, so a round
        /// trip keeps every listed mode; byte 4 and anything above 10 decode as Off.
        /// </summary>
        private MTBTriggerMode DeviceToMTBTriggerMode(byte deviceTriggerMode)
        {
            switch (deviceTriggerMode)
            {
                case 0:
                    return MTBTriggerMode.MTBTriggerModeOff;

                case 1:
                    return MTBTriggerMode.MTBTriggerModeSingle;

                case 2:
                    return MTBTriggerMode.MTBTriggerModeContinual;

                case 3:
                    return MTBTriggerMode.MTBTriggerModeMaster;

                case 5:
                    return MTBTriggerMode.MTBTriggerModeSlave;

                case 6:
                    return MTBTriggerMode.MTBTriggerModeMasterSlave;

                case 7:
                    return MTBTriggerMode.MTBTriggerModeFifo;

                case 8:
                    return MTBTriggerMode.MTBTriggerModeSRext;

                case 9:
                    return MTBTriggerMode.MTBTriggerModeSREps;

                case 10:
                    return MTBTriggerMode.MTBTriggerModeStep;
            }
            return MTBTriggerMode.MTBTriggerModeOff;
        }

        /// <summary>
        /// Writes one trigger list entry on sub-number 0x61 plus offset. The synchronous path waits
        /// for the device's answer through the CAN port with a timeout of 20000, while the
        /// asynchronous path only queues the message through SendMessage; SetTriggerPositionListCmd
        /// uses the asynchronous path for every entry except the last.
        /// </summary>
        protected bool SetTriggerPositionListEntryCmd(MTBTriggerMode mode, int index, int entry, bool synchronous)
        {
            Object dataRec = null;
            bool ok = false;
            // The undefined marker and Fifo-mode entries are sent unchanged; every other entry is
            // shifted into offset form, matching the reverse conversion in ReadTriggerPositionList
            // and ReadTriggerPositionListEntry.
            if ((entry != m_UndefinedListValue) && (mode != MTBTriggerMode.MTBTriggerModeFifo))
            {
                entry = m_OwnerContinual.UseOffset(entry, MTBCtrlContinual.UseOffsetReturn.MTBUO_UnusedToOffset);
            }
            // The payload is the CAN ID, the index as 16 bits, then the position; the cast to
            // UInt16 wraps any index above 65535.
            byte[] dataSend = MTBTool.ConvertCan29Data((byte)m_OwnerContinual.CanID, (UInt16)index, entry);
            if (synchronous)
            {
                MTBCtrlCanPortDevice pd = (MTBCtrlCanPortDevice)m_OwnerContinual.Device;
                ok = pd.CanPort.SendReadCan29Msg(pd.CanNodeAddress, 16, 25,
                  m_CmdNr, (Int16)(0x61 + m_SubIDOffset), dataSend, out dataRec, pd.CanProcID, 20000);
            }
            else
            {
                ok = m_OwnerContinual.SendMessage(27, m_CmdNr, (Int16)(0x61 + m_SubIDOffset), dataSend);
            }
            if (!ok)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queries the mode on sub-number 0x60 plus offset and decodes data[1]; when the query
        /// fails, the cached m_TriggerMode is returned rather than a fixed default.
        /// </summary>
        protected override MTBTriggerMode ReadTriggerMode()
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerContinual.CanID };
            if (!m_OwnerContinual.SendReadMessage(24, m_CmdNr,
              (Int16)(0x60 + m_SubIDOffset), dataSend, out data))
            {
                return m_TriggerMode;
            }
            return this.DeviceToMTBTriggerMode(((byte[])(data))[1]);
        }

        /// <summary>
        /// Sends the CAN ID and the encoded mode on sub-number 0x60 plus offset. The synchronous
        /// CAN port path is taken when cmdSetMode contains the Synchron flag and whenever the new
        /// mode is Off; otherwise the message is only queued, and ok reflects only whether the send
        /// succeeded.
        /// </summary>
        protected override bool SetTriggerModeCmd(MTBTriggerMode triggerMode, MTBCmdSetModes cmdSetMode, int timeout)
        {
            Object data = null;
            bool ok = true;
            byte[] dataSend = new byte[] { (byte)m_OwnerContinual.CanID, this.MTBToDeviceTriggerMode(triggerMode) };

            if (((cmdSetMode & MTBCmdSetModes.Synchron) == MTBCmdSetModes.Synchron) || (triggerMode == MTBTriggerMode.MTBTriggerModeOff))
            {
                // A negative timeout selects the axis's SyncTimeout; -1 falls back to it, while 0
                // is passed through as it is.
                MTBCtrlCanPortDevice pd = (MTBCtrlCanPortDevice)m_OwnerContinual.Device;

                // Using synch mode here because the axis must be ready before USB chip is stopped
                if (!pd.CanPort.SendReadCan29Msg(pd.CanNodeAddress, 16, 25,
                      m_CmdNr, (Int16)(0x60 + m_SubIDOffset), dataSend, out data, pd.CanProcID,
                                timeout < 0 ? m_OwnerContinual.SyncTimeout : timeout))
                {
                    log.ErrorFormat("Failed to set trigger mode synchronously for {0}", m_OwnerContinual.ID);
                    ok = false;
                }
            }
            else
            {
                ok = m_OwnerContinual.SendMessage(27, m_CmdNr, (Int16)(0x60 + m_SubIDOffset), dataSend);
            }
            // After switching to Off, the axis position is read and passed to UpdatePosition; this
            // happens even when the mode command failed and does not change the returned ok.
            if (triggerMode == MTBTriggerMode.MTBTriggerModeOff)
            {
                m_OwnerContinual.UpdatePosition(m_OwnerContinual.ReadPosition());
            }
            return ok;
        }

        /// <summary>
        /// Reads the capacity of the trigger list from sub-number 0x64 plus offset as an unsigned
        /// 16-bit value at byte 1, so the result lies between 0 and 65535; a failed read also gives
        /// 0.
        /// </summary>
        protected override int ReadMaxTriggerPositionListLength()
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerContinual.CanID };
            if (!m_OwnerContinual.SendReadMessage(24, m_CmdNr,
              (Int16)(0x64 + m_SubIDOffset), dataSend, out data))
            {
                return 0;
            }
            return MTBTool.ConvertCan29UShort((byte[])data, 1);
        }

        /// <summary>
        /// Uses the same exchange on sub-number 0x63 plus offset to get the number of stored
        /// entries; a failed read and an empty list both give 0.
        /// </summary>
        protected override int ReadTriggerPositionListLength()
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerContinual.CanID };
            if (!m_OwnerContinual.SendReadMessage(24, m_CmdNr,
              (Int16)(0x63 + m_SubIDOffset), dataSend, out data))
            {
                return 0;
            }
            return MTBTool.ConvertCan29UShort((byte[])data, 1);
        }

        /// <summary>
        /// Fetches the whole list in one multi-answer exchange on sub-number 0x68 plus offset and
        /// decodes each answer's position from byte 3. The last element of the answers array is
        /// never decoded, and decoding stops at the first undefined-list marker; the array is then
        /// shrunk to the count filled. Five answers whose third holds the marker yield two
        /// positions.
        /// </summary>
        protected override int[] ReadTriggerPositionList(MTBTriggerMode mode)
        {
            Object dataRec = null;

            MTBCtrlCan29Device device = (MTBCtrlCan29Device)m_OwnerContinual.Device;
            byte[] dataSend = new byte[] { (byte)m_OwnerContinual.CanID };
            if (!device.SendReadMultipleCan29Msg(device.CanNodeAddress,
                16, (Int16)MTBCmdClass.READ,
                m_CmdNr, (Int16)(0x68 + m_SubIDOffset), dataSend, out dataRec, device.CanProcID, 0))
            {
                return new int[]{};
            }

            Object[] answers = (Object[])dataRec;
            int[] triggerPosition = new int[answers.Length - 1];
            int i = 0;
            for (i = 0; i < answers.Length - 1; i++)
            {
                Int32 pos = MTBTool.ConvertCan29Long((byte[])answers[i], 3);
                if (pos == m_UndefinedListValue)
                {
                    break;
                }
                // Fifo lists are returned as stored; in every other mode the positions are
                // converted back from offset form.
                if (mode != MTBTriggerMode.MTBTriggerModeFifo)
                {
                    pos = m_OwnerContinual.UseOffset(pos, MTBCtrlContinual.UseOffsetReturn.MTBUO_OffsetToUnused);
                }
                triggerPosition[i] = pos;
            }

            System.Array.Resize(ref triggerPosition, i) ;

            return triggerPosition;
        }

        /// <summary>
        /// Writes entries 0 to n-2 asynchronously and the last one synchronously, so the call
        /// returns only after the device has answered the final entry. The first failed send stops
        /// the loop and returns false. The list must hold at least one entry, because its last
        /// element is addressed without a length check.
        /// </summary>
        protected override bool SetTriggerPositionListCmd(MTBTriggerMode mode, int[] list)
        {

            for (int i = 0; i < list.Length - 1; i++)
            {
                if (!this.SetTriggerPositionListEntryCmd(mode, i, list[i], false))
                {
                    return false;
                }
            }
            if (!SetTriggerPositionListEntryCmd(mode, list.Length - 1,
              list[list.Length - 1], true))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads one entry by index on sub-number 0x61 plus offset; a failed read returns 0, which
        /// cannot be told apart from a stored position of 0. The undefined marker is passed back
        /// unconverted.
        /// </summary>
        protected override int ReadTriggerPositionListEntry(MTBTriggerMode mode, int index)
        {
            Object dataRec = null;

            byte[] dataSend = MTBTool.ConvertCan29Data((byte)m_OwnerContinual.CanID, (UInt16)index);
            if (!m_OwnerContinual.SendReadMessage(24, m_CmdNr, (Int16)(0x61 + m_SubIDOffset), dataSend, out dataRec))
            {
                return 0;
            }
            int pos = MTBTool.ConvertCan29Long((byte[])dataRec, 3);
            if (pos != m_UndefinedListValue && (mode != MTBTriggerMode.MTBTriggerModeFifo))
            {
                pos = m_OwnerContinual.UseOffset(pos, MTBCtrlContinual.UseOffsetReturn.MTBUO_OffsetToUnused);
            }
            return pos;
        }

        /// <summary>
        /// The single-entry write always uses the synchronous path, unlike the write of a whole
        /// list.
        /// </summary>
        protected override bool SetTriggerPositionListEntryCmd(MTBTriggerMode mode, int index, int entry)
        {
            return this.SetTriggerPositionListEntryCmd(mode, index, entry, true);
        }

        /// <summary>
        /// Sends only the CAN ID on sub-number 0x62 plus offset to empty the list; the answer's
        /// content is ignored, and only the success of the exchange counts.
        /// </summary>
        protected override bool ClearTriggerPositionListCmd()
        {
            Object data = null;
            byte[] dataSend = { (byte)m_OwnerContinual.CanID };
            if (!m_OwnerContinual.SendReadMessage(25,
              m_CmdNr, (Int16)(0x62 + m_SubIDOffset), dataSend, out data))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the current list pointer from sub-number 0x65 plus offset, the same sub-number
        /// SetTriggerPositionListPointerCmd writes; a failed read gives 0.
        /// </summary>
        protected override int ReadTriggerPositionListPointer()
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerContinual.CanID };
            if (!m_OwnerContinual.SendReadMessage(24, m_CmdNr,
              (Int16)(0x65 + m_SubIDOffset), dataSend, out data))
            {
                return 0;
            }
            return MTBTool.ConvertCan29UShort((byte[])data, 1);
        }

        /// <summary>
        /// The pointer is cast to UInt16 and sent after the CAN ID on sub-number 0x65 plus offset.
        /// </summary>
        protected override bool SetTriggerPositionListPointerCmd(int pointer)
        {
            Object data = null;
            byte[] dataSend = MTBTool.ConvertCan29Data((byte)m_OwnerContinual.CanID,
              (UInt16)pointer);
            if (!m_OwnerContinual.SendReadMessage(25, m_CmdNr,
              (Int16)(0x65 + m_SubIDOffset), dataSend, out data))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The answer carries the start position at byte 1, the step size at byte 5 and the step
        /// count as 16 bits at byte 9. Only the start position is converted from offset form, and
        /// all three outputs are 0 when the read fails.
        /// </summary>
        protected override bool ReadTriggerStepDefinition(out int startPosition, out int stepSize, out int numOfSteps)
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerContinual.CanID };
            if (!m_OwnerContinual.SendReadMessage(24, m_CmdNr,
              (Int16)(0x66 + m_SubIDOffset), dataSend, out data))
            {

                startPosition = 0;
                stepSize = 0;
                numOfSteps = 0;
                return false;
            }
            startPosition = MTBTool.ConvertCan29Long((byte[])data, 1);
            stepSize = MTBTool.ConvertCan29Long((byte[])data, 5);
            numOfSteps = MTBTool.ConvertCan29UShort((byte[])data, 9);

            startPosition = m_OwnerContinual.UseOffset(startPosition, MTBCtrlContinual.UseOffsetReturn.MTBUO_OffsetToUnused);
            return true;
        }

        /// <summary>
        /// The counterpart of ReadTriggerStepDefinition on sub-number 0x66 plus offset: only the
        /// start position is converted into offset form, the step size is sent unchanged and the
        /// step count is narrowed to UInt16.
        /// </summary>
        protected override bool SetTriggerStepDefinitionCmd(int startPosition, int stepSize, int numOfSteps)
        {
            // startPosition is always plain hardware position, no offset.
            // so we use it to S&H.

            startPosition = m_OwnerContinual.UseOffset(startPosition, MTBCtrlContinual.UseOffsetReturn.MTBUO_UnusedToOffset);

            Object data = null;
            byte[] dataSend = MTBTool.ConvertCan29Data((byte)m_OwnerContinual.CanID, startPosition, stepSize, (UInt16)numOfSteps);
            if (!m_OwnerContinual.SendReadMessage(25, m_CmdNr,
              (Int16)(0x66 + m_SubIDOffset), dataSend, out data))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the current step number as an unsigned 16-bit value on sub-number 0x67 plus
        /// offset, the same sub-number SetTriggerStepNumberCmd writes; a failed read gives 0.
        /// </summary>
        protected override int ReadTriggerStepNumber()
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerContinual.CanID };
            if (!m_OwnerContinual.SendReadMessage(24, m_CmdNr,
              (Int16)(0x67 + m_SubIDOffset), dataSend, out data))
            {
                return 0;
            }
            return MTBTool.ConvertCan29UShort((byte[])data, 1);
        }

        protected override bool SetTriggerStepNumberCmd(int stepNumber)
        {
            Object data = null;
            byte[] dataSend = MTBTool.ConvertCan29Data((byte)m_OwnerContinual.CanID, (UInt16)stepNumber);
            if (!m_OwnerContinual.SendReadMessage(25, m_CmdNr,
              (Int16)(0x67 + m_SubIDOffset), dataSend, out data))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The pointer limits use sub-number 0x99 without m_SubIDOffset; the lower and upper index
        /// are unsigned 16-bit values at bytes 1 and 3, and both are 0 when the read fails.
        /// </summary>
        protected override bool ReadTriggerPositionListPointerLimits(out int lowerLimitIndex, out int upperLimitIndex)
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerContinual.CanID };
            if (!m_OwnerContinual.SendReadMessage(24, m_CmdNr,
              0x99, dataSend, out data))
            {
                lowerLimitIndex = 0;
                upperLimitIndex = 0;
                return false;
            }
            lowerLimitIndex = MTBTool.ConvertCan29UShort((byte[])data, 1);
            upperLimitIndex = MTBTool.ConvertCan29UShort((byte[])data, 3);
            return true;
        }

        /// <summary>
        /// Mirrors the read: both limits are narrowed to UInt16 and written to sub-number 0x99
        /// after the CAN ID.
        /// </summary>
        protected override bool SetTriggerPositionListPointerLimitsCmd(int lowerLimitIndex, int upperLimitIndex)
        {
            Object data = null;
            byte[] dataSend = MTBTool.ConvertCan29Data((byte)m_OwnerContinual.CanID,
              (UInt16)lowerLimitIndex, (UInt16)upperLimitIndex);
            if (!m_OwnerContinual.SendReadMessage(25, m_CmdNr,
              0x99, dataSend, out data))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The step number limits use the same layout as the pointer limits but on sub-number 0x9A,
        /// also without the offset.
        /// </summary>
        protected override bool ReadTriggerStepNumberLimits(out int lowerLimitStep, out int upperLimitStep)
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerContinual.CanID };
            if (!m_OwnerContinual.SendReadMessage(24, m_CmdNr,
              0x9A, dataSend, out data))
            {
                lowerLimitStep = 0;
                upperLimitStep = 0;
                return false;
            }
            lowerLimitStep = MTBTool.ConvertCan29UShort((byte[])data, 1);
            upperLimitStep = MTBTool.ConvertCan29UShort((byte[])data, 3);
            return true;
        }

        protected override bool SetTriggerStepNumberLimitsCmd(int lowerLimitStep, int upperLimitStep)
        {
            Object data = null;
            byte[] dataSend = MTBTool.ConvertCan29Data((byte)m_OwnerContinual.CanID,
              (UInt16)lowerLimitStep, (UInt16)upperLimitStep);
            if (!m_OwnerContinual.SendReadMessage(25, m_CmdNr,
              0x9A, dataSend, out data))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The output window limits on sub-number 0x9B are full 32-bit positions at bytes 1 and 5,
        /// and unlike the index limits they are converted from offset form.
        /// </summary>
        protected override bool ReadTriggerOutWindowLimits(out int lowerLimit, out int upperLimit)
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerContinual.CanID };
            if (!m_OwnerContinual.SendReadMessage(24, m_CmdNr,
              0x9B, dataSend, out data))
            {
                lowerLimit = 0;
                upperLimit = 0;
                return false;
            }
            lowerLimit = MTBTool.ConvertCan29Long((byte[])data, 1);
            upperLimit = MTBTool.ConvertCan29Long((byte[])data, 5);
            lowerLimit = m_OwnerContinual.UseOffset(lowerLimit, MTBCtrlContinual.UseOffsetReturn.MTBUO_OffsetToUnused);
            upperLimit = m_OwnerContinual.UseOffset(upperLimit, MTBCtrlContinual.UseOffsetReturn.MTBUO_OffsetToUnused);
            return true;
        }

        /// <summary>
        /// Both limits are converted into offset form before sending, the reverse of the conversion
        /// in ReadTriggerOutWindowLimits.
        /// </summary>
        protected override bool SetTriggerOutWindowLimitsCmd(int lowerLimit, int upperLimit)
        {
            lowerLimit = m_OwnerContinual.UseOffset(lowerLimit, MTBCtrlContinual.UseOffsetReturn.MTBUO_UnusedToOffset);
            upperLimit = m_OwnerContinual.UseOffset(upperLimit, MTBCtrlContinual.UseOffsetReturn.MTBUO_UnusedToOffset);
            Object data = null;
            byte[] dataSend = MTBTool.ConvertCan29Data((byte)m_OwnerContinual.CanID, lowerLimit, upperLimit);
            if (!m_OwnerContinual.SendReadMessage(25, m_CmdNr,
              0x9B, dataSend, out data))
            {
                return false;
            }
            return true;
        }
        #endregion
    };
}
