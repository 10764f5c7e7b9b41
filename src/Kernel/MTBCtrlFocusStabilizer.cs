using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the focus stabilizers: keeps the stabilizer's state, raises its events and checks the clients' calls.
    /// </summary>
    public abstract class MTBCtrlFocusStabilizer : MTBCtrlComponent
    {
        /// <summary>Reason of the last change of the periodic stabilizing</summary>
        protected MTBFocusStabilizerPeriodicallyOnOffChangedReason m_Reason;
        /// <summary>The focus is stabilized periodically</summary>
        protected MTBOnOff m_OnOff;
        /// <summary>Stabilizing period</summary>
        protected uint m_Period;
        /// <summary>Focus deviation</summary>
        protected int m_Deviation;
        /// <summary>Exclusive mode</summary>
        protected MTBOnOff m_ExclusiveMode;

        /// <summary>
        /// Creates the focus stabilizer on its device.
        /// </summary>
        protected MTBCtrlFocusStabilizer(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Raised when the periodic stabilizing is switched on or off.
        /// </summary>
        public event MTBFocusStabilizerPeriodicallyOnOffChangedHandler MTBPeriodicallyOnOffChangedEvent;

        /// <summary>
        /// Raised when the stabilizer reports new data.
        /// </summary>
        public event MTBFocusStabilizerDataChangedHandler MTBDataChangedEvent;

        /// <summary>
        /// Raised when the stabilizing period changes.
        /// </summary>
        public event MTBFocusStabilizerPeriodChangedHandler MTBPeriodChangedEvent;

        /// <summary>
        /// Raised when the focus deviation changes.
        /// </summary>
        public event MTBFocusStabilizerDeviationChangedHandler MTBDeviationChangedEvent;

        /// <summary>
        /// Raised when the exclusive mode is switched on or off.
        /// </summary>
        public event MTBFocusStabilizerExclusiveModeChangedHandler MTBExclusiveModeChangedEvent;

        #region Public API
        /// <summary>
        /// Switches the periodic stabilizing on or off.
        /// </summary>
        /// <param name="onOff">On to stabilize periodically.</param>
        /// <param name="period">The stabilizing period.</param>
        /// <returns>false if the command could not be sent</returns>
        public bool StabilizePeriodically(MTBOnOff onOff, uint period)
        {
            CheckWritable();
            return StabilizePeriodicallyCmd(onOff, period);
        }

        /// <summary>
        /// Switches the periodic stabilizing on or off for a client.
        /// </summary>
        /// <param name="clientID">The client that calls.</param>
        /// <param name="onOff">On to stabilize periodically.</param>
        /// <param name="period">The stabilizing period.</param>
        /// <returns>false if the command could not be sent</returns>
        public bool StabilizePeriodically(string clientID, MTBOnOff onOff, uint period)
        {
            CheckWritable(clientID);
            return StabilizePeriodicallyCmd(onOff, period);
        }

        /// <summary>
        /// Tells whether the focus is stabilized periodically.
        /// </summary>
        /// <param name="reason">The reason of the last change.</param>
        public MTBOnOff GetStabilizePeriodically(out MTBFocusStabilizerPeriodicallyOnOffChangedReason reason)
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                MTBFocusStabilizerPeriodicallyOnOffChangedReason readReason;
                MTBOnOff onOff = ReadStabilizePeriodically(out readReason);

                OnMTBPeriodicallyOnOffChanged(onOff, readReason);
                m_Reason = readReason;
                m_OnOff = onOff;
            }

            reason = m_Reason;
            return m_OnOff;
        }

        /// <summary>
        /// Sets the stabilizing period.
        /// </summary>
        /// <returns>false if the command could not be sent</returns>
        public bool SetPeriod(uint period)
        {
            CheckWritable();
            return SetPeriodCmd(period);
        }

        /// <summary>
        /// Sets the stabilizing period for a client.
        /// </summary>
        /// <returns>false if the command could not be sent</returns>
        public bool SetPeriod(string clientID, uint period)
        {
            CheckWritable(clientID);
            return SetPeriodCmd(period);
        }

        /// <summary>
        /// Stabilizing period.
        /// </summary>
        public uint GetPeriod()
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                uint period = ReadPeriod();

                OnMTBPeriodChanged(period);
                m_Period = period;
            }

            return m_Period;
        }

        /// <summary>
        /// Stabilizes the focus once.
        /// </summary>
        /// <param name="mode">Synchronous: returns when the stabilizing is finished.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the command could not be sent or the stabilizing failed</returns>
        public bool StabilizeNow(MTBCmdSetModes mode, int timeout)
        {
            CheckWritable();
            return StabilizeNowCmd(mode, timeout);
        }

        /// <summary>
        /// Stabilizes the focus once for a client.
        /// </summary>
        /// <param name="clientID">The client that calls.</param>
        /// <param name="mode">Synchronous: returns when the stabilizing is finished.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the command could not be sent or the stabilizing failed</returns>
        public bool StabilizeNow(string clientID, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable(clientID);
            return StabilizeNowCmd(mode, timeout);
        }

        /// <summary>
        /// Initializes the stabilizer position, from the data of an earlier initialization if given.
        /// </summary>
        /// <param name="data">Data of an earlier initialization, or null.</param>
        /// <param name="mode">Synchronous: returns when the initialization is finished.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>the data of the initialization; empty if it failed</returns>
        public byte[] InitStabilizerPosition(byte[] data, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable();
            return InitStabilizerPositionCmd(data, mode, timeout);
        }

        /// <summary>
        /// Initializes the stabilizer position for a client, from the data of an earlier initialization if given.
        /// </summary>
        /// <param name="clientID">The client that calls.</param>
        /// <param name="data">Data of an earlier initialization, or null.</param>
        /// <param name="mode">Synchronous: returns when the initialization is finished.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>the data of the initialization; empty if it failed</returns>
        public byte[] InitStabilizerPosition(string clientID, byte[] data, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable(clientID);
            return InitStabilizerPositionCmd(data, mode, timeout);
        }

        /// <summary>
        /// Reads the stabilizer's data.
        /// </summary>
        /// <returns>the data; null if it could not be read</returns>
        public byte[] GetStabilizerData(MTBFocusStabilizerDataType type)
        {
            CheckControllable();
            return ReadStabilizerData(type);
        }

        /// <summary>
        /// Focus deviation.
        /// </summary>
        public int GetDeviation()
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                int deviation = ReadDeviation();

                OnMTBDeviationChangedEvent(deviation);
                m_Deviation = deviation;
            }

            return m_Deviation;
        }

        /// <summary>
        /// Switches the exclusive mode on or off.
        /// </summary>
        /// <returns>false if the command could not be sent</returns>
        public bool SetExclusiveMode(MTBOnOff onOff)
        {
            CheckWritable();
            return SetExclusiveModeCmd(onOff);
        }

        /// <summary>
        /// Switches the exclusive mode on or off for a client.
        /// </summary>
        /// <returns>false if the command could not be sent</returns>
        public bool SetExclusiveMode(string clientID, MTBOnOff onOff)
        {
            CheckWritable(clientID);
            return SetExclusiveModeCmd(onOff);
        }

        /// <summary>
        /// Exclusive mode.
        /// </summary>
        public MTBOnOff GetExclusiveMode()
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                MTBOnOff onOff = ReadExclusiveMode();

                OnMTBExclusiveModeChanged(onOff);
                m_ExclusiveMode = onOff;
            }

            return m_ExclusiveMode;
        }
        #endregion Public API

        #region Hardware
        /// <summary>
        /// Reads whether the focus is stabilized periodically.
        /// </summary>
        protected abstract MTBOnOff ReadStabilizePeriodically(out MTBFocusStabilizerPeriodicallyOnOffChangedReason reason);

        /// <summary>
        /// Switches the periodic stabilizing on or off.
        /// </summary>
        protected abstract bool StabilizePeriodicallyCmd(MTBOnOff onOff, uint period);

        /// <summary>
        /// Reads the stabilizing period.
        /// </summary>
        protected abstract uint ReadPeriod();

        /// <summary>
        /// Sets the stabilizing period.
        /// </summary>
        protected abstract bool SetPeriodCmd(uint period);

        /// <summary>
        /// Stabilizes the focus once.
        /// </summary>
        protected abstract bool StabilizeNowCmd(MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Initializes the stabilizer position.
        /// </summary>
        protected abstract byte[] InitStabilizerPositionCmd(byte[] data, MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Reads the stabilizer's data.
        /// </summary>
        protected abstract byte[] ReadStabilizerData(MTBFocusStabilizerDataType type);

        /// <summary>
        /// Reads the focus deviation.
        /// </summary>
        protected abstract int ReadDeviation();

        /// <summary>
        /// Reads the exclusive mode.
        /// </summary>
        protected abstract MTBOnOff ReadExclusiveMode();

        /// <summary>
        /// Switches the exclusive mode on or off.
        /// </summary>
        protected abstract bool SetExclusiveModeCmd(MTBOnOff onOff);
        #endregion Hardware

        #region Events
        /// <summary>
        /// Reports a change of the periodic stabilizing.
        /// </summary>
        protected void OnMTBPeriodicallyOnOffChanged(MTBOnOff onOff, MTBFocusStabilizerPeriodicallyOnOffChangedReason reason)
        {
            MTBFocusStabilizerPeriodicallyOnOffChangedHandler handler = MTBPeriodicallyOnOffChangedEvent;

            if (handler != null && (onOff != m_OnOff || reason != m_Reason))
                AsyncHelper.FireAndForget(m_UniqueName, handler, onOff, reason);
        }

        /// <summary>
        /// Reports new data of the stabilizer.
        /// </summary>
        protected void OnMTBDataChanged(byte[] data, MTBFocusStabilizerDataType type)
        {
            MTBFocusStabilizerDataChangedHandler handler = MTBDataChangedEvent;

            if (handler != null)
                AsyncHelper.FireAndForget(m_UniqueName, handler, data, type);
        }

        /// <summary>
        /// Reports a change of the stabilizing period.
        /// </summary>
        protected void OnMTBPeriodChanged(uint period)
        {
            MTBFocusStabilizerPeriodChangedHandler handler = MTBPeriodChangedEvent;

            if (handler != null && period != m_Period)
                AsyncHelper.FireAndForget(m_UniqueName, handler, period);
        }

        /// <summary>
        /// Reports a change of the focus deviation.
        /// </summary>
        protected void OnMTBDeviationChangedEvent(int deviation)
        {
            MTBFocusStabilizerDeviationChangedHandler handler = MTBDeviationChangedEvent;

            if (handler != null && deviation != m_Deviation)
                AsyncHelper.FireAndForget(m_UniqueName, handler, deviation);
        }

        /// <summary>
        /// Reports a change of the exclusive mode.
        /// </summary>
        protected void OnMTBExclusiveModeChanged(MTBOnOff onOff)
        {
            MTBFocusStabilizerExclusiveModeChangedHandler handler = MTBExclusiveModeChangedEvent;

            if (handler != null && onOff != m_ExclusiveMode)
                AsyncHelper.FireAndForget(m_UniqueName, handler, onOff);
        }
        #endregion Events
    }
}
