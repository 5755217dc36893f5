/*
 * Message handling states; Sending is the default, with numeric value zero.
 */
namespace Xamarin.Messaging
{
    public enum MessageStatus
    {
        Sending,
        Handling,
        Handled,
        Received,
        Cancelled,
        Sent,
        Succeeded
    }
}
