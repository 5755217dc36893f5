/*
 * Seconds results are float, so large nanosecond counts lose precision.
 */
namespace JalteDor.Core.Framework
{
	public static class TimerExtension
	{
	    public static ulong NanoSecondsPerSecond = 1000000000;

		public static float FromNanoSecondsToSeconds (this long value)
		{
			return value * .000000001f;
		}

		public static float FromNanoSecondsToSeconds (this ulong value)
		{
			return value * .000000001f;
		}

		public static long FromNanoSecondsToMilliseconds (this long value)
		{
			// Multiplies as double and truncates toward zero, e.g. 1999999 ns gives 1 ms.
			return (long)(value * .000001);
		}
		
		public static long FromMillisecondsToNanoseconds (this long value)
		{
			return value * 1000000;
		}
	
		public static long FromSecondsToNanoseconds (this int value)
		{
			// The long literal widens the product, so int seconds can't overflow.
			return value * 1000000000L;
		}
	}
}
