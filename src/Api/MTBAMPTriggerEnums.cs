namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Signal edge a trigger channel of the AMP trigger controller reacts on.
    /// </summary>
    public enum MTBAMPTriggerEdgeDetection
    {
        /// <summary>The channel passes its input through.</summary>
        ecAMP_TriggerNoEdge = 0,
        /// <summary>A rising edge starts a pulse.</summary>
        ecAMP_TriggerRisingEdge = 1,
        /// <summary>A falling edge starts a pulse.</summary>
        ecAMP_TriggerFallingEdge = 2
    }

    /// <summary>
    /// Signal a trigger output of the AMP trigger controller puts out.
    /// </summary>
    public enum MTBAMPTriggerInput
    {
        /// <summary>An input line, directly.</summary>
        Direct,
        /// <summary>The signal synthesized from the channels: image valid.</summary>
        SynthesizedImageValid,
        /// <summary>The signal synthesized from the channels: image invalid.</summary>
        SynthesizedImageInvalid
    }

    /// <summary>
    /// Operation by which a trigger output combines the channels of its mask.
    /// </summary>
    public enum MTBAMPTriggerMaskOperation
    {
        /// <summary>All channels of the mask.</summary>
        AND,
        /// <summary>Any channel of the mask.</summary>
        OR
    }
}
