using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Xml;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the positioned components.
    /// </summary>
    public abstract class MTBCtrlContinual : MTBCtrlComponent
    {
        /// <summary>
        /// Direction of <see cref="UseOffset"/>.
        /// </summary>
        public enum UseOffsetReturn
        {
            /// <summary>Adds the position offset.</summary>
            MTBUO_UnusedToOffset,
            /// <summary>Removes the position offset.</summary>
            MTBUO_OffsetToUnused,
            /// <summary>Removes the position offset: the hardware steps.</summary>
            Steps,
            /// <summary>Removes the position offset: the absolute position.</summary>
            AbsolutePosition
        }

        /// <summary>Current position</summary>
        protected int m_Position;
        /// <summary>Target position of the last positioning</summary>
        protected int m_TargetPosition;
        /// <summary>Lowest AD value of the position</summary>
        protected int m_MinPositionADValue;
        /// <summary>Highest AD value of the position</summary>
        protected int m_MaxPositionADValue = int.MaxValue;
        /// <summary>Largest distance from an AD limit that counts as on the limit</summary>
        protected int m_MaxADDeviation;
        /// <summary>Offset between the hardware positions and the positions with offset</summary>
        protected int m_PositionOffset;
        /// <summary>Hardware limit the component is on</summary>
        protected MTBLimits m_IsOnLimit = MTBLimits.None;
        /// <summary>Motorization</summary>
        protected MTBMotorization m_Motorization = MTBMotorization.InstalledYes;

        private readonly Dictionary<string, MTBPositionScale> m_PositionScales = new Dictionary<string, MTBPositionScale>();

        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        protected MTBCtrlContinual(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Raised when the position changes.
        /// </summary>
        public event MTBPositionChangedHandler MTBPositionChangedEvent;

        /// <summary>
        /// Raised when a positioning gets a new target.
        /// </summary>
        public event MTBPositionChangedHandler MTBTargetPositionChangedEvent;

        /// <summary>
        /// Raised when the position is settled.
        /// </summary>
        public event MTBPositionChangedHandler MTBPositionSettledEvent;

        /// <summary>
        /// Raised when a hardware limit is reached or left.
        /// </summary>
        public event MTBHWLimitReachedHandler MTBHWLimitReachedEvent;

        #region Properties
        /// <summary>
        /// Set while the component is settled.
        /// </summary>
        public WaitHandle SettledEvent
        {
            get { return m_SettledEvent; }
        }

        /// <summary>
        /// Error of the last positioning.
        /// </summary>
        public MTBExceptionCode LastErrorCode { get; set; }

        /// <summary>
        /// Scales of the position by unit.
        /// </summary>
        public IDictionary<string, MTBPositionScale> PositionScales
        {
            get { return m_PositionScales; }
        }

        /// <summary>
        /// Trigger of the component; null if it has none.
        /// </summary>
        public MTBContinualTrigger Trigger { get; internal set; }
        #endregion Properties

        #region Initialization
        /// <summary>
        /// Reads the AD range, offset, motorization and scales from the configuration node.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);

            m_MinPositionADValue = MTBCtrlRoot.GetNumberAttribute(node, "MinPositionADValue", m_MinPositionADValue);
            m_MaxPositionADValue = MTBCtrlRoot.GetNumberAttribute(node, "MaxPositionADValue", m_MaxPositionADValue);
            m_MaxADDeviation = MTBCtrlRoot.GetNumberAttribute(node, "MaxADDeviation", m_MaxADDeviation);
            m_PositionOffset = MTBCtrlRoot.GetNumberAttribute(node, "PositionOffset", m_PositionOffset);

            string motorization = MTBCtrlRoot.GetAttribute(node, "Motorization");

            if (motorization != null)
                m_Motorization = (MTBMotorization)Enum.Parse(typeof(MTBMotorization), motorization);

            foreach (XmlNode scale in node.SelectNodes("Scale"))
                m_PositionScales[MTBCtrlRoot.GetAttribute(scale, "Unit")] =
                    new MTBPositionScale(double.Parse(MTBCtrlRoot.GetAttribute(scale, "Factor"), CultureInfo.InvariantCulture));
        }
        #endregion Initialization

        #region Position
        /// <summary>
        /// Sets the position.
        /// </summary>
        /// <param name="position">The position (AD value).</param>
        /// <param name="mode">The set mode.</param>
        /// <param name="timeout">Time in ms a synchronous command waits; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the position could not be set</returns>
        public bool SetPosition(int position, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable();

            return SetPositionCmd(position, mode, timeout);
        }

        /// <summary>
        /// Sets the position for a client.
        /// </summary>
        /// <param name="clientID">The client that calls.</param>
        /// <param name="position">The position (AD value).</param>
        /// <param name="mode">The set mode.</param>
        /// <param name="timeout">Time in ms a synchronous command waits; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the position could not be set</returns>
        public bool SetPosition(string clientID, int position, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable(clientID);

            return SetPositionCmd(position, mode, timeout);
        }

        /// <summary>
        /// Gets the position (AD value).
        /// </summary>
        public int GetPosition()
        {
            CheckControllable();

            if (!IsMonitoring)
                UpdatePosition(ReadPosition());

            return m_Position;
        }

        /// <summary>
        /// Sends the position to the hardware.
        /// </summary>
        /// <returns>false if the component has no motor</returns>
        public virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            return m_Motorization != MTBMotorization.InstalledNo;
        }

        /// <summary>
        /// Reads the position from the hardware; a component that can't read it keeps its last position.
        /// </summary>
        public virtual int ReadPosition()
        {
            return m_Position;
        }

        /// <summary>
        /// Keeps the position; raises <see cref="MTBPositionChangedEvent"/> when it changed.
        /// </summary>
        public virtual void UpdatePosition(int position)
        {
            MTBPositionChangedHandler handler = MTBPositionChangedEvent;

            if (position != m_Position && handler != null)
                AsyncHelper.FireAndForget(m_UniqueName, handler, position);

            m_Position = position;
        }

        /// <summary>
        /// Keeps the position, sets the settled state and raises <see cref="MTBPositionSettledEvent"/>.
        /// </summary>
        protected void UpdateSettled(int position)
        {
            UpdatePosition(position);
            m_SettledEvent.Set();

            MTBPositionChangedHandler handler = MTBPositionSettledEvent;

            if (handler != null)
                AsyncHelper.FireAndForget(m_UniqueName, handler, position);
        }

        /// <summary>
        /// Sends a positioning that the node answers once the position is reached: keeps the target, waits for the
        /// answer, then updates the position and sets the settled state. Without the Synchronous bit the answer is
        /// awaited on the thread pool and the call returns at once.
        /// </summary>
        /// <returns>false if the node did not answer a synchronous positioning: the component stays unsettled and
        /// <see cref="LastErrorCode"/> tells the failure</returns>
        protected bool SendPositioning(int position, short cmdNr, short cmdSubNr, byte[] data, MTBCmdSetModes mode, int timeout)
        {
            m_TargetPosition = position;
            OnTargetPositionChanged(position);
            LastErrorCode = MTBExceptionCode.CPL_OK;
            m_SettledEvent.Reset();

            if ((mode & MTBCmdSetModes.Synchronous) == 0)
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    if (!AwaitPositioning(position, cmdNr, cmdSubNr, data))
                        m_SettledEvent.Set();
                });
                return true;
            }

            return AwaitPositioning(position, cmdNr, cmdSubNr, data) && DoSynchronous(mode, timeout);
        }

        private bool AwaitPositioning(int position, short cmdNr, short cmdSubNr, byte[] data)
        {
            object answer;

            if (!SendReadMessage(0x19, cmdNr, cmdSubNr, data, out answer))
            {
                LastErrorCode = MTBExceptionCode.CPL_CAN_COMMAND_FAILED;
                return false;
            }

            UpdateSettled(position);
            return true;
        }

        /// <summary>
        /// Adds or removes the position offset.
        /// </summary>
        public int UseOffset(int position, UseOffsetReturn direction)
        {
            return direction == UseOffsetReturn.MTBUO_UnusedToOffset ? position + m_PositionOffset : position - m_PositionOffset;
        }

        /// <summary>
        /// The position in each unit of <see cref="PositionScales"/>: unit -> value.
        /// </summary>
        public Hashtable GetScaledPositions(int position)
        {
            Hashtable positions = new Hashtable();

            foreach (KeyValuePair<string, MTBPositionScale> scale in m_PositionScales)
                positions[scale.Key] = scale.Value.GetValue(position);

            return positions;
        }
        #endregion Position

        #region Events
        /// <summary>
        /// Raises <see cref="MTBTargetPositionChangedEvent"/>.
        /// </summary>
        protected void OnTargetPositionChanged(int position)
        {
            MTBPositionChangedHandler handler = MTBTargetPositionChangedEvent;

            if (handler != null)
                AsyncHelper.FireAndForget(m_UniqueName, handler, position);
        }

        /// <summary>
        /// Raises <see cref="MTBHWLimitReachedEvent"/>.
        /// </summary>
        protected void OnHWLimitReached(bool reached, MTBLimits limit)
        {
            MTBHWLimitReachedHandler handler = MTBHWLimitReachedEvent;

            if (handler != null)
                AsyncHelper.FireAndForget(m_UniqueName, handler, reached, limit);
        }
        #endregion Events
    }
}
