/*
 * Controls a focus stabilizer component over a 29-bit CAN link. Commands go out through
 * SendMessage and SendReadMessage with this component's CAN id as the first payload byte. Device
 * messages come back through OnCanMessageReceived or OnCanMessageReceivedSync into AnalyseMessage,
 * which updates the cached status, error, on/off, period, deviation and exclusive-mode fields and
 * raises the base class change events. Long-running commands reset m_SettledEvent and mark the
 * component busy before sending; the matching completion message stores the error, sets the event
 * and marks the component finished. Lock and Unlock keep a device-side lock in step with the
 * client that holds it, and a flag stops AnalyseMessage from reacting to lock events while either
 * of them is running.
 */
using System;
using System.Threading;

using log4net;

using ZENLELIO.MTB.Api;
using MTBCAN;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// CAN-specific focus stabilizer: it turns the base class operations into CAN read and write
    /// messages for the MTBStab node item and turns incoming messages back into state and events.
    /// </summary>
    public class MTBCtrlCan29FocusStabilizer : MTBCtrlFocusStabilizer
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raw status word from the device; ProcessStatus reads bit 16 as locked and bit 32 as
        /// busy.
        /// </summary>
        private ushort m_Status;
        /// <summary>
        /// Raw error word from the last status read, status event or completion message; only its
        /// low byte is mapped to an exception code.
        /// </summary>
        private ushort m_Error;

        /// <summary>
        /// True only while Lock or Unlock runs; it is cleared in their finally blocks so an
        /// exception cannot leave it set.
        /// </summary>
        private bool m_LockingChanging;

        /// <summary>
        /// Payload of the last find-focus completion message; InitStabilizerPositionCmd resets it
        /// to an empty array before sending and returns it afterwards.
        /// </summary>
        private byte[] m_CompletionData;

        /// <summary>
        /// Creates the focus stabilizer on its device.
        /// </summary>
        public MTBCtrlCan29FocusStabilizer(MTBCtrlDevice device) : base(device)
        {
        }

        /// <summary>
        /// Central dispatcher for incoming messages; it returns without changes unless the message
        /// carries a non-empty byte payload that passes the filter below.
        /// </summary>
        protected virtual void AnalyseMessage(CZCANSRVLib.CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] lBuf = null;
            // A DBNull payload leaves lBuf null, and the next check then drops the message.
            if (message != System.DBNull.Value)
            {
                lBuf = (byte[])message;
            }
            if ((lBuf == null) || (lBuf.Length == 0))
            {
                return;
            }

            // Accepts only write messages from this device's node address for the MTBStab item
            // whose first byte is this component's CAN id or 0; anything else belongs to another
            // component or message type.
            if (
                (lBuf[0] != m_CanID && lBuf[0] != 0) ||
                msgType != CZCANSRVLib.CZCom_MessageType.CZMT_Write || 
                sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress || 
                cmdNr != (short)eCanNodeItem.MTBStab)
            {
                return;
            }

            switch (cmdClass)
            {
                // Property events: each case decodes its payload from byte 1 onward, raises the
                // matching event and caches the value.
                case (short)eCanClass.MTBPropertyEvent:
                    MTBOnOff onOff;
                    MTBFocusStabilizerPeriodicallyOnOffChangedReason reason;
                    int len;
                    byte[] data;
                    uint period;
                    int deviation;

                    switch (cmdSubNr)
                    {
                        // Byte 1 is the on/off state and byte 2 the reason; the event is raised
                        // before m_Reason and m_OnOff are updated, so handlers run while the
                        // fields still hold the previous values.
                        case (short)eCanMTBStab.MTBStabOnOff:
                            onOff = (MTBOnOff)(lBuf[1]);
                            reason = (MTBFocusStabilizerPeriodicallyOnOffChangedReason)(lBuf[2]);
                            this.OnMTBPeriodicallyOnOffChanged(onOff, reason);
                            this.m_Reason = reason;
                            this.m_OnOff = onOff;
                            break;

                        case (short)eCanMTBStab.MTBStabData:
                            // Byte 1 gives the data length and the data starts at byte 2; a length
                            // larger than the payload after those two bytes drops the message,
                            // e.g. a 5-byte buffer allows at most 3 data bytes.
                            len = lBuf[1];
                            if (len > lBuf.Length - 2)
                            {
                                break;
                            }
                            data = new byte[len];
                            Array.Copy(lBuf, 2, data, 0, len);
                            this.OnMTBDataChanged(data, MTBFocusStabilizerDataType.MTBDATA_RESULT_DATA);
                            break;

                        // Sub-number 11 has the same length-prefixed layout as result data but is
                        // delivered as init data.
                        case 11:
                            len = lBuf[1];
                            if (len > lBuf.Length - 2)
                            {
                                break;
                            }
                            data = new byte[len];
                            Array.Copy(lBuf, 2, data, 0, len);
                            this.OnMTBDataChanged(data, MTBFocusStabilizerDataType.MTBDATA_INIT_DATA);
                            break;

                        case (short)eCanMTBStab.MTBStabPeriod:
                            // The period is decoded from byte 1 onward with ConvertCan29ULong, the
                            // same decoding ReadPeriod uses on its reply.
                            period = MTBTool.ConvertCan29ULong(lBuf, 1);
                            this.OnMTBPeriodChanged(period);
                            this.m_Period = period;
                            break;

                        case 7:
                            // Sub-number 7 carries a signed deviation from byte 1, decoded like
                            // the reply of ReadDeviation.
                            deviation = MTBTool.ConvertCan29Long(lBuf, 1);
                            this.OnMTBDeviationChangedEvent(deviation);
                            this.m_Deviation = deviation;
                            break;

                        case 10:
                            // Sub-number 10 carries the exclusive mode as one on/off byte,
                            // matching ReadExclusiveMode.
                            onOff = (MTBOnOff)(lBuf[1]);
                            this.OnMTBExclusiveModeChanged(onOff);
                            this.m_ExclusiveMode = onOff;
                            break;

                        case (short)eCanMTBStab.MTBStabStatus:
                            // Status at offset 1 and error at offset 3, the same layout ReadStatus
                            // reads; ProcessStatus then updates the busy state and reports any
                            // error.
                            this.m_Status = MTBTool.ConvertCan29UShort(lBuf, 1);
                            this.m_Error = MTBTool.ConvertCan29UShort(lBuf, 3);
                            this.ProcessStatus();
                            break;

                        case (short)eCanMTBStab.MTBStabLock:
                            // While Lock or Unlock is running on this object, lock events are
                            // ignored, so this handler does not start a second lock change in the
                            // middle of one.
                            if (m_LockingChanging)
                            {
                                break;
                            }

                            // A nonzero byte 1 means the device reports locked; the local lock is
                            // taken or released for MainClientID only when it differs from the
                            // device. Main-client calls send no device lock message, so they only
                            // update local state.
                            if (lBuf[1] != 0)
                            {
                                if (!IsLocked)
                                {
                                    Lock(MainClientID);
                                }
                            }
                            else
                            {
                                if (IsLocked)
                                {
                                    Unlock(MainClientID);
                                }
                            }
                            break;
                    }
                    break;
                // Completion messages for commands started by InitStabilizerPositionCmd and
                // StabilizeNowCmd; both the plain and the CID-flagged sub-numbers are handled the
                // same way.
                case (short)eCanClass.StandardCommands:
                    switch (cmdSubNr)
                    {
                        case (short)eCanMTBStab.MTBStabFindFocusWithData:
                        case (short)eCanMTBStab.MTBStabFindFocusWithData_CIDFlag:
                            // Layout: byte 1 is the data length, then the data, then an optional
                            // two-byte error; when the length exceeds the payload,
                            // m_CompletionData keeps whatever it held before.
                            byte dataLen = lBuf[1];
                            if (dataLen <= lBuf.Length - 2)
                            {
                                m_CompletionData = new byte[dataLen];
                                Array.Copy(lBuf, 2, m_CompletionData, 0, dataLen);
                            }
                            ushort error = 0;
                            // The error is read only when two bytes follow the data: with dataLen
                            // 3 the buffer needs at least 7 bytes and the error is read from
                            // offset 5; otherwise it counts as 0.
                            if (lBuf.Length >= dataLen + 4)
                            {
                                error = MTBTool.ConvertCan29UShort(lBuf, dataLen + 2);
                            }
                            m_Error = error;
                            // Only a nonzero error calls ProcessStatus, which also recomputes the
                            // busy state from the last known m_Status before the finish below.
                            if (error != 0)
                            {
                                ProcessStatus();
                            }

                            // Setting the event after m_Error and m_CompletionData are written
                            // lets a waiting caller read both once it wakes.
                            m_SettledEvent.Set();
                            m_Device.UpdateComponentIsBusy(m_ID, BusyState.BUSY_FINISHED);
                            break;
                        case (short)eCanMTBStab.MTBStabStep:
                        case (short)eCanMTBStab.MTBStabStep_CIDFlag:
                            // A step completion carries only the optional error at offset 1, which
                            // needs at least 3 bytes; a shorter payload counts as success.
                            error = 0;
                            if (lBuf.Length >= 3)
                            {
                                error = MTBTool.ConvertCan29UShort(lBuf, 1);
                            }
                            m_Error = error;
                            if (error != 0)
                            {
                                ProcessStatus();
                            }

                            m_SettledEvent.Set();
                            m_Device.UpdateComponentIsBusy(m_ID, BusyState.BUSY_FINISHED);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Both receive paths forward to AnalyseMessage unchanged, so asynchronous and synchronous
        /// delivery are handled identically.
        /// </summary>
        protected virtual void OnCanMessageReceived(CZCANSRVLib.CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        protected virtual void OnCanMessageReceivedSync(CZCANSRVLib.CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        /// <summary>
        /// Asks the device whether monitoring is on by reading several properties at once; returns
        /// false only if the request fails.
        /// </summary>
        public bool ReadMonitoringStatus(out int status)
        {
            status = 0;
            
            object lReply;
            byte[] data = new byte[] { (byte)m_CanID };
            if (!((MTBCtrlCan29Device)m_Device).SendReadMultipleCan29Msg(((MTBCtrlCan29Device)m_Device).CanNodeAddress, 16, (short)eCanClass.MTBReadMultipleProperty, (short)eCanNodeItem.MTBStab, (short)eCanMTBStab.MTBStabMonitor, data, out lReply, ((MTBCtrlCan29Device)m_Device).CanProcID))
            {
                return false;
            }

            // The reply is an array of byte buffers; status becomes 1 as soon as any buffer's byte
            // 1 equals the monitor bit, otherwise it stays 0.
            foreach (byte[] buf in (object[])lReply)
            {
                if (buf[1] == (byte)eMTBStab.Monitor)
                {
                    status = 1;
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Refreshes m_Status and m_Error from the device without acting on them; callers run
        /// ProcessStatus afterwards.
        /// </summary>
        public bool ReadStatus()
        {
            object lReply;
            byte[] data = new byte[] { (byte)m_CanID };
            if (!SendReadMessage((short)eCanClass.MTBReadProperty, (short)eCanNodeItem.MTBStab, (short)eCanMTBStab.MTBStabStatus, data, out lReply))
            {
                return false;
            }
            m_Status = MTBTool.ConvertCan29UShort((byte[])lReply, 1);
            m_Error = MTBTool.ConvertCan29UShort((byte[])lReply, 3);
            return true;
        }

        /// <summary>
        /// Derives the busy state from the status bits: e.g. status 0x0030 is both locked and busy
        /// and 0x0000 is neither; either bit set reports BUSY_BUSY. Then it reports a nonzero error
        /// through OnMTBError.
        /// </summary>
        public void ProcessStatus()
        {
            bool locked = (m_Status & 16) == 16;
            bool busy = (m_Status & 32) == 32;
            m_Device.UpdateComponentIsBusy(m_ID, (busy || locked) ? BusyState.BUSY_BUSY : BusyState.BUSY_FINISHED);

            string lErrorMsg = string.Empty;
            MTBExceptionCode lErrCode;
            if ((lErrCode = GetMTBExceptionCode(m_Error, out lErrorMsg)) != MTBExceptionCode.MessageSuccess)
            {
                OnMTBError(lErrCode, lErrorMsg);
            }
        }

        /// <summary>
        /// Maps the low byte of an error word to an exception code and a localized message. E.g.
        /// 0x0161 has low byte 0x61, which is 97, giving FocusStabilizerFocusLocked; low bytes
        /// without a case give FocusStabilizerError.
        /// </summary>
        private MTBExceptionCode GetMTBExceptionCode(ushort errorCode, out string errorMsg)
        {
            MTBExceptionCode lErrCode;
            string lErrMsg;

            switch (errorCode & 0xFF)
            {
                case 0:
                    lErrMsg = String.Empty;
                    lErrCode = MTBExceptionCode.MessageSuccess;
                    break;
                case 13:
                    lErrMsg = MTBResource.Instance.GetResString("errCommandToHardwareNotAllowed");
                    lErrCode = MTBExceptionCode.CommandToHardwareNotAllowed;
                    break;
                case 14:
                    lErrMsg = MTBResource.Instance.GetResString("errDeviceNotInitialized");
                    lErrCode = MTBExceptionCode.DeviceNotInitialized;
                    break;
                case 37:
                    lErrMsg = MTBResource.Instance.GetResString("errDeviceMotionDisabled");
                    lErrCode = MTBExceptionCode.DeviceMotionIsDisabled;
                    break;
                case 96:
                    lErrMsg = MTBResource.Instance.GetResString("errFocusStabilizerPositionInit");
                    lErrCode = MTBExceptionCode.FocusStabilizerPositionInit;
                    break;
                case 97:
                    lErrMsg = MTBResource.Instance.GetResString("errFocusStabilizerFocusLocked");
                    lErrCode = MTBExceptionCode.FocusStabilizerFocusLocked;
                    break;
                case 98:
                    lErrMsg = MTBResource.Instance.GetResString("errFocusStabilizerFocusLockingFailed");
                    lErrCode = MTBExceptionCode.FocusStabilizerFocusLockingFailed;
                    break;
                case 99:
                    lErrMsg = MTBResource.Instance.GetResString("errFocusStabilizerFocusOnLimit");
                    lErrCode = MTBExceptionCode.FocusStabilizerFocusOnLimit;
                    break;
                case 100:
                    lErrMsg = MTBResource.Instance.GetResString("errFocusStabilizerCamera");
                    lErrCode = MTBExceptionCode.FocusStabilizerCameraStabilizerError;
                    break;
                case 101:
                    lErrMsg = MTBResource.Instance.GetResString("errFocusStabilizerMaximum");
                    lErrCode = MTBExceptionCode.FocusStabilizerMaximum;
                    break;
                default:
                    lErrMsg = MTBResource.Instance.GetResString("errFocusStabilizer");
                    lErrCode = MTBExceptionCode.FocusStabilizerError;
                    break;
            }
            // The hex code of the low byte, e.g. "0x61", is passed as argument {0} when the
            // resource text is formatted.
            errorMsg = String.Format(lErrMsg, string.Format("0x{0:X2}", (errorCode & 0xFF)));

            return lErrCode;
        }

        /// <summary>
        /// Completes base initialization, then syncs monitoring and status with the device;
        /// communication failures return false and exceptions are rethrown as InitNotSuccessful.
        /// </summary>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware())
            {
                return false;
            }

            try
            {
                int status = 0;
                bool lSuccess = ReadMonitoringStatus(out status);

                if (lSuccess)
                {
                    // If the device is already monitoring, StartMonitoring re-enables it and reads
                    // status itself; otherwise only the status is read.
                    if (status != 0)
                    {
                        StartMonitoring(MainClientID);
                    }
                    else
                    {
                        lSuccess = ReadStatus();
                    }
                }

                if (lSuccess)
                {
                    ProcessStatus();
                }

                // Setting ConfigurationHasChanged on failure records that the hardware state could
                // not be confirmed.
                if (!lSuccess)
                {
                    ConfigurationHasChanged = true;
                    TraceConfigChanged("Communication error", "", "");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ConfigurationHasChanged = true;
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.InitNotSuccessful, ex);
            }

            return true;
        }

        /// <summary>
        /// Reply byte 1 is the on/off state and byte 2 the reason; if the read fails, both come
        /// back as their enum defaults.
        /// </summary>
        protected override MTBOnOff ReadStabilizePeriodically(out MTBFocusStabilizerPeriodicallyOnOffChangedReason reason)
        {
            reason = default(MTBFocusStabilizerPeriodicallyOnOffChangedReason);
            
            object lReply;
            byte[] data = new byte[] { (byte)m_CanID };
            if (!SendReadMessage((short)eCanClass.MTBReadProperty, (short)eCanNodeItem.MTBStab, (short)eCanMTBStab.MTBStabOnOff, data, out lReply))
            {
                return default(MTBOnOff);
            }

            byte onOff = ((byte[])lReply)[1];
            reason = (MTBFocusStabilizerPeriodicallyOnOffChangedReason)((byte[])lReply)[2];
            return (MTBOnOff)onOff;
        }

        /// <summary>
        /// Sends the CAN id, the on/off byte and the period in one write; while the component is
        /// locked, the CID-flagged sub-number is used instead of the plain one.
        /// </summary>
        protected override bool StabilizePeriodicallyCmd(MTBOnOff onOff, uint period)
        {
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, (byte)onOff, period);
            if (!SendMessage((short)eCanClass.MTBWriteProperty, (short)eCanNodeItem.MTBStab, (short)(m_IsLocked ? eCanMTBStab.MTBStabOnOff_CIDFlag : eCanMTBStab.MTBStabOnOff), data))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 0 when the read fails; otherwise decodes the period from reply offset 1.
        /// </summary>
        protected override uint ReadPeriod()
        {
            object lReply;
            byte[] data = new byte[] { (byte)m_CanID };
            if (!SendReadMessage((short)eCanClass.MTBReadProperty, (short)eCanNodeItem.MTBStab, (short)eCanMTBStab.MTBStabPeriod, data, out lReply))
            {
                return 0;
            }

            return MTBTool.ConvertCan29ULong((byte[])lReply, 1);
        }

        /// <summary>
        /// Writes only the period; like the on/off write, it picks the CID-flagged sub-number while
        /// m_IsLocked is set.
        /// </summary>
        protected override bool SetPeriodCmd(uint period)
        {
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, period);
            if (!SendMessage((short)eCanClass.MTBWriteProperty, (short)eCanNodeItem.MTBStab, (short)(m_IsLocked ? eCanMTBStab.MTBStabPeriod_CIDFlag : eCanMTBStab.MTBStabPeriod), data))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts one stabilization step. Busy is marked and m_SettledEvent is reset before sending
        /// so the step completion in AnalyseMessage cannot be lost; a failed send marks the
        /// component finished again.
        /// </summary>
        protected override bool StabilizeNowCmd(MTBCmdSetModes mode, int timeout)
        {
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID);

            m_Device.UpdateComponentIsBusy(m_ID, BusyState.BUSY_STARTED);
            m_SettledEvent.Reset();
            if (!SendMessage((short)eCanClass.MTBExecute, (short)eCanNodeItem.MTBStab, (short)(m_IsLocked ? eCanMTBStab.MTBStabStep_CIDFlag : eCanMTBStab.MTBStabStep), data))
            {
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.BUSY_FINISHED);
                return false;
            }

            bool lSuccess = DoSynchronous(mode, timeout);

            // In WAIT mode, a nonzero error stored by the completion message makes the call fail
            // even if DoSynchronous succeeded.
            if (((mode & MTBCmdSetModes.WAIT) == MTBCmdSetModes.WAIT) && m_Error != 0)
            {
                return false;
            }

            return lSuccess;
        }

        /// <summary>
        /// Sends optional init data with a find-focus command and returns the data from the
        /// completion message, or an empty array on rejection, send failure or a WAIT-mode error.
        /// </summary>
        protected override byte[] InitStabilizerPositionCmd(byte[] data, MTBCmdSetModes mode, int timeout)
        {
            byte[] lNullData = new byte[0];

            // The data length travels in a single byte, so more than 255 bytes is rejected before
            // anything is sent.
            if (data != null && data.Length > byte.MaxValue)
            {
                return lNullData;
            }

            m_Device.UpdateComponentIsBusy(m_ID, BusyState.BUSY_STARTED);
            byte[] lData;
            // Null data is sent as a zero length with no data bytes; otherwise the length byte is
            // followed by the data.
            if (data == null)
            {
                lData = MTBTool.ConvertCan29Data((byte)m_CanID, (byte)0x00);
            }
            else
            {
                lData = MTBTool.ConvertCan29Data((byte)m_CanID, (byte)data.Length, data);
            }

            m_SettledEvent.Reset();
            // Resetting to empty before sending means that, without a completion message, an empty
            // array is returned rather than the data of an earlier run.
            m_CompletionData = lNullData;
            if (!SendMessage((short)eCanClass.MTBExecute, (short)eCanNodeItem.MTBStab, (short)(m_IsLocked ? eCanMTBStab.MTBStabFindFocusWithData_CIDFlag : eCanMTBStab.MTBStabFindFocusWithData), lData))
            {
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.BUSY_FINISHED);
                return lNullData;
            }

            // The result of DoSynchronous is not used here; the outcome is judged by m_Error in
            // WAIT mode and otherwise by whatever m_CompletionData holds at this point.
            DoSynchronous(mode, timeout);

            if (((mode & MTBCmdSetModes.WAIT) == MTBCmdSetModes.WAIT) && m_Error != 0)
            {
                return lNullData;
            }

            return m_CompletionData;
        }

        /// <summary>
        /// Result data is read with sub-number 2 and any other type with 11; the reply is
        /// length-prefixed from byte 1, and null means the read failed or the reply is too short or
        /// inconsistent.
        /// </summary>
        protected override byte[] ReadStabilizerData(MTBFocusStabilizerDataType type)
        {
            object lReply;

            byte[] data = new byte[] { (byte)m_CanID };
            if (!SendReadMessage((short)eCanClass.MTBReadProperty, (short)eCanNodeItem.MTBStab, (short)(type == MTBFocusStabilizerDataType.MTBDATA_RESULT_DATA ? 2 : 11), data, out lReply))
            {
                return null;
            }

            if ((lReply == null) || (((byte[])lReply).Length < 2))
            {
                return null;
            }

            int len = ((byte[])lReply)[1];
            if (len > ((byte[])lReply).Length - 2)
            {
                return null;
            }

            byte[] buf = null;

            // For device application versions below 1.0061, a second read with sub-number 19 is
            // appended. E.g. len 6 and a 5-byte second reply give 10 bytes: 6 from offset 2 of the
            // first reply, then 4 from offset 1 of the second.
            if (len > 0 && m_Device.ApplicationVersion < 1.0061)
            {
                object lReply2;
                SendReadMessage((short)eCanClass.MTBReadProperty, (short)eCanNodeItem.MTBStab, 19, data, out lReply2);

                if (lReply2 != null)
                {
                    buf = new byte[len + ((byte[])lReply2).Length - 1];
                    Array.Copy((byte[])lReply, 2, buf, 0, len);
                    Array.Copy((byte[])lReply2, 1, buf, len, ((byte[])lReply2).Length - 1);
                }
                else
                {
                    buf = new byte[len];
                    Array.Copy((byte[])lReply, 2, buf, 0, len);
                }
            }
            else
            {
                buf = new byte[len];
                Array.Copy((byte[])lReply, 2, buf, 0, len);
            }

            return buf;
        }

        /// <summary>
        /// int.MinValue is returned when the read fails; otherwise the signed value is decoded from
        /// reply offset 1.
        /// </summary>
        protected override int ReadDeviation()
        {
            object lReply;
            byte[] data = new byte[] { (byte)m_CanID };
            if (!SendReadMessage((short)eCanClass.MTBReadProperty, (short)eCanNodeItem.MTBStab, 7, data, out lReply))
            {
                return int.MinValue;
            }

            return MTBTool.ConvertCan29Long((byte[])lReply, 1);
        }

        /// <summary>
        /// Reply byte 1 is the exclusive mode; a failed read yields the default on/off value.
        /// </summary>
        protected override MTBOnOff ReadExclusiveMode()
        {
            object lReply;
            byte[] data = new byte[] { (byte)m_CanID };
            if (!SendReadMessage((short)eCanClass.MTBReadProperty, (short)eCanNodeItem.MTBStab, 10, data, out lReply))
            {
                return default(MTBOnOff);
            }

            return (MTBOnOff)((byte[])lReply)[1];
        }

        /// <summary>
        /// Uses sub-number 138 while locked and 10 otherwise, following the same plain/CID-flagged
        /// choice as the other writes.
        /// </summary>
        protected override bool SetExclusiveModeCmd(MTBOnOff onOff)
        {
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, (byte)onOff);
            if (!SendMessage((short)eCanClass.MTBWriteProperty, (short)eCanNodeItem.MTBStab, (short)(m_IsLocked ? 138 : 10), data))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// After the base call and the device write succeed, status is read and processed, then
        /// each property is read once and its change event raised, so subscribers start from
        /// current values.
        /// </summary>
        public override bool StartMonitoring(string clientID)
        {
            if (!base.StartMonitoring(clientID))
            {
                return false;
            }

            //Set the bit for the focus stabilizer component monitoring (0x10)
            //Enable monitoring in the device
            byte[] data = new byte[] { (byte)m_CanID, (byte)eMTBStab.Monitor };
            if (!SendMessage((short)eCanClass.MTBWriteProperty, (short)eCanNodeItem.MTBStab, (short)eCanMTBStab.MTBStabMonitor, data))
            {
                return false;
            }

            // The status read is the last step whose failure returns false; the property reads
            // that follow ignore read failures and report their fallback values.
            if (!ReadStatus())
            {
                return false;
            }
            ProcessStatus();

            MTBFocusStabilizerPeriodicallyOnOffChangedReason reason;
            MTBOnOff onOff = ReadStabilizePeriodically(out reason);
            OnMTBPeriodicallyOnOffChanged(onOff, reason);
            m_OnOff = onOff;
            m_Reason = reason;

            uint period = ReadPeriod();
            OnMTBPeriodChanged(period);
            m_Period = period;

            int deviation = ReadDeviation();
            OnMTBDeviationChangedEvent(deviation);
            m_Deviation = deviation;

            onOff = ReadExclusiveMode();
            OnMTBExclusiveModeChanged(onOff);
            m_ExclusiveMode = onOff;

            return true;
        }

        /// <summary>
        /// Base bookkeeping runs first; only if it succeeds is the stop sub-number written with the
        /// same monitor bit.
        /// </summary>
        public override bool StopMonitoring(string clientID)
        {
            if (!base.StopMonitoring(clientID))
            {
                return false;
            }

            //Clear the bit for the focus stabilizer component monitoring (0x10)
            //Disable monitoring in the device
            byte[] data = new byte[] { (byte)m_CanID, (byte)eMTBStab.Monitor };
            return SendMessage((short)eCanClass.MTBWriteProperty, (short)eCanNodeItem.MTBStab, (short)eCanMTBStab.MTBStabMonitorStop, data);
        }

        /// <summary>
        /// Rules: when already locked, the main client gets true, the current holder gets false and
        /// any other client an exception. Otherwise the client must be the main client or
        /// registered with MTBClientMgr.
        /// </summary>
        public override bool Lock(string clientID)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("Lock ID " + clientID);
            }

            m_LockingChanging = true;
            try
            {
                bool lMainClient = clientID == MainClientID;

                if (IsLocked)
                {
                    if (lMainClient)
                    {
                        return true;
                    }
                    if (m_LockerClientID == clientID)
                    {
                        return false;
                    }
                    else
                    {
                        throw new MTBException(MTBResource.Instance.GetResString("errAlreadyLocked"), MTBExceptionCode.ComponentIsAlreadyLocked);
                    }
                }

                if (!lMainClient && !MTBClientMgr.Contains(clientID))
                {
                    throw new MTBException(MTBResource.Instance.GetResString("errClientNotAvailable"), MTBExceptionCode.InvalidClientIDOrConnectionKey, new object[] { clientID });
                }

                // Only non-main clients on a component that can be locked send the device lock
                // request; a failed request returns false before any local state changes.
                if ((m_Accessibility & MTBMM3DAccessibility.CAN_BE_LOCKED) != 0 && !lMainClient)
                {
                    byte[] data = new byte[] { (byte)m_CanID, 1 };
                    object lReply;
                    if (!SendReadMessage((short)eCanClass.MTBExecute, (short)eCanNodeItem.MTBStab, (short)eCanMTBStab.MTBStabLock, data, out lReply))
                    {
                        return false;
                    }
                }

                // Local state is updated before the event is raised, so handlers see IsLocked
                // already true.
                m_LockerClientID = clientID;
                IsLocked = true;
                OnMTBLockingChanged(true);

                return true;
            }
            finally
            {
                m_LockingChanging = false;
            }
        }

        /// <summary>
        /// A non-main client that does not hold the lock gets false; the main client can always
        /// unlock.
        /// </summary>
        public override bool Unlock(string clientID)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("Unlock ID " + clientID);
            }
            m_LockingChanging = true;
            try
            {
                bool lMainClient = clientID == MainClientID;

                if (!lMainClient && !IsLockedForClient(clientID))
                {
                    return false;
                }

                // The device unlock request is sent for non-main clients on lockable components,
                // but its result is not checked; local state is cleared either way.
                if ((m_Accessibility & MTBMM3DAccessibility.CAN_BE_LOCKED) != 0 && !lMainClient)
                {
                    byte[] data = new byte[] { (byte)m_CanID, 0 };
                    object lReply;
                    SendReadMessage((short)eCanClass.MTBExecute, (short)eCanNodeItem.MTBStab, (short)eCanMTBStab.MTBStabLock, data, out lReply);
                }

                m_LockerClientID = "";
                IsLocked = false;
                OnMTBLockingChanged(false);

                return true;
            }
            finally
            {
                m_LockingChanging = false;
            }
        }
    }
}
