namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Axes the focus map uses; the values are those of the firmware.
    /// </summary>
    public enum MTBFocusMappingMode
    {
        /// <summary>No focus map.</summary>
        MTBFocusMappingModeUnused = 0,
        /// <summary>The focus follows the x axis.</summary>
        MTBFocusMappingModeXFocus = 1,
        /// <summary>The focus follows the y axis.</summary>
        MTBFocusMappingModeYFocus = 2,
        /// <summary>The focus follows the x and the y axis.</summary>
        MTBFocusMappingModeXFocusYFocus = 3
    }

    /// <summary>
    /// Handler of a change of the focus mapping mode.
    /// </summary>
    /// <param name="mappingMode">The mapping mode.</param>
    public delegate void MTBFocusMappingModeChangedHandler(MTBFocusMappingMode mappingMode);

    /// <summary>
    /// Handler of the focus mapping switched on or off.
    /// </summary>
    /// <param name="onOff">On when the focus mapping is on.</param>
    public delegate void MTBFocusMappingOnOffChangedHandler(MTBOnOff onOff);
}
