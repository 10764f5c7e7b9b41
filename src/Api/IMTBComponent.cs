namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Identity of an MTB object.
    /// </summary>
    public interface IMTBIdent
    {
        /// <summary>
        /// ID.
        /// </summary>
        string ID { get; }

        /// <summary>
        /// Name.
        /// </summary>
        string Name { get; }
    }

    /// <summary>
    /// An MTB object that reports errors.
    /// </summary>
    public interface IMTBBase
    {
        /// <summary>
        /// Raised when the object reports an error.
        /// </summary>
        event MTBErrorHandler MTBErrorEvent;
    }

    /// <summary>
    /// A component: locked and monitored by clients.
    /// </summary>
    public interface IMTBComponent
    {
        /// <summary>
        /// The component is locked by a client.
        /// </summary>
        bool IsLocked { get; }

        /// <summary>
        /// Locks the component for a client.
        /// </summary>
        /// <returns>false if the client has locked it already</returns>
        bool Lock(string clientID);

        /// <summary>
        /// Unlocks the component.
        /// </summary>
        /// <returns>false if the component is not locked by the client</returns>
        bool Unlock(string clientID);

        /// <summary>
        /// Starts the monitoring of the component for a client.
        /// </summary>
        /// <returns>false if the client is unknown or monitors already</returns>
        bool StartMonitoring(string clientID);

        /// <summary>
        /// Stops the monitoring of the component for a client.
        /// </summary>
        /// <returns>false if the client does not monitor</returns>
        bool StopMonitoring(string clientID);

        /// <summary>
        /// Raised when the component is locked or unlocked.
        /// </summary>
        event MTBLockingChangedHandler MTBLockingChangedEvent;
    }
}
