using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the fluorescence lamps: an intensity (the position) and two levels, each with its own position.
    /// </summary>
    public abstract class MTBCtrlFluorescenceLamp : MTBCtrlLamp
    {
        /// <summary>Positions of the levels 1 and 2</summary>
        protected int[] m_LevelPositions = new int[2];
        /// <summary>Current level</summary>
        protected int m_ActualLevel;
        /// <summary>The lamp warms up; it does until its status says otherwise</summary>
        protected bool m_IsWarmingUp = true;

        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        protected MTBCtrlFluorescenceLamp(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Raised when the warm-up starts or ends.
        /// </summary>
        public event MTBFluorescenceLampWarmingUpChangedHandler MTBFluorescenceLampWarmingUpChangedEvent;

        /// <summary>
        /// Raised when the level changes.
        /// </summary>
        public event MTBFluorescenceLampLevelChangedHandler MTBFluorescenceLampLevelChangedEvent;

        /// <summary>
        /// Raised when the position of a level changes.
        /// </summary>
        public event MTBFluorescenceLampLevelPositionChangedHandler MTBFluorescenceLampLevelPositionChangedEvent;

        #region Public API
        /// <summary>
        /// Switches the lamp to a level.
        /// </summary>
        /// <param name="level">The level (1 or 2).</param>
        /// <param name="mode">Synchronous: returns when the lamp is settled.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the level could not be set</returns>
        public bool SetLevel(int level, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable();
            return SetLevelCmd(level, mode, timeout);
        }

        /// <summary>
        /// Switches the lamp to a level for a client.
        /// </summary>
        /// <param name="clientID">The client that calls.</param>
        /// <param name="level">The level (1 or 2).</param>
        /// <param name="mode">Synchronous: returns when the lamp is settled.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the level could not be set</returns>
        public bool SetLevel(string clientID, int level, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable(clientID);
            return SetLevelCmd(level, mode, timeout);
        }

        /// <summary>
        /// Current level.
        /// </summary>
        public int GetLevel()
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                int level = ReadLevel();

                OnFluorescenceLampLevelChanged(level);
                m_ActualLevel = level;
            }

            return m_ActualLevel;
        }

        /// <summary>
        /// Sets the position of a level.
        /// </summary>
        /// <param name="position">The position (AD value).</param>
        /// <param name="level">The level (1 or 2).</param>
        /// <param name="mode">Synchronous: returns when the lamp is settled.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the position could not be set</returns>
        public bool SetLevelPosition(int position, int level, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable();
            return SetLevelPositionCmd(position, level, mode, timeout);
        }

        /// <summary>
        /// Sets the position of a level for a client.
        /// </summary>
        /// <param name="clientID">The client that calls.</param>
        /// <param name="position">The position (AD value).</param>
        /// <param name="level">The level (1 or 2).</param>
        /// <param name="mode">Synchronous: returns when the lamp is settled.</param>
        /// <param name="timeout">Time in ms to wait; below 0: <see cref="MTBCtrlComponent.SyncTimeout"/>.</param>
        /// <returns>false if the position could not be set</returns>
        public bool SetLevelPosition(string clientID, int position, int level, MTBCmdSetModes mode, int timeout)
        {
            CheckWritable(clientID);
            return SetLevelPositionCmd(position, level, mode, timeout);
        }

        /// <summary>
        /// Position of a level.
        /// </summary>
        /// <param name="level">The level (1 or 2).</param>
        /// <returns>the position; -1 for another level</returns>
        public int GetLevelPosition(int level)
        {
            CheckControllable();

            if (!IsLevel(level))
                return -1;

            if (!IsMonitoring)
            {
                int position = ReadLevelPosition(level);

                OnFluorescenceLampLevelPositionChanged(position, level);
                m_LevelPositions[level - 1] = position;
            }

            return m_LevelPositions[level - 1];
        }

        /// <summary>
        /// Lifetime hours of the lamp.
        /// </summary>
        /// <returns>the hours; -1 if not available</returns>
        public int GetLampHours()
        {
            CheckControllable();
            return ReadLampHours();
        }

        /// <summary>
        /// The lamp warms up; it refuses every command meanwhile.
        /// </summary>
        public bool GetWarmingUp()
        {
            CheckControllable();

            if (!IsMonitoring)
            {
                bool isWarmingUp = ReadWarmingUp();

                OnFluorescenceLampWarmingUpChanged(isWarmingUp);
                m_IsWarmingUp = isWarmingUp;
            }

            return m_IsWarmingUp;
        }

        private static bool IsLevel(int level)
        {
            return level == 1 || level == 2;
        }
        #endregion Public API

        #region Hardware
        /// <summary>
        /// Switches the lamp to a level.
        /// </summary>
        /// <returns>false for a level other than 1 or 2</returns>
        protected virtual bool SetLevelCmd(int level, MTBCmdSetModes mode, int timeout)
        {
            return IsLevel(level);
        }

        /// <summary>
        /// Reads the current level.
        /// </summary>
        protected virtual int ReadLevel()
        {
            return m_ActualLevel;
        }

        /// <summary>
        /// Sets the position of a level.
        /// </summary>
        /// <returns>false for a level other than 1 or 2</returns>
        protected virtual bool SetLevelPositionCmd(int position, int level, MTBCmdSetModes mode, int timeout)
        {
            return IsLevel(level);
        }

        /// <summary>
        /// Reads the position of a level.
        /// </summary>
        /// <returns>the position; -1 for a level other than 1 or 2</returns>
        protected virtual int ReadLevelPosition(int level)
        {
            return IsLevel(level) ? m_LevelPositions[level - 1] : -1;
        }

        /// <summary>
        /// Reads the lifetime hours of the lamp.
        /// </summary>
        /// <returns>the hours; -1 if not available</returns>
        protected virtual int ReadLampHours()
        {
            return -1;
        }

        /// <summary>
        /// Reads whether the lamp warms up.
        /// </summary>
        protected virtual bool ReadWarmingUp()
        {
            return m_IsWarmingUp;
        }
        #endregion Hardware

        #region Events
        /// <summary>
        /// Reports the start or end of the warm-up.
        /// </summary>
        protected void OnFluorescenceLampWarmingUpChanged(bool isWarmingUp)
        {
            MTBFluorescenceLampWarmingUpChangedHandler handler = MTBFluorescenceLampWarmingUpChangedEvent;

            if (handler != null && isWarmingUp != m_IsWarmingUp)
                AsyncHelper.FireAndForget(m_UniqueName, handler, isWarmingUp);
        }

        /// <summary>
        /// Reports a change of the level.
        /// </summary>
        protected void OnFluorescenceLampLevelChanged(int level)
        {
            MTBFluorescenceLampLevelChangedHandler handler = MTBFluorescenceLampLevelChangedEvent;

            if (handler != null && level != m_ActualLevel)
                AsyncHelper.FireAndForget(m_UniqueName, handler, level);
        }

        /// <summary>
        /// Reports a change of the position of a level.
        /// </summary>
        protected void OnFluorescenceLampLevelPositionChanged(int position, int level)
        {
            MTBFluorescenceLampLevelPositionChangedHandler handler = MTBFluorescenceLampLevelPositionChangedEvent;

            if (handler != null && position != m_LevelPositions[level - 1])
                AsyncHelper.FireAndForget(m_UniqueName, handler, position, level);
        }
        #endregion Events
    }
}
