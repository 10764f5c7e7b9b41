using System.Collections;

namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Result of a stabilizing, and reason of a change of the periodic stabilizing or the locate mode.
    /// </summary>
    public enum MTBFocusStabilizer2ResultType
    {
        /// <summary>Finished normally.</summary>
        NormalEnd = 0,
        /// <summary>Aborted.</summary>
        Aborted = 1,
        /// <summary>Commanded by a client.</summary>
        CmdPeriodically = 2
    }

    /// <summary>
    /// Operation mode of the focus stabilizer.
    /// </summary>
    public enum MTBFocusStabilizer2OperationMode
    {
        /// <summary>Stabilizes continuously.</summary>
        Continuous = 0
    }

    /// <summary>
    /// Suitability of an objective for the focus stabilizer.
    /// </summary>
    public enum MTBFocusStabilizer2ObjectiveSuitability
    {
        /// <summary>Not suitable.</summary>
        NotSuitable = 0
    }

    /// <summary>
    /// Handler of a change of the periodic stabilizing.
    /// </summary>
    /// <param name="onOff">On when the focus is stabilized periodically.</param>
    /// <param name="reason">The reason of the change.</param>
    public delegate void MTBFocusStabilizer2PeriodicallyOnOffChangedHandler(MTBOnOff onOff, MTBFocusStabilizer2ResultType reason);

    /// <summary>
    /// Handler of new data of the focus stabilizer.
    /// </summary>
    /// <param name="data">The data.</param>
    public delegate void MTBFocusStabilizer2DataChangedHandler(byte[] data);

    /// <summary>
    /// Handler of a finished stabilizing cycle.
    /// </summary>
    /// <param name="result">The result.</param>
    /// <param name="signalQuality">The signal quality.</param>
    /// <param name="focusPositions">The focus position in each unit of the focus: unit -> value.</param>
    /// <param name="piezoFocusPositions">The piezo focus position in each unit of the piezo focus: unit -> value.</param>
    /// <param name="errorCode">The error of the cycle.</param>
    public delegate void MTBFocusStabilizer2CycleFinishedHandler(MTBFocusStabilizer2ResultType result, byte signalQuality,
        Hashtable focusPositions, Hashtable piezoFocusPositions, MTBExceptionCode errorCode);

    /// <summary>
    /// Handler of a change of the locate mode.
    /// </summary>
    /// <param name="onOff">On when the focus is stabilized in the locate mode.</param>
    /// <param name="reason">The reason of the change.</param>
    public delegate void MTBFocusStabilizer2LocateModeOnOffChangedHandler(MTBOnOff onOff, MTBFocusStabilizer2ResultType reason);

    /// <summary>
    /// Handler of a change of the usage of a variable tube lens.
    /// </summary>
    /// <param name="onOff">On when a variable tube lens is used.</param>
    public delegate void MTBFocusStabilizer2VariableTubelensUsageChangedHandler(MTBOnOff onOff);

    /// <summary>
    /// Handler of a change of the usage of the reference mode.
    /// </summary>
    /// <param name="onOff">On when the reference mode is used.</param>
    public delegate void MTBFocusStabilizer2ReferenceModeUsageChangedHandler(MTBOnOff onOff);

    /// <summary>
    /// Handler of a change of the usage of the piezo focus.
    /// </summary>
    /// <param name="onOff">On when the piezo focus is used.</param>
    public delegate void MTBFocusStabilizer2PiezoFocusUsageChangedHandler(MTBOnOff onOff);

    /// <summary>
    /// Handler of a change of the operation mode.
    /// </summary>
    /// <param name="mode">The operation mode.</param>
    public delegate void MTBFocusStabilizer2OperationModeChangedHandler(MTBFocusStabilizer2OperationMode mode);
}
