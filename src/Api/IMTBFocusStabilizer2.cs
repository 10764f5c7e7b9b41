namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// A focus stabilizer of the second generation (Definite Focus 2). A clientID overload fails for a component
    /// locked by another client; the others fail for a locked component.
    /// </summary>
    public interface IMTBFocusStabilizer2
    {
        /// <summary>
        /// Finds the focus.
        /// </summary>
        /// <param name="mode">Synchronous: returns when the focus is found.</param>
        /// <returns>false if the command could not be sent or failed</returns>
        bool FindFocus(MTBCmdSetModes mode);

        /// <summary>
        /// Finds the focus, waiting at most timeout ms.
        /// </summary>
        bool FindFocus(MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Finds the focus for a client.
        /// </summary>
        bool FindFocus(string clientID, MTBCmdSetModes mode);

        /// <summary>
        /// Finds the focus for a client, waiting at most timeout ms.
        /// </summary>
        bool FindFocus(string clientID, MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Initializes the stabilizing on the current focus position.
        /// </summary>
        bool InitOnCurrentFocusPosition(MTBCmdSetModes mode);

        /// <summary>
        /// Initializes the stabilizing on the current focus position, waiting at most timeout ms.
        /// </summary>
        bool InitOnCurrentFocusPosition(MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Initializes the stabilizing on the current focus position for a client.
        /// </summary>
        bool InitOnCurrentFocusPosition(string clientID, MTBCmdSetModes mode);

        /// <summary>
        /// Initializes the stabilizing on the current focus position for a client, waiting at most timeout ms.
        /// </summary>
        bool InitOnCurrentFocusPosition(string clientID, MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Initializes the stabilizing on the current focus position and returns its data.
        /// </summary>
        bool InitOnCurrentFocusPosition(out byte[] data);

        /// <summary>
        /// Initializes the stabilizing on the current focus position and returns its data, waiting at most timeout ms.
        /// </summary>
        bool InitOnCurrentFocusPosition(out byte[] data, int timeout);

        /// <summary>
        /// Initializes the stabilizing on the current focus position for a client and returns its data.
        /// </summary>
        bool InitOnCurrentFocusPosition(string clientID, out byte[] data);

        /// <summary>
        /// Initializes the stabilizing on the current focus position for a client and returns its data, waiting at most timeout ms.
        /// </summary>
        bool InitOnCurrentFocusPosition(string clientID, out byte[] data, int timeout);

        /// <summary>
        /// Initializes the stabilizing with the data of an earlier initialization.
        /// </summary>
        bool InitWithStabilizingData(MTBCmdSetModes mode, byte[] data);

        /// <summary>
        /// Initializes the stabilizing with the data of an earlier initialization, waiting at most timeout ms.
        /// </summary>
        bool InitWithStabilizingData(MTBCmdSetModes mode, byte[] data, int timeout);

        /// <summary>
        /// Initializes the stabilizing with the data of an earlier initialization for a client.
        /// </summary>
        bool InitWithStabilizingData(string clientID, MTBCmdSetModes mode, byte[] data);

        /// <summary>
        /// Initializes the stabilizing with the data of an earlier initialization for a client, waiting at most timeout ms.
        /// </summary>
        bool InitWithStabilizingData(string clientID, MTBCmdSetModes mode, byte[] data, int timeout);

        /// <summary>
        /// Initializes the stabilizing with data and a focus position offset in a unit of the focus.
        /// </summary>
        bool SetFocusPositionOffset(MTBCmdSetModes mode, byte[] data, double offset, string unit);

        /// <summary>
        /// Initializes the stabilizing with data and a focus position offset, waiting at most timeout ms.
        /// </summary>
        bool SetFocusPositionOffset(MTBCmdSetModes mode, byte[] data, double offset, string unit, int timeout);

        /// <summary>
        /// Initializes the stabilizing with data and a focus position offset for a client.
        /// </summary>
        bool SetFocusPositionOffset(string clientID, MTBCmdSetModes mode, byte[] data, double offset, string unit);

        /// <summary>
        /// Initializes the stabilizing with data and a focus position offset for a client, waiting at most timeout ms.
        /// </summary>
        bool SetFocusPositionOffset(string clientID, MTBCmdSetModes mode, byte[] data, double offset, string unit, int timeout);

        /// <summary>
        /// Initializes the stabilizing with data and a focus position offset and returns the new data.
        /// </summary>
        bool SetFocusPositionOffset(byte[] data, double offset, string unit, out byte[] newData);

        /// <summary>
        /// Initializes the stabilizing with data and a focus position offset and returns the new data, waiting at most timeout ms.
        /// </summary>
        bool SetFocusPositionOffset(byte[] data, double offset, string unit, out byte[] newData, int timeout);

        /// <summary>
        /// Initializes the stabilizing with data and a focus position offset for a client and returns the new data.
        /// </summary>
        bool SetFocusPositionOffset(string clientID, byte[] data, double offset, string unit, out byte[] newData);

        /// <summary>
        /// Initializes the stabilizing with data and a focus position offset for a client and returns the new data, waiting at most timeout ms.
        /// </summary>
        bool SetFocusPositionOffset(string clientID, byte[] data, double offset, string unit, out byte[] newData, int timeout);

        /// <summary>
        /// Reads the stabilizer's data.
        /// </summary>
        byte[] GetStabilizerData();

        /// <summary>
        /// Switches the stabilizing in the locate mode on or off.
        /// </summary>
        bool StabilizeInLocateMode(MTBOnOff onOff);

        /// <summary>
        /// Tells whether the focus is stabilized in the locate mode, and why.
        /// </summary>
        MTBOnOff GetStabilizeInLocateModeOnOff(out MTBFocusStabilizer2ResultType reason);

        /// <summary>
        /// Usage of a variable tube lens.
        /// </summary>
        MTBOnOff GetVariableTubelensUsage();

        /// <summary>
        /// Sets the usage of a variable tube lens.
        /// </summary>
        bool SetVariableTubelensUsage(MTBOnOff onOff);

        /// <summary>
        /// Sets the usage of a variable tube lens for a client.
        /// </summary>
        bool SetVariableTubelensUsage(string clientID, MTBOnOff onOff);

        /// <summary>
        /// Usage of the reference mode.
        /// </summary>
        MTBOnOff GetReferenceModeUsage();

        /// <summary>
        /// Sets the usage of the reference mode.
        /// </summary>
        bool SetReferenceModeUsage(MTBOnOff onOff);

        /// <summary>
        /// Sets the usage of the reference mode for a client.
        /// </summary>
        bool SetReferenceModeUsage(string clientID, MTBOnOff onOff);

        /// <summary>
        /// Usage of the piezo focus.
        /// </summary>
        MTBOnOff GetPiezoFocusUsage();

        /// <summary>
        /// Sets the usage of the piezo focus.
        /// </summary>
        bool SetPiezoFocusUsage(MTBOnOff onOff);

        /// <summary>
        /// Sets the usage of the piezo focus for a client.
        /// </summary>
        bool SetPiezoFocusUsage(string clientID, MTBOnOff onOff);

        /// <summary>
        /// Suitability of an objective; no order number: of the objective in use.
        /// </summary>
        MTBFocusStabilizer2ObjectiveSuitability ObjectiveSuitability(string objectiveOrderNumber);

        /// <summary>
        /// Tells whether the focus is stabilized periodically, and why.
        /// </summary>
        MTBOnOff GetStabilizePeriodicallyOnOff(out MTBFocusStabilizer2ResultType reason);

        /// <summary>
        /// Signal quality of the last stabilizing.
        /// </summary>
        byte SignalQuality { get; }

        /// <summary>
        /// Operation mode.
        /// </summary>
        MTBFocusStabilizer2OperationMode GetOperationMode();

        /// <summary>
        /// Sets the operation mode.
        /// </summary>
        bool SetOperationMode(MTBFocusStabilizer2OperationMode mode);

        /// <summary>
        /// Sets the operation mode for a client.
        /// </summary>
        bool SetOperationMode(string clientID, MTBFocusStabilizer2OperationMode mode);

        /// <summary>
        /// Stops the running command.
        /// </summary>
        bool Stop(MTBCmdSetModes mode);

        /// <summary>
        /// Stops the running command, waiting at most timeout ms.
        /// </summary>
        bool Stop(MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Stops the running command for a client.
        /// </summary>
        bool Stop(string clientID, MTBCmdSetModes mode);

        /// <summary>
        /// Stops the running command for a client, waiting at most timeout ms.
        /// </summary>
        bool Stop(string clientID, MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Raised when the stabilizer reports new data.
        /// </summary>
        event MTBFocusStabilizer2DataChangedHandler MTBDataChangedEvent;

        /// <summary>
        /// Raised when a stabilizing cycle is finished.
        /// </summary>
        event MTBFocusStabilizer2CycleFinishedHandler MTBStabilizingCycleFinishedEvent;

        /// <summary>
        /// Raised when the locate mode changes.
        /// </summary>
        event MTBFocusStabilizer2LocateModeOnOffChangedHandler MTBLocateModeOnOffChangedEvent;

        /// <summary>
        /// Raised when the usage of a variable tube lens changes.
        /// </summary>
        event MTBFocusStabilizer2VariableTubelensUsageChangedHandler MTBVariableTubelensUsageChangedEvent;

        /// <summary>
        /// Raised when the usage of the reference mode changes.
        /// </summary>
        event MTBFocusStabilizer2ReferenceModeUsageChangedHandler MTBReferenceModeUsageChangedEvent;

        /// <summary>
        /// Raised when the usage of the piezo focus changes.
        /// </summary>
        event MTBFocusStabilizer2PiezoFocusUsageChangedHandler MTBPiezoFocusUsageChangedEvent;

        /// <summary>
        /// Raised when the periodic stabilizing is switched on or off.
        /// </summary>
        event MTBFocusStabilizer2PeriodicallyOnOffChangedHandler MTBPeriodicallyOnOffChangedEvent;

        /// <summary>
        /// Raised when the operation mode changes.
        /// </summary>
        event MTBFocusStabilizer2OperationModeChangedHandler MTBOperationModeChangedEvent;
    }
}
