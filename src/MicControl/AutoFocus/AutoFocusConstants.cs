using ZENLELIO.MTB.Api.Can;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// CAN29 command classes and the command number of the autofocus.
    /// </summary>
    internal enum MTBCanClass
    {
        /// <summary>Read with several answers; the command number of the descriptor events.</summary>
        Base = 0x15,
        /// <summary>Command finished.</summary>
        Wait = 0x09,
        /// <summary>Command number of the autofocus.</summary>
        AutoFocus = 0xB2
    }

    /// <summary>
    /// CAN29 command classes of the autofocus commands.
    /// </summary>
    internal enum MTBCommandNumber
    {
        /// <summary>Read with answer.</summary>
        ReadDescriptor = 0x18,
        /// <summary>Execute with answer.</summary>
        CmdWriteWait = 0x19,
        /// <summary>Write without answer.</summary>
        WriteDescriptor = 0x1B
    }

    /// <summary>
    /// Sub numbers of the autofocus commands; the locked variants set 0x80.
    /// </summary>
    internal enum MTBCanSubClass
    {
        /// <summary>Periodic focusing on or off, with the period.</summary>
        AutoFocus_Peridically_On_Off_With_Period = 1,
        /// <summary>Stop.</summary>
        AutoFocus_Stop = 2,
        /// <summary>Focus now.</summary>
        AutoFocus_Focus_Now = 3,
        /// <summary>Period.</summary>
        AutoFocus_Set_Period_and_Interval = 4,
        /// <summary>Focus position offset as a value.</summary>
        AutoFocus_Set_Focus_Position_Offset = 8,
        /// <summary>Focus position offset for the current focus position.</summary>
        AutoFocus_Set_Focus_Position_Offset_For_Current_Position = 9,
        /// <summary>Sequence authorization of a locking client.</summary>
        AutoFocus_Start_Sequence_Authorization = 17,
        /// <summary>Locked variant of <see cref="AutoFocus_Peridically_On_Off_With_Period"/>.</summary>
        AutoFocus_Peridically_On_Off_With_Period_Start_Stop_Authorization = AutoFocus_Peridically_On_Off_With_Period | 0x80,
        /// <summary>Locked variant of <see cref="AutoFocus_Stop"/>.</summary>
        AutoFocus_Stop_Start_Stop_Authorization = AutoFocus_Stop | 0x80,
        /// <summary>Locked variant of <see cref="AutoFocus_Focus_Now"/>.</summary>
        AutoFocus_Focus_Now_Start_Stop_Authorization = AutoFocus_Focus_Now | 0x80,
        /// <summary>Locked variant of <see cref="AutoFocus_Set_Period_and_Interval"/>.</summary>
        AutoFocus_Set_Period_and_Interval_Start_Stop_Authorization = AutoFocus_Set_Period_and_Interval | 0x80,
        /// <summary>Locked variant of <see cref="AutoFocus_Set_Focus_Position_Offset"/>.</summary>
        AutoFocus_Set_Focus_Position_Offset_Start_Stop_Authorization = AutoFocus_Set_Focus_Position_Offset | 0x80,
        /// <summary>Locked variant of <see cref="AutoFocus_Set_Focus_Position_Offset_For_Current_Position"/>.</summary>
        AutoFocus_Set_Focus_Position_Offset_For_Current_Position_Start_Stop_Authorization = AutoFocus_Set_Focus_Position_Offset_For_Current_Position | 0x80
    }

    /// <summary>
    /// Sub numbers of the descriptor writes the node reports.
    /// </summary>
    internal enum DescNr
    {
        /// <summary>Write of a temporary descriptor.</summary>
        StgFastToggle1 = MTBCmdSubNr.CAN_DESCR_WRITE_TEMPORARY,
        /// <summary>Write of a permanent descriptor.</summary>
        StgFastToggle2 = MTBCmdSubNr.CAN_DESCR_WRITE_PERMANENT
    }

    /// <summary>
    /// Bits of the autofocus status.
    /// </summary>
    internal enum AutoFocusBitFlag
    {
        /// <summary>The autofocus tests.</summary>
        AF_STATBIT_AFTEST = 0,
        /// <summary>The autofocus calculates.</summary>
        AF_STATBIT_CALCULATES = 1
    }

    /// <summary>
    /// Descriptor units of the node.
    /// </summary>
    internal enum MTBUnit
    {
        /// <summary>The microscope.</summary>
        Mic = 0x2000
    }

    /// <summary>
    /// Descriptor channels of the microscope unit.
    /// </summary>
    internal enum MTBChannel
    {
        /// <summary>Mounting angle of the autofocus.</summary>
        MTBMountingAngle = (int)AutoFocusCommandSet.MTBLogAddress.MTBMountingAngle
    }

    /// <summary>
    /// Command set of the autofocus.
    /// </summary>
    internal static class AutoFocusCommandSet
    {
        /// <summary>
        /// CAN29 command classes of the autofocus events.
        /// </summary>
        internal enum MTBCommandNumber
        {
            /// <summary>A descriptor changed.</summary>
            SetDescriptor = 0x07
        }

        /// <summary>
        /// Descriptor numbers of the autofocus.
        /// </summary>
        internal enum MTBDescNumber
        {
            /// <summary>Periodic focusing and its reason.</summary>
            PeriodInterval = 1,
            /// <summary>Result of a focus cycle.</summary>
            FocusResult = 3,
            /// <summary>Period.</summary>
            Period = 4,
            /// <summary>Start of the monitoring.</summary>
            StartMonitoring = 5,
            /// <summary>Stop of the monitoring.</summary>
            StopMonitoring = 6,
            /// <summary>Signal quality.</summary>
            Signal_Quality = 12,
            /// <summary>Additional focus position.</summary>
            FocusPositionOffsetValue = 13,
            /// <summary>Specimen type.</summary>
            SpecimenType = 14,
            /// <summary>Operation mode.</summary>
            AutoFocusModeType = 15,
            /// <summary>Status and error.</summary>
            AFStatus = 0x10,
            /// <summary>Monitoring (locking) by the node.</summary>
            Monitoring = 17,
            /// <summary>Focus position offset.</summary>
            ZTubeShiftingFocusMonitoring = 18
        }

        /// <summary>
        /// Logical descriptor addresses of the microscope unit.
        /// </summary>
        internal enum MTBLogAddress
        {
            /// <summary>Mounting angle of the autofocus.</summary>
            MTBMountingAngle = 0x30
        }
    }
}
