// ReSharper disable once CheckNamespace
namespace Xamarin.Messaging
{
    /// <summary>
    /// Declared from low to high, so Low=0, Medium=1 and High=2 compare in priority order.
    /// </summary>
    public enum MessagePriority
    {
        Low,
        Medium,
        High,
        Normal = Medium,
        AtLeastOnce = Medium
    }
}
