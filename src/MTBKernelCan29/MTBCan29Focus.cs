/*
 * Implements focus mapping for a CAN29 focus axis: a list of stage/focus position pairs, a mapping
 * mode and an on/off switch, all read and written as CAN messages on command number m_CmdNr with
 * fixed sub-numbers 0xD0 to 0xD6. Stage positions are converted through the X axis in the XFocus
 * and XFocusYFocus modes and through the Y axis otherwise, and focus positions through the focus
 * axis. Int32.MinValue marks an undefined pair, which is left unconverted. Below application
 * version 7.006 there is no separate on/off command, so on/off is emulated through the mapping
 * mode when reading, writing and handling unrequested messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Api.Can;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    #region MTBCan29FocusMapping

    /// <summary>
    /// Keeps the cached mode and on/off state in the base fields m_MappingMode and m_OnOff;
    /// AnalyseMessage updates them from unrequested messages, and m_MappingMode decides which stage
    /// axis converts positions.
    /// </summary>
    public class MTBCan29FocusMapping : MTBFocusMapping
    {

        #region Attributes

        /// <summary>
        /// The command number
        /// </summary>
        private Int16 m_CmdNr;

        /// <summary>
        /// The last mapping mode other than Unused, remembered on older firmware so that switching
        /// mapping back on can restore it instead of a fixed mode.
        /// </summary>
        private MTBFocusMappingMode m_LastMappingMode;
        #endregion

        #region Construction

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="focus"></param>
        /// <param name="xAxis"></param>
        /// <param name="yAxis"></param>
        /// <param name="cmdNr"></param>
        public MTBCan29FocusMapping(MTBCtrlAxis focus, MTBCtrlAxis xAxis, MTBCtrlAxis yAxis, Int16 cmdNr) : base(focus, xAxis, yAxis)
        {
            // Unlike the axis trigger, there is no sub-number offset here; every mapping
            // sub-number is used as it stands.
            m_CmdNr = cmdNr;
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
            // DBNull.Value leaves data null, so the check below drops the message before data[0]
            // is read.
            byte[] data = null;
            if (message != System.DBNull.Value)
            {
                data = (byte[])message;
            }
            if ((null == data) || (0 == data.Length))
            {
                return;
            }
            // Uses the same filter as the trigger class: the address byte must be this focus's
            // CanID, 0 or 1, and the message must be an unrequested answer from the device node on
            // m_CmdNr; failing either half discards the message.
            if (((data[0] != m_OwnerFocus.CanID)                                  // command to me
                && (data[0] != 0)                                           // command to all
                && (data[0] != 1)) ||                                       // command to focus
                (msgType         != CZCom_MessageType.czmsUnrequestedAnswer ||  // message type is command
                 sourceAddr     != ((MTBCtrlCan29Device)m_OwnerFocus.Device).CanNodeAddress  ||  // Message sender was MCU address
                 cmdNr          != m_CmdNr))                                   // Command number is as set in ctor
            {
                return;
            }
            // Command classes 7, 8 and 9 are handled alike, and the sub-number is compared without
            // any offset.
            switch (cmdClass)
            {
                case 7:
                case 8:
                case 9:
                    switch (cmdSubNr)
                    {
                        case 0xD0:		// MAPPING_MODE
                            // The raw byte is cast straight to the enum, so a byte with no
                            // matching member is stored as it is.
                            MTBFocusMappingMode mappingMode = (MTBFocusMappingMode)data[1];
                            // The notification runs before m_MappingMode is assigned, so the field
                            // still holds the previous mode while OnMappingModeChanged executes.
                            this.OnMappingModeChanged(mappingMode);
                            m_MappingMode = mappingMode;
                            // Older firmware reports only the mode, so the on/off state is derived
                            // from it, Unused meaning Off and any other mode On, with the same
                            // notify-then-store order.
                            if (m_OwnerFocus.Device.ApplicationVersion < 7.006f)
                            {
                                MTBOnOff onOff = (m_MappingMode == MTBFocusMappingMode.MTBFocusMappingModeUnused) ? MTBOnOff.MTBOnOffOff : MTBOnOff.MTBOnOffOn;
                                this.OnMappingOnOffChanged(onOff);
                                m_OnOff = onOff;
                            }
                            break;

                        case 0xD6:		// MAPPING_ON_OFF
                            // Newer firmware reports on/off separately; data[1] is cast straight
                            // to MTBOnOff.
                            MTBOnOff mappingOnOff = (MTBOnOff)data[1];
                            this.OnMappingOnOffChanged(mappingOnOff);
                            m_OnOff = mappingOnOff;
                            break;
                    }
                    break;
            }
        }

        #endregion

        #region Object methods

        /// <summary>
        /// Converts both positions into offset form in place, which changes the caller's array,
        /// then sends the index and the pair on sub-number 0xD1, either synchronously with a
        /// timeout of 20000 or queued through SendMessage. The pair is sent unconverted when either
        /// value is Int32.MinValue.
        /// </summary>
        protected bool SetMappingPositionListEntryCmd(int index, int[] entry, bool synchronous)
        {
            if ((entry[0] != System.Int32.MinValue) && (entry[1] != System.Int32.MinValue))
            {
                // The axis that converts entry[0] depends on m_MappingMode at call time, so a list
                // written before a mode change is converted with the axis of the previous mode.
                entry[0] = ((m_MappingMode == MTBFocusMappingMode.MTBFocusMappingModeXFocus) || (m_MappingMode == MTBFocusMappingMode.MTBFocusMappingModeXFocusYFocus)) ?
                  m_XAxis.UseOffset(entry[0], MTBCtrlContinual.UseOffsetReturn.MTBUO_UnusedToOffset) :
                  m_YAxis.UseOffset(entry[0], MTBCtrlContinual.UseOffsetReturn.MTBUO_UnusedToOffset);

                entry[1] = m_OwnerFocus.UseOffset(entry[1], MTBCtrlContinual.UseOffsetReturn.MTBUO_UnusedToOffset);
            }

            byte[] dataSend = MTBTool.ConvertCan29Data((byte)m_OwnerFocus.CanID, (UInt16)index, entry[0], entry[1]);
            Object dataRec = null;
            bool ok = false;

            if (synchronous)
            {
                MTBCtrlCanPortDevice pd = (MTBCtrlCanPortDevice)m_OwnerFocus.Device;
                ok = pd.CanPort.SendReadCan29Msg(pd.CanNodeAddress, 16, 25,
                  m_CmdNr, 0xD1, dataSend, out dataRec, pd.CanProcID, 20000);
            }
            else
            {
                ok = m_OwnerFocus.SendMessage(27, m_CmdNr, 0xD1, dataSend);
            }
            if (!ok)
            {
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Below version 7.006 the state is derived from a fresh mode read; otherwise sub-number
        /// 0xD6 is read, and a failed read counts as Off.
        /// </summary>
        protected override MTBOnOff ReadMappingOnOff()
        {
            if (m_OwnerFocus.Device.ApplicationVersion < 7.006f)
            {
                return (this.ReadMappingMode() != MTBFocusMappingMode.MTBFocusMappingModeUnused) ? MTBOnOff.MTBOnOffOn : MTBOnOff.MTBOnOffOff;
            }
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerFocus.CanID };
            if (!m_OwnerFocus.SendReadMessage(24, m_CmdNr, 0xD6, dataSend, out data))
            {
                return MTBOnOff.MTBOnOffOff;
            }
            return (MTBOnOff)((byte[])(data))[1];
        }

        /// <summary>
        /// On older firmware, switching Off first remembers the current mode and then sends Unused;
        /// switching On sends m_LastMappingMode, or XFocus when that is Unused. For example, in
        /// XFocusYFocus mode, Off stores XFocusYFocus and sends Unused, and a later On sends
        /// XFocusYFocus again. Newer firmware gets the on/off byte on sub-number 0xD6.
        /// </summary>
        protected override bool SetMappingOnOffCmd(MTBOnOff onOff)
        {
            if (m_OwnerFocus.Device.ApplicationVersion < 7.006f)
            {
                if (m_MappingMode != MTBFocusMappingMode.MTBFocusMappingModeUnused)
                {
                    m_LastMappingMode = m_MappingMode;
                }
                return (this.SetMappingModeCmd((onOff == MTBOnOff.MTBOnOffOff) ?
                    MTBFocusMappingMode.MTBFocusMappingModeUnused :
                    ((m_LastMappingMode == MTBFocusMappingMode.MTBFocusMappingModeUnused) ?
                        MTBFocusMappingMode.MTBFocusMappingModeXFocus :
                        m_LastMappingMode)));
            }
            else
            {
                Object data = null;
                byte[] dataSend = new byte[] { (byte)m_OwnerFocus.CanID, (byte)onOff };
                return m_OwnerFocus.SendReadMessage(25, m_CmdNr,
                  0xD6, dataSend, out data);
            }
        }

        /// <summary>
        /// A failed read gives Unused, which ReadMappingOnOff on older firmware in turn reports as
        /// Off.
        /// </summary>
        protected override MTBFocusMappingMode ReadMappingMode()
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerFocus.CanID };
            if (!m_OwnerFocus.SendReadMessage(24, m_CmdNr, 0xD0, dataSend, out data))
            {
                return MTBFocusMappingMode.MTBFocusMappingModeUnused;
            }
            return (MTBFocusMappingMode)((byte[])(data))[1];
        }

        /// <summary>
        /// Only the mode byte is sent; m_MappingMode is not changed here and is updated only from
        /// incoming messages.
        /// </summary>
        protected override bool SetMappingModeCmd(MTBFocusMappingMode mappingMode)
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerFocus.CanID, (byte)mappingMode };
            return m_OwnerFocus.SendReadMessage(25, m_CmdNr,
              0xD0, dataSend, out data);
        }

        /// <summary>
        /// Reads the list capacity from sub-number 0xD4 as an unsigned 16-bit value at byte 1; a
        /// failed read gives 0.
        /// </summary>
        protected override int ReadMaxMappingPositionListLength()
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerFocus.CanID };
            if (!m_OwnerFocus.SendReadMessage(24, m_CmdNr, 0xD4, dataSend, out data))
            {
                return 0;
            }
            return MTBTool.ConvertCan29UShort((byte[])data, 1);
        }

        /// <summary>
        /// Reads the number of stored pairs from sub-number 0xD3; a failed read and an empty list
        /// both give 0.
        /// </summary>
        protected override int ReadMappingPositionListLength()
        {
            Object data = null;
            byte[] dataSend = new byte[] { (byte)m_OwnerFocus.CanID };
            if (!m_OwnerFocus.SendReadMessage(24, m_CmdNr, 0xD3, dataSend, out data))
            {
                return 0;
            }
            return MTBTool.ConvertCan29UShort((byte[])data, 1);
        }

        /// <summary>
        /// Fetches all pairs in one multi-answer exchange on sub-number 0xD1, taking the stage
        /// position from byte 3 and the focus position from byte 7 of each answer. The last answer
        /// is never decoded, and reading stops at the first pair holding Int32.MinValue. Each
        /// result entry is an int[2], converted with the current mode's stage axis.
        /// </summary>
        protected override ArrayList ReadMappingPositionList()
        {
            Object dataRec = null;

            MTBCtrlCan29Device device = (MTBCtrlCan29Device)m_OwnerFocus.Device;
            byte[] dataSend = new byte[] { (byte)m_OwnerFocus.CanID };
            if (!device.SendReadMultipleCan29Msg(device.CanNodeAddress,
                16, (Int16)MTBCmdClass.READ,
                m_CmdNr, 0xD1, dataSend, out dataRec, device.CanProcID, 0))
            {
                return new ArrayList();
            }

            Object[] answers = (Object[])dataRec;
            List<int[]> focusEntry = new List<int[]>();

            for (int i = 0; i < answers.Length - 1; i++)
            {
                int stagePosition = MTBTool.ConvertCan29Long((byte[])answers[i], 3);
                int focusPosition = MTBTool.ConvertCan29Long((byte[])answers[i], 7);
                if ((stagePosition == System.Int32.MinValue) || (focusPosition == System.Int32.MinValue))
                {
                    break;
                }

                stagePosition = ((m_MappingMode == MTBFocusMappingMode.MTBFocusMappingModeXFocus) || (m_MappingMode == MTBFocusMappingMode.MTBFocusMappingModeXFocusYFocus)) ?
                  m_XAxis.UseOffset(stagePosition, MTBCtrlContinual.UseOffsetReturn.MTBUO_OffsetToUnused) :
                  m_YAxis.UseOffset(stagePosition, MTBCtrlContinual.UseOffsetReturn.MTBUO_OffsetToUnused);
                focusPosition = m_OwnerFocus.UseOffset(focusPosition, MTBCtrlContinual.UseOffsetReturn.MTBUO_OffsetToUnused);
                focusEntry.Add(new int[] { stagePosition, focusPosition });
            }
            return new System.Collections.ArrayList(focusEntry);
        }

        /// <summary>
        /// Every entry except the last is queued and the last is sent synchronously; the first
        /// failure stops the loop. An empty list sends nothing and returns true.
        /// </summary>
        protected override bool SetMappingPositionListCmd(ArrayList list)
        {
            for (int i = 0; i < list.Count - 1; i++)
            {
                if (!SetMappingPositionListEntryCmd(i, (int[])(list[i]), false))
                {
                    return false;
                }
            }
            if ((list.Count > 0) && !SetMappingPositionListEntryCmd(list.Count - 1,
              (int[])(list[list.Count - 1]), true))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A failed read returns the same {MinValue, MinValue} pair that marks an undefined entry.
        /// </summary>
        protected override Int32[] ReadMappingPositionListEntry(int index)
        {
            Object dataRec = null;

            byte[] dataSend = MTBTool.ConvertCan29Data((byte)m_OwnerFocus.CanID, (UInt16)index);

            if (!m_OwnerFocus.SendReadMessage(24, m_CmdNr,
              0xD1, dataSend, out dataRec))
            {
                return new Int32[] { Int32.MinValue, Int32.MinValue };
            }
            int stagePosition = MTBTool.ConvertCan29Long((byte[])dataRec, 3);
            int focusPosition = MTBTool.ConvertCan29Long((byte[])dataRec, 7);
            if ((stagePosition != System.Int32.MinValue) && (focusPosition != System.Int32.MinValue))
            {
                stagePosition = ((m_MappingMode == MTBFocusMappingMode.MTBFocusMappingModeXFocus) || (m_MappingMode == MTBFocusMappingMode.MTBFocusMappingModeXFocusYFocus)) ?
                  m_XAxis.UseOffset(stagePosition, MTBCtrlContinual.UseOffsetReturn.MTBUO_OffsetToUnused) :
                  m_YAxis.UseOffset(stagePosition, MTBCtrlContinual.UseOffsetReturn.MTBUO_OffsetToUnused);
                focusPosition = m_OwnerFocus.UseOffset(focusPosition,
                  MTBCtrlContinual.UseOffsetReturn.MTBUO_OffsetToUnused);
            }
            return new Int32[] { stagePosition, focusPosition };
        }

        /// <summary>
        /// The single-entry write always waits for the device's answer and, like the list write,
        /// converts the caller's array in place.
        /// </summary>
        protected override bool SetMappingPositionListEntryCmd(int index, int[] entry)
        {
            return SetMappingPositionListEntryCmd(index, entry, true);
        }

        /// <summary>
        /// Sends only the CAN ID on sub-number 0xD2 to clear the list; only the success of the
        /// exchange counts.
        /// </summary>
        protected override bool ClearMappingPositionListCmd()
        {
            Object data = null;
            byte[] dataSend = { (byte)m_OwnerFocus.CanID };
            if (!m_OwnerFocus.SendReadMessage(25, m_CmdNr,
              0xD2, dataSend, out data))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends only the CAN ID on sub-number 0xD5; the answer's content is ignored.
        /// </summary>
        protected override bool ActivateFocusMapCmd()
        {
            Object data = null;
            byte[] dataSend = { (byte)m_OwnerFocus.CanID };
            if (!m_OwnerFocus.SendReadMessage(25, m_CmdNr,
              0xD5, dataSend, out data))
            {
                return false;
            }
            return true;
        }
    };
    #endregion
}
