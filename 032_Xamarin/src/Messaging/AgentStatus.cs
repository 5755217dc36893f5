namespace Xamarin.Messaging
{
    /// <summary>
    ///     Represents Xamarin Messaging agent status within an application.
    /// </summary>
    public enum AgentStatus
    {
        /// <summary>
        ///     The Xamarin Messaging agent is installing.
        /// </summary>
        Installing,

        /// <summary>
        ///     The Xamarin Messaging agent is starting.
        /// </summary>
        Starting,

        /// <summary>
        ///     The Xamarin Messaging agent is running.
        /// </summary>
        Running,

        /// <summary>
        ///     The Xamarin Messaging agent is stopping.
        /// </summary>
        Stopping,

        /// <summary>
        ///     The Xamarin Messaging agent has failed.
        /// </summary>
        Failed,

        /// <summary>
        ///     The status of the Xamarin Messaging agent is unknown.
        /// </summary>
        Unknown
    }
}
