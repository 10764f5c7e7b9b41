namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// A fan of an incubation: its position is its speed.
    /// </summary>
    public interface IMTBIncubationFan
    {
        /// <summary>
        /// Sets the speed of the fan.
        /// </summary>
        /// <param name="position">The speed.</param>
        /// <param name="mode">The set mode.</param>
        /// <param name="timeout">Time in ms a synchronous command waits; below 0: the component's sync timeout.</param>
        /// <returns>false if the speed could not be set</returns>
        bool SetPosition(int position, MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// Gets the speed of the fan.
        /// </summary>
        int GetPosition();
    }
}
