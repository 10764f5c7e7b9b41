/*
 * Drives a focus stabilizer on a CAN29 node. API calls become CAN read, write and execute
 * messages, and incoming CAN answers and property events become cached state and client events.
 * Commands that run on the device mark the component BusyLocal, reset m_SettledEvent, send, and
 * may wait in DoSynchronous; AnalyseMessage later stores the returned error word, marks the
 * component Idle and sets the event. Cached values such as m_OnOff, m_Period and the usage flags
 * are refreshed by property events while monitoring, or by direct reads in the getters otherwise.
 * Each public command checks accessibility and then the lock: calls without a client ID refuse any
 * lock, and calls with one refuse only another client's lock.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Reflection;
using log4net;
using ZENLELIO.MTB.Api;
using MTBCAN;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Adds the CAN29 message layout of this device to the inherited focus stabilizer behaviour.
    /// Fields such as m_Focus, m_OnOff, m_Reason, m_Period, m_SignalQuality, m_OperationMode and
    /// m_SettledEvent are inherited, and this class keeps them in step with the device's answers
    /// and events.
    /// </summary>
    public class MTBCtrlCan29FocusStabilizer2 : MTBCtrlFocusStabilizer2Base, IMTBFocusStabilizer2, IMTBComponent, IMTBBase, IMTBIdent
    {
        #region Trace configuration

        /// <summary>
        /// Logger keyed on the declaring type; Lock and Unlock use it to trace the client ID when
        /// debug logging is enabled.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Private

        // Device status bits
        private UInt16 m_Status = 0;
        // Auto focus error
        private UInt16 m_Error = 0;
        /// <summary>
        /// True while Lock or Unlock is running. A MTBStabLock property event that arrives
        /// meanwhile, possibly the device echoing that same command, is then ignored instead of
        /// calling Lock or Unlock a second time.
        /// </summary>
        private Boolean m_LockingChanging = false;

        /// <summary>
        /// Result bytes of the last find-focus-with-data command. DetermineStabilizingPositionCmd
        /// resets it to an empty array before sending, and AnalyseMessage replaces it with the
        /// answer's payload, so a caller does not receive data left over from an earlier command.
        /// </summary>
        private byte[] m_CompletionData = null;

        /// <summary>
        /// Piezo focus axis, looked up by name in FinishInitialization. When it is set, piezo
        /// positions from the device are offset-corrected and scaled through it; when it is null
        /// they pass through as raw steps.
        /// </summary>
        protected MTBCtrlAxis m_PiezoFocus = null;

        /// <summary>
        /// Last known locate mode state together with the reason the device gave for it.
        /// OnMTBLocateModeOnOffChanged compares a new pair against both fields to drop repeated
        /// notifications.
        /// </summary>
        protected MTBOnOff m_LocateOnOff = MTBOnOff.Off;
        protected MTBFocusStabilizer2ResultType m_LocateReason = MTBFocusStabilizer2ResultType.NormalEnd;
        /// <summary>
        /// Cached usage switches. Property events update them while monitoring, and the getters
        /// read them fresh from the device when not monitoring.
        /// </summary>
        protected MTBOnOff m_VariableTubelensUsage = MTBOnOff.Off;
        protected MTBOnOff m_ReferenceModeUsage = MTBOnOff.Off;
        protected MTBOnOff m_PiezoFocusUsage = MTBOnOff.Off;

        /// <summary>
        /// Creates the focus stabilizer on its device.
        /// </summary>
        public MTBCtrlCan29FocusStabilizer2(MTBCtrlDevice device) : base(device)
        {
        }

        // Analyse Can29Msg.
        protected virtual void AnalyseMessage(CZCANSRVLib.CZCom_MessageType msgType, Int16 destAddr,
            Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, object message)
        {
            // message = 1 byte Datalenght + n*byte Data
            byte[] data = null;
            // Both receive paths feed this handler. A message is processed only when its payload
            // is a non-empty byte array, byte 0 is m_CanID or 0, the type is an OK answer, it
            // comes from this component's node address and the command number is MTBStab;
            // otherwise it returns without effect. A DBNull message has no payload, so data stays
            // null and the empty check drops it.
            if (message != System.DBNull.Value)
            {
                data = (byte[])message;
            }

            // Check Data
            if (data == null || data.Length == 0)
            {
                return;
            }
            // Check canID
            if ((data[0] != m_CanID) && (data[0] != 0))			// CanID must be the same as set in hardware
            {
                return;
            }

            // Any other message type is dropped here, so command failures are seen only through
            // the error bytes carried inside an OK answer.
            if (msgType != CZCANSRVLib.CZCom_MessageType.CZCom_Ans_Ok)
            {
                return;
            }
            // Check SourceAdr
            if (sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress)
            {
                return;
            }

            // Check command number
            if (cmdNr != (short)eCanNodeItem.MTBStab)
            {
                return;
            }

            // MTBPropertyEvent messages update cached properties and raise change events.
            // StandardCommands messages complete the commands this class starts with MTBExecute.
            // Any other class is ignored.
            switch (cmdClass)
            {
                case (short)eCanClass.MTBPropertyEvent:
                    {
                        switch (cmdSubNr)
                        {
                            case (short)eCanMTBStab.MTBStabOnOff:
                                {
                                    // Byte 1 holds the on/off state and byte 2 the reason; byte 0
                                    // is the m_CanID checked above.
                                    MTBOnOff onOff = (MTBOnOff)data[1];
                                    MTBFocusStabilizer2ResultType reason = (MTBFocusStabilizer2ResultType)data[2];
                                    // Raised before m_Reason and m_OnOff are overwritten, so the
                                    // handler still sees the previous pair.
                                    OnMTBPeriodicallyOnOffChanged(onOff, reason);
                                    m_Reason = reason;
                                    m_OnOff = onOff;
                                } break;
                            case (short)eCanMTBStab.MTBStabData:
                                {
                                    // Copies the payload without the m_CanID byte; for example, a
                                    // 6-byte message yields 5 bytes of stabilizer data.
                                    Int32 length = data.Length - 1;
                                    byte[] newData = new byte[length];
                                    Array.Copy(data, 1, newData, 0, length);
                                    OnMTBDataChanged(newData);
                                } break;
                            case (short)eCanMTBStab.MTBStabStep:
                                {
                                    // Layout of a step event: result in byte 1, signal quality in
                                    // byte 2, focus position from byte 3 and piezo position from
                                    // byte 7, four bytes apart. An optional 16-bit error starts at
                                    // byte 11 and exists only when the message has at least 13
                                    // bytes; shorter messages report Success.
                                    MTBFocusStabilizer2ResultType result = (MTBFocusStabilizer2ResultType)data[1];
                                    byte signalQuality = data[2];
                                    int focusPosition = MTBTool.ConvertCan29Long(data, 3);
                                    int piezoFocusPosition = MTBTool.ConvertCan29Long(data, 7);
                                    MTBExceptionCode exceptionCode = MTBExceptionCode.Success;
                                    if (data.Length >= 13)
                                    {
                                        UInt16 canErrorCode = MTBTool.ConvertCan29UShort(data, 11);
                                        string errorMsg;
                                        exceptionCode = GetMTBExceptionCode(canErrorCode, out errorMsg);
                                    }
                                    // Positions arrive as raw device steps. UseOffset with Steps
                                    // applies the axis offset, and a missing axis leaves the raw
                                    // value in the trace positions.
                                    int traceFocusPosition = focusPosition;
                                    if (m_Focus != null)
                                    {
                                        traceFocusPosition = m_Focus.UseOffset(focusPosition, MTBCtrlContinual.UseOffsetReturn.Steps);
                                    }
                                    int tracePiezoFocusPosition = piezoFocusPosition;
                                    if (m_PiezoFocus != null)
                                    {
                                        tracePiezoFocusPosition = m_PiezoFocus.UseOffset(piezoFocusPosition, MTBCtrlContinual.UseOffsetReturn.Steps);
                                    }
                                    // The event fires before m_SignalQuality takes the new value.
                                    OnMTBStabilizingCycleFinished(result, signalQuality, traceFocusPosition,
                                        tracePiezoFocusPosition, exceptionCode);
                                    m_SignalQuality = signalQuality;
                                } break;
                            case (short)eCanMTBStab.MTBStabPeriod:
                                {
                                    // Unsigned 32-bit period starting at byte 1; the event is
                                    // raised before m_Period changes.
                                    UInt32 period = MTBTool.ConvertCan29ULong(data, 1);
                                    OnMTBPeriodChanged(period);
                                    m_Period = period;
                                } break;
                            case (short)eCanMTBStab.MTBStabStatus:
                                {
                                    //First Byte Status, second Byte ErrorCode
                                    m_Status = MTBTool.ConvertCan29UShort(data, 1);
                                    // Status word from offset 1 and error word from offset 3.
                                    // ProcessStatus then recomputes the busy state and reports the
                                    // error if it is nonzero.
                                    m_Error = MTBTool.ConvertCan29UShort(data, 3);
                                    ProcessStatus();
                                } break;
                            case (short)eCanMTBStab.MTBStabLock:
                                {
                                    if (m_LockingChanging)		// dont change locking when Lockcommand in work
                                    {
                                        return;
                                    }
                                    // Byte 1 equal to 0 means unlocked; any other value means
                                    // locked. The device lock is mirrored as a lock by the main
                                    // client, which Lock and Unlock keep local, so nothing is sent
                                    // back. The IsLocked checks stop a repeated event from
                                    // relocking or unlocking twice and raising OnMTBLockingChanged
                                    // again.
                                    if (data[1] == 0)
                                    {
                                        if (IsLocked)
                                        {
                                            Unlock(MainClientID);
                                        }
                                    }
                                    else
                                    {
                                        if (!IsLocked)
                                        {
                                            Lock(MainClientID);
                                        }
                                    }
                                } break;
                            case (short)eCanMTBStab.MTBStabOperationMode:
                                {
                                    // Byte 1 is cast directly to the operation mode enum; the
                                    // event is raised before m_OperationMode changes.
                                    MTBFocusStabilizer2OperationMode mode = (MTBFocusStabilizer2OperationMode)data[1];
                                    OnMTBOperationModeChanged(mode);
                                    m_OperationMode = mode;
                                } break;
                            case (short)eCanMTBStab.MTBStabVariableTubelensUsage:
                                {
                                    // Byte 1 carries the new variable tubelens usage; the event
                                    // runs before the cache is overwritten.
                                    MTBOnOff onOff = (MTBOnOff)data[1];
                                    OnMTBVariableTubelensUsageChanged(onOff);
                                    m_VariableTubelensUsage = onOff;
                                } break;
                            case (short)eCanMTBStab.MTBStabReferenceModeUsage:
                                {
                                    // Byte 1 carries the new reference mode usage; the event runs
                                    // before the cache is overwritten.
                                    MTBOnOff onOff = (MTBOnOff)data[1];
                                    OnMTBReferenceModeUsageChanged(onOff);
                                    m_ReferenceModeUsage = onOff;
                                } break;
                            case (short)eCanMTBStab.MTBStabPiezoFocusUsage:
                                {
                                    // Byte 1 carries the new piezo focus usage; the event runs
                                    // before the cache is overwritten.
                                    MTBOnOff onOff = (MTBOnOff)data[1];
                                    OnMTBPiezoFocusUsageChanged(onOff);
                                    m_PiezoFocusUsage = onOff;
                                } break;
                            case (short)eCanMTBStab.MTBStabLocateMode:
                                {
                                    // Same layout as the on/off event: state in byte 1, reason in
                                    // byte 2.
                                    MTBOnOff onOff = (MTBOnOff)data[1];
                                    MTBFocusStabilizer2ResultType reason = (MTBFocusStabilizer2ResultType)data[2];
                                    // The event runs while m_LocateOnOff and m_LocateReason still
                                    // hold the old pair, which lets OnMTBLocateModeOnOffChanged
                                    // skip an unchanged pair. Assigning the fields first would
                                    // make every pair look unchanged and suppress the event.
                                    OnMTBLocateModeOnOffChanged(onOff, reason);
                                    m_LocateReason = reason;
                                    m_LocateOnOff = onOff;
                                } break;
                            default: break;
                        }
                    } break;
                case (short)eCanClass.StandardCommands:
                    {
                        switch (cmdSubNr)
                        {
                            // The eight sub-commands answer the commands sent by
                            // DetermineStabilizingPositionCmd, FindFocusCmd, StabilizeNowCmd and
                            // StopCmd, each in a plain and a _CIDFlag form. All of them end the
                            // command in the same way.
                            case (short)eCanMTBStab.MTBStabFindFocusWithData:
                            case (short)eCanMTBStab.MTBStabFindFocusWithData_CIDFlag:
                            case (short)eCanMTBStab.MTBStabStep:
                            case (short)eCanMTBStab.MTBStabStep_CIDFlag:
                            case (short)eCanMTBStab.MTBStabStop:
                            case (short)eCanMTBStab.MTBStabStop_CIDFlag:
                            case (short)eCanMTBStab.MTBStabFindFocus:
                            case (short)eCanMTBStab.MTBStabFindFocus_CIDFlag:
                                {
                                    // length is the expected message size, and its last two bytes
                                    // are the command error status; the positions stay 0 except
                                    // for FindFocus answers.
                                    int length = 0;
                                    int focusPos = 0;
                                    int piezoFocusPosition = 0;
                                    switch (cmdSubNr)
                                    {
                                        case (short)eCanMTBStab.MTBStabFindFocusWithData:
                                        case (short)eCanMTBStab.MTBStabFindFocusWithData_CIDFlag:
                                            // Variable length: the error is taken from the last
                                            // two bytes of whatever arrived. For a 12-byte
                                            // message, count is 9, bytes 1 to 9 become
                                            // m_CompletionData, and bytes 10 and 11 are the error.
                                            length = data.Length;
                                            // the last two bytes are reserved for the command error status,
                                            // nominal message length is 1 byte CAN ID + <command length> bytes data + 2 bytes command error status
                                            Int32 count = data.Length - 3;
                                            // With count 0 or less, m_CompletionData keeps the
                                            // empty array that was set before sending.
                                            if (count > 0)
                                            {
                                                m_CompletionData = new byte[count];
                                                Array.Copy(data, 1, m_CompletionData, 0, count);
                                            }
                                            break;
                                        case (short)eCanMTBStab.MTBStabFindFocus:
                                        case (short)eCanMTBStab.MTBStabFindFocus_CIDFlag:
                                            // FindFocus answer: m_CanID, focus position from byte
                                            // 1, piezo position from byte 5, signal quality in
                                            // byte 9 and error status in bytes 10 and 11, twelve
                                            // bytes in all.
                                            length = 3 + 9;
                                            focusPos = MTBTool.ConvertCan29Long(data, 1);
                                            if (m_Focus != null)
                                            {
                                                focusPos = m_Focus.UseOffset(focusPos, MTBCtrlContinual.UseOffsetReturn.Steps);
                                            }
                                            piezoFocusPosition = MTBTool.ConvertCan29Long(data, 5);
                                            if (m_PiezoFocus != null)
                                            {
                                                piezoFocusPosition = m_PiezoFocus.UseOffset(piezoFocusPosition, MTBCtrlContinual.UseOffsetReturn.Steps);
                                            }
                                            m_SignalQuality = data[9];
                                            break;
                                        case (short)eCanMTBStab.MTBStabStep:
                                        case (short)eCanMTBStab.MTBStabStep_CIDFlag:
                                        case (short)eCanMTBStab.MTBStabStop:
                                        case (short)eCanMTBStab.MTBStabStop_CIDFlag:
                                            // Step and Stop answers carry only m_CanID and the two
                                            // error bytes, so the error is read from byte 1.
                                            length = 3;
                                            break;
                                    }
                                    // A message shorter than expected leaves errorCode at 0 and is
                                    // treated as success.
                                    UInt16 errorCode = 0;
                                    if (data.Length >= length)
                                    {
                                        errorCode = MTBTool.ConvertCan29UShort(data, length - 2);
                                    }
                                    // m_Error is written before m_SettledEvent is set because the
                                    // waiting command checks m_Error right after DoSynchronous
                                    // returns. m_Error is also the value ProcessStatus reports.
                                    m_Error = errorCode;
                                    if (errorCode != 0)
                                    {
                                        ProcessStatus();
                                    }

                                    // Only FindFocus answers raise a cycle-finished event. A
                                    // nonzero error makes the result Aborted, and zero makes it
                                    // NormalEnd; the error word is mapped to an exception code for
                                    // the handlers.
                                    switch(cmdSubNr)
                                    {
                                        case (short)eCanMTBStab.MTBStabFindFocus:
                                        case (short)eCanMTBStab.MTBStabFindFocus_CIDFlag:
                                            {
                                                string errorMsg;
                                                OnMTBStabilizingCycleFinished(
                                                    ((errorCode != 0) ? 
                                                        MTBFocusStabilizer2ResultType.Aborted : 
                                                        MTBFocusStabilizer2ResultType.NormalEnd), m_SignalQuality,
                                                    focusPos, piezoFocusPosition, GetMTBExceptionCode(errorCode,
                                                    out errorMsg));
                                            } break;
                                    }
                                    // Clearing busy and setting m_SettledEvent release a caller
                                    // waiting in DoSynchronous. This happens for every one of the
                                    // eight answers, with or without an error.
                                    m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
                                    m_SettledEvent.Set();
                                } break;
                            case (short)eCanMTBStab.MTBStabPiezoFocusUsage:
                                {
                                    // Only a 4-byte answer with a nonzero error is acted on. The
                                    // on/off state in byte 1 is published and cached, and the
                                    // mapped error goes to OnMTBError; an answer with error 0
                                    // changes nothing here.
                                    if (data.Length == 4)
                                    {
                                        UInt16 errorCode = MTBTool.ConvertCan29UShort(data, 2);
                                        if (errorCode != 0)
                                        {
                                            MTBOnOff onOff = (MTBOnOff)data[1];
                                            OnMTBPiezoFocusUsageChanged(onOff);
                                            m_PiezoFocusUsage = onOff;
                                            // Std CAN Error
                                            string cmdErrMsg = String.Empty;
                                            MTBExceptionCode ec = GetMTBExceptionCode(errorCode, out cmdErrMsg);
                                            if (ec != MTBExceptionCode.Success)
                                            {
                                                OnMTBError(ec, cmdErrMsg);
                                            }
                                        }
                                    }
                                } break;
                        }
                    } break;
            }
        }

        // Analyse Can29Msg.
        protected virtual void OnCanMessageReceived(CZCANSRVLib.CZCom_MessageType msgType, Int16 destAddr,
            Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, object message)
        {
            // DoSynchronous : Event is set at incoming correct answer to corresponding PID
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        // Analyse Can29Msg.
        protected virtual void OnCanMessageReceivedSync(CZCANSRVLib.CZCom_MessageType msgType, Int16 destAddr,
            Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, object message)
        {
            // DoSynchronous : Event is set if there is: no async call, no correct answer to corresponding PID
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        #endregion Private

        #region Internal

        // Read Stabilizestate.
        public bool ReadMonitoringStatus(out int status)
        {
            // Sets status to 1 when the read succeeds and at least one returned buffer has
            // eMTBStab.Monitor in byte 1, and to 0 otherwise. The return value only says whether
            // the read-multiple request went through.
            status = 0;

            object answer;
            byte[] data = { (byte)m_CanID };
            // The request is addressed to all nodes, and the answer comes back as an object array
            // whose elements are byte arrays.
            if (!((MTBCtrlCan29Device)m_Device).SendReadMultipleCan29Msg(((MTBCtrlCan29Device)m_Device).CanNodeAddress,
                    (short)CZCANSRVLib.CZCom_Constants.CZCom_Const_AllNodes, (short)eCanClass.MTBReadMultipleProperty,
                    (short)eCanNodeItem.MTBStab, (short)eCanMTBStab.MTBStabMonitor, data, out answer,
                    ((MTBCtrlCan29Device)m_Device).CanProcID, 0))
            {
                return false;
            }
            // Stops at the first buffer whose byte 1 is Monitor. For example, two buffers with
            // byte 1 values Monitor and anything else still give status 1.
            foreach (byte[] dataBuffer in (object[])answer)
            {
                if (dataBuffer[1] == (byte)eMTBStab.Monitor)
                {
                    status = 1;
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Dispatches to each subscriber separately through AsyncHelper.FireAndForgetRaw.
        /// GetInvocationList returns a fixed array, so unsubscribing a failing delegate inside the
        /// loop does not disturb the iteration. A delegate whose dispatch throws is removed and the
        /// exception traced.
        /// </summary>
        public void OnMTBDataChanged(byte[] data)
        {
            if (MTBDataChangedEvent != null)
            {
                foreach (MTBFocusStabilizer2DataChangedHandler lDelegate in MTBDataChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForgetRaw(lDelegate, new object[]{data});
                    }
                    catch (Exception exception)
                    {
                        MTBDataChangedEvent -= lDelegate;
                        AsyncHelper.TraceEventException(exception, MTBDataChangedEvent);
                    }
                }
            }
        }
        
        /// <summary>
        /// Converts raw step positions into per-unit scaled positions and then notifies subscribers
        /// with the result, quality, both position tables and the exception code.
        /// </summary>
        public void OnMTBStabilizingCycleFinished(MTBFocusStabilizer2ResultType result, byte signalQuality,
            int focusPosition, int piezoFocusPosition, MTBExceptionCode errorCode)
        {
            // When m_Focus is missing but m_PiezoFocus is present, the method returns without
            // raising the event.
            if (m_Focus == null && m_PiezoFocus != null)
            {
                return;
            }
            // An axis that is absent contributes an empty Hashtable rather than null, so handlers
            // always receive two tables.
            Hashtable focusPositions = new Hashtable();
            if (m_Focus != null)
            {
                focusPositions = m_Focus.GetScaledPositions(focusPosition);
            }
            Hashtable piezoFocusPositions = new Hashtable();
            if (m_PiezoFocus != null)
            {
                piezoFocusPositions = m_PiezoFocus.GetScaledPositions(piezoFocusPosition);
            }
            if (MTBStabilizingCycleFinishedEvent != null)
            {
                foreach (MTBFocusStabilizer2CycleFinishedHandler lDelegate in MTBStabilizingCycleFinishedEvent.GetInvocationList())
                {
                    try
                    {
                        // m_UniqueName is passed with each handler; as with the other events, a
                        // handler whose dispatch throws is unsubscribed.
                        AsyncHelper.FireAndForget(m_UniqueName, lDelegate, new object[]{result, signalQuality, 
                            focusPositions, piezoFocusPositions, errorCode});
                    }
                    catch (Exception aException)
                    {
                        MTBStabilizingCycleFinishedEvent -= lDelegate;
                        AsyncHelper.TraceEventException(aException, MTBStabilizingCycleFinishedEvent);
                    }
                }
            }
        }
        
        public void OnMTBLocateModeOnOffChanged(MTBOnOff onOff, MTBFocusStabilizer2ResultType reason)
        {
            // Drops the event when both state and reason equal the cached pair, so callers must
            // raise it before updating m_LocateOnOff and m_LocateReason.
            if ((onOff == m_LocateOnOff) && (reason == m_LocateReason))
            {
                return;
            }
            if (MTBLocateModeOnOffChangedEvent != null)
            {
                foreach (MTBFocusStabilizer2LocateModeOnOffChangedHandler lDelegate in MTBLocateModeOnOffChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, lDelegate, new object[]{onOff, reason});
                    }
                    catch (Exception aException)
                    {
                        MTBLocateModeOnOffChangedEvent -= lDelegate;
                        AsyncHelper.TraceEventException(aException, MTBLocateModeOnOffChangedEvent);
                    }
                }
            }
        }
        
        /// <summary>
        /// Unlike the locate mode event, this one is raised on every call, even when the value has
        /// not changed.
        /// </summary>
        public void OnMTBVariableTubelensUsageChanged(MTBOnOff onOff)
        {
            if (MTBVariableTubelensUsageChangedEvent != null)
            {
                foreach (MTBFocusStabilizer2VariableTubelensUsageChangedHandler lDelegate in
                    MTBVariableTubelensUsageChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, lDelegate, new object[]{onOff});
                    }
                    catch (Exception aException)
                    {
                        MTBVariableTubelensUsageChangedEvent -= lDelegate;
                        AsyncHelper.TraceEventException(aException, MTBVariableTubelensUsageChangedEvent);
                    }
                }
            }
        }
        
        /// <summary>
        /// Raised on every call without comparing against m_ReferenceModeUsage; the dispatch and
        /// failure handling match the other events.
        /// </summary>
        public void OnMTBReferenceModeUsageChanged(MTBOnOff onOff)
        {
            if (MTBReferenceModeUsageChangedEvent != null)
            {
                foreach (MTBFocusStabilizer2ReferenceModeUsageChangedHandler lDelegate in
                    MTBReferenceModeUsageChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, lDelegate, new object[]{onOff});
                    }
                    catch (Exception aException)
                    {
                        MTBReferenceModeUsageChangedEvent -= lDelegate;
                        AsyncHelper.TraceEventException(aException, MTBReferenceModeUsageChangedEvent);
                    }
                }
            }
        }
        
        /// <summary>
        /// Raised on every call without comparing against m_PiezoFocusUsage; the dispatch and
        /// failure handling match the other events.
        /// </summary>
        public void OnMTBPiezoFocusUsageChanged(MTBOnOff onOff)
        {
            if (MTBPiezoFocusUsageChangedEvent != null)
            {
                foreach (MTBFocusStabilizer2PiezoFocusUsageChangedHandler lDelegate in
                    MTBPiezoFocusUsageChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, lDelegate, new object[]{onOff});
                    }
                    catch (Exception aException)
                    {
                        MTBPiezoFocusUsageChangedEvent -= lDelegate;
                        AsyncHelper.TraceEventException(aException, MTBPiezoFocusUsageChangedEvent);
                    }
                }
            }
        }

        // Read Stabilizestate.
        public bool ReadStatus()
        {
            // Reads the status property and stores the status word and the error word without
            // evaluating them; callers run ProcessStatus for that. A failed read leaves both
            // fields unchanged and returns false.
            object answer;
            byte[] data = { (byte)m_CanID };
            if (!SendReadMessage(
                   (short)eCanClass.MTBReadProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabStatus,
                   data, out answer, 0))
            {
                return false;
            }
            // Status from answer offset 1 and error from offset 3, the same layout as the
            // MTBStabStatus property event.
            m_Status = MTBTool.ConvertCan29UShort((byte[])answer, 1);
            m_Error = MTBTool.ConvertCan29UShort((byte[])answer, 3);
            return true;
        }

        // Process Stabilizestate.
        public void ProcessStatus()
        {
            // tracks the stabilizer state
            Boolean lBitZSiSE     = ((m_Status & (int)MTBStabStatusFlags.ZSiSE) == (int)MTBStabStatusFlags.ZSiSE);
            // Each flag counts only when all of its bits are set in m_Status.
            Boolean lBitDAEnabled = ((m_Status & (int)MTBStabStatusFlags.DAEnabled) == (int)MTBStabStatusFlags.DAEnabled);
            Boolean lBitReady     = ((m_Status & (int)MTBStabStatusFlags.Ready) == (int)MTBStabStatusFlags.Ready);
            // The component counts as busy while any of ZSiSE, DAEnabled or Ready is set. For
            // example, a status with only Ready set gives Busy, and a status with none of the
            // three gives Idle.
            Boolean lIsBusy       = (lBitZSiSE | lBitDAEnabled | lBitReady);

            // Reset busy if necessary
            if (m_IsBusy != BusyState.BusyLocal)
            {
                // While a command started by this class holds BusyLocal, status updates must not
                // override it; the command's answer in AnalyseMessage clears it instead.
                m_Device.UpdateComponentIsBusy(m_ID, lIsBusy ? BusyState.Busy : BusyState.Idle);
            }

            // Std-Can-Error:
            string errorMsg = String.Empty;
            // A zero error word maps to Success and raises nothing. Any other value raises
            // OnMTBError, so the same error word is reported again each time ProcessStatus runs
            // while it is set.
            MTBExceptionCode lError = GetMTBExceptionCode(m_Error, out errorMsg);

            // Notify error if necessary
            if (lError != MTBExceptionCode.Success)
            {
                OnMTBError(lError, errorMsg);
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "CAN codes!")]
        private MTBExceptionCode GetMTBExceptionCode(UInt16 errorCode, out string errorMsg)
        {
            // Maps the low byte of the device error word to an exception code and a localized
            // message, ignoring the high byte. For example, 0x0361 and 0x0061 both yield
            // MTBNegativeStabFocusLocked, and low bytes not listed fall to the generic
            // MTBNegativeStab.
            MTBExceptionCode lError = MTBExceptionCode.Success;
            string errorMessage;

            // the lo byte is the CAN error id
            switch (errorCode & 0xff)
            {
                case 0x0:
                    errorMessage = String.Empty;
                    lError = MTBExceptionCode.Success;
                    break;
                case 0x11:
                    errorMessage = MTBResource.Instance.GetResString("errCommandStopped");
                    lError = MTBExceptionCode.MTBNegativeCmdStop;
                    break;
                case 0x12:
                    errorMessage = MTBResource.Instance.GetResString("errPositioningCommandAborted");
                    lError = MTBExceptionCode.MTBNegativeCmdAbort;
                    break;
                case 0x0D:
                    errorMessage = MTBResource.Instance.GetResString("errCommandToHardwareNotAllowed");
                    lError = MTBExceptionCode.MTBNegativeStabCmdToHardwareNotAllowed;
                    break;
                case 0x0E:
                    errorMessage = MTBResource.Instance.GetResString("errDeviceNotInitialized");
                    lError = MTBExceptionCode.MTBNegativeStabDeviceNotInitialized;
                    break;
                case 0x25:
                    errorMessage = MTBResource.Instance.GetResString("errDeviceMotionDisabled");
                    lError = MTBExceptionCode.MTBNegativeStabDeviceMotionDisabled;
                    break;
                case 0x60:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerPositionInit");
                    lError = MTBExceptionCode.MTBNegativeStabPositionInit;
                    break;
                case 0x61:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerFocusLocked");
                    lError = MTBExceptionCode.MTBNegativeStabFocusLocked;
                    break;
                case 0x62:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerFocusLockingFailed");
                    lError = MTBExceptionCode.MTBNegativeStabFocusLockingFailed;
                    break;
                case 0x63:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerFocusOnLimit");
                    lError = MTBExceptionCode.MTBNegativeStabFocusOnLimit;
                    break;
                case 0x64:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerCamera");
                    lError = MTBExceptionCode.MTBNegativeStabCamera;
                    break;
                case 0x65:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerMaximum");
                    lError = MTBExceptionCode.MTBNegativeStabMaximum;
                    break;
                case 0x66:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerAutoexposureFailed");
                    lError = MTBExceptionCode.MTBNegativeStabAutoexposureFailed;
                    break;
                case 0x6C:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerObjective");
                    lError = MTBExceptionCode.MTBNegativeStabObjective;
                    break;
                case 0x6F:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerObjectiveNotSuitable");
                    lError = MTBExceptionCode.MTBNegativeStabObjectiveNotSuitable;
                    break;
                case 0x70:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerFindFilterFreqMaxVSLowFreq");
                    lError = MTBExceptionCode.MTBNegativeStabFindFilterFreqMaxVSLowFreq;
                    break;
                case 0x71:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerFindFilterFreqDataNoise");
                    lError = MTBExceptionCode.MTBNegativeStabFindFilterFreqDataNoise;
                    break;
                case 0x72:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerFindFilterFreqHighFreqNoise");
                    lError = MTBExceptionCode.MTBNegativeStabFindFilterFreqHighFreqNoise;
                    break;
                case 0x73:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerFindFilterFreqMaximumOutOfRange");
                    lError = MTBExceptionCode.MTBNegativeStabFindFilterFreqMaximumOutOfRange;
                    break;
                case 0x74:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerFindFilterFreqMaxIntegralLow");
                    lError = MTBExceptionCode.MTBNegativeStabFindFilterFreqMaxIntegralLow;
                    break;
                case 0x75:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerFindFilterFreqHalfwidthTooLarge");
                    lError = MTBExceptionCode.MTBNegativeStabFindFilterFreqHalfwidthTooLarge;
                    break;
                case 0x76:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerDetermineColumnMaximumTooLow");
                    lError = MTBExceptionCode.MTBNegativeStabDetermineColumnMaximumTooLow;
                    break;
                case 0x77:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerCancelledByObjectiveChange");
                    lError = MTBExceptionCode.MTBNegativeStabCancelledByObjectiveChange;
                    break;
                case 0x78:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerCancelledByFocusMove");
                    lError = MTBExceptionCode.MTBNegativeStabCancelledByFocusMove;
                    break;
                case 0x79:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerTooManyStabilizingCycles");
                    lError = MTBExceptionCode.MTBNegativeStabTooManyStabilizingCycles;
                    break;
                case 0x7A:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerTLOptimizationFailed");
                    lError = MTBExceptionCode.MTBNegativeStabTLOptimizationFailed;
                    break;
                case 0x7C:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizerBadSignalQuality");
                    lError = MTBExceptionCode.MTBNegativeStabBadSignalQuality;
                    break;
                case 0x7D:
                    errorMessage = MTBResource.Instance.GetResString("errReflexfinderHasReachedEndOfAllowedSearchRange");
                    lError = MTBExceptionCode.MTBNegativeStabReflexfinderEndOfAllowedSearchRange;
                    break;
                // Any code without its own case gets the general stabilizer text and code, so the
                // mapping always returns a result.
                default:
                    errorMessage = MTBResource.Instance.GetResString("errFocusStabilizer");
                    lError = MTBExceptionCode.MTBNegativeStab;
                    break;
            }
            // The low byte is formatted as 0x plus two uppercase hex digits and passed as format
            // argument 0 to the resource text; for example, 0x1262 gives the argument 0x62. For
            // Success the text is empty, so errorMsg is empty.
            errorMsg = String.Format(errorMessage, String.Format("0x{0:X2}", errorCode & 0xff));
            return lError;
        }

        /// <summary>
        /// Overload without an offset whose completion data is discarded; whether it waits depends
        /// on mode.
        /// </summary>
        private bool DetermineStabilizingPositionCmd(byte[] data, MTBCmdSetModes mode, int timeout)
        {
            byte[] newData;
            return DetermineStabilizingPositionCmd(data, mode, timeout, null, out newData);
        }

        /// <summary>
        /// The int offset widens to int? so the main overload packs it into the payload together
        /// with data.
        /// </summary>
        private bool DetermineStabilizingPositionCmd(byte[] data, MTBCmdSetModes mode, int timeout, int offset)
        {
            byte[] newData;
            return DetermineStabilizingPositionCmd(data, mode, timeout, offset, out newData);
        }

        /// <summary>
        /// Sends no stabilizing data, only m_CanID, and hands back the data the device returns.
        /// </summary>
        private bool DetermineStabilizingPositionCmd(MTBCmdSetModes mode, int timeout, out byte[] newData)
        {
            return DetermineStabilizingPositionCmd(null, mode, timeout, null, out newData);
        }

        protected bool DetermineStabilizingPositionCmd(byte[] data, MTBCmdSetModes mode, int timeout,
            int? offset, out byte[] newData)
        {
            // newData starts as an empty array so that every early return gives the caller a
            // non-null result.
            newData = new byte[0];

            byte[] dataBuffer;

            // Payloads over 255 bytes are refused before anything is sent, and the busy state is
            // left untouched.
            if (data != null && data.Length > byte.MaxValue)
            {
                return false;
            }
            // Builds one of three payloads: m_CanID alone when data is null, m_CanID with data and
            // offset, or m_CanID with data. An offset given without data is ignored.
            if (data == null)
            {
                dataBuffer = MTBTool.ConvertCan29Data((byte)m_CanID);
            }
            else if (offset != null)
            {
                dataBuffer = MTBTool.ConvertCan29Data((byte)m_CanID, data, (int)offset);
            }
            else
            {
                dataBuffer = MTBTool.ConvertCan29Data((byte)m_CanID, data);
            }

            // Busy state, settled event and completion data are reset before sending, so an answer
            // handled by AnalyseMessage finds them in their starting state.
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.BusyLocal);
            m_SettledEvent.Reset();
            m_CompletionData = newData;
            // The _CIDFlag variant of the sub-command is used while the component is locked.
            if (!SendMessage(
                    (short)eCanClass.MTBExecute,
                    (short)eCanNodeItem.MTBStab,
                    (short)(IsLocked ? eCanMTBStab.MTBStabFindFocusWithData_CIDFlag : eCanMTBStab.MTBStabFindFocusWithData),
                    dataBuffer))
            {
                // A failed send gets no answer to clear busy, so busy is cleared here.
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
                return false;
            }

            // Wait for finished positioning if flag is set:
            DoSynchronous(mode, timeout);

            // Only in Result mode is the device error checked and data returned. Otherwise true
            // means the command was sent, newData stays empty and the DoSynchronous result is not
            // used.
            if ((mode & MTBCmdSetModes.Result) == MTBCmdSetModes.Result)
            {
                if (m_Error != 0)
                {
                    return false;
                }
                // Hands back what AnalyseMessage copied, or the empty array if the answer carried
                // no data bytes.
                newData = m_CompletionData;
            }
            return true;
        }

        protected byte[] ReadStabilizerData()
        {
            object answer;
            byte[] data = { (byte)m_CanID };
            if (!SendReadMessage(
                    (short)eCanClass.MTBReadProperty,
                    (short)eCanNodeItem.MTBStab,
                    (short)eCanMTBStab.MTBStabData,
                    data, out answer, 0))
            {
                return null;
            }
            // Returns null when the read fails or when the answer holds nothing beyond the m_CanID
            // byte.
            if ((answer == null) || (((byte[])answer).Length < 2))
            {
                return null;
            }

            // Strips byte 0, so a 9-byte answer gives 8 bytes of stabilizer data.
            int length = ((byte[])answer).Length - 1;
            byte[] result = new byte[length];
            Array.Copy((byte[])answer, 1, result, 0, length);
            return result;
        }

        protected bool FindFocusCmd(MTBCmdSetModes mode, int timeout)
        {
            // The payload is m_CanID followed by the byte 0x01.
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, (byte)0x01);
            // Same command pattern as DetermineStabilizingPositionCmd: BusyLocal and a reset
            // settled event before sending, and the FindFocus answer in AnalyseMessage clears
            // both.
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.BusyLocal);
            m_SettledEvent.Reset();
            if (!SendMessage(
                    (short)eCanClass.MTBExecute,
                    (short)eCanNodeItem.MTBStab,
                    (short)(IsLocked ? eCanMTBStab.MTBStabFindFocus_CIDFlag : eCanMTBStab.MTBStabFindFocus),
                    data))
            {
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
                return false;
            }

            // Wait for finished positioning if flag is set:
            Boolean retVal = DoSynchronous(mode, timeout);

            // In Result mode a device error turns the result into false; otherwise the
            // DoSynchronous result is returned as it is.
            if ((mode & MTBCmdSetModes.Result) == MTBCmdSetModes.Result)
            {
                if (m_Error != 0)
                {
                    return false;
                }
            }
            return retVal;
        }

        protected MTBOnOff ReadLocateMode(out MTBFocusStabilizer2ResultType reason)
        {
            // On a failed read the method returns Off with reason NormalEnd.
            reason = MTBFocusStabilizer2ResultType.NormalEnd;
            object answer;
            byte[] data = { (byte)m_CanID };
            if (!SendReadMessage(
                   (short)eCanClass.MTBReadProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabLocateMode,
                   data, out answer, 0))
            {
                return MTBOnOff.Off;
            }
            // The answer has the state in byte 1 and the reason in byte 2, like the locate mode
            // property event.
            byte onOffValue = ((byte[])answer)[1];
            reason = (MTBFocusStabilizer2ResultType)((byte[])answer)[2];
            return (MTBOnOff)onOffValue;
        }

        protected bool SetLocateModeCmd(MTBOnOff onOff)
        {
            // Returns once the message is sent; m_LocateOnOff is not changed here, only by a
            // property event or a later read.
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, (byte)onOff);
            if (!SendMessage(
                    (short)eCanClass.MTBExecute,
                    (short)eCanNodeItem.MTBStab,
                    (short)(IsLocked ? eCanMTBStab.MTBStabLocateMode_CIDFlag : eCanMTBStab.MTBStabLocateMode),
                    data))
            {
                return false;
            }
            return true;
        }

        protected MTBOnOff ReadVariableTubelensUsage()
        {
            object answer;
            byte[] data = { (byte)m_CanID };
            if (!SendReadMessage(
                   (short)eCanClass.MTBReadProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabVariableTubelensUsage,
                   data, out answer, 0))
            {
                return MTBOnOff.Off;
            }
            return (MTBOnOff)((byte[])answer)[1];
        }

        protected bool SetVariableTubelensUsageCmd(MTBOnOff onOff)
        {
            // Sends the plain sub-command even while locked, unlike the locate mode, period and
            // on/off commands.
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, (byte)onOff);
            if (!SendMessage(
                   (short)eCanClass.MTBExecute,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabVariableTubelensUsage,
                   data))
            {
                return false;
            }
            return true;
        }

        protected MTBOnOff ReadReferenceModeUsage()
        {
            object answer;
            byte[] data = { (byte)m_CanID };
            if (!SendReadMessage(
                   (short)eCanClass.MTBReadProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabReferenceModeUsage,
                   data, out answer, 0))
            {
                return MTBOnOff.Off;
            }
            return (MTBOnOff)((byte[])answer)[1];
        }

        protected bool SetReferenceModeUsageCmd(MTBOnOff onOff)
        {
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, (byte)onOff);
            if (!SendMessage(
                   (short)eCanClass.MTBExecute,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabReferenceModeUsage,
                   data))
            {
                return false;
            }
            return true;
        }

        protected MTBOnOff ReadPiezoFocusUsage()
        {
            object answer;
            byte[] data = { (byte)m_CanID };
            if (!SendReadMessage(
                   (short)eCanClass.MTBReadProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabPiezoFocusUsage,
                   data, out answer, 0))
            {
                return MTBOnOff.Off;
            }
            return (MTBOnOff)((byte[])answer)[1];
        }

        protected bool SetPiezoFocusUsageCmd(MTBOnOff onOff)
        {
            // Sends the plain sub-command; a failure reported by the device arrives as a
            // StandardCommands answer that AnalyseMessage turns into an error event.
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, (byte)onOff);
            if (!SendMessage(
                   (short)eCanClass.MTBExecute,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabPiezoFocusUsage,
                   data))
            {
                return false;
            }
            return true;
        }

        protected MTBFocusStabilizer2ObjectiveSuitability ReadObjectiveSuitability(string objectiveOrderNumber)
        {
            object answer;
            // The payload is m_CanID followed by the order number as converted by
            // ConvertCan29Data.
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, objectiveOrderNumber);
            if (!SendReadMessage(
                   (short)eCanClass.MTBReadProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.ObjectiveSuitability,
                   data, out answer, 0))
            {
                return MTBFocusStabilizer2ObjectiveSuitability.NotSuitable;
            }
            // Byte 1 of the answer is cast to the suitability enum; a failed read gives
            // NotSuitable.
            return (MTBFocusStabilizer2ObjectiveSuitability)((byte[])answer)[1];
        }

        #endregion Internal

        #region IMTBComponent Members

        public override bool InitFromHardware()
        {
            // The base initialization must succeed first; its false result is passed on without
            // touching the device.
            if (!base.InitFromHardware())
            {
                return false;
            }
            try
            {
                int status = 0;
                // If the device already reports monitoring, StartMonitoring is run, which also
                // reads the status and every cached property. Otherwise only the status is read.
                bool success = ReadMonitoringStatus(out status);
                if (success)
                {
                    if (status != 0)
                    {
                        StartMonitoring(MainClientID);
                    }
                    else
                    {
                        success = ReadStatus();
                    }
                }
                // ProcessStatus runs once the status is known, setting the busy state and
                // reporting any pending device error.
                if (success)
                {
                    ProcessStatus();
                }
                // Any failed read marks the configuration as changed and traces a communication
                // error before returning false.
                if (!success)
                {
                    ConfigurationHasChanged = true;
                    TraceConfigChanged("Communication error", "", "");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception is wrapped in an MTBException with code MTBAPIComponentInitFromHW
                // after the configuration is flagged as changed.
                ConfigurationHasChanged = true;
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"),
                    MTBExceptionCode.MTBAPIComponentInitFromHW, ex);
            }
            return true;
        }

        public override bool FinishInitialization()
        {
            if (!base.FinishInitialization())
            {
                return false;
            }
            // The piezo axis must be configured under the name MTBPiezoFocusCan; without it,
            // initialization fails.
            m_PiezoFocus = (MTBCtrlAxis)m_Device.GetRootCtrl().GetComponentFullConfig("MTBPiezoFocusCan");
            if (m_PiezoFocus == null)
            {
                return false;
            }
            return true;
        }

        protected override MTBOnOff ReadStabilizePeriodically(out MTBFocusStabilizer2ResultType reason)
        {
            // The reason defaults to CmdPeriodically, and a failed read returns Off with that
            // reason.
            reason = MTBFocusStabilizer2ResultType.CmdPeriodically;
            object answer;
            byte[] data = { (byte)m_CanID };
            if (!SendReadMessage(
                   (short)eCanClass.MTBReadProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabOnOff,
                   data, out answer, 0))
            {
                return MTBOnOff.Off;
            }
            byte onOffValue = ((byte[])answer)[1];
            reason = (MTBFocusStabilizer2ResultType)((byte[])answer)[2];
            return (MTBOnOff)onOffValue;
        }

        protected override bool StabilizePeriodicallyCmd(MTBOnOff onOff, UInt32 period)
        {
            // The payload is m_CanID, the on/off byte and the period, sent as one property write.
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, (byte)onOff, period);
            if (!SendMessage(
                   (short)eCanClass.MTBWriteProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)(IsLocked ? eCanMTBStab.MTBStabOnOff_CIDFlag : eCanMTBStab.MTBStabOnOff),
                   data))
            {
                return false;
            }
            return true;
        }

        protected override uint ReadPeriod()
        {
            object answer;
            byte[] data = { (byte)m_CanID };
            if (!SendReadMessage(
                   (short)eCanClass.MTBReadProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabPeriod,
                   data, out answer, 0))
            {
                // A failed read returns 0, which looks the same as a stored period of 0.
                return 0;
            }
            return MTBTool.ConvertCan29ULong((byte[])answer, 1);
        }

        protected override bool SetPeriodCmd(UInt32 period)
        {
            // Writes only the period; the _CIDFlag variant is used while locked.
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, period);
            if (!SendMessage(
                    (short)eCanClass.MTBWriteProperty,
                    (short)eCanNodeItem.MTBStab,
                    (short)(IsLocked ? eCanMTBStab.MTBStabPeriod_CIDFlag : eCanMTBStab.MTBStabPeriod),
                    data))
            {
                return false;
            }
            return true;
        }

        protected override bool StabilizeNowCmd(MTBCmdSetModes mode, int timeout)
        {
            // Stabilizes once. The payload is m_CanID only, and the MTBStabStep answer in
            // AnalyseMessage clears busy and sets the settled event.
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID);
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.BusyLocal);
            m_SettledEvent.Reset();
            if (!SendMessage(
                    (short)eCanClass.MTBExecute,
                    (short)eCanNodeItem.MTBStab,
                    (short)(IsLocked ? eCanMTBStab.MTBStabStep_CIDFlag : eCanMTBStab.MTBStabStep),
                    data))
            {
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
                return false;
            }

            // Wait for finished positioning if flag is set:
            bool retVal = DoSynchronous(mode, timeout);

            if ((mode & MTBCmdSetModes.Result) == MTBCmdSetModes.Result)
            {
                if (m_Error != 0)
                {
                    return false;
                }
            }
            return retVal;
        }

        protected override byte ReadSignalQuality()
        {
            object answer;
            byte[] data = { (byte)m_CanID };
            if (!SendReadMessage(
                   (short)eCanClass.MTBReadProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabSignalQuality,
                   data, out answer, 0))
            {
                // A failed read returns a signal quality of 0.
                return 0;
            }
            return ((byte[])answer)[1];
        }

        protected override MTBFocusStabilizer2OperationMode ReadOperationMode()
        {
            object answer;
            byte[] data = { (byte)m_CanID };
            if (!SendReadMessage(
                   (short)eCanClass.MTBReadProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabOperationMode,
                   data, out answer, 0))
            {
                // A failed read returns Continuous.
                return MTBFocusStabilizer2OperationMode.Continuous;
            }
            return (MTBFocusStabilizer2OperationMode)((byte[])answer)[1];
        }

        protected override bool SetOperationModeCmd(MTBFocusStabilizer2OperationMode mode)
        {
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID, (byte)mode);
            if (!SendMessage(
                   (short)eCanClass.MTBWriteProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabOperationMode,
                   data))
            {
                return false;
            }
            return true;
        }

        protected override int ReadFocusPositionOffset()
        {
            object answer;
            byte[] data = { (byte)m_CanID };
            // Reads the MTBStabData property and returns a signed 32-bit value taken from answer
            // byte 1.
            if (!SendReadMessage(
                   (short)eCanClass.MTBReadProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabData,
                   data, out answer, 0))
            {
                return 0;
            }

            // A failed read returns 0.
            return MTBTool.ConvertCan29Long((byte[])answer, 1);
        }

        public override bool StopCmd(MTBCmdSetModes mode, int timeout)
        {
            // Marks the component BusyLocal before building the payload; the Stop answer in
            // AnalyseMessage clears it.
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.BusyLocal);
            byte[] data = MTBTool.ConvertCan29Data((byte)m_CanID);
            m_SettledEvent.Reset();
            if (!SendMessage(
                    (short)eCanClass.MTBExecute,
                    (short)eCanNodeItem.MTBStab,
                    (short)(IsLocked ? eCanMTBStab.MTBStabStop_CIDFlag : eCanMTBStab.MTBStabStop),
                    data))
            {
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
                return false;
            }
            // Wait for finished positioning if flag is set:
            DoSynchronous(mode, timeout);

            // Returns true once the command is sent, unless Result mode finds a device error; the
            // DoSynchronous result is not used.
            if ((mode & MTBCmdSetModes.Result) == MTBCmdSetModes.Result)
            {
                if (m_Error != 0)
                {
                    return false;
                }
            }
            return true;
        }

        public override bool StartMonitoring(String clientID)
        {
            if (!base.StartMonitoring(clientID))
            {
                return false;
            }
            // The payload is m_CanID followed by eMTBStab.Monitor; StopMonitoring sends the same
            // two bytes under MTBStabMonitorStop.
            byte[] data = { (byte)m_CanID, (byte)eMTBStab.Monitor };
            if (!SendMessage(
                   (short)eCanClass.MTBWriteProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabMonitor,
                   data))
            {
                return false;
            }
            // After monitoring is switched on, the full state is read once so that the caches
            // match the device before events take over. Each value is published before its field
            // is overwritten.
            if (!ReadStatus())
            {
                return false;
            }
            ProcessStatus();
            // The reason read from the device goes straight into m_Reason, while the change event
            // is raised with CmdPeriodically.
            MTBOnOff onOff = ReadStabilizePeriodically(out m_Reason);
            OnMTBPeriodicallyOnOffChanged(onOff, MTBFocusStabilizer2ResultType.CmdPeriodically);
            m_OnOff = onOff;
            UInt32 period = ReadPeriod();
            OnMTBPeriodChanged(period);
            m_Period = period;
            MTBFocusStabilizer2OperationMode mode = ReadOperationMode();
            OnMTBOperationModeChanged(mode);
            m_OperationMode = mode;
            // The device's locate reason is written into m_LocateReason before the event is raised
            // with CmdPeriodically. The event is therefore dropped only when the state is
            // unchanged and the device reason is CmdPeriodically.
            onOff = ReadLocateMode(out m_LocateReason);
            OnMTBLocateModeOnOffChanged(onOff, MTBFocusStabilizer2ResultType.CmdPeriodically);
            m_LocateOnOff = onOff;
            onOff = ReadVariableTubelensUsage();
            OnMTBVariableTubelensUsageChanged(onOff);
            m_VariableTubelensUsage = onOff;
            onOff = ReadReferenceModeUsage();
            OnMTBReferenceModeUsageChanged(onOff);
            m_ReferenceModeUsage = onOff;
            onOff = ReadPiezoFocusUsage();
            OnMTBPiezoFocusUsageChanged(onOff);
            m_PiezoFocusUsage = onOff;
            return true;
        }

        public override bool StopMonitoring(String clientID)
        {
            if (!base.StopMonitoring(clientID))
            {
                return false;
            }
            // Sends the stop only after the base has accepted it; the cached values are left as
            // they were.
            byte[] data = { (byte)m_CanID, (byte)eMTBStab.Monitor };
            return SendMessage(
                   (short)eCanClass.MTBWriteProperty,
                   (short)eCanNodeItem.MTBStab,
                   (short)eCanMTBStab.MTBStabMonitorStop,
                   data);
        }

        public override bool Lock(String clientID)
        {
            // The main client can relock at any time. A second lock by the current holder returns
            // false. A lock held by anyone else makes the call throw AlreadyLocked.
            if (log.IsDebugEnabled) log.Debug("Lock ID " + clientID);
            bool isMainCtrl = (clientID == MainClientID);
            if (IsLocked)
            {
                if (isMainCtrl)		// MainCtrl is always allowed to lock again
                {
                    return true;
                }
                else if (m_LockerClientID == clientID)
                {
                    return false;
                }
                else
                {
                    // Reached when a different client holds the lock.
                    throw new MTBException(MTBResource.Instance.GetResString("errAlreadyLocked"),
                        MTBExceptionCode.AlreadyLocked);
                }
            }
            // A client other than the main one must be registered with MTBClientMgr, or the call
            // throws ClientNotAvailable.
            if (!isMainCtrl)
            {
                if (!MTBClientMgr.Contains(clientID))
                {
                    throw new MTBException(MTBResource.Instance.GetResString("errClientNotAvailable"),
                        MTBExceptionCode.ClientNotAvailable, clientID);
                }
            }
            // Set before the device command so that the MTBStabLock property event it may cause is
            // ignored.
            m_LockingChanging = true;
            // Only Controllable or Full components send the lock to the device, and only for
            // clients other than the main one. A main-client lock, as made when the device reports
            // its own lock, stays local.
            if ((m_Accessibility == MTBAccessibility.Controllable) ||
                (m_Accessibility == MTBAccessibility.Full))
            {
                if (!isMainCtrl)
                {
                    byte[] data = { (byte)m_CanID, 1 };	//lock
                    object res;
                    if (!SendReadMessage((short)eCanClass.MTBExecute, (short)eCanNodeItem.MTBStab,
                        (short)eCanMTBStab.MTBStabLock, data, out res, 0))
                    {
                        // The flag is cleared before the early return; left set, it would make
                        // AnalyseMessage ignore all later lock events.
                        m_LockingChanging = false;
                        return false;
                    }
                }
            }
            // Local state and the event change only after the device has accepted the lock, and
            // the flag is cleared last.
            m_LockerClientID = clientID;
            IsLocked = true;
            OnMTBLockingChanged(true);
            m_LockingChanging = false;
            return true;
        }

        public override bool Unlock(String clientID)
        {
            if (log.IsDebugEnabled) log.Debug("Unlock ID " + clientID);
            bool isMainCtrl = (clientID == MainClientID);
            // The main client can always unlock; other clients only while IsLockedForClient
            // confirms they hold the lock.
            if (!(isMainCtrl) && !IsLockedForClient(clientID))
            {
                return false;
            }
            // Same guard as in Lock, keeping the device's lock event from re-entering Unlock.
            m_LockingChanging = true;
            if ((m_Accessibility == MTBAccessibility.Controllable) ||
                (m_Accessibility == MTBAccessibility.Full))
            {
                if (!isMainCtrl)
                {
                    byte[] data = { (byte)m_CanID, 0 };	//unlock
                    object res;
                    // The result of the device command is not checked, so the local lock is
                    // released either way.
                    SendReadMessage(
                        (short)eCanClass.MTBExecute,
                        (short)eCanNodeItem.MTBStab,
                        (short)eCanMTBStab.MTBStabLock,
                        data, out res, 0);
                }
            }
            // An empty m_LockerClientID together with IsLocked false is the unlocked state that
            // Lock checks for.
            m_LockerClientID = "";
            IsLocked = false;
            OnMTBLockingChanged(false);
            m_LockingChanging = false;
            return true;
        }

        #endregion

        #region IMTBFocusStabilizer2 Members

        public bool FindFocus(MTBCmdSetModes mode)
        {
            // The FindFocus overloads differ only in the lock check and timeout. Without a client
            // ID, any lock throws Locked. With a client ID, only a lock by another client throws
            // WrongLockingID. When no timeout is given, -1 is passed.
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            // Without a client ID, even a lock held by the caller itself refuses the command.
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            // FindFocusCmd decides from mode whether to wait and whether a device error turns the
            // result into false.
            return FindFocusCmd(mode, -1);
        }

        public bool FindFocus(MTBCmdSetModes mode, int timeout)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            return FindFocusCmd(mode, timeout);
        }

        public bool FindFocus(String clientID, MTBCmdSetModes mode)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            // A lock held by this client itself lets the command through.
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return FindFocusCmd(mode, -1);
        }

        public bool FindFocus(String clientID, MTBCmdSetModes mode, int timeout)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return FindFocusCmd(mode, timeout);
        }

        public bool InitOnCurrentFocusPosition(MTBCmdSetModes mode)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            // Sends only m_CanID with a FindFocusWithData command; mode decides whether to wait
            // and check the error, and the completion data is discarded.
            return DetermineStabilizingPositionCmd(null, mode, -1);
        }

        public bool InitOnCurrentFocusPosition(MTBCmdSetModes mode, int timeout)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            return DetermineStabilizingPositionCmd(null, mode, timeout);
        }

        public bool InitOnCurrentFocusPosition(String clientID, MTBCmdSetModes mode)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return DetermineStabilizingPositionCmd(null, mode, -1);
        }

        public bool InitOnCurrentFocusPosition(String clientID, MTBCmdSetModes mode, int timeout)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return DetermineStabilizingPositionCmd(null, mode, timeout);
        }

        public bool InitOnCurrentFocusPosition(out byte[] data)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            // These overloads force Result mode, so they wait, return false on a device error and
            // return the completion data in data.
            return DetermineStabilizingPositionCmd(MTBCmdSetModes.Result, -1, out data);
        }

        public bool InitOnCurrentFocusPosition(out byte[] data, int timeout)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            return DetermineStabilizingPositionCmd(MTBCmdSetModes.Result, timeout, out data);
        }

        public bool InitOnCurrentFocusPosition(String clientID, out byte[] data)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return DetermineStabilizingPositionCmd(MTBCmdSetModes.Result, -1, out data);
        }

        public bool InitOnCurrentFocusPosition(String clientID, out byte[] data, int timeout)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return DetermineStabilizingPositionCmd(MTBCmdSetModes.Result, timeout, out data);
        }

        public bool InitWithStabilizingData(MTBCmdSetModes mode, byte[] data)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            // Passes the caller's data through unchanged; more than 255 bytes makes
            // DetermineStabilizingPositionCmd return false without sending.
            return DetermineStabilizingPositionCmd(data, mode, -1);
        }

        public bool InitWithStabilizingData(MTBCmdSetModes mode, byte[] data, int timeout)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            return DetermineStabilizingPositionCmd(data, mode, timeout);
        }

        public bool InitWithStabilizingData(String clientID, MTBCmdSetModes mode, byte[] data)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return DetermineStabilizingPositionCmd(data, mode, -1);
        }

        public bool InitWithStabilizingData(String clientID, MTBCmdSetModes mode, byte[] data, int timeout)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return DetermineStabilizingPositionCmd(data, mode, timeout);
        }

        public bool SetFocusPositionOffset(MTBCmdSetModes mode, byte[] data, double offset, String unit)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            // Converts the offset from the given unit into a device value through the focus axis
            // scale for that unit, after the access and lock checks and before anything is sent.
            return DetermineStabilizingPositionCmd(data, mode, -1,
                m_Focus.PositionScales[unit].GetADValue(offset));
        }

        public bool SetFocusPositionOffset(MTBCmdSetModes mode, byte[] data, double offset, String unit, int timeout)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            return DetermineStabilizingPositionCmd(data, mode, timeout,
                m_Focus.PositionScales[unit].GetADValue(offset));
        }

        public bool SetFocusPositionOffset(String clientID, MTBCmdSetModes mode, byte[] data, double offset, String unit)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return DetermineStabilizingPositionCmd(data, mode, -1,
                m_Focus.PositionScales[unit].GetADValue(offset));
        }

        public bool SetFocusPositionOffset(String clientID, MTBCmdSetModes mode, byte[] data, double offset,
            String unit, int timeout)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return DetermineStabilizingPositionCmd(data, mode, timeout,
                m_Focus.PositionScales[unit].GetADValue(offset));
        }

        public bool SetFocusPositionOffset(byte[] data, double offset, String unit, out byte[] newData)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            // Result-mode variant: waits, returns false on a device error and returns the device's
            // completion data in newData.
            return DetermineStabilizingPositionCmd(data, MTBCmdSetModes.Result, -1,
                m_Focus.PositionScales[unit].GetADValue(offset), out newData);
        }

        public bool SetFocusPositionOffset(byte[] data, double offset, String unit, out byte[] newData, int timeout)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            return DetermineStabilizingPositionCmd(data, MTBCmdSetModes.Result, timeout,
                m_Focus.PositionScales[unit].GetADValue(offset), out newData);
        }

        public bool SetFocusPositionOffset(String clientID, byte[] data, double offset,
            String unit, out byte[] newData)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return DetermineStabilizingPositionCmd(data, MTBCmdSetModes.Result, -1,
                m_Focus.PositionScales[unit].GetADValue(offset), out newData);
        }

        public bool SetFocusPositionOffset(String clientID, byte[] data, double offset,
            String unit, out byte[] newData, int timeout)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return DetermineStabilizingPositionCmd(data, MTBCmdSetModes.Result, timeout,
                m_Focus.PositionScales[unit].GetADValue(offset), out newData);
        }

        public Byte[] GetStabilizerData()
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            // Only the accessibility check applies here; the lock does not block this read.
            return ReadStabilizerData();
        }

        /// <summary>
        /// Raised through OnMTBDataChanged for each MTBStabData property event, with byte 0
        /// removed.
        /// </summary>
        public event MTBFocusStabilizer2DataChangedHandler MTBDataChangedEvent;

        /// <summary>
        /// Raised for MTBStabStep property events and for FindFocus answers, through
        /// OnMTBStabilizingCycleFinished.
        /// </summary>
        public event MTBFocusStabilizer2CycleFinishedHandler MTBStabilizingCycleFinishedEvent;

        public bool StabilizeInLocateMode(MTBOnOff onOff)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            // No lock check here; SetLocateModeCmd sends the _CIDFlag variant while locked.
            return SetLocateModeCmd(onOff);
        }

        public MTBOnOff GetStabilizeInLocateModeOnOff(out MTBFocusStabilizer2ResultType reason)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            // While monitoring, the cached pair kept current by property events is returned
            // without bus traffic. Otherwise the device is read, the change event is raised if the
            // pair differs, and the pair is cached.
            if (!IsMonitoring)
            {
                MTBFocusStabilizer2ResultType lReason;
                MTBOnOff onOff = ReadLocateMode(out lReason);
                OnMTBLocateModeOnOffChanged(onOff, lReason);
                m_LocateReason = lReason;
                m_LocateOnOff = onOff;
            }
            reason = m_LocateReason;
            return m_LocateOnOff;
        }

        public MTBOnOff GetVariableTubelensUsage()
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            // When not monitoring, the device is read and the change event is raised on every
            // call; while monitoring, the cached value is returned.
            if (!IsMonitoring)
            {
                MTBOnOff onOff = ReadVariableTubelensUsage();
                OnMTBVariableTubelensUsageChanged(onOff);
                m_VariableTubelensUsage = onOff;
            }
            return m_VariableTubelensUsage;
        }

        public bool SetVariableTubelensUsage(MTBOnOff onOff)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            return SetVariableTubelensUsageCmd(onOff);
        }

        public bool SetVariableTubelensUsage(String clientID, MTBOnOff onOff)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            // A lock held by the same client lets the change through.
            return SetVariableTubelensUsageCmd(onOff);
        }

        public MTBOnOff GetReferenceModeUsage()
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            // Same pattern as GetVariableTubelensUsage: read and raise an event when not
            // monitoring, otherwise use the cache.
            if (!IsMonitoring)
            {
                MTBOnOff onOff = ReadReferenceModeUsage();
                OnMTBReferenceModeUsageChanged(onOff);
                m_ReferenceModeUsage = onOff;
            }
            return m_ReferenceModeUsage;
        }

        public bool SetReferenceModeUsage(MTBOnOff onOff)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            return SetReferenceModeUsageCmd(onOff);
        }

        public bool SetReferenceModeUsage(String clientID, MTBOnOff onOff)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return SetReferenceModeUsageCmd(onOff);
        }

        public MTBOnOff GetPiezoFocusUsage()
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            // Same read-or-cache pattern; the cache is also updated by the PiezoFocusUsage error
            // answer in AnalyseMessage.
            if (!IsMonitoring)
            {
                MTBOnOff onOff = ReadPiezoFocusUsage();
                OnMTBPiezoFocusUsageChanged(onOff);
                m_PiezoFocusUsage = onOff;
            }
            return m_PiezoFocusUsage;
        }

        public bool SetPiezoFocusUsage(MTBOnOff onOff)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);
            }
            return SetPiezoFocusUsageCmd(onOff);
        }

        public bool SetPiezoFocusUsage(String clientID, MTBOnOff onOff)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),
                    MTBExceptionCode.WrongLockingID);
            }
            return SetPiezoFocusUsageCmd(onOff);
        }

        public MTBFocusStabilizer2ObjectiveSuitability ObjectiveSuitability(String objectiveOrderNumber)
        {
            if ((m_Accessibility == MTBAccessibility.Monitorable))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"),
                    MTBExceptionCode.NotControllable);
            }
            if (String.IsNullOrEmpty(objectiveOrderNumber))
            {
                // An empty order number is replaced by the one of the objective in the changer's
                // current position.
                MTBCtrlChanger lChanger = (MTBCtrlChanger)m_Device.GetRootCtrl().GetComponentFullConfig("MTBObjectiveChanger");

                // Position is treated as one-based: position 3 reads element index 2, and position
                // 0 or less leaves the number empty.
                if ((lChanger != null) && (lChanger.Position > 0))
                {
                    MTBCtrlChangerElement lElement = lChanger.GetElement((Int16)(lChanger.Position - 1));

                    if ((lElement != null) && (lElement is MTBCtrlObjective))
                    {
                        MTBCtrlObjective lObjective = lElement as MTBCtrlObjective;

                        if (lObjective != null)
                        {
                            objectiveOrderNumber = lObjective.OrderNumber;
                        }
                    }
                }
            }
            // Without an order number, the answer is NotSuitable and nothing is sent.
            if (String.IsNullOrEmpty(objectiveOrderNumber))
            {
                return MTBFocusStabilizer2ObjectiveSuitability.NotSuitable;
            }
            return ReadObjectiveSuitability(objectiveOrderNumber);
        }

        /// <summary>
        /// Raised by the On... methods above from property events, StartMonitoring and the getters.
        /// </summary>
        public event MTBFocusStabilizer2LocateModeOnOffChangedHandler MTBLocateModeOnOffChangedEvent;
        public event MTBFocusStabilizer2VariableTubelensUsageChangedHandler MTBVariableTubelensUsageChangedEvent;
        public event MTBFocusStabilizer2ReferenceModeUsageChangedHandler MTBReferenceModeUsageChangedEvent;
        public event MTBFocusStabilizer2PiezoFocusUsageChangedHandler MTBPiezoFocusUsageChangedEvent;

        #endregion        

        #region IMTBFocusStabilizer2 Members (new)

        MTBOnOff IMTBFocusStabilizer2.GetStabilizePeriodicallyOnOff(out MTBFocusStabilizer2ResultType reason)
        {
            // The explicit interface members forward to the inherited implementations, so both
            // routes share the same state and checks.
            return GetStabilizePeriodicallyOnOff(out reason);
        }

        byte IMTBFocusStabilizer2.SignalQuality
        {
            get { return SignalQuality; }
        }

        MTBFocusStabilizer2OperationMode IMTBFocusStabilizer2.GetOperationMode()
        {
            return GetOperationMode();
        }

        bool IMTBFocusStabilizer2.SetOperationMode(MTBFocusStabilizer2OperationMode mode)
        {
            return SetOperationMode(mode);
        }

        bool IMTBFocusStabilizer2.SetOperationMode(String clientID, MTBFocusStabilizer2OperationMode mode)
        {
            return SetOperationMode(clientID, mode);
        }

        bool IMTBFocusStabilizer2.Stop(MTBCmdSetModes mode)
        {
            return Stop(mode);
        }

        bool IMTBFocusStabilizer2.Stop(MTBCmdSetModes mode, int timeout)
        {
            return Stop(mode, timeout);
        }

        bool IMTBFocusStabilizer2.Stop(String clientID, MTBCmdSetModes mode)
        {
            return Stop(clientID, mode);
        }

        bool IMTBFocusStabilizer2.Stop(String clientID, MTBCmdSetModes mode, int timeout)
        {
            return Stop(clientID, mode, timeout);
        }

        /// <summary>
        /// The event accessors forward subscriptions to the inherited events, so subscribing
        /// through the interface or through the class reaches the same handlers.
        /// </summary>
        event MTBFocusStabilizer2PeriodicallyOnOffChangedHandler IMTBFocusStabilizer2.MTBPeriodicallyOnOffChangedEvent
        {
            add { MTBPeriodicallyOnOffChangedEvent += value; }
            remove { MTBPeriodicallyOnOffChangedEvent -= value; }
        }

        event MTBFocusStabilizer2OperationModeChangedHandler IMTBFocusStabilizer2.MTBOperationModeChangedEvent
        {
            add { MTBOperationModeChangedEvent += value; }
            remove { MTBOperationModeChangedEvent -= value; }
        }

        #endregion
    }
}
