namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// The AMP trigger controller: its channels and outputs.
    /// </summary>
    public interface IMTBAMPTrigger
    {
        /// <summary>Number of input lines.</summary>
        int NumberOfInputs { get; }

        /// <summary>Number of trigger output channels.</summary>
        int NumberOfChannels { get; }

        /// <summary>Number of trigger output lines.</summary>
        int NumberOfOutputs { get; }

        /// <summary>Trigger output channels.</summary>
        IMTBAMPTriggerChannel[] Channels { get; }

        /// <summary>Trigger output lines.</summary>
        IMTBAMPTriggerOutput[] Outputs { get; }

        /// <summary>Resets the trigger controller.</summary>
        void Reset();

        /// <summary>Resets the trigger controller for a client.</summary>
        /// <param name="clientID">The unique ID of the client.</param>
        void Reset(string clientID);
    }

    /// <summary>
    /// A trigger channel of the AMP trigger controller.
    /// </summary>
    public interface IMTBAMPTriggerChannel
    {
        /// <summary>Sets the input to be used.</summary>
        bool SetInputSelection(byte input);

        /// <summary>Sets the input to be used for a client.</summary>
        bool SetInputSelection(string clientID, byte input);

        /// <summary>Gets the input being used.</summary>
        int GetInputSelection();

        /// <summary>Occurs when the input selection changes.</summary>
        event MTBAMPTriggerChannelInputSelectionChangedHandler MTBInputSelectionChangedEvent;

        /// <summary>Sets the edge mode configuration.</summary>
        bool SetEdgeModeConfiguration(MTBAMPTriggerEdgeDetection signalEdge, uint pulseDuration, uint pulseDelay);

        /// <summary>Sets the edge mode configuration for a client.</summary>
        bool SetEdgeModeConfiguration(string clientID, MTBAMPTriggerEdgeDetection signalEdge, uint pulseDuration, uint pulseDelay);

        /// <summary>Gets the edge mode configuration.</summary>
        void GetEdgeModeConfiguration(out MTBAMPTriggerEdgeDetection signalEdge, out uint pulseDuration, out uint pulseDelay);

        /// <summary>Occurs when the edge mode configuration changes.</summary>
        event MTBAMPTriggerChannelEdgeModeConfigurationChangedHandler MTBEdgeModeConfigurationChangedEvent;
    }

    /// <summary>
    /// A trigger output of the AMP trigger controller.
    /// </summary>
    public interface IMTBAMPTriggerOutput
    {
        /// <summary>Sets the input signal mode.</summary>
        bool SetInputSignalMode(MTBAMPTriggerInput inputSignalMode);

        /// <summary>Sets the input signal mode for a client.</summary>
        bool SetInputSignalMode(string clientID, MTBAMPTriggerInput inputSignalMode);

        /// <summary>Gets the input signal mode.</summary>
        MTBAMPTriggerInput GetInputSignalMode();

        /// <summary>Occurs when the input signal mode changes.</summary>
        event MTBAMPTriggerOutputInputSignalModeChangedHandler MTBInputSignalModeChangedEvent;

        /// <summary>Sets whether the output signal is inverted.</summary>
        bool SetInvertSignal(bool invert);

        /// <summary>Sets whether the output signal is inverted for a client.</summary>
        bool SetInvertSignal(string clientID, bool invert);

        /// <summary>Gets whether the output signal is inverted.</summary>
        bool GetInvertSignal();

        /// <summary>Occurs when the inversion changes.</summary>
        event MTBAMPTriggerOutputInvertSignalChangedHandler MTBInvertSignalChangedEvent;

        /// <summary>Sets the direct input.</summary>
        bool SetDirectInput(byte input);

        /// <summary>Sets the direct input for a client.</summary>
        bool SetDirectInput(string clientID, byte input);

        /// <summary>Gets the direct input.</summary>
        byte GetDirectInput();

        /// <summary>Occurs when the direct input changes.</summary>
        event MTBAMPTriggerOutputDirectInputChangedHandler MTBDirectInputChangedEvent;

        /// <summary>Sets the channel mask of an operation.</summary>
        bool SetChannelInput(MTBAMPTriggerMaskOperation operation, ushort mask);

        /// <summary>Sets the channel mask of an operation for a client.</summary>
        bool SetChannelInput(string clientID, MTBAMPTriggerMaskOperation operation, ushort mask);

        /// <summary>Gets the channel mask of an operation.</summary>
        ushort GetChannelInput(MTBAMPTriggerMaskOperation operation);

        /// <summary>Occurs when a channel mask changes.</summary>
        event MTBAMPTriggerOutputChannelInputChangedHandler MTBChannelInputChangedEvent;
    }
}
