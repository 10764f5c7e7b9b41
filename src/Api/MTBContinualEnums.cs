namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Hardware limit a component is on.
    /// </summary>
    public enum MTBLimits
    {
        /// <summary>On no limit.</summary>
        None = 0,
        /// <summary>On no limit.</summary>
        LIMIT_NONE = 0,
        /// <summary>On no limit.</summary>
        tlNoLimit = 0,
        /// <summary>On the minimum.</summary>
        Min = 1,
        /// <summary>On the minimum.</summary>
        LIMIT_MIN_POS = 1,
        /// <summary>On the minimum.</summary>
        tlMinimum = 1,
        /// <summary>On the maximum.</summary>
        Max = 2,
        /// <summary>On the maximum.</summary>
        LIMIT_MAX_POS = 2,
        /// <summary>On the maximum.</summary>
        tlMaximum = 2
    }

    /// <summary>
    /// Motorization of a component.
    /// </summary>
    public enum MTBMotorization
    {
        /// <summary>The component has a motor.</summary>
        InstalledYes = 0,
        /// <summary>The component has no motor: it is moved by hand.</summary>
        InstalledNo = 1
    }
}
