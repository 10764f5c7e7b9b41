namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Reason the focus stabilizer reports with a change of its periodic stabilizing; the values are those of the node.
    /// </summary>
    public enum MTBFocusStabilizerPeriodicallyOnOffChangedReason
    {
    }

    /// <summary>
    /// Kind of the focus stabilizer's data.
    /// </summary>
    public enum MTBFocusStabilizerDataType
    {
        /// <summary>Data of the last stabilizing.</summary>
        MTBDATA_RESULT_DATA = 0,
        /// <summary>Data of the initialized stabilizer position.</summary>
        MTBDATA_INIT_DATA = 1
    }

    /// <summary>
    /// Handler of a change of the periodic stabilizing.
    /// </summary>
    /// <param name="onOff">On when the focus is stabilized periodically.</param>
    /// <param name="reason">The reason of the change.</param>
    public delegate void MTBFocusStabilizerPeriodicallyOnOffChangedHandler(MTBOnOff onOff, MTBFocusStabilizerPeriodicallyOnOffChangedReason reason);

    /// <summary>
    /// Handler of new data of the focus stabilizer.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="type">The kind of the data.</param>
    public delegate void MTBFocusStabilizerDataChangedHandler(byte[] data, MTBFocusStabilizerDataType type);

    /// <summary>
    /// Handler of a change of the stabilizing period.
    /// </summary>
    /// <param name="period">The period.</param>
    public delegate void MTBFocusStabilizerPeriodChangedHandler(uint period);

    /// <summary>
    /// Handler of a change of the focus deviation.
    /// </summary>
    /// <param name="deviation">The deviation.</param>
    public delegate void MTBFocusStabilizerDeviationChangedHandler(int deviation);

    /// <summary>
    /// Handler of a change of the exclusive mode.
    /// </summary>
    /// <param name="onOff">On when the exclusive mode is on.</param>
    public delegate void MTBFocusStabilizerExclusiveModeChangedHandler(MTBOnOff onOff);
}
