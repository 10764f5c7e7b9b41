using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the focus stabilizers of the second generation: keeps the stabilizer's state, raises its events
    /// and checks the clients' calls.
    /// </summary>
    public abstract class MTBCtrlFocusStabilizer2Base : MTBCtrlComponent
    {
        /// <summary>Focus drive the stabilizer moves</summary>
        protected MTBCtrlAxis m_Focus;
        /// <summary>Reason of the last change of the periodic stabilizing</summary>
        protected MTBFocusStabilizer2ResultType m_Reason;
        /// <summary>The focus is stabilized periodically</summary>
        protected MTBOnOff m_OnOff;
        /// <summary>Signal quality of the last stabilizing</summary>
        protected byte m_SignalQuality;
        /// <summary>Stabilizing period</summary>
        protected uint m_Period;
        /// <summary>Operation mode</summary>
        protected MTBFocusStabilizer2OperationMode m_OperationMode;

        /// <summary>
        /// Creates the focus stabilizer on its device.
        /// </summary>
        protected MTBCtrlFocusStabilizer2Base(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Raised when the periodic stabilizing is switched on or off.
        /// </summary>
        public event MTBFocusStabilizer2PeriodicallyOnOffChangedHandler MTBPeriodicallyOnOffChangedEvent;

        /// <summary>
        /// Raised when the stabilizing period changes.
        /// </summary>
        public event MTBFocusStabilizerPeriodChangedHandler MTBPeriodChangedEvent;

        /// <summary>
        /// Raised when the operation mode changes.
        /// </summary>
        public event MTBFocusStabilizer2OperationModeChangedHandler MTBOperationModeChangedEvent;

        /// <summary>
        /// Finds the focus drive "MTBFocus".
        /// </summary>
        public override bool FinishInitialization()
        {
            m_Focus = m_Device.GetRootCtrl().GetComponentFullConfig("MTBFocus") as MTBCtrlAxis;
            return base.FinishInitialization();
        }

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
        public MTBOnOff GetStabilizePeriodicallyOnOff(out MTBFocusStabilizer2ResultType reason)
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                MTBFocusStabilizer2ResultType readReason;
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
        /// <param name="clientID">The client that calls.</param>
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
        /// Signal quality of the last stabilizing.
        /// </summary>
        public byte SignalQuality
        {
            get
            {
                CheckControllable();

                if (!IsMonitoring)
                    m_SignalQuality = ReadSignalQuality();

                return m_SignalQuality;
            }
        }

        /// <summary>
        /// Operation mode.
        /// </summary>
        public MTBFocusStabilizer2OperationMode GetOperationMode()
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                MTBFocusStabilizer2OperationMode mode = ReadOperationMode();

                OnMTBOperationModeChanged(mode);
                m_OperationMode = mode;
            }

            return m_OperationMode;
        }

        /// <summary>
        /// Sets the operation mode.
        /// </summary>
        /// <returns>false if the command could not be sent</returns>
        public bool SetOperationMode(MTBFocusStabilizer2OperationMode mode)
        {
            CheckWritable();
            return SetOperationModeCmd(mode);
        }

        /// <summary>
        /// Sets the operation mode for a client.
        /// </summary>
        /// <returns>false if the command could not be sent</returns>
        public bool SetOperationMode(string clientID, MTBFocusStabilizer2OperationMode mode)
        {
            CheckWritable(clientID);
            return SetOperationModeCmd(mode);
        }

        /// <summary>
        /// Stops the running command.
        /// </summary>
        /// <param name="mode">Synchronous: returns when the command is stopped.</param>
        /// <returns>false if the command could not be sent or the stop failed</returns>
        public bool Stop(MTBCmdSetModes mode)
        {
            return Stop(mode, -1);
        }

        /// <summary>
        /// Stops the running command.
        /// </summary>
        /// <param name="mode">Synchronous: returns when the command is stopped.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the command could not be sent or the stop failed</returns>
        public bool Stop(MTBCmdSetModes mode, int timeout)
        {
            CheckWritable();
            return StopCmd(mode, timeout);
        }

        /// <summary>
        /// Stops the running command for a client.
        /// </summary>
        /// <returns>false if the command could not be sent or the stop failed</returns>
        public bool Stop(string clientID, MTBCmdSetModes mode)
        {
            return Stop(clientID, mode, -1);
        }

        /// <summary>
        /// Stops the running command for a client.
        /// </summary>
        /// <returns>false if the command could not be sent or the stop failed</returns>
        public bool Stop(string clientID, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable(clientID);
            return StopCmd(mode, timeout);
        }

        /// <summary>
        /// Focus position offset of the stabilizing (AD value of the focus).
        /// </summary>
        public int GetFocusPositionOffset()
        {
            CheckControllable();
            return ReadFocusPositionOffset();
        }
        #endregion Public API

        #region Hardware
        /// <summary>
        /// Reads whether the focus is stabilized periodically.
        /// </summary>
        protected abstract MTBOnOff ReadStabilizePeriodically(out MTBFocusStabilizer2ResultType reason);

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
        /// Reads the signal quality.
        /// </summary>
        protected abstract byte ReadSignalQuality();

        /// <summary>
        /// Reads the operation mode.
        /// </summary>
        protected abstract MTBFocusStabilizer2OperationMode ReadOperationMode();

        /// <summary>
        /// Sets the operation mode.
        /// </summary>
        protected abstract bool SetOperationModeCmd(MTBFocusStabilizer2OperationMode mode);

        /// <summary>
        /// Reads the focus position offset.
        /// </summary>
        protected abstract int ReadFocusPositionOffset();

        /// <summary>
        /// Stops the running command: a stabilizer without a stop command waits until it is settled.
        /// </summary>
        /// <returns>false if the command could not be stopped</returns>
        public virtual bool StopCmd(MTBCmdSetModes mode, int timeout)
        {
            return DoSynchronous(mode, timeout);
        }
        #endregion Hardware

        #region Events
        /// <summary>
        /// Reports a change of the periodic stabilizing.
        /// </summary>
        protected void OnMTBPeriodicallyOnOffChanged(MTBOnOff onOff, MTBFocusStabilizer2ResultType reason)
        {
            MTBFocusStabilizer2PeriodicallyOnOffChangedHandler handler = MTBPeriodicallyOnOffChangedEvent;

            if (handler != null && (onOff != m_OnOff || reason != m_Reason))
                AsyncHelper.FireAndForget(m_UniqueName, handler, onOff, reason);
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
        /// Reports a change of the operation mode.
        /// </summary>
        protected void OnMTBOperationModeChanged(MTBFocusStabilizer2OperationMode mode)
        {
            MTBFocusStabilizer2OperationModeChangedHandler handler = MTBOperationModeChangedEvent;

            if (handler != null && mode != m_OperationMode)
                AsyncHelper.FireAndForget(m_UniqueName, handler, mode);
        }
        #endregion Events
    }
}
