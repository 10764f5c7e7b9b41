using System;

namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Access rights of a device or component.
    /// </summary>
    [Flags]
    public enum MTBAccessibility
    {
        /// <summary>The state can be monitored only.</summary>
        Monitorable = 1,
        /// <summary>The hardware can be read.</summary>
        SyncRead = 2,
        /// <summary>The hardware can be read.</summary>
        actRead = 2,
        /// <summary>The hardware can be written.</summary>
        SyncWrite = 4,
        /// <summary>The hardware can be written.</summary>
        actWrite = 4,
        /// <summary>The hardware can be read and written.</summary>
        Controllable = 6,
        /// <summary>The component can be locked.</summary>
        CAN_BE_LOCKED = 6,
        /// <summary>Mask of the hardware read and write rights.</summary>
        AT_HWRWMASK = 6,
        /// <summary>All rights.</summary>
        Full = 7
    }

    /// <summary>
    /// Older name of <see cref="MTBAccessibility"/>.
    /// </summary>
    public static class MTBAccessType
    {
        /// <summary>The hardware can be read.</summary>
        public const MTBAccessibility actRead = MTBAccessibility.actRead;
        /// <summary>The hardware can be written.</summary>
        public const MTBAccessibility actWrite = MTBAccessibility.actWrite;
    }

    /// <summary>
    /// Older name of <see cref="MTBAccessibility"/>.
    /// </summary>
    public static class MTBCtrlAccessType
    {
        /// <summary>Mask of the hardware read and write rights.</summary>
        public const MTBAccessibility AT_HWRWMASK = MTBAccessibility.AT_HWRWMASK;
    }

    /// <summary>
    /// Older name of <see cref="MTBAccessibility"/>.
    /// </summary>
    public static class MTBCtrlAccessibility
    {
        /// <summary>The hardware can be read and written.</summary>
        public const MTBAccessibility Controllable = MTBAccessibility.Controllable;
    }

    /// <summary>
    /// Older name of <see cref="MTBAccessibility"/>.
    /// </summary>
    public static class MTBMM3DAccessibility
    {
        /// <summary>The component can be locked.</summary>
        public const MTBAccessibility CAN_BE_LOCKED = MTBAccessibility.CAN_BE_LOCKED;
    }
}
