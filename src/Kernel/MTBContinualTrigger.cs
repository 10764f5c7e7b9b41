using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the triggers of a positioned component (axis, servo, lamp).
    /// </summary>
    public abstract class MTBContinualTrigger : MTBTrigger
    {
        /// <summary>Component the trigger belongs to</summary>
        protected MTBCtrlContinual m_OwnerContinual;
        /// <summary>Position that ends the position list</summary>
        protected int m_UndefinedListValue = int.MinValue;

        /// <summary>
        /// Creates the trigger of a positioned component; it becomes the component's <see cref="MTBCtrlContinual.Trigger"/>.
        /// </summary>
        protected MTBContinualTrigger(MTBCtrlContinual continual)
            : base(continual)
        {
            m_OwnerContinual = continual;
            continual.Trigger = this;
        }

        #region Public API
        /// <summary>
        /// Position list of a trigger mode.
        /// </summary>
        public int[] GetTriggerPositionList(MTBTriggerMode mode)
        {
            m_OwnerContinual.CheckControllable();
            return ReadTriggerPositionList(mode);
        }

        /// <summary>
        /// Sets the position list of a trigger mode.
        /// </summary>
        /// <returns>false if an entry could not be set</returns>
        public bool SetTriggerPositionList(MTBTriggerMode mode, int[] list)
        {
            m_OwnerContinual.CheckWritable();
            return SetTriggerPositionListCmd(mode, list);
        }

        /// <summary>
        /// Entry of the position list of a trigger mode.
        /// </summary>
        public int GetTriggerPositionListEntry(MTBTriggerMode mode, int index)
        {
            m_OwnerContinual.CheckControllable();
            return ReadTriggerPositionListEntry(mode, index);
        }

        /// <summary>
        /// Sets an entry of the position list of a trigger mode.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool SetTriggerPositionListEntry(MTBTriggerMode mode, int index, int entry)
        {
            m_OwnerContinual.CheckWritable();
            return SetTriggerPositionListEntryCmd(mode, index, entry);
        }

        /// <summary>
        /// Step definition: start position, step size and number of steps.
        /// </summary>
        /// <returns>false if it could not be read</returns>
        public bool GetTriggerStepDefinition(out int startPosition, out int stepSize, out int numOfSteps)
        {
            m_OwnerContinual.CheckControllable();
            return ReadTriggerStepDefinition(out startPosition, out stepSize, out numOfSteps);
        }

        /// <summary>
        /// Sets the step definition.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool SetTriggerStepDefinition(int startPosition, int stepSize, int numOfSteps)
        {
            m_OwnerContinual.CheckWritable();
            return SetTriggerStepDefinitionCmd(startPosition, stepSize, numOfSteps);
        }

        /// <summary>
        /// Lowest and highest index the position list pointer takes.
        /// </summary>
        /// <returns>false if they could not be read or the trigger has none</returns>
        public bool GetTriggerPositionListPointerLimits(out int lowerLimitIndex, out int upperLimitIndex)
        {
            m_OwnerContinual.CheckControllable();
            return ReadTriggerPositionListPointerLimits(out lowerLimitIndex, out upperLimitIndex);
        }

        /// <summary>
        /// Sets the lowest and highest index the position list pointer takes.
        /// </summary>
        /// <returns>false if the command failed or the trigger has none</returns>
        public bool SetTriggerPositionListPointerLimits(int lowerLimitIndex, int upperLimitIndex)
        {
            m_OwnerContinual.CheckWritable();
            return SetTriggerPositionListPointerLimitsCmd(lowerLimitIndex, upperLimitIndex);
        }

        /// <summary>
        /// Lowest and highest step number.
        /// </summary>
        /// <returns>false if they could not be read or the trigger has none</returns>
        public bool GetTriggerStepNumberLimits(out int lowerLimitStep, out int upperLimitStep)
        {
            m_OwnerContinual.CheckControllable();
            return ReadTriggerStepNumberLimits(out lowerLimitStep, out upperLimitStep);
        }

        /// <summary>
        /// Sets the lowest and highest step number.
        /// </summary>
        /// <returns>false if the command failed or the trigger has none</returns>
        public bool SetTriggerStepNumberLimits(int lowerLimitStep, int upperLimitStep)
        {
            m_OwnerContinual.CheckWritable();
            return SetTriggerStepNumberLimitsCmd(lowerLimitStep, upperLimitStep);
        }

        /// <summary>
        /// Positions outside of which the trigger is off.
        /// </summary>
        /// <returns>false if they could not be read or the trigger has none</returns>
        public bool GetTriggerOutWindowLimits(out int lowerLimit, out int upperLimit)
        {
            m_OwnerContinual.CheckControllable();
            return ReadTriggerOutWindowLimits(out lowerLimit, out upperLimit);
        }

        /// <summary>
        /// Sets the positions outside of which the trigger is off.
        /// </summary>
        /// <returns>false if the command failed or the trigger has none</returns>
        public bool SetTriggerOutWindowLimits(int lowerLimit, int upperLimit)
        {
            m_OwnerContinual.CheckWritable();
            return SetTriggerOutWindowLimitsCmd(lowerLimit, upperLimit);
        }
        #endregion Public API

        #region Hardware
        /// <summary>
        /// Reads the position list of a trigger mode.
        /// </summary>
        protected abstract int[] ReadTriggerPositionList(MTBTriggerMode mode);

        /// <summary>
        /// Sends the position list of a trigger mode.
        /// </summary>
        protected abstract bool SetTriggerPositionListCmd(MTBTriggerMode mode, int[] list);

        /// <summary>
        /// Reads an entry of the position list of a trigger mode.
        /// </summary>
        protected abstract int ReadTriggerPositionListEntry(MTBTriggerMode mode, int index);

        /// <summary>
        /// Sends an entry of the position list of a trigger mode.
        /// </summary>
        protected abstract bool SetTriggerPositionListEntryCmd(MTBTriggerMode mode, int index, int entry);

        /// <summary>
        /// Reads the step definition.
        /// </summary>
        protected abstract bool ReadTriggerStepDefinition(out int startPosition, out int stepSize, out int numOfSteps);

        /// <summary>
        /// Sends the step definition.
        /// </summary>
        protected abstract bool SetTriggerStepDefinitionCmd(int startPosition, int stepSize, int numOfSteps);

        /// <summary>
        /// Reads the limits of the position list pointer; a trigger without them returns false.
        /// </summary>
        protected virtual bool ReadTriggerPositionListPointerLimits(out int lowerLimitIndex, out int upperLimitIndex)
        {
            lowerLimitIndex = 0;
            upperLimitIndex = 0;
            return false;
        }

        /// <summary>
        /// Sends the limits of the position list pointer; a trigger without them returns false.
        /// </summary>
        protected virtual bool SetTriggerPositionListPointerLimitsCmd(int lowerLimitIndex, int upperLimitIndex)
        {
            return false;
        }

        /// <summary>
        /// Reads the limits of the step number; a trigger without them returns false.
        /// </summary>
        protected virtual bool ReadTriggerStepNumberLimits(out int lowerLimitStep, out int upperLimitStep)
        {
            lowerLimitStep = 0;
            upperLimitStep = 0;
            return false;
        }

        /// <summary>
        /// Sends the limits of the step number; a trigger without them returns false.
        /// </summary>
        protected virtual bool SetTriggerStepNumberLimitsCmd(int lowerLimitStep, int upperLimitStep)
        {
            return false;
        }

        /// <summary>
        /// Reads the out-window limits; a trigger without them returns false.
        /// </summary>
        protected virtual bool ReadTriggerOutWindowLimits(out int lowerLimit, out int upperLimit)
        {
            lowerLimit = 0;
            upperLimit = 0;
            return false;
        }

        /// <summary>
        /// Sends the out-window limits; a trigger without them returns false.
        /// </summary>
        protected virtual bool SetTriggerOutWindowLimitsCmd(int lowerLimit, int upperLimit)
        {
            return false;
        }
        #endregion Hardware
    }
}
