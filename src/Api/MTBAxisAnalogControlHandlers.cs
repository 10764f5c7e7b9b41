namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Handler of the analog control of an axis switched on or off.
    /// </summary>
    /// <param name="onOff">On when the analog control is on.</param>
    public delegate void MTBAxisAnalogControlOnOffChangedHandler(MTBOnOff onOff);

    /// <summary>
    /// Handler of a change of the scale of an axis's analog control.
    /// </summary>
    /// <param name="scale">The scale in percent.</param>
    public delegate void MTBAxisAnalogControlScaleChangedHandler(int scale);
}
