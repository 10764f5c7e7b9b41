using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the triggers of a component: keeps the trigger mode, raises its event and checks the clients' calls.
    /// </summary>
    public abstract class MTBTrigger
    {
        /// <summary>Trigger mode</summary>
        protected MTBTriggerMode m_TriggerMode;

        /// <summary>
        /// The owner supplies the access checks, the monitoring state and the name passed with the
        /// event.
        /// </summary>
        private readonly MTBCtrlComponent m_Owner;

        /// <summary>
        /// Creates the trigger of a component.
        /// </summary>
        protected MTBTrigger(MTBCtrlComponent owner)
        {
            m_Owner = owner;
        }

        /// <summary>
        /// Raised when the trigger mode changes.
        /// </summary>
        public event MTBTriggerModeChangedHandler MTBTriggerModeChangedEvent;

        #region Public API
        /// <summary>
        /// Sets the trigger mode.
        /// </summary>
        /// <param name="triggerMode">The trigger mode.</param>
        /// <param name="cmdSetMode">Synchronous: returns when the mode is set.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the command could not be sent or the node did not confirm a change waited for</returns>
        public bool SetTriggerMode(MTBTriggerMode triggerMode, MTBCmdSetModes cmdSetMode, int timeout)
        {
            // Commands that change the node go through CheckWritable, while reads only go through
            // CheckControllable. Keep this split when adding a member.
            m_Owner.CheckWritable();
            return SetTriggerModeCmd(triggerMode, cmdSetMode, timeout);
        }

        /// <summary>
        /// Trigger mode.
        /// </summary>
        public MTBTriggerMode GetTriggerMode()
        {
            m_Owner.CheckControllable();

            // While the owner monitors, the cached mode is returned and no read is sent to the
            // node. Otherwise each call reads the mode and updates the cache.
            if (!m_Owner.IsMonitoring)
            {
                MTBTriggerMode triggerMode = ReadTriggerMode();

                // OnTriggerModeChanged compares against m_TriggerMode, so it must run before the
                // field takes the new mode; in the other order the event would never be raised.
                OnTriggerModeChanged(triggerMode);
                m_TriggerMode = triggerMode;
            }

            // With monitoring on, this is whatever was last stored in m_TriggerMode. Nothing in
            // this class reads the node in that case.
            return m_TriggerMode;
        }

        /// <summary>
        /// Largest number of entries the position list can hold.
        /// </summary>
        public int GetMaxTriggerPositionListLength()
        {
            m_Owner.CheckControllable();
            return ReadMaxTriggerPositionListLength();
        }

        /// <summary>
        /// Number of entries in the position list.
        /// </summary>
        public int GetTriggerPositionListLength()
        {
            m_Owner.CheckControllable();
            return ReadTriggerPositionListLength();
        }

        /// <summary>
        /// Clears the position list.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool ClearTriggerPositionList()
        {
            m_Owner.CheckWritable();
            return ClearTriggerPositionListCmd();
        }

        /// <summary>
        /// Pointer to the next entry of the position list.
        /// </summary>
        public int GetTriggerPositionListPointer()
        {
            m_Owner.CheckControllable();
            return ReadTriggerPositionListPointer();
        }

        /// <summary>
        /// Sets the pointer to the next entry of the position list.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool SetTriggerPositionListPointer(int pointer)
        {
            m_Owner.CheckWritable();
            return SetTriggerPositionListPointerCmd(pointer);
        }

        /// <summary>
        /// Number of the next step of the step definition.
        /// </summary>
        public int GetTriggerStepNumber()
        {
            m_Owner.CheckControllable();
            return ReadTriggerStepNumber();
        }

        /// <summary>
        /// Sets the number of the next step of the step definition.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool SetTriggerStepNumber(int stepNumber)
        {
            m_Owner.CheckWritable();
            return SetTriggerStepNumberCmd(stepNumber);
        }
        #endregion Public API

        #region Hardware
        /// <summary>
        /// Reads the trigger mode.
        /// </summary>
        protected abstract MTBTriggerMode ReadTriggerMode();

        /// <summary>
        /// Sends the trigger mode.
        /// </summary>
        protected abstract bool SetTriggerModeCmd(MTBTriggerMode triggerMode, MTBCmdSetModes cmdSetMode, int timeout);

        /// <summary>
        /// Reads the largest number of entries of the position list.
        /// </summary>
        protected abstract int ReadMaxTriggerPositionListLength();

        /// <summary>
        /// Reads the number of entries of the position list.
        /// </summary>
        protected abstract int ReadTriggerPositionListLength();

        /// <summary>
        /// Clears the position list.
        /// </summary>
        protected abstract bool ClearTriggerPositionListCmd();

        /// <summary>
        /// Reads the pointer to the next entry of the position list.
        /// </summary>
        protected abstract int ReadTriggerPositionListPointer();

        /// <summary>
        /// Sends the pointer to the next entry of the position list.
        /// </summary>
        protected abstract bool SetTriggerPositionListPointerCmd(int pointer);

        /// <summary>
        /// Reads the number of the next step.
        /// </summary>
        protected abstract int ReadTriggerStepNumber();

        /// <summary>
        /// Sends the number of the next step.
        /// </summary>
        protected abstract bool SetTriggerStepNumberCmd(int stepNumber);
        #endregion Hardware

        #region Events
        /// <summary>
        /// Reports a change of the trigger mode.
        /// </summary>
        protected void OnTriggerModeChanged(MTBTriggerMode triggerMode)
        {
            // The handler is copied first so an unsubscribe on another thread between the null
            // check and the call cannot leave a null delegate.
            MTBTriggerModeChangedHandler handler = MTBTriggerModeChangedEvent;

            // The event is raised only when there are subscribers and the mode differs from the
            // cached one, so repeating the same mode raises nothing.
            if (handler != null && triggerMode != m_TriggerMode)
                AsyncHelper.FireAndForget(m_Owner.UniqueName, handler, triggerMode);
        }
        #endregion Events
    }
}
