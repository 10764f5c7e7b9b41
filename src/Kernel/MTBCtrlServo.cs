namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the servos (correction rings, diaphragms).
    /// </summary>
    public abstract class MTBCtrlServo : MTBCtrlContinual
    {
        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        protected MTBCtrlServo(MTBCtrlDevice device)
            : base(device)
        {
        }
    }
}
