using System;
using System.Security.Permissions;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    #region MTBTriggerLineBase
    /// <summary>
    /// base class for all trigger lines
    /// </summary>
    public class MTBTriggerLineBase : MarshalByRefObject
    {
        #region private/protected member
        /// <summary>Reference to parent object</summary>
        protected MTBCtrlCan29TriggerController m_Parent;
        /// <summary>Line number</summary>
        protected byte m_Number;
        #endregion private/protected member

        #region constructor/destructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent">trigger controller object</param>
        /// <param name="number">output number</param>
        public MTBTriggerLineBase(MTBCtrlCan29TriggerController parent, byte number)
        {
            m_Parent = parent;
            m_Number = number;
        }
        #endregion constructor/destructor

        /// <summary>
        /// analyse a message telling the configuration has changed
        /// </summary>
        /// <param name="msgBytes">the attributes as byte array</param>
        internal virtual void AnalyseConfigurationMessage(byte[] msgBytes)
        {
            // Base lines ignore configuration messages. MTBTriggerChannel overrides this to parse
            // them.
            return;
        }

        #region MarshalByRefObject member
        /// <summary>
        /// Obtain a lifetime service object to control the lifetime policy for this 
        /// instance. To prevent the variable be disposed by the .NET CLR
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting infrastructure never expires this object. It stays
            // reachable by remote clients for as long as it is referenced.
            return null;
        }
        #endregion MarshalByRefObject member
    }
    #endregion MTBTriggerLineBase

    #region MTBTriggerChannel
    /// <summary>
    /// Channel object ETC4/5/6/C4/C4i of the TriggerController
    /// </summary>
    public class MTBTriggerChannel : MTBTriggerLineBase, IMTBAMPTriggerChannel
    {
        #region private/protected member
        /// <summary>
        /// Last known device configuration. New values are compared against it to decide whether
        /// change events fire. It also fills the fields left unchanged when only part of the
        /// configuration is set.
        /// </summary>
        private byte m_InputSelection;
        private MTBAMPTriggerEdgeDetection m_SignalEdge;
        private uint m_PulseDuration;
        private uint m_PulseDelay;
        #endregion private/protected member

        #region constructor/destructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent">trigger controller object</param>
        /// <param name="number">channel number</param>
        public MTBTriggerChannel(MTBCtrlCan29TriggerController parent, byte number)
            : base(parent, number)
        {
        }
        #endregion constructor/destructor

        /// <summary>
        /// Reads all attributes
        /// </summary>
        /// <returns>true or false</returns>
        public bool UpdateConfiguration()
        {
            byte input;
            MTBAMPTriggerEdgeDetection signalEdge;
            uint pulseDuration;
            uint pulseDelay;

            if (!ReadConfiguration(out input, out signalEdge, out pulseDuration, out pulseDelay))
            {
                return false;
            }

            // The events must be raised before the cache is updated, because the On...Changed
            // methods compare against the cached values. Assigning first would suppress every
            // event.
            OnMTBInputSelectionChanged(input);
            OnMTBEdgeModeConfigurationChanged(signalEdge, pulseDuration, pulseDelay);

            m_InputSelection = input;
            m_SignalEdge = signalEdge;
            m_PulseDuration = pulseDuration;
            m_PulseDelay = pulseDelay;
            return true;
        }

        /// <summary>
        /// sends input selection and edge mode configuration to CAN Device and gets result
        /// </summary>
        /// <param name="input">the input selection</param>
        /// <param name="signalEdge">the signal edge</param>
        /// <param name="pulseDuration">the pulse duration</param>
        /// <param name="pulseDelay">the pulse delay</param>
        /// <returns>true or false</returns>
        private bool SetConfigurationCmd(byte input, MTBAMPTriggerEdgeDetection signalEdge, uint pulseDuration, uint pulseDelay)
        {
            // Edge byte encoding: NoEdge is sent as 0x00, any other mode as (mode << 1) | 0x01,
            // with bit 0 flagging an active edge. For example, a mode value of 2 is sent as 0x05.
            // ReadConfiguration reverses this.
            byte[] sendData = MTBTool.ConvertCan29Data(m_Number, input, (byte)(signalEdge == MTBAMPTriggerEdgeDetection.ecAMP_TriggerNoEdge ? 0x00 : (byte)((byte)signalEdge << 1 | 0x01)),
                pulseDuration, pulseDelay);

            object answer;
            // Subnumber 0x12 is used while locked and 0x02 otherwise. AnalyseMessage accepts both
            // values as a channel configuration message.
            if (!m_Parent.SendReadMessage(0x19, 0xC0, 
                (short)(m_Parent.IsLocked ? 0x12 : 0x02), sendData, out answer))
            {
                return false;
            }

            // A null answer counts as success. A reply of two or more bytes whose short at offset
            // 1 is nonzero is a rejection; it leaves the cache untouched and raises no event.
            if (answer != null)
            {
                byte[] recData = (byte[])answer;
                if (recData.Length > 1 && MTBTool.ConvertCan29Short(recData, 1) != 0)
                {
                    return false;
                }
            }

            // Same order as UpdateConfiguration: events first, then the cache.
            OnMTBInputSelectionChanged(input);
            OnMTBEdgeModeConfigurationChanged(signalEdge, pulseDuration, pulseDelay);

            m_InputSelection = input;
            m_SignalEdge = signalEdge;
            m_PulseDuration = pulseDuration;
            m_PulseDelay = pulseDelay;
            return true;
        }

        /// <summary>
        /// reads input selection and edge mode configuration from CAN Device and gets result
        /// </summary>
        /// <param name="input">the input selection</param>
        /// <param name="signalEdge">the signal edge</param>
        /// <param name="pulseDuration">the pulse duration</param>
        /// <param name="pulseDelay">the pulse delay</param>
        /// <returns>true or false</returns>
        private bool ReadConfiguration(out byte input, out MTBAMPTriggerEdgeDetection signalEdge, out uint pulseDuration, out uint pulseDelay)
        {
            input = 0;
            signalEdge = MTBAMPTriggerEdgeDetection.ecAMP_TriggerNoEdge;
            pulseDuration = 0;
            pulseDelay = 0;

            object answer;
            // The request carries only this channel's number.
            byte[] data = new byte[] { m_Number };
            if (!m_Parent.SendReadMessage(0x18, 0xC0, 0x02, data, out answer))
            {
                return false;
            }

            byte[] recData = answer as byte[];
            // Reply layout: byte 1 is the input, byte 2 the edge, bytes 3–6 the pulse duration and
            // bytes 7–10 the delay, 11 bytes in all. Byte 0 is not read here. Shorter replies
            // count as a failed read.
            if (recData == null || recData.Length < 11)
            {
                return false;
            }

            input = recData[1];
            // Bit 0 set gives mode = byte >> 1; bit 0 clear gives 0. For example, 0x05 decodes to
            // 2 and 0x04 decodes to 0.
            signalEdge = (MTBAMPTriggerEdgeDetection)((recData[2] & 0x01) == 1 ? recData[2] >> 1 : 0);
            pulseDuration = MTBTool.ConvertCan29ULong(recData, 3);
            pulseDelay = MTBTool.ConvertCan29ULong(recData, 7);
            return true;
        }

        /// <summary>
        /// sends input selection to CAN Device and gets result
        /// </summary>
        /// <param name="input">the input selection</param>
        /// <returns>true or false</returns>
        private bool SetInputSelectionCmd(byte input)
        {
            // Only the input changes. The edge and pulse values are resent from the cache, not
            // freshly read from the device.
            return SetConfigurationCmd(input, m_SignalEdge, m_PulseDuration, m_PulseDelay);
        }

        /// <summary>
        /// reads input selection from CAN Device and gets result
        /// </summary>
        /// <returns>input selection</returns>
        private byte ReadInputSelection()
        {
            byte input;
            MTBAMPTriggerEdgeDetection signalEdge;
            uint pulseDuration;
            uint pulseDelay;

            if(!ReadConfiguration(out input, out signalEdge, out pulseDuration, out pulseDelay))
            {
                // On a failed read the cached value is returned, so callers cannot tell a failure
                // from an unchanged input.
                return m_InputSelection;
            }

            return input;
        }

        /// <summary>
        /// performs event call through event thread
        /// </summary>
        /// <param name="input">the input selection</param>
        private void OnMTBInputSelectionChanged(byte input)
        {
            // The event fires only when the input differs from the cached value.
            if (input == m_InputSelection)
                return;

            //call event
            if (MTBInputSelectionChangedEvent != null)
            {
                // call all client handler
                foreach (MTBAMPTriggerChannelInputSelectionChangedHandler theHandler in MTBInputSelectionChangedEvent.GetInvocationList())
                {
                    try
                    {
                        // Each handler is dispatched separately, so one subscriber cannot hold up
                        // the others. If dispatching throws, that handler is unsubscribed.
                        AsyncHelper.FireAndForget(m_Parent.UniqueName, theHandler, new object[] { input });
                    }
                    catch (Exception ex)
                    {
                        // if delegate failed remove it from list of subscribers
                        MTBInputSelectionChangedEvent -= theHandler;
                        AsyncHelper.TraceEventException(ex, MTBInputSelectionChangedEvent);
                    }
                }
            }
        }

        /// <summary>
        /// sends a new signal edge to CAN Device and gets result
        /// </summary>
        /// <param name="signalEdge">the signal edge</param>
        /// <param name="pulseDuration">the pulse duration</param>
        /// <param name="pulseDelay">the pulse delay</param>
        /// <returns>true or false</returns>
        private bool SetEdgeModeConfigurationCmd(MTBAMPTriggerEdgeDetection signalEdge, uint pulseDuration, uint pulseDelay)
        {
            // Only the edge and pulse values change; the input is resent from the cache.
            return SetConfigurationCmd(m_InputSelection, signalEdge, pulseDuration, pulseDelay);
        }

        /// <summary>
        /// reads the signal edge cmd from CAN Device and gets result
        /// </summary>
        /// <param name="signalEdge">the signal edge</param>
        /// <param name="pulseDuration">the pulse duration</param>
        /// <param name="pulseDelay">the pulse delay</param>
        private void ReadEdgeModeConfiguration(out MTBAMPTriggerEdgeDetection signalEdge, out uint pulseDuration, out uint pulseDelay)
        {
            byte input;

            if (!ReadConfiguration(out input, out signalEdge, out pulseDuration, out pulseDelay))
            {
                // On a failed read the cached values are returned, so the caller sees no change
                // and no event fires.
                signalEdge = m_SignalEdge;
                pulseDuration = m_PulseDuration;
                pulseDelay = m_PulseDelay;
            }
        }

        /// <summary>
        /// performs event call through event thread
        /// </summary>
        /// <param name="signalEdge">the new signal edge</param>
        /// <param name="pulseDuration">the new pulse duration</param>
        /// <param name="pulseDelay">the new pulse delay</param>
        private void OnMTBEdgeModeConfigurationChanged(MTBAMPTriggerEdgeDetection signalEdge, uint pulseDuration, uint pulseDelay)
        {
            // The event fires when any one of the three values differs from the cache.
            if (signalEdge == m_SignalEdge && pulseDuration == m_PulseDuration && pulseDelay == m_PulseDelay)
                return;

            //call event
            if (MTBEdgeModeConfigurationChangedEvent != null)
            {
                // call all client handler
                foreach (MTBAMPTriggerChannelEdgeModeConfigurationChangedHandler theHandler in MTBEdgeModeConfigurationChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_Parent.UniqueName, theHandler, new object[] { signalEdge, pulseDuration, pulseDelay });
                    }
                    catch (Exception ex)
                    {
                        // if delegate failed remove it from list of subscribers
                        MTBEdgeModeConfigurationChangedEvent -= theHandler;
                        AsyncHelper.TraceEventException(ex, MTBEdgeModeConfigurationChangedEvent);
                    }
                }
            }
        }

        /// <summary>
        /// analyse a message telling the configuration has changed
        /// </summary>
        /// <param name="msgBytes">the attributes as byte array</param>
        internal override void AnalyseConfigurationMessage(byte[] msgBytes)
        {
            // Missing or short messages are ignored. The layout is the same 11-byte form parsed by
            // ReadConfiguration.
            if (msgBytes == null || msgBytes.Length < 11)
            {
                return;
            }

            byte input = msgBytes[1];
            MTBAMPTriggerEdgeDetection signalEdge = (MTBAMPTriggerEdgeDetection)((msgBytes[2] & 0x01) == 1 ? msgBytes[2] >> 1 : 0);
            uint pulseDuration = MTBTool.ConvertCan29ULong(msgBytes, 3);
            uint pulseDelay = MTBTool.ConvertCan29ULong(msgBytes, 7);

            // Events fire before the cache is updated, as in UpdateConfiguration.
            OnMTBInputSelectionChanged(input);
            OnMTBEdgeModeConfigurationChanged(signalEdge, pulseDuration, pulseDelay);

            m_InputSelection = input;
            m_SignalEdge = signalEdge;
            m_PulseDuration = pulseDuration;
            m_PulseDelay = pulseDelay;
        }

        #region IMTBAMPTriggerChannel member
        /// <summary>
        /// Set the input to be used.
        /// </summary>
        /// <param name="input">Device input</param>
        /// <returns></returns>
        public bool SetInputSelection(byte input)
        {
            // check accessibility
            if ((m_Parent.Accessibility & (MTBAccessType.actRead | MTBAccessType.actWrite)) == 0)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBDefines.eecMTB_MOT_NotControllable);
            }

            // This overload refuses while any client holds the lock. The clientID overload refuses
            // only when another client holds it.
            if (m_Parent.IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBDefines.eecMTB_MOT_Locked);
            }

            return SetInputSelectionCmd(input);
        }

        /// <summary>
        /// Set the input to be used.
        /// </summary>
        /// <param name="clientID">the unique ID of the client starts the operation</param>
        /// <param name="input">Device input</param>
        /// <returns></returns>
        public bool SetInputSelection(string clientID, byte input)
        {
            // check accessibility
            if ((m_Parent.Accessibility & (MTBAccessType.actRead | MTBAccessType.actWrite)) == 0)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBDefines.eecMTB_MOT_NotControllable);
            }

            // check locking status
            if (m_Parent.IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBDefines.eecMTB_MOT_WrongLockingID);
            }

            return SetInputSelectionCmd(input);
        }

        /// <summary>
        /// Get the input being used.
        /// </summary>
        /// <returns>recent selected input</returns>
        public int GetInputSelection()
        {
            // check accessibility
            if ((m_Parent.Accessibility & (MTBAccessType.actRead | MTBAccessType.actWrite)) == 0)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBDefines.eecMTB_MOT_NotControllable);
            }

            // While monitoring, device changes arrive through AnalyseMessage, so the cached value
            // is returned without bus traffic. Otherwise a fresh read is made, which raises the
            // event if the value moved.
            if (!m_Parent.IsMonitoring)
            {
                byte input = ReadInputSelection();

                OnMTBInputSelectionChanged(input);

                m_InputSelection = input;
            }

            return m_InputSelection;
        }

        /// <summary>
        /// occurs when a the device changes the input selection
        /// </summary>
        public event MTBAMPTriggerChannelInputSelectionChangedHandler MTBInputSelectionChangedEvent;

        /// <summary>
        /// Set Edge mode configuration for the Mono Shot adapter and for each light manager.
        /// </summary>
        /// <param name="signalEdge">between none / rising / falling</param>
        /// <param name="pulseDuration">in µ second (caution: shutter duration = pulse duration + delay)</param>
        /// <param name="pulseDelay">in µ second (caution: shutter duration = pulse duration + delay)</param>
        /// <returns></returns>
        public bool SetEdgeModeConfiguration(MTBAMPTriggerEdgeDetection signalEdge, uint pulseDuration, uint pulseDelay)
        {
            // check accessibility
            if ((m_Parent.Accessibility & (MTBAccessType.actRead | MTBAccessType.actWrite)) == 0)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBDefines.eecMTB_MOT_NotControllable);
            }

            if (m_Parent.IsLocked)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBDefines.eecMTB_MOT_Locked);
            }

            return (SetEdgeModeConfigurationCmd(signalEdge, pulseDuration, pulseDelay));
        }

        /// <summary>
        /// Set Edge mode configuration for the Mono Shot adapter and for each light manager.
        /// </summary>
        /// <param name="clientID">the unique ID of the client starts the operation</param>
        /// <param name="signalEdge">between none / rising / falling</param>
        /// <param name="pulseDuration">in µ second (caution: shutter duration = pulse duration + delay)</param>
        /// <param name="pulseDelay">in µ second (caution: shutter duration = pulse duration + delay)</param>
        /// <returns></returns>
        public bool SetEdgeModeConfiguration(string clientID, MTBAMPTriggerEdgeDetection signalEdge, uint pulseDuration, uint pulseDelay)
        {
            // check accessibility
            if ((m_Parent.Accessibility & (MTBAccessType.actRead | MTBAccessType.actWrite)) == 0)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBDefines.eecMTB_MOT_NotControllable);
            }

            // check locking status
            if (m_Parent.IsLockedForOtherClient(clientID))
            {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBDefines.eecMTB_MOT_WrongLockingID);
            }

            return (SetEdgeModeConfigurationCmd(signalEdge, pulseDuration, pulseDelay));
        }

        /// <summary>
        /// Get Edge mode configuration for the Mono Shot adapter and for each light manager.
        /// </summary>
        /// <param name="signalEdge">actually used between none / rising / falling</param>
        /// <param name="pulseDuration">in µ second (caution: shutter duration = pulse duration + delay)</param>
        /// <param name="pulseDelay">in µ second (caution: shutter duration = pulse duration + delay)</param>
        public void GetEdgeModeConfiguration(out MTBAMPTriggerEdgeDetection signalEdge, out uint pulseDuration, out uint pulseDelay)
        {
            // check accessibility
            if ((m_Parent.Accessibility & (MTBAccessType.actRead | MTBAccessType.actWrite)) == 0)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBDefines.eecMTB_MOT_NotControllable);
            }

            // While monitoring, the cache is kept current by device messages. Otherwise a fresh
            // read is made, and a failed read falls back to the cache without an event.
            if (!m_Parent.IsMonitoring)
            {
                MTBAMPTriggerEdgeDetection rspSignalEdge;
                uint rspPulseDuration;
                uint rspPulseDelay;

                ReadEdgeModeConfiguration(out rspSignalEdge, out rspPulseDuration, out rspPulseDelay);

                OnMTBEdgeModeConfigurationChanged(rspSignalEdge, rspPulseDuration, rspPulseDelay);

                m_SignalEdge = rspSignalEdge;
                m_PulseDuration = rspPulseDuration;
                m_PulseDelay = rspPulseDelay;
            }

            signalEdge = m_SignalEdge;
            pulseDuration = m_PulseDuration;
            pulseDelay = m_PulseDelay;
        }

        /// <summary>
        /// occurs when a the device changes the edge mode configuration
        /// </summary>
        public event MTBAMPTriggerChannelEdgeModeConfigurationChangedHandler MTBEdgeModeConfigurationChangedEvent;
        #endregion IMTBAMPTriggerChannel member
    }
    #endregion MTBTriggerChannel
}
