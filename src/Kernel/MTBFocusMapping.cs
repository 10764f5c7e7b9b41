using System.Collections;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the focus map of a focus axis: focus positions over positions of the x or y axis.
    /// </summary>
    public abstract class MTBFocusMapping
    {
        /// <summary>Focus axis the map belongs to</summary>
        protected MTBCtrlAxis m_OwnerFocus;
        /// <summary>X axis</summary>
        protected MTBCtrlAxis m_XAxis;
        /// <summary>Y axis</summary>
        protected MTBCtrlAxis m_YAxis;
        /// <summary>Mapping mode</summary>
        protected MTBFocusMappingMode m_MappingMode;
        /// <summary>The mapping is on</summary>
        protected MTBOnOff m_OnOff;

        /// <summary>
        /// Creates the focus map of a focus axis; it becomes the axis's <see cref="MTBCtrlAxis.FocusMapping"/>.
        /// </summary>
        protected MTBFocusMapping(MTBCtrlAxis focus, MTBCtrlAxis xAxis, MTBCtrlAxis yAxis)
        {
            m_OwnerFocus = focus;
            m_XAxis = xAxis;
            m_YAxis = yAxis;
            focus.FocusMapping = this;
        }

        /// <summary>
        /// Raised when the mapping mode changes.
        /// </summary>
        public event MTBFocusMappingModeChangedHandler MTBMappingModeChangedEvent;

        /// <summary>
        /// Raised when the mapping is switched on or off.
        /// </summary>
        public event MTBFocusMappingOnOffChangedHandler MTBMappingOnOffChangedEvent;

        #region Public API
        /// <summary>
        /// Sets the mapping mode.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool SetMappingMode(MTBFocusMappingMode mappingMode)
        {
            m_OwnerFocus.CheckWritable();

            if (!SetMappingModeCmd(mappingMode))
                return false;

            OnMappingModeChanged(mappingMode);
            m_MappingMode = mappingMode;
            return true;
        }

        /// <summary>
        /// Mapping mode.
        /// </summary>
        public MTBFocusMappingMode GetMappingMode()
        {
            m_OwnerFocus.CheckControllable();

            if (!m_OwnerFocus.IsMonitoring)
            {
                MTBFocusMappingMode mappingMode = ReadMappingMode();

                OnMappingModeChanged(mappingMode);
                m_MappingMode = mappingMode;
            }

            return m_MappingMode;
        }

        /// <summary>
        /// Switches the mapping on or off.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool SetMappingOnOff(MTBOnOff onOff)
        {
            m_OwnerFocus.CheckWritable();
            return SetMappingOnOffCmd(onOff);
        }

        /// <summary>
        /// Tells whether the mapping is on.
        /// </summary>
        public MTBOnOff GetMappingOnOff()
        {
            m_OwnerFocus.CheckControllable();

            if (!m_OwnerFocus.IsMonitoring)
            {
                MTBOnOff onOff = ReadMappingOnOff();

                OnMappingOnOffChanged(onOff);
                m_OnOff = onOff;
            }

            return m_OnOff;
        }

        /// <summary>
        /// Largest number of entries the position list can hold.
        /// </summary>
        public int GetMaxMappingPositionListLength()
        {
            m_OwnerFocus.CheckControllable();
            return ReadMaxMappingPositionListLength();
        }

        /// <summary>
        /// Number of entries in the position list.
        /// </summary>
        public int GetMappingPositionListLength()
        {
            m_OwnerFocus.CheckControllable();
            return ReadMappingPositionListLength();
        }

        /// <summary>
        /// Position list: int[] { x or y position, focus position } entries.
        /// </summary>
        public ArrayList GetMappingPositionList()
        {
            m_OwnerFocus.CheckControllable();
            return ReadMappingPositionList();
        }

        /// <summary>
        /// Sets the position list of int[] { x or y position, focus position } entries.
        /// </summary>
        /// <returns>false if an entry could not be set</returns>
        public bool SetMappingPositionList(ArrayList list)
        {
            m_OwnerFocus.CheckWritable();
            return SetMappingPositionListCmd(list);
        }

        /// <summary>
        /// Entry of the position list: { x or y position, focus position }.
        /// </summary>
        public int[] GetMappingPositionListEntry(int index)
        {
            m_OwnerFocus.CheckControllable();
            return ReadMappingPositionListEntry(index);
        }

        /// <summary>
        /// Sets an entry of the position list: { x or y position, focus position }.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool SetMappingPositionListEntry(int index, int[] entry)
        {
            m_OwnerFocus.CheckWritable();
            return SetMappingPositionListEntryCmd(index, entry);
        }

        /// <summary>
        /// Clears the position list.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool ClearMappingPositionList()
        {
            m_OwnerFocus.CheckWritable();
            return ClearMappingPositionListCmd();
        }

        /// <summary>
        /// Activates the focus map of the position list.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool ActivateFocusMap()
        {
            m_OwnerFocus.CheckWritable();
            return ActivateFocusMapCmd();
        }
        #endregion Public API

        #region Hardware
        /// <summary>
        /// Reads whether the mapping is on.
        /// </summary>
        protected abstract MTBOnOff ReadMappingOnOff();

        /// <summary>
        /// Switches the mapping on or off.
        /// </summary>
        protected abstract bool SetMappingOnOffCmd(MTBOnOff onOff);

        /// <summary>
        /// Reads the mapping mode.
        /// </summary>
        protected abstract MTBFocusMappingMode ReadMappingMode();

        /// <summary>
        /// Sends the mapping mode.
        /// </summary>
        protected abstract bool SetMappingModeCmd(MTBFocusMappingMode mappingMode);

        /// <summary>
        /// Reads the largest number of entries of the position list.
        /// </summary>
        protected abstract int ReadMaxMappingPositionListLength();

        /// <summary>
        /// Reads the number of entries of the position list.
        /// </summary>
        protected abstract int ReadMappingPositionListLength();

        /// <summary>
        /// Reads the position list.
        /// </summary>
        protected abstract ArrayList ReadMappingPositionList();

        /// <summary>
        /// Sends the position list.
        /// </summary>
        protected abstract bool SetMappingPositionListCmd(ArrayList list);

        /// <summary>
        /// Reads an entry of the position list.
        /// </summary>
        protected abstract int[] ReadMappingPositionListEntry(int index);

        /// <summary>
        /// Sends an entry of the position list.
        /// </summary>
        protected abstract bool SetMappingPositionListEntryCmd(int index, int[] entry);

        /// <summary>
        /// Clears the position list.
        /// </summary>
        protected abstract bool ClearMappingPositionListCmd();

        /// <summary>
        /// Activates the focus map.
        /// </summary>
        protected abstract bool ActivateFocusMapCmd();
        #endregion Hardware

        #region Events
        /// <summary>
        /// Reports a change of the mapping mode.
        /// </summary>
        protected void OnMappingModeChanged(MTBFocusMappingMode mappingMode)
        {
            MTBFocusMappingModeChangedHandler handler = MTBMappingModeChangedEvent;

            if (handler != null && mappingMode != m_MappingMode)
                AsyncHelper.FireAndForget(m_OwnerFocus.UniqueName, handler, mappingMode);
        }

        /// <summary>
        /// Reports the mapping switched on or off.
        /// </summary>
        protected void OnMappingOnOffChanged(MTBOnOff onOff)
        {
            MTBFocusMappingOnOffChangedHandler handler = MTBMappingOnOffChangedEvent;

            if (handler != null && onOff != m_OnOff)
                AsyncHelper.FireAndForget(m_OwnerFocus.UniqueName, handler, onOff);
        }
        #endregion Events
    }
}
