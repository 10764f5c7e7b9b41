using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using log4net;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the components of a device.
    /// </summary>
    public abstract class MTBCtrlComponent
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Client ID of the kernel itself</summary>
        protected const string MainClientID = "MainCtrl";

        /// <summary>Device of the component</summary>
        protected MTBCtrlDevice m_Device;
        /// <summary>ID</summary>
        protected string m_ID = string.Empty;
        /// <summary>Name</summary>
        protected string m_Name = string.Empty;
        /// <summary>Name unique in the kernel: device ID and component ID</summary>
        protected string m_UniqueName = string.Empty;
        /// <summary>ID of the component on its CAN node</summary>
        protected int m_CanID;
        /// <summary>Access rights</summary>
        protected MTBAccessibility m_Accessibility = MTBAccessibility.Full;
        /// <summary>The component is locked by a client</summary>
        protected bool m_IsLocked;
        /// <summary>Client that locked the component</summary>
        protected string m_LockerClientID = string.Empty;
        /// <summary>Busy state</summary>
        protected internal BusyState m_IsBusy;
        /// <summary>Set when the last command is settled</summary>
        protected ManualResetEvent m_SettledEvent = new ManualResetEvent(true);
        /// <summary>Time in ms a synchronous command waits</summary>
        protected int m_SyncTimeout = 20000;

        private readonly HashSet<string> m_MonitoringClients = new HashSet<string>();

        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        protected MTBCtrlComponent(MTBCtrlDevice device)
        {
            m_Device = device;
            device.AddComponent(this);
        }

        /// <summary>
        /// Raised when the component reports an error.
        /// </summary>
        public event MTBErrorHandler MTBErrorEvent;

        /// <summary>
        /// Raised when the component is locked or unlocked.
        /// </summary>
        public event MTBLockingChangedHandler MTBLockingChangedEvent;

        #region Identity
        /// <summary>
        /// ID.
        /// </summary>
        public string ID
        {
            get { return m_ID; }
        }

        /// <summary>
        /// Name.
        /// </summary>
        public string Name
        {
            get { return m_Name; }
        }

        /// <summary>
        /// Name unique in the kernel.
        /// </summary>
        public string UniqueName
        {
            get { return m_UniqueName; }
        }

        /// <summary>
        /// ID of the component on its CAN node.
        /// </summary>
        public int CanID
        {
            get { return m_CanID; }
        }

        /// <summary>
        /// Device of the component.
        /// </summary>
        public MTBCtrlDevice Device
        {
            get { return m_Device; }
        }

        /// <summary>
        /// Access rights.
        /// </summary>
        public MTBAccessibility Accessibility
        {
            get { return m_Accessibility; }
        }

        /// <summary>
        /// Time in ms a synchronous command waits.
        /// </summary>
        public int SyncTimeout
        {
            get { return m_SyncTimeout; }
        }

        /// <summary>
        /// The configuration differs from the hardware.
        /// </summary>
        public bool ConfigurationHasChanged { get; set; }
        #endregion Identity

        #region Initialization
        /// <summary>
        /// Reads the component's settings from its configuration node.
        /// </summary>
        public virtual void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            m_ID = toCompare.ID;
            m_Name = toCompare.Name ?? toCompare.ID;
            m_UniqueName = m_Device.ID + "." + m_ID;
            m_CanID = MTBCtrlRoot.GetNumberAttribute(node, "CanID", m_CanID);
            m_SyncTimeout = MTBCtrlRoot.GetNumberAttribute(node, "SyncTimeout", m_SyncTimeout);

            string accessibility = MTBCtrlRoot.GetAttribute(node, "Accessibility");

            if (accessibility != null)
                m_Accessibility = (MTBAccessibility)Enum.Parse(typeof(MTBAccessibility), accessibility.Replace('|', ','));
        }

        /// <summary>
        /// Initializes the component once every component is created.
        /// </summary>
        public virtual void Init()
        {
        }

        /// <summary>
        /// Initializes the component from the hardware.
        /// </summary>
        /// <returns>false if the hardware could not be read</returns>
        public virtual bool InitFromHardware()
        {
            return true;
        }

        /// <summary>
        /// Finishes the initialization once every component is initialized from the hardware.
        /// </summary>
        /// <returns>false if the component can't work</returns>
        public virtual bool FinishInitialization()
        {
            return true;
        }

        /// <summary>
        /// Logs a difference between the configuration and the hardware.
        /// </summary>
        protected void TraceConfigChanged(string reason, string configured, string found)
        {
            log.WarnFormat("Configuration of {0} has changed: {1} (configured: {2}, found: {3})", m_UniqueName, reason, configured, found);
        }
        #endregion Initialization

        #region Locking and monitoring
        /// <summary>
        /// The component is locked by a client.
        /// </summary>
        public bool IsLocked
        {
            get { return m_IsLocked; }
            protected set { m_IsLocked = value; }
        }

        /// <summary>
        /// Client that locked the component.
        /// </summary>
        public string LockerClientID
        {
            get { return m_LockerClientID; }
            protected set { m_LockerClientID = value; }
        }

        /// <summary>
        /// A client monitors the component.
        /// </summary>
        public bool IsMonitoring
        {
            get
            {
                lock (m_MonitoringClients)
                    return m_MonitoringClients.Count > 0;
            }
        }

        /// <summary>
        /// The component is locked by the client.
        /// </summary>
        public bool IsLockedForClient(string clientID)
        {
            return m_IsLocked && m_LockerClientID == clientID;
        }

        /// <summary>
        /// The component is locked by another client.
        /// </summary>
        public bool IsLockedForOtherClient(string clientID)
        {
            return m_IsLocked && m_LockerClientID != clientID;
        }

        /// <summary>
        /// Locks the component for a client.
        /// </summary>
        /// <returns>false if the client has locked it already</returns>
        public virtual bool Lock(string clientID)
        {
            bool mainClient = clientID == MainClientID;

            if (m_IsLocked)
            {
                if (mainClient)
                    return true;

                if (m_LockerClientID == clientID)
                    return false;

                throw new MTBException(MTBResource.Instance.GetResString("errAlreadyLocked"), MTBExceptionCode.AlreadyLocked);
            }

            if (!mainClient && !MTBClientMgr.Contains(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errClientNotAvailable"), MTBExceptionCode.ClientNotAvailable, clientID);

            m_LockerClientID = clientID;
            m_IsLocked = true;
            OnMTBLockingChanged(true);
            return true;
        }

        /// <summary>
        /// Unlocks the component.
        /// </summary>
        /// <returns>false if the component is not locked by the client</returns>
        public virtual bool Unlock(string clientID)
        {
            if (clientID != MainClientID && !IsLockedForClient(clientID))
                return false;

            m_LockerClientID = string.Empty;
            m_IsLocked = false;
            OnMTBLockingChanged(false);
            return true;
        }

        /// <summary>
        /// Starts the monitoring of the component for a client.
        /// </summary>
        /// <returns>false if the client is unknown or monitors already</returns>
        public virtual bool StartMonitoring(string clientID)
        {
            if (clientID != MainClientID && !MTBClientMgr.Contains(clientID))
                return false;

            lock (m_MonitoringClients)
                return m_MonitoringClients.Add(clientID);
        }

        /// <summary>
        /// Stops the monitoring of the component for a client.
        /// </summary>
        /// <returns>false if the client does not monitor</returns>
        public virtual bool StopMonitoring(string clientID)
        {
            lock (m_MonitoringClients)
                return m_MonitoringClients.Remove(clientID);
        }

        /// <summary>
        /// Throws when the component is not controllable.
        /// </summary>
        protected internal void CheckControllable()
        {
            if ((m_Accessibility & MTBAccessibility.Controllable) == 0)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBExceptionCode.NotControllable);
        }

        /// <summary>
        /// Throws when the component is not controllable or is locked; with a client ID, when it is locked by another client.
        /// </summary>
        protected internal void CheckWritable(string clientID = null)
        {
            CheckControllable();

            if (clientID == null && m_IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);

            if (clientID != null && IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WrongLockingID);
        }
        #endregion Locking and monitoring

        #region Communication
        /// <summary>
        /// Sends a message to the device's node.
        /// </summary>
        public bool SendMessage(short cmdClass, short cmdNr, short cmdSubNr, object data)
        {
            return SendMessage(cmdClass, cmdNr, cmdSubNr, CanPortDevice.CanProcID, data);
        }

        /// <summary>
        /// Sends a message with a process ID to the device's node.
        /// </summary>
        public bool SendMessage(short cmdClass, short cmdNr, short cmdSubNr, short PID, object data)
        {
            MTBCtrlCanPortDevice device = CanPortDevice;

            return device.CanPort.SendMessage(CZCom_MessageType.CZCom_MsgResponce, device.CanNodeAddress, 0x10, cmdClass, cmdNr, cmdSubNr, PID, data);
        }

        /// <summary>
        /// Sends a message to the device's node and waits for its answer.
        /// </summary>
        /// <param name="timeout">Time in ms to wait; 0: the port's default.</param>
        public bool SendReadMessage(short cmdClass, short cmdNr, short cmdSubNr, object data, out object answer, int timeout = 0)
        {
            MTBCtrlCanPortDevice device = CanPortDevice;

            return device.CanPort.SendReadCan29Msg(device.CanNodeAddress, 0x10, cmdClass, cmdNr, cmdSubNr, data, out answer, device.CanProcID, timeout);
        }

        private MTBCtrlCanPortDevice CanPortDevice
        {
            get { return (MTBCtrlCanPortDevice)m_Device; }
        }

        /// <summary>
        /// Waits until the command is settled when the mode asks for it.
        /// </summary>
        /// <param name="mode">Set mode of the command.</param>
        /// <param name="timeout">Time in ms; below 0: <see cref="SyncTimeout"/>.</param>
        /// <exception cref="TimeoutException">The command did not settle in time.</exception>
        protected bool DoSynchronous(MTBCmdSetModes mode, int timeout)
        {
            if ((mode & MTBCmdSetModes.Synchronous) == 0)
                return true;

            if (!m_SettledEvent.WaitOne(timeout < 0 ? m_SyncTimeout : timeout, false))
                throw new TimeoutException(m_UniqueName + ": command not settled in time");

            return true;
        }
        #endregion Communication

        #region Events
        /// <summary>
        /// Reports an error of the component.
        /// </summary>
        public void OnMTBError(MTBExceptionCode errorCode, string errorMessage)
        {
            MTBErrorHandler handler = MTBErrorEvent;

            if (handler != null)
                AsyncHelper.FireAndForget(m_UniqueName, handler, errorCode, errorMessage);
        }

        /// <summary>
        /// Reports a change of the locking.
        /// </summary>
        protected void OnMTBLockingChanged(bool locked)
        {
            MTBLockingChangedHandler handler = MTBLockingChangedEvent;

            if (handler != null)
                AsyncHelper.FireAndForget(m_UniqueName, handler, locked);
        }
        #endregion Events
    }
}
