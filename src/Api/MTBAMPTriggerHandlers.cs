namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Handler of a change of a trigger channel's input selection.
    /// </summary>
    /// <param name="input">The selected input.</param>
    public delegate void MTBAMPTriggerChannelInputSelectionChangedHandler(byte input);

    /// <summary>
    /// Handler of a change of a trigger channel's edge mode configuration.
    /// </summary>
    /// <param name="signalEdge">The signal edge.</param>
    /// <param name="pulseDuration">The pulse duration in µs.</param>
    /// <param name="pulseDelay">The pulse delay in µs.</param>
    public delegate void MTBAMPTriggerChannelEdgeModeConfigurationChangedHandler(MTBAMPTriggerEdgeDetection signalEdge, uint pulseDuration, uint pulseDelay);

    /// <summary>
    /// Handler of a change of a trigger output's input signal mode.
    /// </summary>
    /// <param name="signalMode">The input signal mode.</param>
    public delegate void MTBAMPTriggerOutputInputSignalModeChangedHandler(MTBAMPTriggerInput signalMode);

    /// <summary>
    /// Handler of a change of a trigger output's inversion.
    /// </summary>
    /// <param name="invertSignal">true when the output signal is inverted.</param>
    public delegate void MTBAMPTriggerOutputInvertSignalChangedHandler(bool invertSignal);

    /// <summary>
    /// Handler of a change of a trigger output's direct input.
    /// </summary>
    /// <param name="input">The direct input.</param>
    public delegate void MTBAMPTriggerOutputDirectInputChangedHandler(byte input);

    /// <summary>
    /// Handler of a change of a trigger output's channel mask.
    /// </summary>
    /// <param name="operation">The operation of the mask.</param>
    /// <param name="mask">The channel mask.</param>
    public delegate void MTBAMPTriggerOutputChannelInputChangedHandler(MTBAMPTriggerMaskOperation operation, ushort mask);
}
