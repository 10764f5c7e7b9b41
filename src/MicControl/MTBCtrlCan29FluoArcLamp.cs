using System;

using log4net;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The class for fluorescence lamp control (Version 1 protocol)
    /// </summary>
    public class MTBCtrlCan29FluoArcLamp : MTBCtrlCan29FluorescenceLamp
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MTBCtrlCan29FluoArcLamp" /> class.
        /// </summary>
        /// <param name="device">The parent device.</param>
        public MTBCtrlCan29FluoArcLamp(MTBCtrlDevice device)
            : base(device)
        {
        }
    }
}
