namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the sensors of an incubation.
    /// </summary>
    public abstract class MTBCtrlIncubationSensor : MTBCtrlComponent
    {
        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        protected MTBCtrlIncubationSensor(MTBCtrlDevice device)
            : base(device)
        {
        }
    }
}
