using System;
using System.Collections.Generic;
using System.Threading;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Api.Can;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// CAN version of the TriggerController class (ZE-305)
    /// </summary>
    public class MTBCtrlCan29TriggerController : MTBCtrlCan29Component, IMTBAMPTrigger
    {
        /// <summary>Reference to log system</summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region private/protected member
        /// <summary>Number of input lines</summary>
        protected int m_NumberOfInputs;
        /// <summary>Number of trigger output channels</summary>
        protected int m_NumberOfChannels;
        /// <summary>Number of trigger output lines</summary>
        protected int m_NumberOfOutputs;

        /// <summary>Trigger output channels</summary>
        protected List<MTBTriggerChannel> m_Channels;
        /// <summary>Trigger output lines</summary>
        protected List<MTBTriggerOutput> m_Outputs;

        /// <summary>
        /// Built on the first read of Channels or Outputs and reused afterwards, so they keep the
        /// objects that existed at that moment. A later Init that replaces m_Channels or m_Outputs
        /// does not refresh them.
        /// </summary>
        private IMTBAMPTriggerChannel[] m_ChanInterfaces;
        private IMTBAMPTriggerOutput[] m_OutpInterfaces;
        #endregion private/protected member

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="device">device</param>
        public MTBCtrlCan29TriggerController(MTBCtrlDevice device)
            : base(device)
        {
            // Init creates exactly this many channel and output objects, numbered from 1. Its loop
            // counters are bytes, so these counts must stay at or below 255; otherwise the counter
            // wraps and the loop never ends.
            m_NumberOfInputs = 32;
            m_NumberOfChannels = 12;
            m_NumberOfOutputs = 32;
        }

        #region private/protected
        /// <summary>
        /// Resets the TriggerController
        /// </summary>
        private void ResetCmd()
        {
            object answer;
            // The payload carries only the component's CAN ID in byte 0.
            byte[] data = new byte[] { (byte)m_CanID };
            // Subnumber 0x10 is used while locked and 0x00 otherwise. AnalyseMessage accepts both
            // values as the "update everything" notification.
            SendReadMessage(0x19, 0xC0, (short)(IsLocked ? 0x10 : 0x00), data, out answer);
        }

        /// <summary>
        /// Reads the configuration of all channels and outputs
        /// </summary>
        /// <returns>true</returns>
        private bool UpdateConfiguration()
        {
            // Each line reads and caches its own settings. Per-line read failures are not
            // collected, so this method returns true whatever the individual reads give.
            foreach (MTBTriggerChannel channel in m_Channels)
            {
                channel.UpdateConfiguration();
            }

            foreach (MTBTriggerOutput output in m_Outputs)
            {
                output.UpdateConfiguration();
            }

            return true;
        }
        #endregion private/protected

        #region MTBCtrlCan29Component internal member
        /// <summary>
        /// analyses the received message and sets the new values
        /// </summary>
        /// <param name="msgType">type of message</param>
        /// <param name="destAddr">destination address</param>
        /// <param name="sourceAddr">source address</param>
        /// <param name="cmdClass">command class</param>
        /// <param name="cmdNr">command number</param>
        /// <param name="cmdSubNr">command subnumber</param>
        /// <param name="PID">node ID</param>
        /// <param name="message">message data</param>
        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] data = null;

            // Messages without a payload arrive as DBNull and end up ignored. Any other payload is
            // cast to byte[], so a different type throws here.
            if (message != System.DBNull.Value)
            {
                data = (byte[])message;
            }

            if (data == null || data.Length == 0)
                return;

            // Only data-info messages from this device's node address with command number 0xC0 are
            // handled. All other messages are dropped silently.
            if (msgType != CZCom_MessageType.ecztoDataInfo || sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress
                || cmdNr != 0xC0)
                return;

            if (cmdClass == 0x07) //Controlling Class
            {
                switch (cmdSubNr)
                {
                    // Each subnumber comes as an unlocked/locked pair (0x00/0x10, 0x02/0x12,
                    // 0x03/0x13). This matches the subnumbers that ResetCmd and
                    // SetConfigurationCmd send.
                    case 0x00:
                    case 0x10:
                        //update all, because at least one part of the configuration has changed
                        foreach (MTBTriggerChannel channel in m_Channels)
                        {
                            channel.UpdateConfiguration();
                        }

                        foreach (MTBTriggerOutput output in m_Outputs)
                        {
                            output.UpdateConfiguration();
                        }

                        break;
                    case 0x02:
                    case 0x12:
                        // data[0] is the 1-based channel number, so 12 selects m_Channels[11].
                        // Out-of-range numbers, including 0, are ignored.
                        if (data[0] >= 1 && data[0] <= m_Channels.Count)
                        {
                            m_Channels[data[0] - 1].AnalyseConfigurationMessage(data);
                        }
                        break;
                    case 0x03:
                    case 0x13:
                        // Same 1-based rule for outputs: data[0] = 1..32 maps to m_Outputs[0..31].
                        if (data[0] >= 1 && data[0] <= m_Outputs.Count)
                        {
                            m_Outputs[data[0] - 1].AnalyseConfigurationMessage(data);
                        }
                        break;
                }
            }
        }
        #endregion MTBCtrlCan29Component internal member

        #region MTBCtrlTriggerController member
        /// <summary>
        /// initializes controller
        /// </summary>
        /// <returns></returns>
        public override void Init()
        {
            base.Init();

            // The line objects are created here and not in the constructor. Until Init has run,
            // m_Channels and m_Outputs are null, so message analysis and configuration reads must
            // not happen before it.
            m_Channels = new List<MTBTriggerChannel>();
            for (byte i = 0; i < m_NumberOfChannels; i++)
            {
                // Numbers start at 1, so list index i holds line i + 1. The data[0] - 1 lookup in
                // AnalyseMessage depends on this.
                m_Channels.Add(new MTBTriggerChannel(this, (byte)(i + 1)));
            }

            m_Outputs = new List<MTBTriggerOutput>();
            for (byte i = 0; i < m_NumberOfOutputs; i++)
            {
                m_Outputs.Add(new MTBTriggerOutput(this, (byte)(i + 1)));
            }
        }

        /// <summary>
        /// Reads all device attributes out of the hardware
        /// </summary>
        /// <returns>true or false</returns>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware())
                return false;

            try
            {
                int answer = 0;

                // If the device already reports monitoring, StartMonitoring registers the main
                // client and reads the configuration itself. Otherwise only the configuration is
                // read.
                bool result = ReadMonitoringStatus(out answer);
                if (result)
                {
                    if (answer == 1)
                    {
                        StartMonitoring(MainClientID);
                    }
                    else
                    {
                        result = UpdateConfiguration();
                    }
                }

                // A failed status read or configuration read is reported as a communication error
                // and returns false; it does not throw. Only exceptions are wrapped in an
                // MTBException.
                if (!result)
                {
                    //device not available at CAN Bus
                    ConfigurationHasChanged = true;
                    TraceConfigChanged("Communication error", "", "");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ConfigurationHasChanged = true;
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBDefines.eecMTB_MOT_InitFromHWFailed, ex);
            }
            return true;
        }

        /// <summary>
        /// !! must be synchron, because of InitFromHardware !!
        /// check whether monitoring is active
        /// </summary>
        public bool ReadMonitoringStatus(out int status)
        {
            // Status stays 0 (not monitoring) on every false return and when no answer reports
            // monitoring.
            status = 0;
            object answer;
            byte[] data = new byte[] { (byte)m_CanID };
            // This is a multi-answer read. The answer is expected to be an object[] of byte[]
            // replies, each at least two bytes long, or a cast or index exception follows.
            if (((MTBCtrlCan29Device)m_Device).SendReadMultipleCan29Msg(((MTBCtrlCan29Device)m_Device).CanNodeAddress, 0x10, (short)MTBCmdClass.READ, 0xC0, 0x07,
                data, out answer, ((MTBCtrlCan29Device)m_Device).CanProcID) == false)
            {
                return false;
            }

            if (answer == null)
            {
                return false;
            }

            foreach (object item in (object[])answer)
            {
                // Byte 1 equal to 0x10 marks monitoring. This is the same value StartMonitoring
                // and StopMonitoring send as the second data byte. One such reply is enough.
                if (((byte[])item)[1] == 0x10) // in monitoring?
                {
                    status = 1;
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// starts monitoring until StopMonitoring is called
        /// </summary>
        /// <param name="clientID">the unique ID of the client trys to start the monitoring</param>
        public override bool StartMonitoring(string clientID)
        {
            if (!base.StartMonitoring(clientID))
            {
                return false;
            }

            // The start command goes to the device only for clients other than MainClientID.
            // InitFromHardware calls this with MainClientID when the device already reports
            // monitoring.
            if (clientID != MainClientID)
            {
                byte[] data = new byte[] { (byte)m_CanID, 0x10 };
                // Subnumber 0x05 starts monitoring and 0x06 (in StopMonitoring) stops it. Both
                // carry the CAN ID and 0x10.
                SendMessage(0x1B, 0xC0, 0x05, ((MTBCtrlCanPortDevice)m_Device).CanProcID, data);
            }

            // update all from hardware                
            if (!UpdateConfiguration())
            {
                return false;
            }
            return true;
        }
        #endregion MTBCtrlTriggerController member

        #region MTBCtrlTriggerController member
        /// <summary>
        /// Changes the status of monitoring
        /// </summary>
        /// <param name="clientID">the unique ID of the client trys to stop the monitoring</param>
        public override bool StopMonitoring(string clientID)
        {
            if (!base.StopMonitoring(clientID))
            {
                return false;
            }

            if (clientID != MainClientID)
            {
                byte[] data = new byte[] { (byte)m_CanID, 0x10 };
                SendMessage(0x1B, 0xC0, 0x06, ((MTBCtrlCanPortDevice)m_Device).CanProcID, data);
            }

            return true;
        }

        /// <summary>
        /// locks all device attributes for the writing client
        /// </summary>
        /// <param name="clientID">the unique ID of the client trys to lock the device</param>
        /// <returns></returns>
        public override bool Lock(string clientID)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("Lock ID " + clientID);
            }

            // MainClientID takes a global lock. It skips the client registry check and sends no
            // lock command to the device.
            bool global = clientID == MainClientID;

            // if allready locked
            if (IsLocked)
            {
                // Locking again succeeds silently for the main client, returns false for the
                // current holder, and throws for any other client.
                if (global)
                    return true;

                if (LockerClientID == clientID)
                    return false;

                throw new MTBException(MTBResource.Instance.GetResString("errAlreadyLocked"), MTBDefines.eecMTB_MOT_AlreadyLocked);
            }

            // check wether the server knows the client
            if (!global && !MTBClientMgr.Contains(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errClientNotAvailable"), MTBDefines.eecMTB_MOT_ClientNotAvailable,
                    new object[] { clientID });
            }

            // Subnumber 0x04 sets the device lock: second byte 0x01 locks and 0x00 unlocks. The
            // reply is not checked, so the local lock state below is set even if the send fails.
            if ((m_Accessibility & (MTBAccessType.actRead | MTBAccessType.actWrite)) != 0 && !global)
            {
                byte[] data = new byte[] { (byte)m_CanID, 0x01 };
                object answer;
                SendReadMessage(0x19, 0xC0, 0x04, data, out answer);
            }

            LockerClientID = clientID;

            IsLocked = true;
            OnMTBLockingChanged(true);
            return true;
        }

        /// <summary>
        /// unlocks all device attributes for the writing client
        /// </summary>
        /// <param name="clientID">the unique ID of the client trys to unlock the device</param>
        /// <returns></returns>
        public override bool Unlock(string clientID)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("Unlock ID " + clientID);
            }

            bool global = clientID == MainClientID;

            // if not locked for the client
            if (!global && !IsLockedForClient(clientID))
            {
                // The main client may unlock whatever client holds the lock. Other clients may
                // unlock only their own lock.
                return false;
            }

            if ((m_Accessibility & (MTBAccessType.actRead | MTBAccessType.actWrite)) != 0 && !global)
            {
                byte[] data = new byte[] { (byte)m_CanID, 0x00 };
                object answer;
                SendReadMessage(0x19, 0xC0, 0x04, data, out answer);
            }

            LockerClientID = "";
            IsLocked = false;

            OnMTBLockingChanged(false);
            return true;
        }
        #endregion MTBCtrlTriggerController member

        //******************************************************************
        #region IMTBAMPTrigger member
        /// <summary>Number of input lines</summary>
        public int NumberOfInputs
        {
            get { return m_NumberOfInputs; }
        }

        /// <summary>
        /// Number of trigger output channels
        /// </summary>
        public int NumberOfChannels
        {
            get { return m_NumberOfChannels; }
        }

        /// <summary>
        /// Number of trigger output lines
        /// </summary>
        public int NumberOfOutputs
        {
            get { return m_NumberOfOutputs; }
        }

        /// <summary>
        /// Trigger output channels
        /// </summary>
        public IMTBAMPTriggerChannel[] Channels
        {
            get
            {
                // Built once from the current lists and then shared by every caller.
                if (m_ChanInterfaces == null)
                {
                    m_ChanInterfaces = new IMTBAMPTriggerChannel[m_Channels.Count];
                    for (int i = 0; i < m_Channels.Count; i++)
                    {
                        m_ChanInterfaces[i] = m_Channels[i];
                    }
                }
                return m_ChanInterfaces;
            }
        }

        /// <summary>
        /// Trigger output lines
        /// </summary>
        public IMTBAMPTriggerOutput[] Outputs
        {
            get
            {
                if (m_OutpInterfaces == null)
                {
                    m_OutpInterfaces = new IMTBAMPTriggerOutput[m_Outputs.Count];
                    for (int i = 0; i < m_Outputs.Count; i++)
                    {
                        m_OutpInterfaces[i] = m_Outputs[i];
                    }
                }
                return m_OutpInterfaces;
            }
        }

        /// <summary>
        /// Resets the TriggerController
        /// </summary>
        public void Reset()
        {
            // This overload refuses whenever any client holds the lock, so ResetCmd always sends
            // subnumber 0x00 from here. Reset(clientID) refuses only when another client holds the
            // lock, and may send 0x10.
            if ((m_Accessibility & (MTBAccessType.actRead | MTBAccessType.actWrite)) == 0)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBDefines.eecMTB_MOT_NotControllable);
            }

            if (IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBDefines.eecMTB_MOT_Locked);
            }

            ResetCmd();
        }

        /// <summary>
        /// Resets the TriggerController
        /// </summary>
        /// <param name="clientID">the unique ID of the client starts the operation</param>
        public void Reset(string clientID)
        {
            if ((m_Accessibility & (MTBAccessType.actRead | MTBAccessType.actWrite)) == 0)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBDefines.eecMTB_MOT_NotControllable);
            }

            // if not locked for the client
            if (IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBDefines.eecMTB_MOT_WrongLockingID);
            }

            // Reached only when the caller holds the lock or no lock is set. ResetCmd then chooses
            // 0x10 or 0x00 from IsLocked.
            ResetCmd();
        }
        #endregion IMTBAMPTrigger member
    }
}
