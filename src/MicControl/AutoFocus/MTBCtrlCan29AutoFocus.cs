/*
 * Drives a CAN29 autofocus unit by sending descriptor reads and writes through the device and
 * decoding the info messages the unit sends back. Requests put m_CanID in byte 0. AnalyseMessage
 * filters replies by source node, raises a change event for each decoded value and then stores it
 * in the buffer fields. Write-and-wait commands mark the component Starting and reset
 * m_SettledEvent before sending. The matching Wait answer in AnalyseMessage stores the error word,
 * sets the event and frees the component. m_Status and m_Error are shared by ReadStatus,
 * AnalyseMessage and ProcessStatus, and ProcessStatus works on whatever they last received.
 */
using System;
using System.Diagnostics;
using System.Linq;
using log4net;

using ZENLELIO.MTB.Api;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Kapselt die Autofokus-Funktionalität.
    /// </summary>
    internal class MTBCtrlCan29AutoFocus : MTBCtrlAutoFocus  
    {
        /// <summary>
        /// One logger is shared by all instances. It is used only by Lock and Unlock, which write
        /// debug lines.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Autofocus status bit word, taken from the AFStatus descriptor at payload offset 1.
        /// ProcessStatus tests its AFTEST and CALCULATES bits to decide the busy state.
        /// </summary>
        private UInt16 m_Status;
        /// <summary>
        /// Autofocus error word. ReadStatus, the AFStatus info message and every Wait answer write
        /// it. Only its low byte matters to GetMTBExceptionCode, and the synchronous command
        /// methods return false while it is non-zero.
        /// </summary>
        private UInt16 m_Error;
        /// <summary>
        /// True while Lock or Unlock is changing the lock. During that time AnalyseMessage ignores
        /// Monitoring descriptors, so the unit's echo of the lock change does not call Lock or
        /// Unlock again.
        /// </summary>
        private bool m_LockingChanging;

        /// <summary>
        /// Creates the autofocus on its device.
        /// </summary>
        public MTBCtrlCan29AutoFocus(MTBCtrlDevice device) : base(device)
        {
        }

        #region Helper
        /// <summary>
        /// Event Sync Receiver (Callback) für CAN Messages. Funktion wurde aus dem Code des Originalhandlers extrahiert 
        /// </summary>
        protected virtual void AnalyseMessage(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, Object message)
        {
            // bytes stays null when the payload is DBNull.Value; otherwise the payload object is
            // cast to a byte array. Every branch below reads fields by fixed offsets into it.
            byte[] bytes = null;
            if (message != System.DBNull.Value)
                bytes = (byte[])message;
            // Only Com_Info messages whose source is this device's CAN node address are decoded.
            // Every other message type, and traffic from other nodes, returns at once.
            if ((msgType != CZCom_MessageType.Com_Info) || ((sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress)))
                return;

            // The outer switch matches cmdNr against the CAN class values Base and AutoFocus.
            // Messages with any other cmdNr fall out without effect.
            switch (cmdNr)
            {
                case (Int16)MTBCanClass.Base:
                case (Int16)MTBCanClass.AutoFocus:
                                
                    // The inner switch picks the kind of message from cmdClass: a SetDescriptor
                    // update, or the Wait answer to a write-and-wait command.
                    switch (cmdClass)
                    {
                        case (Int16)AutoFocusCommandSet.MTBCommandNumber.SetDescriptor:
                            // For the Base class, only the two fast-toggle descriptors are
                            // decoded. The break at the end keeps Base messages out of the
                            // AutoFocus descriptor switch below.
                            if (cmdNr == (Int16)MTBCanClass.Base)
                            {
                                switch (cmdSubNr)
                                {
                                    case (short)DescNr.StgFastToggle1:
                                    case (short)DescNr.StgFastToggle2:
                                    // The payload is split into a UInt16 unit and two bytes. The
                                    // second value is the logical address that must name the
                                    // mounting angle.
                                    object[] oValues = MTBTool.ConvertCan29Data(bytes, new System.Type[] { typeof(System.UInt16), typeof(System.Byte), typeof(Byte) });
                                        {
                                            UInt16 unit = (UInt16)oValues[0];
                                            Byte logAdr = (Byte)oValues[1];
                                            // A unit other than Mic, or a different logical
                                            // address, means the message is about some other
                                            // value. The break leaves the sub-number switch and
                                            // the message is ignored.
                                            if ((unit != (UInt16)MTBUnit.Mic) || (logAdr != (Byte)AutoFocusCommandSet.MTBLogAddress.MTBMountingAngle))
                                            {
                                                // Fehler 
                                                break;
                                            }
                                            // The mounting angle is a float read from byte offset
                                            // 4. The event is raised before m_MountingAngle is
                                            // updated, and every descriptor case below uses the
                                            // same order: event first, then buffer.
                                            Single mountingAngle = MTBTool.ConvertCan29Float(bytes, 4);
                                            OnMTBMountingAngleChangedEvent((double)mountingAngle);
                                            m_MountingAngle = mountingAngle;
                                        }
                                        break;

                                    default: 
                                        break;
                                }
                                break;
                            }

                            // AutoFocus descriptors keep the same layout as the replies the Read
                            // methods decode: byte 0 is skipped and the values start at offset 1.
                            switch (cmdSubNr)
                            {
                                case (short)AutoFocusCommandSet.MTBDescNumber.PeriodInterval:
                                    {
                                        // Byte 1 carries the periodic on/off state and byte 2
                                        // carries the result type. ReadFocusPeriodically decodes
                                        // the PeriodInterval reply the same way.
                                        MTBOnOff onOffMode = (MTBOnOff)bytes[1];
                                        MTBAutoFocusResultType result = (MTBAutoFocusResultType)bytes[2];
                                        OnMTBPeriodicallyOnOffChanged(onOffMode, result);

                                        m_Reason = result;
                                        m_OnOff = onOffMode;
                                    }
                                    break;

                                case (short)AutoFocusCommandSet.MTBDescNumber.FocusResult:
                                    {
                                        MTBAutoFocusResultType result = (MTBAutoFocusResultType)bytes[1];
                                        byte signal = bytes[2];
                                        // Two 32-bit values follow the result byte and the signal
                                        // byte: the focus position at offset 3 and the additional
                                        // position at offset 7. Together they cover bytes 3 to 10.
                                        int focusPosition = MTBTool.ConvertCan29Long(bytes, 3);
                                        int additionalFocusPosition = MTBTool.ConvertCan29Long(bytes, 7);
                                        MTBExceptionCode mtbExceptionCode = MTBExceptionCode.Success; // = 0
                                        // The error code at offset 11 needs bytes 11 and 12, so
                                        // the payload must be at least 13 bytes long. With a
                                        // shorter payload the exception code stays Success.
                                        if (bytes.Length >= 7 + 6) // Focus_Result Descriptor mit 12 Bytes
                                        {
                                            UInt16 wAutoFocusCode = MTBTool.ConvertCan29UShort(bytes, 11); // siehe ctfw\autofocus.h Errorcode
                                            string ctErrorMsg; // wieder ignoriert
                                            mtbExceptionCode = GetMTBExceptionCode(wAutoFocusCode, out ctErrorMsg);
                                        }

                                        // With a focus component attached, the raw position is
                                        // turned into an absolute position through its UseOffset.
                                        // Without one, the raw device value is reported as is.
                                        int pos = focusPosition;
                                        if (m_Focus != null)
                                        {
                                            pos = ((MTBCtrlContinual)m_Focus).UseOffset(focusPosition, MTBCtrlContinual.UseOffsetReturn.AbsolutePosition);
                                        }

                                        // Only the signal quality and the additional position are
                                        // buffered after the event. The focus position is passed
                                        // on through the event alone.
                                        OnMTBAutoFocusCycleFinished(result, signal, pos, additionalFocusPosition, mtbExceptionCode);

                                        // Buffer
                                        m_SignalQuality = signal;
                                        m_AdditionalFocusPosition = additionalFocusPosition;
                                    }
                                    break;

                                case (short)AutoFocusCommandSet.MTBDescNumber.Period:
                                    {
                                        // The period is an unsigned 32-bit value at offset 1, the
                                        // same field ReadPeriod decodes.
                                        UInt32 period = MTBTool.ConvertCan29ULong(bytes, 1);
                                        OnMTBPeriodChanged(period);
                                        m_Period = period;
                                    }
                                    break;

                                case (short)AutoFocusCommandSet.MTBDescNumber.AFStatus:
                                    {
                                        // The status word is at offset 1 and the error word at
                                        // offset 3, the same layout ReadStatus reads.
                                        // ProcessStatus then updates the busy state and reports
                                        // any error.
                                        m_Status = MTBTool.ConvertCan29UShort(bytes, 1);
                                        m_Error  = MTBTool.ConvertCan29UShort(bytes, 3);

                                        ProcessStatus();
                                    }
                                    break;

                                case (short)AutoFocusCommandSet.MTBDescNumber.Monitoring:
                                    {
                                        // The Monitoring descriptor tells whether the unit itself
                                        // reports a start/stop authorization. A non-zero byte 1
                                        // locks the component for MainClientID and zero unlocks
                                        // it. Lock and Unlock skip the hardware message for the
                                        // main client, so nothing is echoed back to the unit.
                                        if (m_LockingChanging)
                                        {
                                            break;
                                        }
                                        // Repeated messages with the same state are dropped by the
                                        // IsLocked checks, so Lock and Unlock run only on an
                                        // actual change.
                                        if (bytes[1] != 0)
                                        {
                                            if (IsLocked)
                                            {
                                                break;
                                            }
                                            Lock(MainClientID);
                                        }
                                        else
                                        {
                                            if (!IsLocked)
                                            {
                                                break;
                                            }
                                            Unlock(MainClientID);
                                        }
                                    }
                                    break;
                                
                                case (short)AutoFocusCommandSet.MTBDescNumber.FocusPositionOffsetValue:
                                    {
                                        // The value from the FocusPositionOffsetValue descriptor
                                        // goes into m_AdditionalFocusPosition.
                                        // ReadAdditionalFocusPosition reads the same descriptor.
                                        Int32 value = MTBTool.ConvertCan29Long(bytes, 1);
                                        OnMTBAdditionalFocusPositionChanged(value);
                                        m_AdditionalFocusPosition = value;
                                    }
                                    break;

                                case (short)AutoFocusCommandSet.MTBDescNumber.SpecimenType:
                                    {
                                        MTBAutoFocusSpecimenType specimenType = (MTBAutoFocusSpecimenType)(bytes[1]);
                                        OnMTBSpecimenTypeChanged(specimenType);
                                        m_SpecimenType = specimenType;
                                    }
                                    break;

                                case (short)AutoFocusCommandSet.MTBDescNumber.AutoFocusModeType:
                                    {
                                        MTBAutoFocusOperationMode modeType =  (MTBAutoFocusOperationMode)(bytes[1]);
                                        OnMTBOperationModeChanged(modeType);
                                        m_OperationMode = modeType;
                                    }
                                    break;

                                // The ZTubeShiftingFocusMonitoring descriptor holds the
                                // tube-shifting focus offset as a 32-bit value at offset 1.
                                // ReadFocusPositionOffset reads the same descriptor.
                                case (short)AutoFocusCommandSet.MTBDescNumber.ZTubeShiftingFocusMonitoring:
                                    { 
                                        Int32 focusPositionOffset = MTBTool.ConvertCan29Long(bytes, 1);
                                        OnMTBFocusPositionOffsetChanged(focusPositionOffset);
                                        m_FocusPositionOffset = focusPositionOffset;
                                    }
                                    break;

                                default:
                                    break;
                            }
                            break;

                        // Answers to the CmdWriteWait commands arrive here. Stop, Focus Now and
                        // both focus-offset commands, each in its plain and its authorized form,
                        // complete the wait that their Cmd method started.
                        case (Int16)MTBCanClass.Wait:
                            switch (cmdSubNr)
                            {
                                case (Int16)MTBCanSubClass.AutoFocus_Stop:
                                case (Int16)MTBCanSubClass.AutoFocus_Stop_Start_Stop_Authorization:
                                case (Int16)MTBCanSubClass.AutoFocus_Focus_Now:
                                case (Int16)MTBCanSubClass.AutoFocus_Focus_Now_Start_Stop_Authorization:
                                case (Int16)MTBCanSubClass.AutoFocus_Set_Focus_Position_Offset:
                                case (Int16)MTBCanSubClass.AutoFocus_Set_Focus_Position_Offset_Start_Stop_Authorization:
                                case (Int16)MTBCanSubClass.AutoFocus_Set_Focus_Position_Offset_For_Current_Position:
                                case (Int16)MTBCanSubClass.AutoFocus_Set_Focus_Position_Offset_For_Current_Position_Start_Stop_Authorization:
                                    {                                        
                                        // For the set-offset pair the answer also echoes the
                                        // 4-byte offset, so answerLength grows to 7. The 2-byte
                                        // error then starts at answerLength - 2: offset 5 instead
                                        // of offset 1.
                                        int answerLength = 3; /*Auto Focus + Monitor Writing Sequence Handling Descriptor => 1 (CMF Error) + 2(CT Err) = 3 Bytes */                                                                 
                                        if ((cmdSubNr == (Int16)MTBCanSubClass.AutoFocus_Set_Focus_Position_Offset)
                                            || (cmdSubNr == (Int16)MTBCanSubClass.AutoFocus_Set_Focus_Position_Offset_Start_Stop_Authorization))
                                        {
                                            //autofocus 1 Byte + int 4 Bytes = 5 => +2 CT Error
                                            answerLength = 7;
                                        }
                                        UInt16 ctError = 0;
                                        // An answer shorter than answerLength leaves ctError at 0,
                                        // and the command counts as successful.
                                        if (bytes.Length >= answerLength)
                                        {                                            
                                            ctError = MTBTool.ConvertCan29UShort(bytes, answerLength - 2);                                       
                                        }
                                        // m_Error is overwritten on every answer, including with
                                        // 0. The synchronous Cmd methods check it right after
                                        // DoSynchronous returns.
                                        m_Error = ctError;
                                        // ProcessStatus runs only for a non-zero error and uses
                                        // the m_Status last received. Any busy state it sets is
                                        // then replaced by Free two lines below.
                                        if (ctError != 0)
                                        {
                                            ProcessStatus();
                                        }
                                        // Setting the settled event releases a caller waiting in
                                        // DoSynchronous. This works because the Cmd method reset
                                        // the event before it sent the command.
                                        m_SettledEvent.Set();
                                        m_Device.UpdateComponentIsBusy(m_ID, BusyState.Free);
                                    }
                                    break;

                                default:
                                    break;
                            }
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Event Receiver (Callback) für CAN Messages 
        /// </summary>
        protected virtual void OnCanMessageReceived(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, Object message)
        {
            // The asynchronous and the synchronous receive callbacks both forward unchanged to
            // AnalyseMessage, so both follow the same decoding rules.
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        /// <summary>
        /// Event Sync Receiver (Callback) für CAN Messages 
        /// </summary>
        protected virtual void OnCanMessageReceivedSync(CZCom_MessageType msgType, Int16 destAddr, Int16 sourceAddr, Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16 PID, Object message)
        {
            // Does the same as OnCanMessageReceived: hands the message straight to AnalyseMessage.
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        /// <summary>
        /// Liest Monitoring-Variable aus der Hardware.
        /// </summary>
        /// <param name="status">Zustand (An/Aus).</param>
        /// <returns>True wenn OK.</returns>
        public bool ReadMonitoringStatus(out int status)
        {
            // status stays 0 when the send fails or when no entry of the reply matches AFStatus.
            status = 0;

            Object oValues;
            byte[] bytes = new byte[1]; 
            bytes[0] = (byte)m_CanID;

            // A multiple read of the StartMonitoring descriptor returns one byte array per
            // monitored descriptor. A failed send returns false, leaving status at 0.
            if (!((MTBCtrlCan29Device)m_Device).SendReadMultipleCan29Msg(
                            ((MTBCtrlCan29Device)m_Device).CanNodeAddress, 
                            0x10,
                            (Int16)MTBCanClass.Base,
                            (Int16)MTBCanClass.AutoFocus,
                            (Int16)AutoFocusCommandSet.MTBDescNumber.StartMonitoring,
                            bytes,
                            out oValues,
                            ((MTBCtrlCan29Device)m_Device).CanProcID)) /* processor ID */
                return false;

            // Finding the AFStatus descriptor among the entries means status monitoring is already
            // active on the unit. The method returns true whether or not an entry matched.
            Object[] multipleValues = (Object[])oValues;
            foreach (Object oValue in multipleValues)
            {
                byte[] value = (byte[])oValue;
                //Zeile in der ersten Stelle sagt welches Byte (ID)
                if (value[1] == (byte)AutoFocusCommandSet.MTBDescNumber.AFStatus)
                {                    
                    status = 1;
                    break;
                }
            }
            return true;
        }
        /// <summary>
        /// Liest Statusvariable aus der Hardware.
        /// </summary>
        /// <returns>True wenn OK.</returns>
        public bool ReadStatus()
        {
            // Reads AFStatus into m_Status and m_Error, using the same offsets as the AFStatus
            // info message. It does not evaluate them; callers run ProcessStatus afterwards.
            const byte cLen = 1;

            // Read from hardware
            Object oValues;
            byte[] bytes = new byte[cLen];
            bytes[0] = (byte)m_CanID;

            if (!SendReadMessage((Int16)MTBCommandNumber.ReadDescriptor, 
                                (Int16)MTBCanClass.AutoFocus,
                                (Int16)AutoFocusCommandSet.MTBDescNumber.AFStatus, 
                                bytes, out oValues))
            {
                return false;
            }

            // On a failed read the method returns false before this point, so both fields keep
            // their previous values.
            byte[] btValues = (byte[])oValues;
            m_Status = MTBTool.ConvertCan29UShort(btValues, 1);
            m_Error = MTBTool.ConvertCan29UShort(btValues, 3);

            return true;
        }
        /// <summary>
        /// Verarbeitet die gelesene Statusvariable. 
        /// </summary>
        public void ProcessStatus()
        {
            // Each flag masks one bit of m_Status. If AF_STATBIT_CALCULATES is bit n, the mask is
            // 1 << n, and a status with that bit set counts as calculating.
            bool aftest     = (m_Status & (1 << (int)AutoFocusBitFlag.AF_STATBIT_AFTEST)) == (1 << (int)AutoFocusBitFlag.AF_STATBIT_AFTEST);
            bool calculates = (m_Status & (1 << (int)AutoFocusBitFlag.AF_STATBIT_CALCULATES)) == (1 << (int)AutoFocusBitFlag.AF_STATBIT_CALCULATES);
            
            // The component is Busy while an autofocus test or calculation runs, and Free
            // otherwise.
            m_Device.UpdateComponentIsBusy(m_ID, ((aftest || calculates) ? BusyState.Busy : BusyState.Free));

            string errMsg = String.Empty;
            MTBExceptionCode exceptionCode;
            // Only a non-zero low byte of m_Error raises OnMTBError. For example, 0x0100 maps to
            // Success and stays silent.
            if ((exceptionCode = GetMTBExceptionCode(m_Error, out errMsg)) != MTBExceptionCode.Success)
            {
                OnMTBError(exceptionCode, errMsg);
            }
        }

        /// <summary>
        /// Gibt den MTB-Fehlercode anhand des gesamten Fehlers der MF-Seite und des CT-Teils der Fehlers zurück.
        /// </summary>
        private MTBExceptionCode GetMTBExceptionCode(UInt16 autoFocusCode, out string errorMsg)
        {
            //GetCtErrorMsg bzw. GetAutoFocusMsg aus ctfw\ctfw.cpp
            MTBExceptionCode exceptionCode;
            string errorFormat;
            // The switch compares only the low byte. For example, 0x1265 gives 0x65 = 101, which
            // maps to AutoFocusMaximumNotReached.
            switch (autoFocusCode & 0x00FF) // Bits 8..15 ignorieren: darueber laeuft MTBOU/FFP-Fehlercode
            {
                case 0:
                    errorFormat = String.Empty;
                    exceptionCode = MTBExceptionCode.Success;
                    break;

                // Codes 96 to 103 each map to their own resource text and exception code. Any
                // other non-zero low byte falls to the generic AutoFocusFault.
                case 96: // ct_file_open_error_imt_file  convert_error_imt s.u., aber in ctdefs.h fehlt ct_file_open_error_imt_file auch im Resource File;
                    errorFormat = MTBResource.Instance.GetResString("errAutoFocusObjective"); //"Objektiv mit diesem Autofokus-Parametersatz nicht verwendbar.";
                    exceptionCode = MTBExceptionCode.IndividualObjectiveTypeFailure;
                    break;

                case 97: // CT_AUTO_FOCUS_FAULT_FOCUS_LOCKED
                    errorFormat = MTBResource.Instance.GetResString("errAutoFocusFocusLocked"); //"Focustaste oder externer Fokustrieb ist aktiv.";
                    exceptionCode = MTBExceptionCode.FocusLocked;
                    break;

                case 98: // CT_AUTO_FOCUS_FAULT_FOCUS_LOCK
                    errorFormat = MTBResource.Instance.GetResString("errAutoFocusFocusLockingFailed"); //"Focus lässt sich nicht verriegeln";
                    exceptionCode = MTBExceptionCode.FocusLockingFault;
                    break;

                case 99: // CT_AUTO_FOCUS_FAULT_FOCUS_LIMIT
                    errorFormat = MTBResource.Instance.GetResString("errAutoFocusFocusOnLimit"); //"Schärfeanschlag: Focus steht bereits auf der optischen Schärfe bzw. auf Anschlag.";
                    exceptionCode = MTBExceptionCode.AutoFocusLimitNotReached;
                    break;

                case 100: // CT_AUTO_FOCUS_FAULT_CAMERA
                    errorFormat = MTBResource.Instance.GetResString("errAutoFocusCamera"); //"Kamerafehler.";
                    exceptionCode = MTBExceptionCode.CameraFault;
                    break;

                case 101: // CT_AUTO_FOCUS_FAULT_MAXIMUM
                    errorFormat =  MTBResource.Instance.GetResString("errAutoFocusMaximum"); //"Keine Schärfe gefunden.";
                    exceptionCode = MTBExceptionCode.AutoFocusMaximumNotReached;
                    break;

                case 102: // CT_AUTO_FOCUS_FAULT_AE_TIME_OUT
                    errorFormat = MTBResource.Instance.GetResString("errAutoFocusAutoexposureFailed"); //"Autofokus: Keine Helligkeit (z. B. Kamera-Shutter-Fehler).";
                    exceptionCode = MTBExceptionCode.AutoExposureTimeOut;
                    break;

                case 103: // CT_AUTO_FOCUS_FAULT_EE
                    errorFormat = MTBResource.Instance.GetResString("errAutoFocusMicroscope"); //"Mikroskopfehler.";
                    exceptionCode = MTBExceptionCode.MicroscopeFault;
                    break;

                default:
                    errorFormat = MTBResource.Instance.GetResString("errAutoFocus"); //"Autofokus-Fehler: {0}.";
                    exceptionCode = MTBExceptionCode.AutoFocusFault;
                    break;
            }
            // The low byte is passed as a two-digit hex argument, for example "0x65" for 101. Only
            // a format with a {0} placeholder shows it; for code 0 the format is String.Empty.
            errorMsg = String.Format(errorFormat, String.Format("0x{0:X2}", (autoFocusCode & 0xFF)));
            return exceptionCode;
        }
        #endregion

        #region MTBCtrlBase Overrides
        /// <summary>
        /// Liest Parameter aus der Hardware.
        /// </summary>
        public override bool InitFromHardware()		
        {
            // Vater-Funktion rufen 
            if (!base.InitFromHardware())
            {
                return false;
            }
            
            try
            {
                // Monitoring status
                int status = 0;
                // When the unit already monitors the status, StartMonitoring re-arms it and reads
                // the status and the other values. Otherwise only the status word is read.
                bool success = ReadMonitoringStatus(out status);
                
                if (success)
                {
                    if (status != (uint)MTBOnOff.Off) 
                    {
                        StartMonitoring(MainClientID); 
                    }
                    else
                    {                        
                        // nicht im Monitoring: dann das Skalar extra holen
                        success = ReadStatus(); 
                    }
                }

                // behandeln
                if (success)
                {
                    // The status read by either path is evaluated here, so busy state and errors
                    // are current once initialisation ends.
                    ProcessStatus();
                }
                // A failed read marks the configuration as changed and reports a communication
                // error instead of throwing.
                if (!success)
                {
                    ConfigurationHasChanged = true;
                    TraceConfigChanged("Communication error", "", "");
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception also marks the configuration as changed and is wrapped in an
                // MTBException with code InitFromHardware, keeping the original as inner
                // exception.
                ConfigurationHasChanged = true;

                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.InitFromHardware, ex);
            }

            return true;
        }

        /// <summary>
        /// Liest von der Hardware einen Wert für die periodische Autofokusfunktion.
        /// </summary>
        /// <param name="reason">Ruechgabewert Grund, warum Autofokus aus periodischer Funktion entfernt wird (nur vom MF lesbar). </param>
        protected override MTBOnOff ReadFocusPeriodically(out MTBAutoFocusResultType reason)
        {
            const byte cLen = 1;
            // reason stays at its default value when the read fails.
            reason = default(MTBAutoFocusResultType);

            // Read from hardware
            Object oValues;
            byte[] bytes = new byte[cLen];
            bytes[0] = (byte)m_CanID;

            if (!SendReadMessage((Int16)MTBCommandNumber.ReadDescriptor,
                                (Int16)MTBCanClass.AutoFocus,
                                (Int16)AutoFocusCommandSet.MTBDescNumber.PeriodInterval,
                                bytes, out oValues))
            {
                // A failed read returns Off, which callers cannot tell apart from a unit that
                // really reports Off.
                return (MTBOnOff.Off);
            }

            // Return-Werte konvertieren

            byte[] btValues = (byte[])oValues;
            byte onOff = btValues[1];
            reason = (MTBAutoFocusResultType)(btValues[2]);

            return (MTBOnOff)onOff;
        }

        /// <summary>
        /// Schreibt an die Hardware, ob die Autofokusfunktion periodisch durchgeführt werden soll.
        /// </summary>
        /// <param name="onOff">Einschalten.</param>
        /// <param name="period">Periodendauer in Millisekunden.</param>
        /// <returns>True wenn OK.</returns>
        protected override bool FocusPeriodicallyCmd(MTBOnOff onOff, UInt32 period)
        {
            // The payload is m_CanID, the on/off byte and the 32-bit period, packed by
            // ConvertCan29Data.
            byte[] bytes = MTBTool.ConvertCan29Data(new object[] { (byte)m_CanID, (byte)onOff, period });

            // While the component is locked, the authorized variant of the sub-command is sent.
            // The other authorized commands in this class choose the same way from m_IsLocked.
            if (!SendMessage((Int16)MTBCommandNumber.WriteDescriptor,
                            (Int16)MTBCanClass.AutoFocus,
                            (Int16)(m_IsLocked ? (Int16) MTBCanSubClass.AutoFocus_Peridically_On_Off_With_Period_Start_Stop_Authorization:
                                                (Int16) MTBCanSubClass.AutoFocus_Peridically_On_Off_With_Period),
                            bytes))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Liest von der Hardware die Periodendauer.
        /// </summary>
        /// <returns>Periodendauer.</returns>
        protected override UInt32 ReadPeriod()
        {
            const byte cLen = 1;

            // Read from hardware
            Object oValues;
            byte[] bytes = new byte[cLen];
            bytes[0] = (byte)m_CanID;

            if (!SendReadMessage((Int16)MTBCommandNumber.ReadDescriptor,
                                (Int16)MTBCanClass.AutoFocus,
                                (Int16)AutoFocusCommandSet.MTBDescNumber.Period,
                                bytes, out oValues))
            {
                // A failed read returns 0, the same as a real period of 0.
                return (0);
            }

            // Return-Werte konvertieren
            byte[] btValues = (byte[])oValues;
            UInt32 period = MTBTool.ConvertCan29ULong(btValues, 1);
            return period;
        }

        /// <summary>
        /// Schreibt an die Hardware die Periodendauer.
        /// </summary>
        /// <param name="period">Periodendauer.</param>
        /// <returns>True wenn OK.</returns>
        protected override bool SetPeriodCmd(UInt32 period)
        {
            // The payload is m_CanID followed by the 32-bit period. The authorized or plain
            // sub-command is chosen from m_IsLocked.
            byte[] bytes = MTBTool.ConvertCan29Data(new object[] { (byte)m_CanID, period });

            if (!SendMessage((Int16)MTBCommandNumber.WriteDescriptor,
                            (Int16)MTBCanClass.AutoFocus,
                            (Int16)(m_IsLocked ? (Int16) MTBCanSubClass.AutoFocus_Set_Period_and_Interval_Start_Stop_Authorization : 
                                                 (Int16) MTBCanSubClass.AutoFocus_Set_Period_and_Interval),
                            bytes))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Schreibt den direkten Befehl für die Autofokusfunktion.
        /// </summary>
        /// <returns>True wenn OK.</returns>
        protected override bool FocusNowCmd(MTBCmdSetModes mode, Int32 timeout)
        {
            // The command carries only m_CanID. The unit reports the result later through a
            // FocusResult descriptor.
            byte[] bytes = MTBTool.ConvertCan29Data(new object[] { (byte)m_CanID });

            // Busy is set to Starting and the settled event is reset before sending. A Wait answer
            // that arrives quickly then sets an event that is already cleared, and its Set is
            // kept.
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Starting);
            m_SettledEvent.Reset();

            bool ok = SendMessage((Int16)MTBCommandNumber.CmdWriteWait,
                            (Int16)MTBCanClass.AutoFocus,
                            (Int16)(m_IsLocked ? (Int16) MTBCanSubClass.AutoFocus_Focus_Now_Start_Stop_Authorization : 
                                                 (Int16) MTBCanSubClass.AutoFocus_Focus_Now),
                            bytes);
            // If the send fails no answer will come, so the component is set back to Free here.
            if (!ok)
            {
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Free);
                return false;
            }

            // DoSynchronous, from the base class, decides from mode and timeout whether to wait
            // for the settled event.
            bool result = DoSynchronous(mode, timeout);
            // In synchronous mode a non-zero error from the Wait answer turns the result into
            // false, even when the wait itself succeeded.
            if (((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous)
                && m_Error != 0)
            {
                return false;
            }
            return result;
        }

        /// <summary>
        /// Schreibt den Befehl für das Verschieben des TubeShifting-Offsets anhand der aktuellen HW-Fokus-Position.
        /// </summary>
        /// <returns>True wenn OK.</returns>
        protected override bool SetFocusPositionOffsetForCurrentPositionCmd(MTBCmdSetModes mode, Int32 timeout)
        {
            // Uses the same Starting, reset, send and wait sequence as FocusNowCmd, with the
            // sub-command that takes the current hardware focus position as the offset.
            byte[] bytes = MTBTool.ConvertCan29Data(new object[] { (byte)m_CanID });

            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Starting);
            m_SettledEvent.Reset();

            bool ok = SendMessage((Int16)MTBCommandNumber.CmdWriteWait,
                            (Int16)MTBCanClass.AutoFocus,
                            (Int16)(m_IsLocked ? (Int16) MTBCanSubClass.AutoFocus_Set_Focus_Position_Offset_For_Current_Position_Start_Stop_Authorization : 
                                                 (Int16) MTBCanSubClass.AutoFocus_Set_Focus_Position_Offset_For_Current_Position),
                            bytes);
            if (!ok)
            {
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Free);
                return false;
            }

            bool result = DoSynchronous(mode, timeout);
            if (((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous)
                && m_Error != 0)
            {
                return false;
            }

            return result;
        }

        /// <summary>
        /// Schreibt den Befehl für das Verschieben des TubeShifting-Offsets anhand einer Offset-Angabe.
        /// </summary>
        /// <returns>True wenn OK.</returns>
        protected override bool SetFocusPositionOffsetCmd(Int32 offset, MTBCmdSetModes mode, Int32 timeout)
        {
            // The payload is m_CanID plus the 32-bit offset. The Wait answer therefore echoes
            // these bytes before the error word, which is why AnalyseMessage uses answerLength 7.
            byte[] bytes = MTBTool.ConvertCan29Data(new object[] { (byte)m_CanID, offset });

            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Starting);
            m_SettledEvent.Reset();

            bool ok = SendMessage((Int16)MTBCommandNumber.CmdWriteWait,
                            (Int16)MTBCanClass.AutoFocus,
                            (Int16)(m_IsLocked ? (Int16) MTBCanSubClass.AutoFocus_Set_Focus_Position_Offset_Start_Stop_Authorization : 
                                                 (Int16) MTBCanSubClass.AutoFocus_Set_Focus_Position_Offset),
                            bytes);
            if (!ok)
            {
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Free);
                return false;
            }

            // The value from DoSynchronous is not used. The method returns true unless the send
            // failed or, in synchronous mode, an error was reported.
            DoSynchronous(mode, timeout);
            if (((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous)
                && m_Error != 0)
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Liest Erweiterung des Fokusoffsets. 
        /// </summary>
        protected override Int32 ReadFocusPositionOffset()
        {
            // Reads the tube-shifting focus offset as a 32-bit value at offset 1 of the
            // ZTubeShiftingFocusMonitoring reply.
            const byte cLen = 1;
            // Read from hardware
            Object oValues;
            byte[] bytes = new byte[cLen];
            bytes[0] = (byte)m_CanID;

            if (!SendReadMessage((Int16)MTBCommandNumber.ReadDescriptor, 
                                (Int16)MTBCanClass.AutoFocus,
                                (Int16)AutoFocusCommandSet.MTBDescNumber.ZTubeShiftingFocusMonitoring, 
                                bytes, out oValues))
            {
                // Int32.MinValue is the value returned when the read fails.
                return (Int32.MinValue);
            }

            // Return-Werte konvertieren
            byte[] btValues = (byte[])oValues;

            Int32 focusPositionOffset = MTBTool.ConvertCan29Long(btValues, 1);

            return focusPositionOffset;
        }
        
        /// <summary>
        /// Stoppt die Autofokusfunktion.
        /// </summary>
        protected override bool StopCmd(MTBCmdSetModes mode, Int32 timeout)
        {
            // Uses the same Starting, reset, send and wait sequence as the other write-and-wait
            // commands, with the Stop sub-command.
            byte[] bytes = MTBTool.ConvertCan29Data(new object[] { (byte)m_CanID });

            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Starting);
            m_SettledEvent.Reset();

            bool ok = SendMessage((Int16)MTBCommandNumber.CmdWriteWait,
                            (Int16)MTBCanClass.AutoFocus,
                            (Int16)(m_IsLocked ? (Int16) MTBCanSubClass.AutoFocus_Stop_Start_Stop_Authorization : 
                                                 (Int16) MTBCanSubClass.AutoFocus_Stop),
                            bytes);
            if (!ok)
            {
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Free);
                return false;
            }

            // As in SetFocusPositionOffsetCmd, only a failed send or a synchronous error gives
            // false; the value from DoSynchronous is not used.
            DoSynchronous(mode, timeout);
            if (((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous)
                && m_Error != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Liest die Signalgüte von der Hardware.
        /// </summary>
        /// <returns>Signalgüte.</returns>
        protected override byte ReadSignalQuality()
        {
            const byte cLen = 1;

            // Read from hardware
            Object oValues;
            byte[] bytes = new byte[cLen];
            bytes[0] = (byte)m_CanID;

            if (!SendReadMessage((Int16)MTBCommandNumber.ReadDescriptor, 
                                (Int16)MTBCanClass.AutoFocus,
                                (Int16)AutoFocusCommandSet.MTBDescNumber.Signal_Quality, 
                                bytes, out oValues))
            {
                // A failed read returns signal quality 0.
                return (0);
            }

            byte[] btValues = (byte[])oValues;
            return btValues[1];
        }

        /// <summary>
        /// Liest den Autofokus-Betriebsmodus von der Hardware.
        /// </summary>
        /// <returns>Autofokus-Betriebsmodus.</returns>
        protected override MTBAutoFocusOperationMode ReadOperationMode()
        {
            const byte cLen = 1;

            // Read from hardware
            Object oValues;
            byte[] bytes = new byte[cLen];
            bytes[0] = (byte)m_CanID;

            if (!SendReadMessage((Int16)MTBCommandNumber.ReadDescriptor, 
                                (Int16)MTBCanClass.AutoFocus,
                                (Int16)AutoFocusCommandSet.MTBDescNumber.AutoFocusModeType, 
                                bytes, out oValues))
            {
                // A failed read returns the enum default. The same holds for ReadSpecimenType.
                return default(MTBAutoFocusOperationMode);
            }

            byte[] btValues = (byte[])oValues;
            return (MTBAutoFocusOperationMode) btValues[1];
        }

        /// <summary>
        /// Schreibt an die Hardware den Autofokus-Betriebsmodus.
        /// </summary>
        /// <returns>True wenn OK.</returns>
        protected override bool SetOperationModeCmd(MTBAutoFocusOperationMode mode)
        {
            // Unlike the authorized commands, this write addresses the AutoFocusModeType
            // descriptor number directly and does not depend on the lock state.
            byte[] bytes = MTBTool.ConvertCan29Data(new object[] { (byte)m_CanID, (byte)mode});

            if (!SendMessage((Int16)MTBCommandNumber.WriteDescriptor,
                            (Int16)MTBCanClass.AutoFocus,
                            (Int16)AutoFocusCommandSet.MTBDescNumber.AutoFocusModeType,
                            bytes))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Liest den Autofokus-Präparattyp von der Hardware.
        /// </summary>
        /// <returns>Autofokus-Präparattyp.</returns>
        protected override MTBAutoFocusSpecimenType ReadSpecimenType()
        {
            const byte cLen = 1;

            // Read from hardware
            Object oValues;
            byte[] bytes = new byte[cLen];
            bytes[0] = (byte)m_CanID;

            if (!SendReadMessage((Int16)MTBCommandNumber.ReadDescriptor, 
                                (Int16)MTBCanClass.AutoFocus,
                                (Int16)AutoFocusCommandSet.MTBDescNumber.SpecimenType, 
                                bytes, out oValues))
            {
                return default(MTBAutoFocusSpecimenType);
            }

            byte[] btValues = (byte[])oValues;
            return (MTBAutoFocusSpecimenType)btValues[1];
        }

        /// <summary>
        /// Schreibt an die Hardware den Autofokus-Präparattyp.
        /// </summary>
        /// <returns>True wenn OK.</returns>
        protected override bool SetSpecimenTypeCmd(MTBAutoFocusSpecimenType specimenType)
        {
            // Writes the specimen type as one byte after m_CanID, again addressing the descriptor
            // number directly and not depending on the lock.
            byte[] bytes = MTBTool.ConvertCan29Data(new object[] { (byte)m_CanID, (byte)specimenType });

            if (!SendMessage((Int16)MTBCommandNumber.WriteDescriptor,
                            (Int16)MTBCanClass.AutoFocus,
                            (Int16)AutoFocusCommandSet.MTBDescNumber.SpecimenType,
                            bytes))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Liest die Position vom zusätzlichen Autofokus von der Hardware.
        /// </summary>
        /// <returns>Position des zusätzlichen Autofokus.</returns>
        protected override Int32 ReadAdditionalFocusPosition()
        {
            const byte cLen = 1;

            // Read from hardware
            Object oValues;
            byte[] bytes = new byte[cLen];
            bytes[0] = (byte)m_CanID;

            if (!SendReadMessage((Int16)MTBCommandNumber.ReadDescriptor, 
                                (Int16)MTBCanClass.AutoFocus,
                                (Int16)AutoFocusCommandSet.MTBDescNumber.FocusPositionOffsetValue, 
                                bytes, out oValues))
            {
                // Int32.MinValue is the value returned when the read fails, as in
                // ReadFocusPositionOffset.
                return (Int32.MinValue);
            }

            byte[] btValues = (byte[])oValues;

            Int32 additionalFocusPosition = MTBTool.ConvertCan29Long(btValues, 1);

            return additionalFocusPosition;
        }

        /// <summary>
        /// Liest den Montagewinkel von der Hardware.
        /// </summary>
        /// <returns>Montagewinkel.</returns>
        protected override Double ReadMountingAngle()
        {
            // Only units whose application version is 0.012 or higher are asked for the mounting
            // angle. Older ones get 0.0 without any bus traffic.
            if (m_Device.ApplicationVersion >= 0.012f)
            {
                // Read from hardware
                Single mountingAngle = (Single)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 
                                                                                              (UInt16)MTBUnit.Mic, 
                                                                                              (UInt16)MTBChannel.MTBMountingAngle, 
                                                                                              typeof(Single));
                return mountingAngle;
            }
            else
            {
                // Application is to old to give the mounting angle.
                return 0.0;
            }
        }

        /// <summary>
        /// Schreibt den Montagewinkel an die Hardware.
        /// </summary>
        /// <returns>True wenn OK.</returns>
        protected override bool SetMountingAngleCmd(Double mountingAngle)
        {
            // The write runs inside a "MTBServer" write session that is opened and closed around
            // one descriptor write. It returns true once these calls return, and false without
            // writing for application versions below 0.012.
            if (m_Device.ApplicationVersion >= 0.012f)
            {
                ((MTBCtrlCan29Device)m_Device).BeginWriteSession("MTBServer");
                ((MTBCtrlCan29Device)m_Device).WriteDescriptor("MTBServer", true, 
                    (UInt16)MTBUnit.Mic, (UInt16)MTBChannel.MTBMountingAngle, (Single)(mountingAngle));
                ((MTBCtrlCan29Device)m_Device).EndWriteSession("MTBServer");
                return true;
            }
            else
            {
                // Application is to old to set the mounting angle.
                return false;
            }
        }
      
        /// <summary>
        /// This method must be implemented in the derived class.
        /// client has to call stop monitoring before going to parking mode!
        /// </summary>
        public override bool StartMonitoring(string clientID)
        {
            // The base class decides first whether monitoring may start for this client. The
            // hardware is only contacted if it agrees.
            if (!base.StartMonitoring(clientID))
            {
                return false;
            }

            // Byte 1 is the monitoring bitmask. StopMonitoring sends the same 0x10 mask to end
            // monitoring.
            byte[] bytes = new byte[2];
            bytes[0] = (Byte)m_CanID;
            bytes[1] = 0x10; // bitmask for AF, EF mount error >> neuer bit wird beim mf einmal gelesen >> osd

            // Send the command  
            if (!SendMessage((Int16)MTBCommandNumber.WriteDescriptor,
                            (Int16)MTBCanClass.AutoFocus,
                            (Int16)AutoFocusCommandSet.MTBDescNumber.StartMonitoring,
                            bytes))
            {
                return false;
            }
            
            // initial processing 
            if (!ReadStatus())
            {
                return false;
            }
            ProcessStatus();

            // Aufklappen: jetzt im neuen StartMonitoring
            MTBOnOff onOff = ReadFocusPeriodically(out m_Reason);
            // m_Reason is filled by the out parameter, while the event gets the default reason.
            // The remaining reads each raise their change event before the buffer field is set, as
            // AnalyseMessage does. Read failures are not checked, so each reader's fallback value
            // is raised and buffered.
            OnMTBPeriodicallyOnOffChanged(onOff, default(MTBAutoFocusResultType)); // Last reason irrelevant!
            m_OnOff = onOff;

            // Aufklappen: jetzt im neuen StartMonitoring
            UInt32 period = ReadPeriod();
            OnMTBPeriodChanged(period);
            m_Period = period;

            // Aufklappen: jetzt im neuen StartMonitoring
            MTBAutoFocusOperationMode operationMode = ReadOperationMode();
            OnMTBOperationModeChanged(operationMode);
            m_OperationMode = operationMode;

            // Aufklappen: jetzt im neuen StartMonitoring
            MTBAutoFocusSpecimenType specimenType = ReadSpecimenType();
            OnMTBSpecimenTypeChanged(specimenType);
            m_SpecimenType = specimenType;

            // Aufklappen: jetzt im neuen StartMonitoring
            Int32 focusPositionOffset = ReadFocusPositionOffset();
            OnMTBFocusPositionOffsetChanged(focusPositionOffset);
            m_FocusPositionOffset = focusPositionOffset;

            //initial lesen 
            Int32 additionalFocusPosition = ReadAdditionalFocusPosition();
            OnMTBAdditionalFocusPositionChanged(additionalFocusPosition);
            m_AdditionalFocusPosition = additionalFocusPosition;

            // Aufklappen: jetzt im neuen StartMonitoring
            Double mountingAngle = ReadMountingAngle();
            OnMTBMountingAngleChangedEvent(mountingAngle);
            m_MountingAngle = mountingAngle;
            return true;
        }

        /// <summary>
        /// This method must be implemented in the derived class
        /// </summary>
        public override bool StopMonitoring(string clientID)
        {
            // If the base class refuses, for example because the client did not start monitoring,
            // no message is sent.
            if (!base.StopMonitoring(clientID))    
            {
                return false;
                // Fehleingabe, Client mochte eigentlich nicht stoppen 
                // oder wollte doppelt stoppen 
            }

            // The payload matches the one in StartMonitoring: m_CanID and the 0x10 mask. Only the
            // descriptor number differs.
            Byte[] bytes = new Byte[2];
            bytes[0] = (Byte)m_CanID;
            bytes[1] = 0x10; // bitmask for AF, EF mount error >> neuer bit wird beim mf einmal gelesen >> osd

            return SendMessage((Int16)MTBCommandNumber.WriteDescriptor,
                               (Int16)MTBCanClass.AutoFocus,
                               (Int16)AutoFocusCommandSet.MTBDescNumber.StopMonitoring,
                               bytes);
        }

        /// <summary>
        /// Verriegelt das Objekt für ein bestimmtes Plugin.
        /// </summary>
        public override bool Lock(string clientID)
        {
            // Lock is called by clients and, with MainClientID, by AnalyseMessage when the unit
            // reports monitoring.
            if (log.IsDebugEnabled)
            {
                log.Debug("Lock ID " + clientID);
            }
            // The main client is compared by plain string equality. It skips the registration
            // check and the hardware authorization message below.
            bool isMain = (clientID == MainClientID);

            // On an existing lock, a main-client request succeeds without changes. Another client
            // gets an AlreadyLocked exception, and the current holder gets false.
            if (IsLocked)
            {
                if (isMain)
                {
                    return true;
                }
                if (m_LockerClientID != clientID)
                {
                    throw new MTBException(MTBResource.Instance.GetResString("errAlreadyLocked"), MTBExceptionCode.AlreadyLocked);
                }
                else
                {
                    return false;
                }
            }

            // A non-main client must be registered with MTBClientMgr before it can take the lock.
            if ((!isMain) && (!MTBClientMgr.Contains(clientID)))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errClientNotAvailable"), 
                                       MTBExceptionCode.ClientNotAvailable, clientID);
            }
            // The flag is set before the hardware message, so the unit's Monitoring echo is
            // ignored. Both exits below clear it again.
            m_LockingChanging = true;
            // The authorization sequence is started on the unit only for non-main clients and only
            // when the component allows synchronous read or write access.
            if (((m_Accessibility & (MTBAccessibility.SyncRead | MTBAccessibility.SyncWrite)) != 0)
                && (!isMain))
            {
                Byte[] bytes = new Byte[2];
                bytes[0] = (Byte)m_CanID;
                bytes[1] = (Byte)MTBOnOff.On; // Aktiv

                Object oValues;
                // If starting the authorization fails, the local lock state stays unchanged and
                // the method returns false.
                if (!SendReadMessage((Int16)MTBCommandNumber.CmdWriteWait, 
                                (Int16)MTBCanClass.AutoFocus, 
                                (Int16)MTBCanSubClass.AutoFocus_Start_Sequence_Authorization, 
                                bytes, out oValues))
                {
                    m_LockingChanging = false;
                    return false;
                }
            }
            // The holder, the IsLocked flag and the event change only after the hardware step
            // succeeded. m_IsLocked then makes later commands choose the authorized sub-commands.
            m_LockerClientID = clientID;
            IsLocked = true;
            OnMTBLockingChanged(true);
            m_LockingChanging = false;

            return true;
        }
      
        /// <summary>
        /// Entriegelt das Objekt für ein bestimmtes Plugin.
        /// </summary>
        public override bool Unlock(string clientID)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("Unlock ID " + clientID);
            }
            bool isMain = (clientID == MainClientID);

            // A non-main client may unlock only a lock it holds itself. The main client unlocks
            // without this check.
            if ((!isMain) && (!IsLockedForClient(clientID)))
            {
                return false;
            }
            // The flag keeps AnalyseMessage from reacting to the Monitoring descriptor the unit
            // sends while the authorization ends.
            m_LockingChanging = true;

            if (((m_Accessibility & (MTBAccessibility.SyncRead | MTBAccessibility.SyncWrite)) != 0)
                && (!isMain))
            {
                Byte[] bytes = new Byte[2];
                bytes[0] = (Byte)m_CanID;
                bytes[1] = (Byte)MTBOnOff.Off; // NOT Aktiv

                Object oValues;
                // The reply to ending the authorization is not checked, so the local lock is
                // released whatever the unit answers.
                SendReadMessage((Int16)MTBCommandNumber.CmdWriteWait,
                                (Int16)MTBCanClass.AutoFocus,
                                (Int16)MTBCanSubClass.AutoFocus_Start_Sequence_Authorization,
                                bytes, out oValues);
            }

            // The holder is cleared and IsLocked reset before the event is raised, so handlers see
            // the component as unlocked.
            m_LockerClientID = "";
            IsLocked = false;
            OnMTBLockingChanged(false);
            m_LockingChanging = false;

            return true;
        }
        #endregion
    }
}
