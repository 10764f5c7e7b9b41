using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the triggers of a changer: its positions are short.
    /// </summary>
    public abstract class MTBChangerTrigger : MTBTrigger
    {
        /// <summary>Changer the trigger belongs to</summary>
        protected MTBCtrlChanger m_OwnerChanger;

        /// <summary>
        /// Creates the trigger of a changer; it becomes the changer's <see cref="MTBCtrlChanger.Trigger"/>.
        /// </summary>
        protected MTBChangerTrigger(MTBCtrlChanger changer)
            : base(changer)
        {
            m_OwnerChanger = changer;
            changer.Trigger = this;
        }

        #region Public API
        /// <summary>
        /// Position list of a trigger mode.
        /// </summary>
        public short[] GetTriggerPositionList(MTBTriggerMode mode)
        {
            m_OwnerChanger.CheckControllable();
            return ReadTriggerPositionList(mode);
        }

        /// <summary>
        /// Sets the position list.
        /// </summary>
        /// <returns>false if an entry could not be set</returns>
        public bool SetTriggerPositionList(short[] list)
        {
            m_OwnerChanger.CheckWritable();
            return SetTriggerPositionListCmd(list);
        }

        /// <summary>
        /// Entry of the position list.
        /// </summary>
        public short GetTriggerPositionListEntry(int index)
        {
            m_OwnerChanger.CheckControllable();
            return ReadTriggerPositionListEntry(index);
        }

        /// <summary>
        /// Sets an entry of the position list.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool SetTriggerPositionListEntry(int index, short entry)
        {
            m_OwnerChanger.CheckWritable();
            return SetTriggerPositionListEntryCmd(index, entry);
        }

        /// <summary>
        /// Step definition: start position, step size and number of steps.
        /// </summary>
        /// <returns>false if it could not be read</returns>
        public bool GetTriggerStepDefinition(out short startPosition, out short stepSize, out int numOfSteps)
        {
            m_OwnerChanger.CheckControllable();
            return ReadTriggerStepDefinition(out startPosition, out stepSize, out numOfSteps);
        }

        /// <summary>
        /// Sets the step definition.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool SetTriggerStepDefinition(short startPosition, short stepSize, int numOfSteps)
        {
            m_OwnerChanger.CheckWritable();
            return SetTriggerStepDefinitionCmd(startPosition, stepSize, numOfSteps);
        }
        #endregion Public API

        #region Hardware
        /// <summary>
        /// Reads the position list of a trigger mode.
        /// </summary>
        protected abstract short[] ReadTriggerPositionList(MTBTriggerMode mode);

        /// <summary>
        /// Sends the position list.
        /// </summary>
        protected abstract bool SetTriggerPositionListCmd(short[] list);

        /// <summary>
        /// Reads an entry of the position list.
        /// </summary>
        protected abstract short ReadTriggerPositionListEntry(int index);

        /// <summary>
        /// Sends an entry of the position list.
        /// </summary>
        protected abstract bool SetTriggerPositionListEntryCmd(int index, short entry);

        /// <summary>
        /// Reads the step definition.
        /// </summary>
        protected abstract bool ReadTriggerStepDefinition(out short startPosition, out short stepSize, out int numOfSteps);

        /// <summary>
        /// Sends the step definition.
        /// </summary>
        protected abstract bool SetTriggerStepDefinitionCmd(short startPosition, short stepSize, int numOfSteps);
        #endregion Hardware
    }
}
