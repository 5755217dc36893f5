/*
 * Converts exceptions to and from bytes with BinaryFormatter, and rejects any type not derived
 * from Exception in both directions. When writing, an exception that fails IsSerializable is
 * rebuilt into plain Exception objects whose messages carry the original type name. When reading,
 * ExceptionBinder limits which types may be bound.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client.Serialization
{
	/// <summary>
	/// A serializer that handles exceptions.
	/// </summary>
	public class ExceptionSerializer : IMessagingSerializer
	{
		static readonly object lockObject = new object();

        /// <inheritdoc />
		public T Deserialize<T>(byte[] buffer)
		{
			Validate(typeof(T));

			using (var stream = new MemoryStream(buffer))
			{
				// Both directions use a CrossAppDomain streaming context and simple assembly
				// names, so the two formatter setups must stay matched.
				var formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.CrossAppDomain));
				formatter.Binder = new ExceptionBinder();
				formatter.AssemblyFormat = FormatterAssemblyStyle.Simple;

				return (T)formatter.Deserialize(stream);
			}
		}

        /// <inheritdoc />
		public byte[] Serialize(object instance)
		{
			Validate(instance.GetType());

			using (var stream = new MemoryStream())
			{
				var ex = GetSerializableException(instance as Exception);

				var formatter = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.CrossAppDomain));
				formatter.AssemblyFormat = FormatterAssemblyStyle.Simple;

				formatter.Serialize(stream, ex);
				return stream.ToArray();
			}
		}

		private static void Validate(Type type)
		{
			if (!IsException(type))
			{
				throw new MessagingException(string.Format(Resources.ExceptionSerializer_InvalidType, type));
			}
		}

		private static bool IsException(Type type)
		{
			return typeof(Exception).IsAssignableFrom(type);
		}

		private static Exception GetSerializableException(Exception ex)
		{
			if (ex.IsSerializable())
				return ex;

			// A remote exception is rebuilt as the same type with its message, and only its inner
			// chain is simplified.
			if (ex is MessagingRemoteException)
			{
				var innerEx = Simplify(ex.InnerException);
				return new MessagingRemoteException(ex.Message, innerEx);
			}

			return Simplify(ex);
		}

		private static Exception Simplify(Exception ex)
		{
			// This recurses down the InnerException chain, so an exception with two inner levels
			// yields three new nested Exception objects.
			var innerEx = ex.InnerException == null ? ex.InnerException : Simplify(ex.InnerException);
			var errorMessage = string.Format(Resources.ExceptionSerializer_Error_OriginalType, ex.GetType().Name, ex.Message);

			return new Exception(errorMessage, innerEx);
		}
	}
}
