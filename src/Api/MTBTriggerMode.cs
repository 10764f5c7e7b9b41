namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Trigger mode of a positioned component (both generations of names).
    /// </summary>
    public enum MTBTriggerMode
    {
        /// <summary>The trigger is off.</summary>
        Disabled = 0,
        /// <summary>The trigger is off.</summary>
        MTBTriggerModeOff = 0,
        /// <summary>A single trigger.</summary>
        MTBTriggerModeSingle = 1,
        /// <summary>Continual triggers.</summary>
        MTBTriggerModeContinual = 2,
        /// <summary>The component is the trigger master.</summary>
        MTBTriggerModeMaster = 3,
        /// <summary>The component is a trigger slave.</summary>
        MTBTriggerModeSlave = 4,
        /// <summary>The component is trigger master and slave.</summary>
        MTBTriggerModeMasterSlave = 5,
        /// <summary>The positions are taken from a FIFO.</summary>
        MTBTriggerModeFifo = 6,
        /// <summary>Scan with an external start signal.</summary>
        MTBTriggerModeSRext = 7,
        /// <summary>Scan with the start signal of the position sensor.</summary>
        MTBTriggerModeSREps = 8,
        /// <summary>Steps of the step definition.</summary>
        MTBTriggerModeStep = 9,
        /// <summary>Moves to the start position.</summary>
        StartPosition = 10,
        /// <summary>One step.</summary>
        SingleStep = 11,
        /// <summary>One step of the step definition.</summary>
        UserStep = 12,
        /// <summary>The steps of the step definition.</summary>
        UserSteps = 13,
        /// <summary>The positions of the position list.</summary>
        UserList = 14
    }

    /// <summary>
    /// Handler of a change of the trigger mode.
    /// </summary>
    /// <param name="triggerMode">The trigger mode.</param>
    public delegate void MTBTriggerModeChangedHandler(MTBTriggerMode triggerMode);
}
