using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Handler of the alerts a device's node sends.
    /// </summary>
    /// <param name="errorCode">The error code.</param>
    /// <param name="data">The data of the alert.</param>
    public delegate void MTBCan29ErrorHandler(byte errorCode, object data);

    /// <summary>
    /// Base class of the devices: a hardware node with its components.
    /// </summary>
    public abstract class MTBCtrlDevice
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Root that created the device</summary>
        protected MTBCtrlRoot m_Root;
        /// <summary>ID</summary>
        protected string m_ID = string.Empty;
        /// <summary>Name</summary>
        protected string m_Name = string.Empty;
        /// <summary>Access rights</summary>
        protected MTBAccessibility m_Accessibility = MTBAccessibility.Full;
        /// <summary>Application name the node must run; empty: any</summary>
        protected string m_ApplicationNameDefine = string.Empty;
        /// <summary>Cached application name</summary>
        protected string m_ApplicationName = string.Empty;
        /// <summary>Cached application version</summary>
        protected string m_ApplicationVersionString = string.Empty;
        /// <summary>Cached application date</summary>
        protected string m_ApplicationDateString = string.Empty;
        /// <summary>Cached BIOS name</summary>
        protected string m_BiosName = string.Empty;
        /// <summary>Cached BIOS version</summary>
        protected string m_BiosVersionString = string.Empty;
        /// <summary>Cached BIOS date</summary>
        protected string m_BiosDateString = string.Empty;

        private readonly List<MTBCtrlComponent> m_Components = new List<MTBCtrlComponent>();
        private string m_WriteSessionClientID;

        /// <summary>
        /// Creates the device.
        /// </summary>
        protected MTBCtrlDevice(MTBCtrlRoot root)
        {
            m_Root = root;
        }

        /// <summary>
        /// Raised when the device's node sends an alert.
        /// </summary>
        public event MTBCan29ErrorHandler OnCan29Error;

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
        /// Root that created the device.
        /// </summary>
        public MTBCtrlRoot Root
        {
            get { return m_Root; }
        }

        /// <summary>
        /// Access rights.
        /// </summary>
        public MTBAccessibility Accessibility
        {
            get { return m_Accessibility; }
        }

        /// <summary>
        /// The configuration differs from the hardware.
        /// </summary>
        public bool ConfigurationHasChanged { get; set; }

        /// <summary>
        /// Application version as a number; 0 if it can't be read.
        /// </summary>
        public float ApplicationVersion
        {
            get
            {
                float version;

                float.TryParse(GetApplicationVersion(), NumberStyles.Float, CultureInfo.InvariantCulture, out version);
                return version;
            }
        }

        /// <summary>
        /// Root that created the device.
        /// </summary>
        public MTBCtrlRoot GetRootCtrl()
        {
            return m_Root;
        }

        /// <summary>
        /// Reads the device's settings from its configuration node.
        /// </summary>
        public virtual void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            m_ID = toCompare.ID;
            m_Name = toCompare.Name ?? toCompare.ID;

            string accessibility = MTBCtrlRoot.GetAttribute(node, "Accessibility");

            if (accessibility != null)
                m_Accessibility = (MTBAccessibility)Enum.Parse(typeof(MTBAccessibility), accessibility.Replace('|', ','));
        }

        /// <summary>
        /// Checks the device's node; a node that runs another application than the expected one is a changed configuration.
        /// </summary>
        /// <returns>false if the node differs from the configuration</returns>
        public virtual bool InitFromHardware()
        {
            if (m_ApplicationNameDefine.Length == 0)
                return true;

            string applicationName = GetApplicationName();

            if (applicationName == m_ApplicationNameDefine)
                return true;

            ConfigurationHasChanged = true;
            log.WarnFormat("Configuration of {0} has changed: application {1} expected, {2} found", m_Name, m_ApplicationNameDefine, applicationName);
            return false;
        }

        /// <summary>
        /// Updates the busy state of a component of the device.
        /// </summary>
        public void UpdateComponentIsBusy(string componentID, BusyState state)
        {
            lock (m_Components)
            {
                foreach (MTBCtrlComponent component in m_Components)
                {
                    if (component.ID == componentID)
                        component.m_IsBusy = state;
                }
            }
        }

        /// <summary>
        /// Adds a component to the device.
        /// </summary>
        protected internal virtual void AddComponent(MTBCtrlComponent component)
        {
            lock (m_Components)
                m_Components.Add(component);
        }

        /// <summary>
        /// Raises <see cref="OnCan29Error"/>.
        /// </summary>
        protected void RaiseCan29Error(byte errorCode, object data)
        {
            MTBCan29ErrorHandler handler = OnCan29Error;

            if (handler != null)
                handler(errorCode, data);
        }

        #region Descriptors
        /// <summary>
        /// Reads a descriptor value of the node.
        /// </summary>
        public object ReadDescriptor(bool permanent, ushort blockID, ushort entryID)
        {
            if ((m_Accessibility & MTBAccessibility.SyncRead) == 0)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBExceptionCode.NotControllable);

            return ReadDescriptorCmd(permanent, blockID, entryID);
        }

        /// <summary>
        /// Writes a descriptor value of the node.
        /// </summary>
        public bool WriteDescriptor(string clientID, bool permanent, ushort blockID, ushort entryID, object data)
        {
            CheckWriteSession(clientID);

            return WriteDescriptorCmd(permanent, blockID, entryID, data);
        }

        /// <summary>
        /// Opens a write session of the descriptors for a client.
        /// </summary>
        public bool BeginWriteSession(string clientID)
        {
            CheckWriteSession(clientID);

            if (!BeginWriteSessionCmd(clientID))
                return false;

            m_WriteSessionClientID = clientID;
            return true;
        }

        /// <summary>
        /// Closes the write session of a client; the node stores the descriptors.
        /// </summary>
        public bool EndWriteSession(string clientID)
        {
            if (m_WriteSessionClientID != clientID)
                return false;

            m_WriteSessionClientID = null;
            return EndWriteSessionCmd(clientID);
        }

        private void CheckWriteSession(string clientID)
        {
            if ((m_Accessibility & MTBAccessibility.SyncWrite) == 0)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBExceptionCode.NotControllable);

            if (m_WriteSessionClientID != null && m_WriteSessionClientID != clientID)
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WrongLockingID);
        }

        /// <summary>
        /// Reads a descriptor value from the node.
        /// </summary>
        public abstract object ReadDescriptorCmd(bool permanent, ushort blockID, ushort entryID);

        /// <summary>
        /// Writes a descriptor value to the node.
        /// </summary>
        public abstract bool WriteDescriptorCmd(bool permanent, ushort blockID, ushort entryID, object data);

        /// <summary>
        /// Opens a write session on the node.
        /// </summary>
        protected abstract bool BeginWriteSessionCmd(string clientID);

        /// <summary>
        /// Closes the write session on the node.
        /// </summary>
        protected abstract bool EndWriteSessionCmd(string clientID);
        #endregion Descriptors

        #region Raw messages and identity
        /// <summary>
        /// Sends a raw message given as hex text.
        /// </summary>
        public abstract bool Send(string message);

        /// <summary>
        /// Sends a raw message given as hex text and returns the answer as hex text.
        /// </summary>
        public abstract bool SendRead(string message, out string answer);

        /// <summary>
        /// Application name of the node.
        /// </summary>
        public abstract string GetApplicationName();

        /// <summary>
        /// Application version of the node.
        /// </summary>
        public abstract string GetApplicationVersion();

        /// <summary>
        /// Application date of the node.
        /// </summary>
        public abstract string GetApplicationDate();

        /// <summary>
        /// BIOS name of the node.
        /// </summary>
        public abstract string GetBIOSName();

        /// <summary>
        /// BIOS version of the node.
        /// </summary>
        public abstract string GetBIOSVersion();

        /// <summary>
        /// BIOS date of the node.
        /// </summary>
        public abstract string GetBIOSDate();

        /// <summary>
        /// CPU type of the node.
        /// </summary>
        public abstract string GetCPUType(bool subBus);
        #endregion Raw messages and identity
    }
}
