namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the lamps.
    /// </summary>
    public abstract class MTBCtrlLamp : MTBCtrlContinual
    {
        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        protected MTBCtrlLamp(MTBCtrlDevice device)
            : base(device)
        {
        }
    }
}
