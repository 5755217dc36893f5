/*
 * Defines publish priority levels with fixed numeric values. Because Low is 0, a default
 * MessagePriority is Low.
 */
namespace Xamarin.Messaging
{
    /// <summary>
    /// Spcifies the priority values available when making a publish request. Both medium and high priority messages, although they have different values,
    /// will routinely be prioritized over low priority messages.
    /// </summary>
    public enum MessagePriority
    {
        Low = 0,
        Medium = 1,
        High = 2,
    }
}
