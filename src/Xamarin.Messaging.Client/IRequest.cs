namespace Xamarin.Messaging.Client
{
    /// <summary>
    ///     Representation for a MQTT message
    /// </summary>
    /// <typeparam name="T">Type of the message</typeparam>
    public interface IRequest<out T>
    {
        /// <summary>
        ///     Contents of the message
        /// </summary>
        T Content { get; }
    }
}
