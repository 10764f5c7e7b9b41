namespace ZENLELIO.MTB.Api.Can
{
    /// <summary>
    /// CAN29 command classes and numbers of a multi-answer read.
    /// </summary>
    public enum MTBCmdClass
    {
        /// <summary>A read with several answers; the descriptor command number.</summary>
        READ = 0x15,
        /// <summary>One of several answers.</summary>
        PARAMETER = 0x05,
        /// <summary>The last answer.</summary>
        ERROR = 0x09
    }

    /// <summary>
    /// CAN29 command classes of the node information and descriptor commands.
    /// </summary>
    public enum MTBCmdCode
    {
        /// <summary>Read of the node information.</summary>
        PORT_INFO = 0x18,
        /// <summary>Read of a descriptor.</summary>
        PORT_CAXISDESCR = 0x18,
        /// <summary>Lock and unlock of the descriptors.</summary>
        PORT_CAXISDESCRLOCK = 0x19
    }

    /// <summary>
    /// CAN29 sub numbers of the node information and descriptor commands.
    /// </summary>
    public enum MTBCmdSubNr
    {
        /// <summary>Application name.</summary>
        CAN_INFO_APP_NAME = 0x06,
        /// <summary>Application version.</summary>
        CAN_INFO_APP_VERSION = 0x07,
        /// <summary>Application date.</summary>
        CAN_INFO_APP_DATE = 0x08,
        /// <summary>BIOS name.</summary>
        CAN_INFO_BIOS_NAME = 0x03,
        /// <summary>BIOS version.</summary>
        CAN_INFO_BIOS_VERSION = 0x05,
        /// <summary>BIOS date.</summary>
        CAN_INFO_BIOS_DATE = 0x09,
        /// <summary>CPU type.</summary>
        CAN_INFO_CPU_TYPE = 0x0A,
        /// <summary>Read of a temporary descriptor.</summary>
        CAN_DESCR_READ_TEMPORARY = 0x02,
        /// <summary>Read of a permanent descriptor.</summary>
        CAN_DESCR_READ_PERMANENT = 0x04,
        /// <summary>Write of a temporary descriptor.</summary>
        CAN_DESCR_WRITE_TEMPORARY = 0x01,
        /// <summary>Write of a permanent descriptor.</summary>
        CAN_DESCR_WRITE_PERMANENT = 0x0B,
        /// <summary>Lock of the descriptors.</summary>
        CAN_DESCR_LOCK = 0x20,
        /// <summary>Unlock of the descriptors; the node stores them.</summary>
        CAN_DESCR_UNLOCK = 0x1F
    }
}
