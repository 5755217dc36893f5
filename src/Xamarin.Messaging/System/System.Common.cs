/*
 * Bit, byte-slice, exception and event helpers shared by the rest of the library. ByteExtensions
 * reads and changes single bits and slices byte arrays. The bit helpers return new values, because
 * a byte is passed by value. Normalize and FullMessage reduce an exception or its chain of inner
 * exceptions to one value. InvokeSafely calls every subscriber of an event even when some of them
 * throw, logs each failure through a shared tracer, and then rethrows the last failure unless the
 * caller asks to swallow it.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;

namespace System
{
	public static class ByteExtensions
	{
		/// <summary>
		/// Bit 0 is the least significant bit, e.g. IsSet(0x05, 2) computes 0x05 &amp; 0x04, which
		/// is non-zero, so it returns true.
		/// </summary>
		public static bool IsSet (this byte @byte, int bit)
		{
			if (bit > 7) {
				throw new ArgumentOutOfRangeException (nameof (bit), Xamarin.Messaging.Properties.Resources.ByteExtensions_InvalidBitPosition);
			}

			return (@byte & (1 << bit)) != 0;
		}

		public static byte Set (this byte @byte, int bit)
		{
			if (bit > 7) {
				throw new ArgumentOutOfRangeException (nameof (bit), Xamarin.Messaging.Properties.Resources.ByteExtensions_InvalidBitPosition);
			}

			// Assigning to the parameter only changes the local copy, so callers must use the
			// returned value, e.g. Set(0x01, 7) returns 0x81.
			return @byte |= (byte)(1 << bit);
		}

		public static byte Unset(this byte @byte, int bit)
		{
			if (bit > 7) {
				throw new ArgumentOutOfRangeException (nameof (bit), Xamarin.Messaging.Properties.Resources.ByteExtensions_InvalidBitPosition);
			}

			// The mask has every bit but the chosen one set, e.g. Unset(0xFF, 7) returns 0x7F.
			return @byte &= (byte)~(1 << bit);
		}

		/// <summary>
		/// Returns a given number of leftmost bits within a byte
		/// </summary>
		/// <returns>The bits.</returns>
		/// <param name="byte">Byte.</param>
		/// <param name="count">The number of bits to return.</param>
		public static byte Bits (this byte @byte, int count)
		{
			// Shift the requested bits to the right.
			return (byte)(@byte >> (8 - count));
		}

		/// <summary>
		/// Returns a given number of bits within a byte.
		/// </summary>
		/// <returns>The bits.</returns>
		/// <param name="byte">The byte from where bits are returned by this method.</param>
		/// <param name="index">Index of the bit to start.</param>
		/// <param name="count">Number of bits to return.</param>
		public static byte Bits (this byte @byte, int index, int count)
		{
			// Here the index counts from 1 at the most significant bit, unlike the 0-based,
			// least-significant-first numbering of IsSet, Set and Unset.
			if (index < 1 || index > 8) {
				throw new ArgumentOutOfRangeException (nameof (index), Xamarin.Messaging.Properties.Resources.ByteExtensions_InvalidByteIndex);
			}

			// Set to zero all bits that we don't want to return.
			if (index > 1) {
				// Clears the index - 1 leading bits (bit positions 7 down to 9 - index) so that
				// they can't leak into the result, e.g. for 0b10110110 with index 3 this clears
				// bits 7 and 6, giving 0b00110110.
				for (int i = 1; i < index; i++) {
					@byte = Unset (@byte, 8 - i);
				}
			}
			// Shift the requested bits to the left and returns a byte
			// with the required number of bits starting to the right.
			var shifted = (byte)(@byte << (index - 1));

			// The byte cast before this shift drops the bits pushed past bit 7, so the right shift
			// keeps only count bits, e.g. 0b00110110 << 2 is 0b11011000, and shifting right by 6
			// gives 0b11 = 3.
			return (byte)(shifted >> (8 - count));
		}

		public static byte Byte(this byte[] bytes, int index)
		{
			// An index past the end yields 0 rather than an exception, because FirstOrDefault
			// returns the default byte for an empty sequence.
			return bytes.Skip(index).Take(1).FirstOrDefault();
		}

		public static byte[] Bytes(this byte[] bytes, int fromIndex)
		{
			// Always returns a new array, which is empty when fromIndex is at or past the end.
			return bytes.Skip(fromIndex).ToArray();
		}

		public static byte[] Bytes(this byte[] bytes, int fromIndex, int count)
		{
			// Skip and Take stop at the end of the array, so an overlong count returns only the
			// bytes that exist.
			return bytes.Skip(fromIndex).Take(count).ToArray();
		}
	}

	/// <summary>
	/// Messaging exception extensions.
	/// </summary>
	public static class MessagingExceptionExtensions
    {
        /// <summary>
        /// Normalizes the specified exception. In case of an <c>AggregateException</c> instance
		/// with one inner exception, returns the first inner exception. Flatten it, if it has
		/// many inner exceptions.
        /// </summary>
        /// <returns>A normalized exception instance.</returns>
        /// <param name="ex">The exception to normalize.</param>
        public static Exception Normalize(this Exception ex)
        {
            if (ex == null)
            {
                return null;
            }

            var aggregateException = ex as AggregateException;
            if (aggregateException == null)
            {
                return ex;
            }

            // Flatten merges nested AggregateExceptions into a single list, so one real failure
            // wrapped twice still counts as one inner exception.
            aggregateException = aggregateException.Flatten();
            if (aggregateException.InnerExceptions != null && aggregateException.InnerExceptions.Count == 1)
            {
                // With exactly one inner exception, the recursion returns that exception itself.
                // With zero or several, the flattened aggregate is returned.
                return aggregateException.InnerExceptions[0].Normalize();
            }

            return aggregateException;
        }

        /// <summary>
        /// Gets the full message of an exception and its inner-exceptions.
        /// </summary>
        /// <returns>The exception message.</returns>
        /// <param name="ex">The exception to get the message from.</param>
        public static string FullMessage(this Exception ex)
        {
            // Builds one line per exception, outermost first, e.g. an outer exception "A" with
            // inner "B" gives "A" and "B" on separate lines.
            var messageBuilder = new StringBuilder();
            return GetMessage(ex, messageBuilder);
        }

        static string GetMessage(Exception ex, StringBuilder messageBuilder)
        {
            // Expects a non-null exception, since its Message is read directly.
            messageBuilder.AppendLine(ex.Message);

            if (ex.InnerException != null)
            {
                return GetMessage(ex.InnerException, messageBuilder);
            }
            
            return messageBuilder.ToString();
        }
    }

    public static class EventExtensions 
    {
        /// <summary>
        /// One tracer is shared by both InvokeSafely overloads for logging subscriber failures.
        /// </summary>
        static readonly ITracer tracer = Tracer.Get(typeof(EventExtensions));

        public static void InvokeSafely(this EventHandler handler, object sender, EventArgs e, string errorLogMessage = null, bool handleError = false) 
        {
            ExceptionDispatchInfo errorInfo = null;
            // Each delegate is invoked on its own, so one failing subscriber doesn't keep later
            // subscribers from running.
            foreach (EventHandler subscriber in handler?.GetInvocationList() ?? new Delegate[0]) 
            {
				try
				{
					subscriber?.Invoke(sender, e);
				} 
                catch (Exception ex) 
                {
                    tracer.Error(ex, errorLogMessage ?? ex.Message);
                    // Only the most recent failure is kept, and earlier captures are overwritten,
                    // so only the last one can be rethrown.
                    errorInfo = ExceptionDispatchInfo.Capture(ex);
                }
            }   

            if (!handleError && errorInfo != null) 
            {
                // ExceptionDispatchInfo rethrows with the subscriber's original stack trace, after
                // all subscribers have run.
                errorInfo.Throw();
            }
        }

		public static void InvokeSafely<T>(this EventHandler<T> handler, object sender, T e, string errorLogMessage = null, bool handleError = false) 
		{
			ExceptionDispatchInfo errorInfo = null;
			// Same flow as the non-generic overload, for handlers with typed event arguments.
			foreach (EventHandler<T> subscriber in handler?.GetInvocationList() ?? new Delegate[0]) 
            {
				try
				{
					subscriber?.Invoke(sender, e);
				} 
                catch (Exception ex) 
                {
					tracer.Error(ex, errorLogMessage ?? ex.Message);
                    errorInfo = ExceptionDispatchInfo.Capture(ex);
                }
			}   

			// With handleError set to true, failures are only logged and the caller continues.
			if (!handleError && errorInfo != null) 
            {
                errorInfo.Throw();
			}
		}
	}
}
