using System;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the analog control of an axis: the axis moves with an analog control (a joystick, a knob)
    /// while the control is on, at a speed scaled in percent.
    /// </summary>
    public abstract class MTBAxisAnalogControl
    {
        /// <summary>Axis the analog control belongs to</summary>
        protected MTBCtrlAxis m_OwnerAxis;
        /// <summary>The analog control is on</summary>
        protected MTBOnOff m_OnOff;
        /// <summary>Scale in percent</summary>
        protected int m_Scale;
        /// <summary>Highest scale: the scale is a percentage</summary>
        protected int m_MaxScaleRange = 100;

        /// <summary>
        /// Creates the analog control of an axis; the axis reaches it as its <see cref="MTBCtrlAxis.AnalogControl"/>.
        /// </summary>
        /// <param name="axis">Axis the analog control belongs to.</param>
        protected MTBAxisAnalogControl(MTBCtrlAxis axis)
        {
            m_OwnerAxis = axis;
            axis.AnalogControl = this;
        }

        /// <summary>
        /// Raised when the analog control is switched on or off.
        /// </summary>
        public event MTBAxisAnalogControlOnOffChangedHandler MTBAxisAnalogControlOnOffChangedEvent;

        /// <summary>
        /// Raised when the scale of the analog control changes.
        /// </summary>
        public event MTBAxisAnalogControlScaleChangedHandler MTBAxisAnalogControlScaleChangedEvent;

        #region Public API
        /// <summary>
        /// Switches the analog control on or off.
        /// </summary>
        /// <returns>false if the command failed</returns>
        public bool SetAxisAnalogControlOnOff(MTBOnOff onOff)
        {
            m_OwnerAxis.CheckWritable();
            return SetAxisAnalogControlOnOffCmd(onOff);
        }

        /// <summary>
        /// Tells whether the analog control is on.
        /// </summary>
        public MTBOnOff GetAxisAnalogControlOnOff()
        {
            m_OwnerAxis.CheckControllable();

            if (!m_OwnerAxis.IsMonitoring)
            {
                MTBOnOff onOff = ReadAxisAnalogControlOnOff();

                OnAxisAnalogControlOnOffChanged(onOff);
                m_OnOff = onOff;
            }

            return m_OnOff;
        }

        /// <summary>
        /// Sets the scale of the analog control.
        /// </summary>
        /// <param name="scale">The scale in percent, 0 to 100.</param>
        /// <returns>false if the command failed</returns>
        public bool SetAxisAnalogControlScale(int scale)
        {
            m_OwnerAxis.CheckWritable();

            if (scale < 0 || scale > m_MaxScaleRange)
                throw new ArgumentOutOfRangeException("scale", scale, "0.." + m_MaxScaleRange);

            return SetAxisAnalogControlScaleCmd(scale);
        }

        /// <summary>
        /// Scale of the analog control in percent.
        /// </summary>
        public int GetAxisAnalogControlScale()
        {
            m_OwnerAxis.CheckControllable();

            if (!m_OwnerAxis.IsMonitoring)
            {
                int scale = ReadAxisAnalogControlScale();

                OnAxisAnalogControlScaleChanged(scale);
                m_Scale = scale;
            }

            return m_Scale;
        }
        #endregion Public API

        #region Hardware
        /// <summary>
        /// Reads whether the analog control is on.
        /// </summary>
        protected abstract MTBOnOff ReadAxisAnalogControlOnOff();

        /// <summary>
        /// Switches the analog control on or off.
        /// </summary>
        protected abstract bool SetAxisAnalogControlOnOffCmd(MTBOnOff onOff);

        /// <summary>
        /// Reads the scale of the analog control.
        /// </summary>
        protected abstract int ReadAxisAnalogControlScale();

        /// <summary>
        /// Sets the scale of the analog control.
        /// </summary>
        protected abstract bool SetAxisAnalogControlScaleCmd(int scale);
        #endregion Hardware

        #region Events
        /// <summary>
        /// Reports the analog control switched on or off.
        /// </summary>
        protected void OnAxisAnalogControlOnOffChanged(MTBOnOff onOff)
        {
            MTBAxisAnalogControlOnOffChangedHandler handler = MTBAxisAnalogControlOnOffChangedEvent;

            if (handler != null && onOff != m_OnOff)
                AsyncHelper.FireAndForget(m_OwnerAxis.UniqueName, handler, onOff);
        }

        /// <summary>
        /// Reports a change of the scale of the analog control.
        /// </summary>
        protected void OnAxisAnalogControlScaleChanged(int scale)
        {
            MTBAxisAnalogControlScaleChangedHandler handler = MTBAxisAnalogControlScaleChangedEvent;

            if (handler != null && scale != m_Scale)
                AsyncHelper.FireAndForget(m_OwnerAxis.UniqueName, handler, scale);
        }
        #endregion Events
    }
}
