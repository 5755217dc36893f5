/*
 * Converts exceptions to bytes and back with BinaryFormatter, and rejects any type not derived
 * from Exception in both directions. Serialize first passes the exception through
 * GetSerializableException, which may rebuild it as plain Exception objects whose messages carry
 * the original type name. Deserialize sets ExceptionBinder as the formatter's Binder, so it
 * resolves every type named in the payload.
 */
namespace Xamarin.Messaging.Client.Serialization
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters;
    using System.Runtime.Serialization.Formatters.Binary;

    using Exceptions;
    using Properties;

    /// <summary>
    /// Serializes and deserializes remote exceptions.
    /// </summary>
    public class ExceptionSerializer : IMessagingSerializer
    {
        /// <summary>
        /// Synchronization lock object.
        /// </summary>
        private static readonly object lockObject = new object();

        /// <summary>
        /// Deserializes a method.
        /// </summary>
        /// <param name="buffer">The buffer containing the data to be deserialized.</param>
        /// <typeparam name="T">The object to be deserialized.</typeparam>
        /// <returns>Returns the object back.</returns>
        public T Deserialize<T>(Byte[] buffer)
        {
            // The check uses the requested T, so callers must ask for Exception or a subtype even
            // when the payload holds something more specific.
            Validate(typeof(T));
            using (MemoryStream stream = new MemoryStream(buffer))
            {
                BinaryFormatter bf = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.CrossAppDomain));
                // A type name that cannot be loaded but contains "Exception" comes back as
                // MessagingException instead of failing.
                bf.Binder = new ExceptionBinder(); 
                bf.AssemblyFormat = FormatterAssemblyStyle.Simple;
                    
                return (T)bf.Deserialize(stream);
            }
        }

        /// <summary>
        ///     Serializes an object into a byte array.
        /// </summary>
        /// <param name="instance">The object to be serialized.</param>
        /// <returns>A byte array containing the serialized object.</returns>
        public Byte[] Serialize(object instance)
        {
            // A null instance throws NullReferenceException here, before Validate runs.
            Validate(instance.GetType());
            using (MemoryStream stream = new MemoryStream())
            {
                // After Validate the instance is an Exception, so the as cast yields a non-null
                // value.
                Exception exception = GetSerializableException(instance as Exception);
                BinaryFormatter bf = new BinaryFormatter(null, new StreamingContext(StreamingContextStates.CrossAppDomain));
                bf.AssemblyFormat = FormatterAssemblyStyle.Simple;
                bf.Serialize(stream, exception);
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
            {
                return ex;
            }
            else if (ex is MessagingRemoteException)
            {
                // The outer MessagingRemoteException type and message are kept, and only its inner
                // chain is rebuilt.
                Exception inner = Simplify(ex.InnerException);
                return new MessagingRemoteException(ex.Message, inner);
            }
            else
            {
                return Simplify(ex);
            }
        }

        private static Exception Simplify(Exception ex)
        {
            // This recurses down the inner chain. For example, A wrapping B becomes an Exception
            // wrapping an Exception, each message naming A or B. Stack traces and custom fields
            // are dropped.
            Exception inner =
                ex.InnerException == null ? ex.InnerException : Simplify(ex.InnerException);
            string message = string.Format(Resources.ExceptionSerializer_Error_OriginalType, ex.GetType().Name, ex.Message);
            return new Exception(message, inner);
        }
    }
}
