/*
 * Maps a single device family to the lowercase string used for it in Apple API values, with "tvOS"
 * for Tv. Any value that is not one of the five listed members, including a combination of
 * members, throws ArgumentOutOfRangeException.
 */
using System;

namespace Xamarin.MacDev
{
    public static class AppleDeviceFamilyExtensions
    {
        public static string ToAppleApiString(this AppleDeviceFamily family)
        {
            switch (family)
            {
                case AppleDeviceFamily.Tv:
                    return "tvOS";
                case AppleDeviceFamily.Watch:
                    return "watch";
                case AppleDeviceFamily.Phone:
                    return "iphone";
                case AppleDeviceFamily.Pad:
                    return "ipad";
                case AppleDeviceFamily.Pod:
                    return "ipod";
                default:
                    throw new ArgumentOutOfRangeException($"Unknown device family: {family}");
            }
        }
    }
}
