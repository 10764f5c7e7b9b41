namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Base class of the zooms.
    /// </summary>
    public abstract class MTBCtrlZoom : MTBCtrlContinual
    {
        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        protected MTBCtrlZoom(MTBCtrlDevice device)
            : base(device)
        {
        }
    }

    /// <summary>
    /// Base class of the zooms coupled to another zoom.
    /// </summary>
    public abstract class MTBCtrlCoupledZoom : MTBCtrlZoom
    {
        /// <summary>
        /// Creates the component on its device.
        /// </summary>
        protected MTBCtrlCoupledZoom(MTBCtrlDevice device)
            : base(device)
        {
        }
    }
}
