/*
 * Kinds of status change; AppTerminated is zero, so an unset State reads as it.
 */
namespace Xamarin.Messaging.Profiler
{
    public enum StatusChangedState
    {
        AppTerminated,
        ErrorOccurred,
        OutputReceived,
    }
}
