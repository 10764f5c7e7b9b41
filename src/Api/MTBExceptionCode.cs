namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Error codes of the MTB.
    /// </summary>
    public enum MTBExceptionCode
    {
        /// <summary>The command succeeded.</summary>
        Success = 0,
        /// <summary>The command succeeded.</summary>
        MessageSuccess = 0,
        /// <summary>The command succeeded.</summary>
        CPL_OK = 0,
        /// <summary>The component is not controllable.</summary>
        NotControllable = 1,
        /// <summary>The component is not controllable.</summary>
        DeviceCantFullfillRequest = 1,
        /// <summary>The component is locked.</summary>
        Locked = 2,
        /// <summary>The component is locked by another client.</summary>
        WrongLockingID = 3,
        /// <summary>The component is locked by another client.</summary>
        InvalidLockingID = 3,
        /// <summary>The component is already locked.</summary>
        AlreadyLocked = 4,
        /// <summary>The component is already locked.</summary>
        ComponentIsAlreadyLocked = 4,
        /// <summary>The client is not registered.</summary>
        ClientNotAvailable = 5,
        /// <summary>The client is not registered.</summary>
        InvalidClientIDOrConnectionKey = 5,
        /// <summary>The initialization from the hardware failed.</summary>
        InitFromHardware = 6,
        /// <summary>The initialization from the hardware failed.</summary>
        InitNotSuccessful = 6,
        /// <summary>The initialization from the hardware failed.</summary>
        InitializationFromHardwareFailed = 6,
        /// <summary>The initialization from the hardware failed.</summary>
        MTBAPIComponentInitFromHW = 6,
        /// <summary>The initialization from the hardware failed.</summary>
        CPL_INIT_FROM_HW_FAILED = 6,
        /// <summary>The initialization from the configuration failed.</summary>
        InitializationFromConfigFailed = 7,
        /// <summary>A CAN command failed.</summary>
        CPL_CAN_COMMAND_FAILED = 8,
        /// <summary>A command to the hardware is not allowed.</summary>
        CommandToHardwareNotAllowed = 9,
        /// <summary>The motion of the device is disabled.</summary>
        DeviceMotionIsDisabled = 10,
        /// <summary>The device is not initialized.</summary>
        DeviceNotInitialized = 11,
        /// <summary>The command is not supported.</summary>
        SpecificCommandNotSupported = 12,
        /// <summary>The microscope reports a fault.</summary>
        MicroscopeFault = 13,
        /// <summary>The camera reports a fault.</summary>
        CameraFault = 14,
        /// <summary>The auto exposure timed out.</summary>
        AutoExposureTimeOut = 15,
        /// <summary>The autofocus failed.</summary>
        AutoFocusFault = 16,
        /// <summary>The autofocus did not reach its limit.</summary>
        AutoFocusLimitNotReached = 17,
        /// <summary>The autofocus did not find the maximum.</summary>
        AutoFocusMaximumNotReached = 18,
        /// <summary>The focus is locked.</summary>
        FocusLocked = 19,
        /// <summary>The focus could not be locked.</summary>
        FocusLockingFault = 20,
        /// <summary>The objective type is not suitable.</summary>
        IndividualObjectiveTypeFailure = 21,
        /// <summary>The focus stabilizer failed.</summary>
        FocusStabilizerError = 22,
        /// <summary>The camera of the focus stabilizer failed.</summary>
        FocusStabilizerCameraStabilizerError = 23,
        /// <summary>The focus stabilizer found the focus locked.</summary>
        FocusStabilizerFocusLocked = 24,
        /// <summary>The focus stabilizer could not lock the focus.</summary>
        FocusStabilizerFocusLockingFailed = 25,
        /// <summary>The focus stabilizer found the focus on its limit.</summary>
        FocusStabilizerFocusOnLimit = 26,
        /// <summary>The focus stabilizer did not find the maximum.</summary>
        FocusStabilizerMaximum = 27,
        /// <summary>The focus stabilizer position is not initialized.</summary>
        FocusStabilizerPositionInit = 28,
        /// <summary>Negative answer of the focus stabilizer: cmd abort.</summary>
        MTBNegativeCmdAbort = 29,
        /// <summary>Negative answer of the focus stabilizer: cmd stop.</summary>
        MTBNegativeCmdStop = 30,
        /// <summary>Negative answer of the focus stabilizer: stab.</summary>
        MTBNegativeStab = 31,
        /// <summary>Negative answer of the focus stabilizer: stab autoexposure failed.</summary>
        MTBNegativeStabAutoexposureFailed = 32,
        /// <summary>Negative answer of the focus stabilizer: stab bad signal quality.</summary>
        MTBNegativeStabBadSignalQuality = 33,
        /// <summary>Negative answer of the focus stabilizer: stab camera.</summary>
        MTBNegativeStabCamera = 34,
        /// <summary>Negative answer of the focus stabilizer: stab cancelled by focus move.</summary>
        MTBNegativeStabCancelledByFocusMove = 35,
        /// <summary>Negative answer of the focus stabilizer: stab cancelled by objective change.</summary>
        MTBNegativeStabCancelledByObjectiveChange = 36,
        /// <summary>Negative answer of the focus stabilizer: stab cmd to hardware not allowed.</summary>
        MTBNegativeStabCmdToHardwareNotAllowed = 37,
        /// <summary>Negative answer of the focus stabilizer: stab determine column maximum too low.</summary>
        MTBNegativeStabDetermineColumnMaximumTooLow = 38,
        /// <summary>Negative answer of the focus stabilizer: stab device motion disabled.</summary>
        MTBNegativeStabDeviceMotionDisabled = 39,
        /// <summary>Negative answer of the focus stabilizer: stab device not initialized.</summary>
        MTBNegativeStabDeviceNotInitialized = 40,
        /// <summary>Negative answer of the focus stabilizer: stab find filter freq data noise.</summary>
        MTBNegativeStabFindFilterFreqDataNoise = 41,
        /// <summary>Negative answer of the focus stabilizer: stab find filter freq halfwidth too large.</summary>
        MTBNegativeStabFindFilterFreqHalfwidthTooLarge = 42,
        /// <summary>Negative answer of the focus stabilizer: stab find filter freq high freq noise.</summary>
        MTBNegativeStabFindFilterFreqHighFreqNoise = 43,
        /// <summary>Negative answer of the focus stabilizer: stab find filter freq max integral low.</summary>
        MTBNegativeStabFindFilterFreqMaxIntegralLow = 44,
        /// <summary>Negative answer of the focus stabilizer: stab find filter freq max vslow freq.</summary>
        MTBNegativeStabFindFilterFreqMaxVSLowFreq = 45,
        /// <summary>Negative answer of the focus stabilizer: stab find filter freq maximum out of range.</summary>
        MTBNegativeStabFindFilterFreqMaximumOutOfRange = 46,
        /// <summary>Negative answer of the focus stabilizer: stab focus locked.</summary>
        MTBNegativeStabFocusLocked = 47,
        /// <summary>Negative answer of the focus stabilizer: stab focus locking failed.</summary>
        MTBNegativeStabFocusLockingFailed = 48,
        /// <summary>Negative answer of the focus stabilizer: stab focus on limit.</summary>
        MTBNegativeStabFocusOnLimit = 49,
        /// <summary>Negative answer of the focus stabilizer: stab maximum.</summary>
        MTBNegativeStabMaximum = 50,
        /// <summary>Negative answer of the focus stabilizer: stab objective.</summary>
        MTBNegativeStabObjective = 51,
        /// <summary>Negative answer of the focus stabilizer: stab objective not suitable.</summary>
        MTBNegativeStabObjectiveNotSuitable = 52,
        /// <summary>Negative answer of the focus stabilizer: stab position init.</summary>
        MTBNegativeStabPositionInit = 53,
        /// <summary>Negative answer of the focus stabilizer: stab reflexfinder end of allowed search range.</summary>
        MTBNegativeStabReflexfinderEndOfAllowedSearchRange = 54,
        /// <summary>Negative answer of the focus stabilizer: stab tloptimization failed.</summary>
        MTBNegativeStabTLOptimizationFailed = 55,
        /// <summary>Negative answer of the focus stabilizer: stab too many stabilizing cycles.</summary>
        MTBNegativeStabTooManyStabilizingCycles = 56
    }

    /// <summary>
    /// Older names of the error codes.
    /// </summary>
    public static class MTBDefines
    {
        /// <summary>See <see cref="MTBExceptionCode.AlreadyLocked"/>.</summary>
        public const MTBExceptionCode eecMTB_MOT_AlreadyLocked = MTBExceptionCode.AlreadyLocked;
        /// <summary>See <see cref="MTBExceptionCode.ClientNotAvailable"/>.</summary>
        public const MTBExceptionCode eecMTB_MOT_ClientNotAvailable = MTBExceptionCode.ClientNotAvailable;
        /// <summary>See <see cref="MTBExceptionCode.InitFromHardware"/>.</summary>
        public const MTBExceptionCode eecMTB_MOT_InitFromHWFailed = MTBExceptionCode.InitFromHardware;
        /// <summary>See <see cref="MTBExceptionCode.Locked"/>.</summary>
        public const MTBExceptionCode eecMTB_MOT_Locked = MTBExceptionCode.Locked;
        /// <summary>See <see cref="MTBExceptionCode.NotControllable"/>.</summary>
        public const MTBExceptionCode eecMTB_MOT_NotControllable = MTBExceptionCode.NotControllable;
        /// <summary>See <see cref="MTBExceptionCode.WrongLockingID"/>.</summary>
        public const MTBExceptionCode eecMTB_MOT_WrongLockingID = MTBExceptionCode.WrongLockingID;
    }
}
