using System;

namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Modes of a set command.
    /// </summary>
    [Flags]
    public enum MTBCmdSetModes
    {
        /// <summary>Returns when the command is sent.</summary>
        NoWait = 0,
        /// <summary>Returns when the command is sent.</summary>
        Cmd = 0,
        /// <summary>Returns when the command is settled.</summary>
        Synchronous = 1,
        /// <summary>Returns when the command is settled.</summary>
        Synchron = 1,
        /// <summary>Returns when the command is settled.</summary>
        WAIT = 1,
        /// <summary>Returns when the command is settled.</summary>
        Result = 1,
        /// <summary>Returns when the command is settled.</summary>
        WaitUntilHasChanged = 1,
        /// <summary>Returns when the command is sent; the command is executed delayed.</summary>
        NoWaitDelayed = 2,
        /// <summary>The move starts immediately.</summary>
        IMMEDIATE = 4,
        /// <summary>The move does not change a running move.</summary>
        NO_CHANGE = 8,
        /// <summary>The move starts after the user's move.</summary>
        AFTER_USER = 16,
        /// <summary>The test for a remote move is skipped.</summary>
        SKIP_TEST_REMOTE_MOVE = 32,
        /// <summary>The move is tested on an event.</summary>
        TEST_ON_EVENT = 64
    }

    /// <summary>
    /// Busy state of a component.
    /// </summary>
    [Flags]
    public enum BusyState
    {
        /// <summary>Not busy.</summary>
        free = 0,
        /// <summary>Not busy.</summary>
        Free = 0,
        /// <summary>Not busy.</summary>
        NotBusy = 0,
        /// <summary>Not busy.</summary>
        Idle = 0,
        /// <summary>Not busy.</summary>
        BUSY_FINISHED = 0,
        /// <summary>Busy.</summary>
        Busy = 1,
        /// <summary>Busy.</summary>
        IsBusy = 1,
        /// <summary>Busy.</summary>
        BUSY_BUSY = 1,
        /// <summary>A command is starting.</summary>
        Starting = 2,
        /// <summary>A command is starting.</summary>
        BUSY_STARTED = 2,
        /// <summary>Busy by a command of this PC.</summary>
        BusyLocal = 4,
        /// <summary>The position changes.</summary>
        inPostionChange = 8,
        /// <summary>The light source changes.</summary>
        inLightsourceChange = 16
    }

    /// <summary>
    /// On or off.
    /// </summary>
    public enum MTBOnOff
    {
        /// <summary>Off.</summary>
        Off = 0,
        /// <summary>Off.</summary>
        OFF = 0,
        /// <summary>Off.</summary>
        MTBOnOffOff = 0,
        /// <summary>On.</summary>
        On = 1,
        /// <summary>On.</summary>
        ON = 1,
        /// <summary>On.</summary>
        MTBOnOffOn = 1
    }
}
