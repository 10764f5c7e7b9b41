namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Result of an autofocus cycle and reason of a change of the periodic focusing; the values are those of the node.
    /// </summary>
    public enum MTBAutoFocusResultType
    {
    }

    /// <summary>
    /// Specimen type the autofocus works on; the values are those of the node.
    /// </summary>
    public enum MTBAutoFocusSpecimenType
    {
    }

    /// <summary>
    /// Operation mode of the autofocus; the values are those of the node.
    /// </summary>
    public enum MTBAutoFocusOperationMode
    {
    }

    /// <summary>
    /// Handler of a change of the periodic focusing.
    /// </summary>
    /// <param name="onOff">On when the autofocus focuses periodically.</param>
    /// <param name="reason">The reason of the change.</param>
    public delegate void MTBAutoFocusPeriodicallyOnOffChangedHandler(MTBOnOff onOff, MTBAutoFocusResultType reason);

    /// <summary>
    /// Handler of a finished autofocus cycle.
    /// </summary>
    /// <param name="result">The result of the cycle.</param>
    /// <param name="signalQuality">The signal quality.</param>
    /// <param name="focusPosition">The focus position found, without the focus's position offset.</param>
    /// <param name="additionalFocusPosition">The additional focus position.</param>
    /// <param name="errorCode">The error of the cycle; Success if none.</param>
    public delegate void MTBAutoFocusCycleFinishedHandler(MTBAutoFocusResultType result, byte signalQuality, int focusPosition, int additionalFocusPosition, MTBExceptionCode errorCode);

    /// <summary>
    /// Handler of a change of the focusing period.
    /// </summary>
    /// <param name="period">The period in ms.</param>
    public delegate void MTBAutoFocusPeriodChangedHandler(uint period);

    /// <summary>
    /// Handler of a change of the specimen type.
    /// </summary>
    /// <param name="specimenType">The specimen type.</param>
    public delegate void MTBAutoFocusSpecimenTypeChangedHandler(MTBAutoFocusSpecimenType specimenType);

    /// <summary>
    /// Handler of a change of the operation mode.
    /// </summary>
    /// <param name="operationMode">The operation mode.</param>
    public delegate void MTBAutoFocusOperationModeChangedHandler(MTBAutoFocusOperationMode operationMode);

    /// <summary>
    /// Handler of a change of the mounting angle.
    /// </summary>
    /// <param name="mountingAngle">The mounting angle.</param>
    public delegate void MTBAutoFocusMountingAngleChangedHandler(double mountingAngle);
}
