/*
 * Launch flags for apps, including watch app modes.
 */
using System;

namespace Xamarin.MacDev
{
    [Flags]
    public enum LaunchMode
    {
        Default = 1,

        WatchOS1 = 1 << 1,
        WatchOS2 = 1 << 2,

        WatchDefault = 0,
        WatchGlance = 1 << 5,
        WatchNotification = 1 << 6,

        /// <summary>
        /// AND a value with this mask (96) to get its watch mode alone, e.g. 34 &amp; 96 = 32,
        /// WatchGlance.
        /// </summary>
        WatchModeMask = WatchGlance | WatchNotification,
    }
}
