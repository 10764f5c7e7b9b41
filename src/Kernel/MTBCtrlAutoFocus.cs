using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the autofocus: keeps the autofocus's state, raises its events and checks the clients' calls.
    /// </summary>
    public abstract class MTBCtrlAutoFocus : MTBCtrlComponent
    {
        /// <summary>ID of the focus whose position offset the focus results leave out</summary>
        private const string FocusID = "MTBFocus";

        /// <summary>Focus of the microscope; null if there is none</summary>
        protected IMTBFocus m_Focus;
        /// <summary>Reason of the last change of the periodic focusing</summary>
        protected MTBAutoFocusResultType m_Reason;
        /// <summary>The autofocus focuses periodically</summary>
        protected MTBOnOff m_OnOff;
        /// <summary>Focusing period in ms</summary>
        protected uint m_Period;
        /// <summary>Signal quality</summary>
        protected byte m_SignalQuality;
        /// <summary>Additional focus position</summary>
        protected int m_AdditionalFocusPosition;
        /// <summary>Focus position offset</summary>
        protected int m_FocusPositionOffset;
        /// <summary>Specimen type</summary>
        protected MTBAutoFocusSpecimenType m_SpecimenType;
        /// <summary>Operation mode</summary>
        protected MTBAutoFocusOperationMode m_OperationMode;
        /// <summary>Mounting angle</summary>
        protected double m_MountingAngle;

        /// <summary>
        /// Creates the autofocus on its device.
        /// </summary>
        protected MTBCtrlAutoFocus(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Raised when the periodic focusing is switched on or off.
        /// </summary>
        public event MTBAutoFocusPeriodicallyOnOffChangedHandler MTBPeriodicallyOnOffChangedEvent;

        /// <summary>
        /// Raised when an autofocus cycle is finished.
        /// </summary>
        public event MTBAutoFocusCycleFinishedHandler MTBAutoFocusCycleFinishedEvent;

        /// <summary>
        /// Raised when the focusing period changes.
        /// </summary>
        public event MTBAutoFocusPeriodChangedHandler MTBPeriodChangedEvent;

        /// <summary>
        /// Raised when the additional focus position changes.
        /// </summary>
        public event MTBPositionChangedHandler MTBAdditionalFocusPositionChangedEvent;

        /// <summary>
        /// Raised when the focus position offset changes.
        /// </summary>
        public event MTBPositionChangedHandler MTBFocusPositionOffsetChangedEvent;

        /// <summary>
        /// Raised when the specimen type changes.
        /// </summary>
        public event MTBAutoFocusSpecimenTypeChangedHandler MTBSpecimenTypeChangedEvent;

        /// <summary>
        /// Raised when the operation mode changes.
        /// </summary>
        public event MTBAutoFocusOperationModeChangedHandler MTBOperationModeChangedEvent;

        /// <summary>
        /// Raised when the mounting angle changes.
        /// </summary>
        public event MTBAutoFocusMountingAngleChangedHandler MTBMountingAngleChangedEvent;

        /// <summary>
        /// Looks up the focus of the microscope.
        /// </summary>
        public override bool FinishInitialization()
        {
            if (!base.FinishInitialization())
                return false;

            m_Focus = m_Device.GetRootCtrl().GetComponentFullConfig(FocusID) as IMTBFocus;
            return true;
        }

        #region Public API
        /// <summary>
        /// Switches the periodic focusing on or off.
        /// </summary>
        /// <param name="onOff">On to focus periodically.</param>
        /// <param name="period">The focusing period in ms.</param>
        /// <returns>false if the command could not be sent</returns>
        public bool FocusPeriodically(MTBOnOff onOff, uint period)
        {
            CheckWritable();
            return FocusPeriodicallyCmd(onOff, period);
        }

        /// <summary>
        /// Switches the periodic focusing on or off for a client.
        /// </summary>
        /// <param name="clientID">The client that calls.</param>
        /// <param name="onOff">On to focus periodically.</param>
        /// <param name="period">The focusing period in ms.</param>
        /// <returns>false if the command could not be sent</returns>
        public bool FocusPeriodically(string clientID, MTBOnOff onOff, uint period)
        {
            CheckWritable(clientID);
            return FocusPeriodicallyCmd(onOff, period);
        }

        /// <summary>
        /// Tells whether the autofocus focuses periodically.
        /// </summary>
        /// <param name="reason">The reason of the last change.</param>
        public MTBOnOff GetFocusPeriodically(out MTBAutoFocusResultType reason)
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                MTBAutoFocusResultType readReason;
                MTBOnOff onOff = ReadFocusPeriodically(out readReason);

                OnMTBPeriodicallyOnOffChanged(onOff, readReason);
                m_Reason = readReason;
                m_OnOff = onOff;
            }

            reason = m_Reason;
            return m_OnOff;
        }

        /// <summary>
        /// Sets the focusing period.
        /// </summary>
        /// <param name="period">The period in ms.</param>
        /// <returns>false if the command could not be sent</returns>
        public bool SetPeriod(uint period)
        {
            CheckWritable();
            return SetPeriodCmd(period);
        }

        /// <summary>
        /// Sets the focusing period for a client.
        /// </summary>
        /// <param name="clientID">The client that calls.</param>
        /// <param name="period">The period in ms.</param>
        /// <returns>false if the command could not be sent</returns>
        public bool SetPeriod(string clientID, uint period)
        {
            CheckWritable(clientID);
            return SetPeriodCmd(period);
        }

        /// <summary>
        /// Focusing period in ms.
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
        /// Focuses once.
        /// </summary>
        /// <param name="mode">Synchronous: returns when the focusing is finished.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the command could not be sent or the focusing failed</returns>
        public bool FocusNow(MTBCmdSetModes mode, int timeout)
        {
            CheckWritable();
            return FocusNowCmd(mode, timeout);
        }

        /// <summary>
        /// Focuses once for a client.
        /// </summary>
        /// <param name="clientID">The client that calls.</param>
        /// <param name="mode">Synchronous: returns when the focusing is finished.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the command could not be sent or the focusing failed</returns>
        public bool FocusNow(string clientID, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable(clientID);
            return FocusNowCmd(mode, timeout);
        }

        /// <summary>
        /// Stops the autofocus.
        /// </summary>
        /// <param name="mode">Synchronous: returns when the autofocus is stopped.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the command could not be sent or failed</returns>
        public bool Stop(MTBCmdSetModes mode, int timeout)
        {
            CheckWritable();
            return StopCmd(mode, timeout);
        }

        /// <summary>
        /// Stops the autofocus for a client.
        /// </summary>
        /// <param name="clientID">The client that calls.</param>
        /// <param name="mode">Synchronous: returns when the autofocus is stopped.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the command could not be sent or failed</returns>
        public bool Stop(string clientID, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable(clientID);
            return StopCmd(mode, timeout);
        }

        /// <summary>
        /// Sets the focus position offset.
        /// </summary>
        /// <param name="offset">The offset.</param>
        /// <param name="mode">Synchronous: returns when the offset is set.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the command could not be sent or failed</returns>
        public bool SetFocusPositionOffset(int offset, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable();
            return SetFocusPositionOffsetCmd(offset, mode, timeout);
        }

        /// <summary>
        /// Sets the focus position offset for a client.
        /// </summary>
        /// <param name="clientID">The client that calls.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="mode">Synchronous: returns when the offset is set.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the command could not be sent or failed</returns>
        public bool SetFocusPositionOffset(string clientID, int offset, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable(clientID);
            return SetFocusPositionOffsetCmd(offset, mode, timeout);
        }

        /// <summary>
        /// Sets the focus position offset from the current focus position.
        /// </summary>
        /// <param name="mode">Synchronous: returns when the offset is set.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the command could not be sent or failed</returns>
        public bool SetFocusPositionOffsetForCurrentPosition(MTBCmdSetModes mode, int timeout)
        {
            CheckWritable();
            return SetFocusPositionOffsetForCurrentPositionCmd(mode, timeout);
        }

        /// <summary>
        /// Sets the focus position offset from the current focus position for a client.
        /// </summary>
        /// <param name="clientID">The client that calls.</param>
        /// <param name="mode">Synchronous: returns when the offset is set.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the command could not be sent or failed</returns>
        public bool SetFocusPositionOffsetForCurrentPosition(string clientID, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable(clientID);
            return SetFocusPositionOffsetForCurrentPositionCmd(mode, timeout);
        }

        /// <summary>
        /// Focus position offset.
        /// </summary>
        public int GetFocusPositionOffset()
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                int offset = ReadFocusPositionOffset();

                OnMTBFocusPositionOffsetChanged(offset);
                m_FocusPositionOffset = offset;
            }

            return m_FocusPositionOffset;
        }

        /// <summary>
        /// Signal quality.
        /// </summary>
        public byte GetSignalQuality()
        {
            CheckControllable();

            if (!IsMonitoring)
                m_SignalQuality = ReadSignalQuality();

            return m_SignalQuality;
        }

        /// <summary>
        /// Additional focus position.
        /// </summary>
        public int GetAdditionalFocusPosition()
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                int position = ReadAdditionalFocusPosition();

                OnMTBAdditionalFocusPositionChanged(position);
                m_AdditionalFocusPosition = position;
            }

            return m_AdditionalFocusPosition;
        }

        /// <summary>
        /// Sets the operation mode.
        /// </summary>
        /// <returns>false if the command could not be sent</returns>
        public bool SetOperationMode(MTBAutoFocusOperationMode operationMode)
        {
            CheckWritable();
            return SetOperationModeCmd(operationMode);
        }

        /// <summary>
        /// Operation mode.
        /// </summary>
        public MTBAutoFocusOperationMode GetOperationMode()
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                MTBAutoFocusOperationMode operationMode = ReadOperationMode();

                OnMTBOperationModeChanged(operationMode);
                m_OperationMode = operationMode;
            }

            return m_OperationMode;
        }

        /// <summary>
        /// Sets the specimen type.
        /// </summary>
        /// <returns>false if the command could not be sent</returns>
        public bool SetSpecimenType(MTBAutoFocusSpecimenType specimenType)
        {
            CheckWritable();
            return SetSpecimenTypeCmd(specimenType);
        }

        /// <summary>
        /// Specimen type.
        /// </summary>
        public MTBAutoFocusSpecimenType GetSpecimenType()
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                MTBAutoFocusSpecimenType specimenType = ReadSpecimenType();

                OnMTBSpecimenTypeChanged(specimenType);
                m_SpecimenType = specimenType;
            }

            return m_SpecimenType;
        }

        /// <summary>
        /// Sets the mounting angle.
        /// </summary>
        /// <returns>false if the node can't store it</returns>
        public bool SetMountingAngle(double mountingAngle)
        {
            CheckWritable();
            return SetMountingAngleCmd(mountingAngle);
        }

        /// <summary>
        /// Mounting angle.
        /// </summary>
        public double GetMountingAngle()
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                double mountingAngle = ReadMountingAngle();

                OnMTBMountingAngleChangedEvent(mountingAngle);
                m_MountingAngle = mountingAngle;
            }

            return m_MountingAngle;
        }
        #endregion Public API

        #region Hardware
        /// <summary>
        /// Reads whether the autofocus focuses periodically.
        /// </summary>
        protected abstract MTBOnOff ReadFocusPeriodically(out MTBAutoFocusResultType reason);

        /// <summary>
        /// Switches the periodic focusing on or off.
        /// </summary>
        protected abstract bool FocusPeriodicallyCmd(MTBOnOff onOff, uint period);

        /// <summary>
        /// Reads the focusing period.
        /// </summary>
        protected abstract uint ReadPeriod();

        /// <summary>
        /// Sets the focusing period.
        /// </summary>
        protected abstract bool SetPeriodCmd(uint period);

        /// <summary>
        /// Focuses once.
        /// </summary>
        protected abstract bool FocusNowCmd(MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Stops the autofocus.
        /// </summary>
        protected abstract bool StopCmd(MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Sets the focus position offset.
        /// </summary>
        protected abstract bool SetFocusPositionOffsetCmd(int offset, MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Sets the focus position offset from the current focus position.
        /// </summary>
        protected abstract bool SetFocusPositionOffsetForCurrentPositionCmd(MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Reads the focus position offset.
        /// </summary>
        protected abstract int ReadFocusPositionOffset();

        /// <summary>
        /// Reads the signal quality.
        /// </summary>
        protected abstract byte ReadSignalQuality();

        /// <summary>
        /// Reads the additional focus position.
        /// </summary>
        protected abstract int ReadAdditionalFocusPosition();

        /// <summary>
        /// Reads the operation mode.
        /// </summary>
        protected abstract MTBAutoFocusOperationMode ReadOperationMode();

        /// <summary>
        /// Sets the operation mode.
        /// </summary>
        protected abstract bool SetOperationModeCmd(MTBAutoFocusOperationMode operationMode);

        /// <summary>
        /// Reads the specimen type.
        /// </summary>
        protected abstract MTBAutoFocusSpecimenType ReadSpecimenType();

        /// <summary>
        /// Sets the specimen type.
        /// </summary>
        protected abstract bool SetSpecimenTypeCmd(MTBAutoFocusSpecimenType specimenType);

        /// <summary>
        /// Reads the mounting angle.
        /// </summary>
        protected abstract double ReadMountingAngle();

        /// <summary>
        /// Sets the mounting angle.
        /// </summary>
        protected abstract bool SetMountingAngleCmd(double mountingAngle);
        #endregion Hardware

        #region Events
        /// <summary>
        /// Reports a change of the periodic focusing.
        /// </summary>
        protected void OnMTBPeriodicallyOnOffChanged(MTBOnOff onOff, MTBAutoFocusResultType reason)
        {
            MTBAutoFocusPeriodicallyOnOffChangedHandler handler = MTBPeriodicallyOnOffChangedEvent;

            if (handler != null && (onOff != m_OnOff || reason != m_Reason))
                AsyncHelper.FireAndForget(m_UniqueName, handler, onOff, reason);
        }

        /// <summary>
        /// Reports a finished autofocus cycle.
        /// </summary>
        protected void OnMTBAutoFocusCycleFinished(MTBAutoFocusResultType result, byte signalQuality, int focusPosition, int additionalFocusPosition, MTBExceptionCode errorCode)
        {
            MTBAutoFocusCycleFinishedHandler handler = MTBAutoFocusCycleFinishedEvent;

            if (handler != null)
                AsyncHelper.FireAndForget(m_UniqueName, handler, result, signalQuality, focusPosition, additionalFocusPosition, errorCode);
        }

        /// <summary>
        /// Reports a change of the focusing period.
        /// </summary>
        protected void OnMTBPeriodChanged(uint period)
        {
            MTBAutoFocusPeriodChangedHandler handler = MTBPeriodChangedEvent;

            if (handler != null && period != m_Period)
                AsyncHelper.FireAndForget(m_UniqueName, handler, period);
        }

        /// <summary>
        /// Reports a change of the additional focus position.
        /// </summary>
        protected void OnMTBAdditionalFocusPositionChanged(int position)
        {
            MTBPositionChangedHandler handler = MTBAdditionalFocusPositionChangedEvent;

            if (handler != null && position != m_AdditionalFocusPosition)
                AsyncHelper.FireAndForget(m_UniqueName, handler, position);
        }

        /// <summary>
        /// Reports a change of the focus position offset.
        /// </summary>
        protected void OnMTBFocusPositionOffsetChanged(int offset)
        {
            MTBPositionChangedHandler handler = MTBFocusPositionOffsetChangedEvent;

            if (handler != null && offset != m_FocusPositionOffset)
                AsyncHelper.FireAndForget(m_UniqueName, handler, offset);
        }

        /// <summary>
        /// Reports a change of the specimen type.
        /// </summary>
        protected void OnMTBSpecimenTypeChanged(MTBAutoFocusSpecimenType specimenType)
        {
            MTBAutoFocusSpecimenTypeChangedHandler handler = MTBSpecimenTypeChangedEvent;

            if (handler != null && specimenType != m_SpecimenType)
                AsyncHelper.FireAndForget(m_UniqueName, handler, specimenType);
        }

        /// <summary>
        /// Reports a change of the operation mode.
        /// </summary>
        protected void OnMTBOperationModeChanged(MTBAutoFocusOperationMode operationMode)
        {
            MTBAutoFocusOperationModeChangedHandler handler = MTBOperationModeChangedEvent;

            if (handler != null && operationMode != m_OperationMode)
                AsyncHelper.FireAndForget(m_UniqueName, handler, operationMode);
        }

        /// <summary>
        /// Reports a change of the mounting angle.
        /// </summary>
        protected void OnMTBMountingAngleChangedEvent(double mountingAngle)
        {
            MTBAutoFocusMountingAngleChangedHandler handler = MTBMountingAngleChangedEvent;

            if (handler != null && mountingAngle != m_MountingAngle)
                AsyncHelper.FireAndForget(m_UniqueName, handler, mountingAngle);
        }
        #endregion Events
    }
}
