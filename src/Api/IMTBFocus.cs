namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// A focus drive.
    /// </summary>
    public interface IMTBFocus
    {
        /// <summary>
        /// Waits until the focus is settled.
        /// </summary>
        /// <param name="timeout">Time in ms to wait.</param>
        /// <returns>false if the focus did not settle in time</returns>
        bool WaitReady(int timeout);

        /// <summary>
        /// Moves the focus by a distance in a unit.
        /// </summary>
        /// <param name="position">The distance in the unit.</param>
        /// <param name="unit">The unit, one of the focus's scales.</param>
        /// <param name="mode">The set mode.</param>
        /// <returns>false if the position could not be set</returns>
        bool SetPosition(double position, string unit, MTBCmdSetModes mode);
    }
}
