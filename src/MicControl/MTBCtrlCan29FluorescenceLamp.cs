using System;
using System.Xml;
using System.Threading;
using log4net;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The can based fluorescence lamp control class
    /// </summary>
    public class MTBCtrlCan29FluorescenceLamp : MTBCtrlFluorescenceLamp
    {
        #region Fields

        private static readonly ILog log = LogManager.GetLogger(
                                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The status vairable
        /// </summary>
        private int m_Status;
        /// <summary>
        /// The monitoring can address
        /// </summary>
        private short m_MonitoringCanAddress;
        /// <summary>
        /// The flag that says if the motor is running
        /// </summary>
        private bool m_MotorIsRunning;
        /// <summary>
        /// The flag that says if the motor was running
        /// </summary>
        private bool m_MotorWasRunning;
        /// <summary>
        /// The flag that says if the lamp level should be checked
        /// </summary>
        private bool m_CheckActiveLevel;
        /// <summary>
        /// The event adapter timeout
        /// </summary>
        private short m_EventAdapterCheckTimeout;

        #endregion Fields

        /// <summary>
        /// Initializes a new instance of the <see cref="MTBCtrlCan29FluorescenceLamp" /> class.
        /// </summary>
        /// <param name="device">The parent device.</param>
        public MTBCtrlCan29FluorescenceLamp(MTBCtrlDevice device)
            : base(device)
        {
            // Starts out assuming an event adapter is present at 0x19; InitFromHardware drops this
            // to 0x10 when the adapter does not answer, and StartMonitoring relies on that value.
            m_MonitoringCanAddress = 0x19;
        }

        #region Properties
        #endregion Properties
        #region Methods
        #region Communication

        /// <summary>
        /// Analyses the message
        /// </summary>
        /// <param name="msgType">Type of the MSG.</param>
        /// <param name="destAddr">The dest addr.</param>
        /// <param name="sourceAddr">The source addr.</param>
        /// <param name="cmdClass">The CMD class.</param>
        /// <param name="cmdNr">The CMD nr.</param>
        /// <param name="cmdSubNr">The CMD sub nr.</param>
        /// <param name="PID">The PID.</param>
        /// <param name="message">The message.</param>
        protected virtual void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr,
                                            short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            // The port hands over DBNull when a message has no payload; that case is left as null
            // and rejected below.
            byte[] data = null;
            if (message != System.DBNull.Value)
                data = (byte[])message;
            if (data == null || data.Length == 0)
                return;
            // The first payload byte selects the item: 0 status, 1 and 2 the level positions, 3
            // the level or lamp hours. Anything else is ignored.
            if (data[0] < 0 || data[0] > 3)
                return;
            // Only answers from this component's own CAN node are taken; requests and traffic from
            // other nodes fall through.
            if ((msgType != CZCom_MessageType.msgtRES) ||
                (sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress))
                return;
            // 0x51 is the lamp's command number and 0xa0 the event adapter's; every other command
            // number is dropped.
            if ((cmdNr != 0x51) && (cmdNr != 0xa0))
                return;

            switch (cmdClass)                  
            {
                case 0x07:
                    switch (cmdSubNr)
                    {
                        case 0x01:
                            // The status is a CAN29 short starting at byte 1, after the selector
                            // byte.
                            m_Status = MTBTool.ConvertCan29Short(data, 1);
                            ProcessStatusByte(m_Status, false);
                            
                            break;
                        case 0x02:
                            switch (data[0])
                            {
                                //level pos changed
                                case 1:
                                case 2:
                                    // Selectors 1 and 2 are level numbers, so data[0] - 1 is the
                                    // index into m_LevelPositions (0 or 1).
                                    int lpos = MTBTool.ConvertCan29Short(data, 1);
                                    this.UpdatePosition(lpos);
                                    OnFluorescenceLampLevelPositionChanged(lpos, data[0]);
                                    m_LevelPositions[data[0] - 1] = lpos;
                                    // m_CheckActiveLevel is set when the motor starts (status bit
                                    // 0x0400). The first level position event after that names the
                                    // level being moved to, and the flag is cleared so only one
                                    // level change is reported.
                                    if (m_CheckActiveLevel)
                                    {
                                        m_CheckActiveLevel = false;
                                        OnFluorescenceLampLevelChanged(data[0]);
                                        m_ActualLevel = data[0];
                                    }
                                    break;
                                //Lamp hours
                                case 3:
                                    break;
                            }
                            break;
                    }
                    break;
                //LWIR (8) is not supported by H8 so it is not used!
                case 0x09:
                //EHC (9) is event handling controller, not supported is only test controller
                case 0x08: 
                    switch (cmdSubNr)
                    {
                        case 0x02:
                            break;
                        
                    }
                    break;
                        
            }
            
        }

        /// <summary>
        /// Hardware message handler (15) - MsgOut
        /// </summary>
        /// <param name="msgType">Type of the message.</param>
        /// <param name="destAddr">The destination address.</param>
        /// <param name="sourceAddr">The source address.</param>
        /// <param name="cmdClass">The command class.</param>
        /// <param name="cmdNr">The command number.</param>
        /// <param name="cmdSubNr">The command sub number.</param>
        /// <param name="PID">The process id.</param>
        /// <param name="message">The data message.
        /// (asynchronous answers, error notifications, monitoring events)</param>
        protected virtual void OnCanMessageReceived(CZCom_MessageType msgType, short destAddr, short sourceAddr,
            short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        /// <summary>
        /// Hardware message handler (15)  - MsgOut
        /// </summary>
        /// <param name="msgType">Type of the message.</param>
        /// <param name="destAddr">The destination address.</param>
        /// <param name="sourceAddr">The source address.</param>
        /// <param name="cmdClass">The command class.</param>
        /// <param name="cmdNr">The command number.</param>
        /// <param name="cmdSubNr">The command sub number.</param>
        /// <param name="PID">The process ID.</param>
        /// <param name="message">The data message.
        /// (synchronous answers, error notifications, monitoring events)</param>
        protected virtual void OnCanMessageReceivedSync(CZCom_MessageType msgType, short destAddr, short sourceAddr,
            short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        #endregion Communication
        #region IsWarmingUp

        /// <summary>
        /// Updates the warming up state
        /// </summary>
        /// <returns></returns>
        private bool UpdateIsWarmingUp()
        {
            // Polls the hardware only while not monitoring, because during monitoring the status
            // events keep m_IsWarmingUp current. No poll is made once the flag reads false.
            if (!IsMonitoring && m_IsWarmingUp)
            {
                bool lWarmingUp = ReadWarmingUp();
                this.OnFluorescenceLampWarmingUpChanged(lWarmingUp);
                m_IsWarmingUp = lWarmingUp;
            }
            return m_IsWarmingUp;
        }

        #endregion IsWarmingUp

        public bool ReadStatus(out int status)
        {
            // Stays -1 when the read fails.
            status = -1;
            object data;
            // Selector 0 asks for the status word.
            byte[] sendData = { 0 };

            if (!SendReadMessage(24, 0x51, 0x01, (object) sendData, out data))
                return false;
            //2Bytes prüfen
            status = MTBTool.ConvertCan29Short((byte[]) data, 1);
            return true;
        }

        private void ProcessStatusByte(int status, bool forceSettled)
        {
            #region WarmingUp

            if (m_IsWarmingUp)
            {
                // Bit 0x4000 of the status word is set while the lamp warms up.
                bool lWarmingUp = ((status & 0x4000) == 0x4000);
                OnFluorescenceLampWarmingUpChanged(lWarmingUp);
                m_IsWarmingUp = lWarmingUp;
                if (!lWarmingUp)
                {
                    // When warm-up ends, position, level and level positions are read again with
                    // CheckStartConditions on a thread pool thread, so the hardware reads do not
                    // run on the caller's thread. This can be the CAN message handler.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(CheckStartConditions));
                }
            }

            #endregion WarmingUp

            #region settled
            
            //This section is for event handling before the lamp changed the settled state
            if ((status & 0x0400) == 0x0400)
            {
                // The old state has to be copied before it is overwritten, so that only the change
                // from not running to running marks the component busy.
                m_MotorWasRunning = m_MotorIsRunning;
                m_MotorIsRunning = true;
                if ((!m_MotorWasRunning) && m_MotorIsRunning)
                {
                    m_Device.UpdateComponentIsBusy(m_ID, m_IsBusy | BusyState.inPostionChange);
                    // Makes the next level position event report the active level, see
                    // AnalyseMessage.
                    m_CheckActiveLevel = true;
                }
            }
            //This section is for receiving the settled state
            if (((status & 0x0800) == 0x0800) || forceSettled)
            {
                //variables currently handeled by FluoArc G (set in lamp, not in HAL).
                m_MotorWasRunning = m_MotorIsRunning;
                // Bit 0x0800 means settled. forceSettled comes from CheckStartConditions and
                // publishes the level, settled and free even when no motor run was seen.
                m_MotorIsRunning = false;
                if ((m_MotorWasRunning && !m_MotorIsRunning) || forceSettled)
                {
                    if (m_CheckActiveLevel || forceSettled)
                    {
                        m_CheckActiveLevel = false;
                        // Read from hardware rather than taken from an event, because the settled
                        // bit carries no level.
                        int lCurrentLevel = ReadLevel();
                        OnFluorescenceLampLevelChanged(lCurrentLevel);
                        m_ActualLevel = lCurrentLevel;
                    }
                    //This update does a settled event at the end
                    this.UpdateSettled(m_Position);
                    //Settled Event Set
                    m_SettledEvent.Set();
                    //Component was busy, whrere target and current was != is now free again (Event posted includes this flag)
                    m_Device.UpdateComponentIsBusy(m_ID, BusyState.free);
                }
            }
            
            #endregion settled
        }

        /// <summary>
        /// Reads the current monitoring status
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>If the status was read succsesfully</returns>
        public bool ReadMonitoringStatus(out int status)
        {
            status = 0;
            object data;
            // m_CanID is the selector of this component's channel.
            byte[] sendData = { (byte)m_CanID };

            if (!SendReadMessage(24, 0x51, 0x1f, sendData, out data))
                return false;
            // Only byte 1 of the answer holds the monitoring status, so it is read as a single
            // byte, not a short.
            status = ((byte[])data)[1];

            return true;
        }

        #region Config
        /// <summary>
        /// Inits the component from the given xml data node.
        /// </summary>
        /// <param name="node">The xml node.</param>
        /// <param name="toCompare">The identifier with that to compare.</param>
        /// <exception cref="System.ArgumentNullException">if node is null</exception>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("InitFromXML");
            }
            base.InitFromXML(node, toCompare);
            try
            {
                // Without this element the timeout keeps its field default of 0.
                XmlNode lTimeout = node["EventAdapterCheckTimeout"];
                if (lTimeout != null)
                {
                    m_EventAdapterCheckTimeout = short.Parse(lTimeout.InnerXml);
                }



            }
            catch (Exception ex)
            {
                // A value that short.Parse rejects is reported as a configuration error naming
                // this component.
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                                       MTBExceptionCode.InitializationFromConfigFailed, ex,
                                       "Can29FluorescenceLamp \"" + Name + "\"");
            }
        }
        #endregion Config

        #region init
        /// <summary>
        /// Initializes this component from hardware with default values for minimum, maximum,
        /// speed, etc. (depends on component and hardware)
        /// </summary>
        /// <returns>if initialization process was completed successfully</returns>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware())
                return false;
            try
            {

                byte[] indata = { 0 };
                object outData;
                // Probes the event adapter at address 16 with its own command number 0xa0. The
                // probe uses the configured timeout so a missing adapter does not hold up
                // initialisation.
                if (!((MTBCtrlCan29Device)m_Device).CanPort.SendReadCan29Msg(25, 16, 24, 0xa0, 0x30, indata, out outData, ((MTBCtrlCan29Device)m_Device).CanProcID, m_EventAdapterCheckTimeout))
                {
                    // Without the adapter the lamp runs standalone, and its events are sent to
                    // address 0x10 instead.
                    m_MonitoringCanAddress = 0x10;
                    if (log.IsWarnEnabled)
                        log.Warn("Event adapter could not be found, so assuming FluoArc is working standalone.");
                }
                int l_Status = 0;
                // The first status word sets the warming-up and motor flags before any command is
                // allowed.
                if (ReadStatus(out l_Status))
                {
                    ProcessStatusByte(l_Status, false);
                }
                else
                {
                    // A failed status read counts as a communication error and marks the
                    // configuration as changed.
                    this.ConfigurationHasChanged = true;
                    this.TraceConfigChanged("Communication error", "", "");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ConfigurationHasChanged = true;
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"),
                           MTBExceptionCode.InitializationFromHardwareFailed, ex);
            }
            //done
            UpdateIsWarmingUp();
            return true;
        }

        #endregion init
        #region Monitoring

        /// <summary>
        /// Starts the monitoring of the object
        /// </summary>
        /// <param name="clientID">The client id.</param>
        /// <returns>If the monitoring was successfully started</returns>
        public override bool StartMonitoring(string clientID)
        {
            if(!base.StartMonitoring(clientID))
                    return false;
            //event adapter complete mask
            if (m_MonitoringCanAddress == 0x19)
            {
                // Masks 0, 1 and 2 are registered with the event adapter for this node. This only
                // happens when the adapter answered the probe.
                for (byte lMask = 0; lMask < 3; lMask++)
                {
                    byte[] sendData = MTBTool.ConvertCan29Data((byte)0, (byte)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress, lMask);
                    if (!((MTBCtrlCanPortDevice)m_Device).CanPort.SendMessage(CZCom_MessageType.msgtREQ, 25, 0x10, 25, 0xa0, 0x30, ((MTBCtrlCanPortDevice)m_Device).CanProcID, sendData))
                    {
                        return false;
                    }
                }
            }
            //event handler
            byte[] lSendData = MTBTool.ConvertCan29Data((byte)0, (byte)18, (short)100, (byte)m_MonitoringCanAddress, (byte)((MTBCtrlCanPortDevice)m_Device).CanProcID);
            if (!SendMessage(0x1b, 0x51, 0x1f, lSendData))
            {
                return false;
            }
            //check for actual position, level, level position and monitoring status
            CheckStartConditions(null);
            return true;
        }

        /// <summary>
        /// Callback to get actual position, level, level position and monitoring status
        /// </summary>
        /// <param name="stateCondition"></param>
        protected void CheckStartConditions(object stateCondition)
        {
            this.UpdatePosition(ReadPosition());
            int actLevel = ReadLevel();
            OnFluorescenceLampLevelChanged(actLevel);
            m_ActualLevel = actLevel;
            int lvlPos;
            // Levels are numbered 1 and 2, and stored at index level - 1.
            for (int i = 1; i <= 2; i ++)
            {
                lvlPos = ReadLevelPosition(i);
                OnFluorescenceLampLevelPositionChanged(lvlPos, i);
                m_LevelPositions[i - 1] = lvlPos;
            }
            int status;
            // Without a status word the forced settled handling is skipped, so busy state and
            // level are left as they were.
            if (!ReadStatus(out status))
                return;
            // forceSettled re-reads the level, raises settled and frees the component even if no
            // motor run was seen.
            ProcessStatusByte(status, true);
            
        }

        /// <summary>
        /// Ends the monitoring.
        /// </summary>
        /// <param name="clientID">The client id.</param>
        /// <returns>If the monitoring was successfully stoped</returns>
        public override bool StopMonitoring(string clientID)
        {
            if (!base.StopMonitoring(clientID))
                    return false;
            byte[] lSendData = MTBTool.ConvertCan29Data((byte)0, (byte)0, (short)100, (byte)m_MonitoringCanAddress, (byte)((MTBCtrlCanPortDevice)m_Device).CanProcID);
            if (!SendMessage(0x1b, 0x51, 0x1f, lSendData))
            {
                return false;
            }
            return true;
        }

        #endregion Monitoring

        #region Lock
        /// <summary>
        /// Locks the component.
        /// </summary>
        /// <param name="clientID">The client id.</param>
        /// <returns>If the identity provider has permission to lock the component</returns>
        public override bool Lock(string clientID)
        {
            if (!base.Lock(clientID))
                return false;
            // The node is told about the lock only when the component is reached synchronously.
            if ((m_Accessibility & (MTBAccessibility.SyncRead | MTBAccessibility.SyncWrite)) != 0)
            {
                byte[] lSendData = MTBTool.ConvertCan29Data((byte)0, (byte)1);
                if (!this.SendMessage(0x1b, 0x51, 0x61, lSendData))
                {
                    // Rolls back the base lock so the client does not hold a lock the node never
                    // got.
                    Unlock(clientID);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Unlocks the component.
        /// </summary>
        /// <param name="clientID">The client id.</param>
        /// <returns>If the identity provider has permission to unlock the component</returns>
        public override bool Unlock(string clientID)
        {
            if (!base.Unlock(clientID))
                return false;
            if ((m_Accessibility & (MTBAccessibility.SyncRead | MTBAccessibility.SyncWrite)) != 0)
            {
                byte[] lSendData = MTBTool.ConvertCan29Data((byte)0, (byte)0);
                if (!this.SendMessage(0x1b, 0x51, 0x61, lSendData))
                {
                    return false;
                }
            }
            return true;
        }

        #endregion Lock
        #region Position
        /// <summary>
        /// Sets the position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="mode">The set mode.</param>
        /// <param name="timeout">The timeout in ms.</param>
        /// <returns>If the command could be send.</returns>
        /// <exception cref="System.TimeoutException">
        /// if the method tried to do execute synchronously but the action was not finished within the given time</exception>
        /// <exception cref="System.InvalidOperationException">
        /// if the method tried to do execute synchronously but event settled is not raised in minimum polling time</exception>
        public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (!base.SetPositionCmd(position, mode, timeout))
                return false;
            if (position < m_MinPositionADValue || position > m_MaxPositionADValue)
                return false;
            // A lamp that is still warming up rejects position changes.
            if (UpdateIsWarmingUp())
                return false;
            if (IsMonitoring)
            {
                // Setting the current position again is rejected because no motor run, and so no
                // settled event, would follow. The cached value is used while monitoring,
                // otherwise the hardware is read.
                if (position == m_Position)
                    return false;
            }
            else
            {
                if (position == ReadPosition())
                    return false;
            }
            m_TargetPosition = position;
            this.OnTargetPositionChanged(position);
            byte[] lSendData = MTBTool.ConvertCan29Data((byte)m_CanID, (short)position);
            // Reset before the send, so that a settled event arriving right after the command is
            // not lost to DoSynchronous.
            m_SettledEvent.Reset();
            // A locked component uses sub number 0x12, otherwise 0x02.
            if (!SendMessage(0x19, 0x51, (byte)(m_IsLocked ? 0x12 : 0x02), lSendData))
                return false;
            if (!this.DoSynchronous(mode, timeout))
                return false;
            return true;
        }

        /// <summary>
        /// Reads the position.
        /// </summary>
        /// <returns>The position, -1 if the position could not be read.</returns>
        public override int ReadPosition()
        {
            // Without a motor there is nothing to read, so the cached value is returned.
            if (m_Motorization == MTBMotorization.InstalledNo)
            {
                return m_Position;
            }
            object data;
            byte[] sendData = { (byte)m_CanID };

            if (!SendReadMessage(24, 0x51, 0x02, sendData, out data))
                return -1;
            //2Bytes prüfen
            return MTBTool.ConvertCan29Short((byte[])data, 1);
        }
        #endregion Position

        #region Lamp level
        /// <summary>
        /// the function command to switch the fluorescence lamp to level
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="mode">The mode.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns>If the command could be send</returns>
        protected override bool SetLevelCmd(int level, MTBCmdSetModes mode, int timeout)
        {
            // The warm-up check comes before the base class, so a warming lamp rejects the command
            // before anything is done.
            if (UpdateIsWarmingUp())
                return false;
            if (!base.SetLevelCmd(level, mode, timeout))
                return false;

            int curFpos, curSpos;
            if (IsMonitoring)
            {
                if (level == m_ActualLevel)
                    return false;
                curFpos = m_LevelPositions[0];
                curSpos = m_LevelPositions[1];
            }
            else
            {
                if (level == ReadLevel())
                    return false;
                curFpos = ReadLevelPosition(1);
                curSpos = ReadLevelPosition(2);
            }
            // The motor only moves when the two level positions differ. Only then will a settled
            // event come, so only then is the component marked busy and the settled event reset.
            if (curFpos != curSpos)
            {
                m_SettledEvent.Reset();
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.inLightsourceChange);
            }
            byte[] lSendData = MTBTool.ConvertCan29Data((byte)3, (short)level);
            // Selector 3 writes the level.
            if (!this.SendMessage(0x19, 0x51, (byte)(m_IsLocked ? 0x12 : 0x02), lSendData))
            {
                // Clears the busy state set above when the command could not be sent.
                if (curFpos != curSpos)
                    m_Device.UpdateComponentIsBusy(m_ID, BusyState.free);
                return false;
            }
            
            //if position are different, motor will run and needs to be checked for settled state
            if (curFpos != curSpos)
            {
                if (!this.DoSynchronous(mode, timeout))
                    return false;
            }
            else
            {
                // No motor run means no settled event, so the new level is reported here.
                OnFluorescenceLampLevelChanged(level);
                m_ActualLevel = level;
            }
            
            return true;
        }

        /// <summary>
        /// Reads the current fluorescenece lamp level
        /// </summary>
        /// <returns>The current level</returns>
        protected override int ReadLevel()
        {
            object data;
            // Selector 3 reads the level; the value is a CAN29 short from byte 1.
            byte[] sendData = new byte[] { 0x3 };
            if (!SendReadMessage(24, 0x51, 0x02, sendData, out data))
                return -1;
            return MTBTool.ConvertCan29Short((byte[])data, 1);
        }
        /// <summary>
        /// the function command to set the fluorescencelamp position for a level
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="level">The level.</param>
        /// <param name="mode">The mode.</param>
        /// <param name="timeout">The timeout in ms (if mode is synchrone).</param>
        /// <returns>If the command could be send</returns>
        /// <exception cref="System.TimeoutException">if the method tried to do execute synchronously but the action was not finished within the given time</exception>
        /// <exception cref="System.InvalidOperationException">if the method tried to do execute synchronously but event settled is not raised in minimum polling time</exception>
        protected override bool SetLevelPositionCmd(int position, int level, MTBCmdSetModes mode, int timeout)
        {
            if (UpdateIsWarmingUp())
                return false;
            if (!base.SetLevelPositionCmd(position, level, mode, timeout))
                return false;
            if (position < m_MinPositionADValue || position > m_MaxPositionADValue)
                return false;
            if (IsMonitoring)
            {
                // The level is used as 1 or 2 here; it indexes m_LevelPositions with level - 1.
                if (position == m_LevelPositions[level - 1])
                    return false;
            }
            else
            {
                if (position == ReadLevelPosition(level))
                    return false;
            }
             
            //if motor moves, wait for settled event
            if (level == m_ActualLevel)
            {
                m_SettledEvent.Reset();
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.inLightsourceChange);
            }
            else
            {
                // For an inactive level no settled event will come, so a synchronous wait would
                // only run into its timeout. The synchronous flag is removed.
                mode &= (~MTBCmdSetModes.Synchronous); //&= Flag entfernen
            }

            byte[] lSendData = MTBTool.ConvertCan29Data((byte)level, (short)position);
            if (!SendMessage(0x19, 0x51, (byte)(m_IsLocked ? 0x12 : 0x02), lSendData))
            {
                if (level == m_ActualLevel)
                    m_Device.UpdateComponentIsBusy(m_ID, BusyState.free);
                return false;
            }
            //if motor moves, wait for settled event and update position
            if (!this.DoSynchronous(mode, timeout))
                return false;
            
            // For the active level the cache is updated by the position events and the settled
            // handling. For an inactive level it is written here.
            if (level != m_ActualLevel)
            {
                OnFluorescenceLampLevelPositionChanged(position, level);
                m_LevelPositions[level - 1] = position;
            }                        
            
            return true;
        }

        /// <summary>
        /// Reads the level position.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <returns>the requested fluorescencelamp level position</returns>
        protected override int ReadLevelPosition(int level)
        {
            // Lets the base class reject the level before anything is sent.
            if (base.ReadLevelPosition(level) == -1)
                return -1;
            object data;
            byte[] sendData = { (byte)level };

            if (!SendReadMessage(24, 0x51, 0x02, sendData, out data))
                return -1;
            return MTBTool.ConvertCan29Short((byte[])data, 1);
        }

        /// <summary>
        /// Reads the lamp lifetime hours.
        /// </summary>
        /// <returns> The lifetime hours or -1 if not available</returns>
        protected override int ReadLampHours()
        {
            object data;
            byte[] sendData = { 0 };

            // Sub number 0x41 reads the lamp hours.
            if (!SendReadMessage(24, 0x51, 0x41, sendData, out data))
                return -1;
            return MTBTool.ConvertCan29Short((byte[])data, 1);
                
        }

        /// <summary>
        /// Reads if the component is warming up.
        /// </summary>
        /// <returns> If the component is warming up</returns>
        protected override bool ReadWarmingUp()
        {
            int status;
            // While monitoring, m_Status is kept current by the status events, so no read is sent.
            if (!IsMonitoring && ReadStatus(out status))
                m_Status = status;
            return ((m_Status & 0x4000) == 0x4000);
        }

        #endregion Lamp level
        #endregion Methods
        
    }
}
