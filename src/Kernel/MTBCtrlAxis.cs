using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the axes (focus, stage axes).
    /// </summary>
    public abstract class MTBCtrlAxis : MTBCtrlContinual, IMTBFocus
    {
        /// <summary>
        /// Creates the axis on its device.
        /// </summary>
        protected MTBCtrlAxis(MTBCtrlDevice device)
            : base(device)
        {
        }

        #region IMTBFocus
        /// <summary>
        /// Waits until the axis is settled.
        /// </summary>
        /// <param name="timeout">Time in ms to wait.</param>
        /// <returns>false if the axis did not settle in time</returns>
        public bool WaitReady(int timeout)
        {
            return m_SettledEvent.WaitOne(timeout, false);
        }

        /// <summary>
        /// Moves the axis by a distance in a unit of the axis's scales, from the position <see cref="MTBCtrlContinual.GetPosition"/> gives.
        /// </summary>
        /// <param name="position">The distance in the unit.</param>
        /// <param name="unit">The unit.</param>
        /// <param name="mode">The set mode.</param>
        /// <returns>false if the position could not be set</returns>
        public bool SetPosition(double position, string unit, MTBCmdSetModes mode)
        {
            return SetPosition(GetPosition() + PositionScales[unit].GetADValue(position), mode, -1);
        }
        #endregion IMTBFocus

        /// <summary>
        /// Analog control of the axis; null if the axis has none.
        /// </summary>
        public MTBAxisAnalogControl AnalogControl { get; internal set; }

        /// <summary>
        /// Focus map of the focus axis; null if it has none.
        /// </summary>
        public MTBFocusMapping FocusMapping { get; internal set; }
    }
}
