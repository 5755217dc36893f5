/*
 * Reads messages laid out as length-prefixed header then content. GetHeader decodes the header,
 * GetContent checks the header's type name before deserializing the content block, and GetError
 * decodes the content of error-topic messages as an Exception. The OfMessage, OfRequest and
 * OfError operators split one incoming stream: messages without a correlation id become plain
 * content, those with one become requests, and error topics become exceptions. Each operator moves
 * observation to a new thread before filtering.
 */
using System;
using System.Net.Mqtt;
using System.Net.Mqtt.Client;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

using Xamarin.Messaging.Client.Properties;
using Xamarin.Messaging.Client.Serialization;

namespace Xamarin.Messaging.Client
{
    public static class ApplicationMessageExtensions
    {
        private static readonly ITracer tracer = Tracer.Get(typeof(ApplicationMessageExtensions));

        /// <summary>
        /// Decided by topic alone: any topic containing the /error/ segment is treated as an error,
        /// whatever the payload holds.
        /// </summary>
        public static bool IsError(this ApplicationMessage message)
        {
            return message.Topic.Contains("/error/");
        }

        public static PayloadHeader GetHeader(this ApplicationMessage message, IMessagingSerializer serializer)
        {
            return message.Payload.GetHeader(serializer);
        }

        /// <summary>
        /// Reads the Int32 at offset 0 as the header length and deserializes that many bytes
        /// starting at offset 4. With the builder's layout, a 40-byte header occupies bytes 4 to
        /// 43. Any failure, such as a payload shorter than its prefix claims, is logged and yields
        /// an empty header instead of an exception.
        /// </summary>
        public static PayloadHeader GetHeader(this byte[] payload, IMessagingSerializer serializer)
        {
            try
            {
                // Grab the serialized message envelope length
                var headerLength = BitConverter.ToInt32(payload, 0);

                // Grab just the serialized message envelope (from the complete payload schema)
                var headerData = payload.Bytes(4, headerLength);

                // Deserialize the message header (sender id, correlation id, content type)
                var header = serializer.Deserialize<PayloadHeader>(headerData);

                return header;
            }
            catch (Exception ex)
            {
                tracer.Warn(ex, ex.Message);
                // The empty header is the marker IsEmpty later recognizes, so GetContent treats
                // the whole payload as content.
                return new PayloadHeader().Empty();
            }
        }

        public static T GetContent<T>(this ApplicationMessage message, IMessagingSerializer serializer)
            where T : class
        {
            T result = null;

            // Error messages carry a serialized exception rather than a T, so content readers get
            // null for them; GetError reads those.
            if (message.IsError())
            {
                return result;
            }

            try
            {
                // First get the message envelope the get the payload type name (fully qualified name)
                var header = message.GetHeader(serializer);
                // Content is deserialized only when the header's type name equals T's full name,
                // or when T is object, which accepts any payload. A mismatch is logged and returns
                // null.
                if (header.PayloadTypeName == typeof(T).FullName || typeof(T) == typeof(object))
                {
                    // Check if there's a header
                    var payload = message.Payload;

                    // Header empty, payload has only the content serialized, so use it
                    if (!header.IsEmpty())
                    {
                        // Skips the 4-byte header length and the header, reads the content length
                        // found there, then takes the content after that second prefix. With a
                        // 40-byte header the content length is at offset 44 and the content starts
                        // at 48.
                        var offset = BitConverter.ToInt32(message.Payload, 0);
                        var length = BitConverter.ToInt32(message.Payload, 4 + offset);
                        var actualContent = message.Payload.Bytes(8 + offset, length);
                        payload = actualContent;
                    }

                    // Deserialize the content object from its bytes
                    result = serializer.Deserialize<T>(payload);
                }
                else
                {
                    tracer.Warn(Resources.ApplicationMessageExtensions_IncompatibleContentType, header.PayloadTypeName, typeof(T));
                }
            }
            catch (Exception ex)
            {
                // Deserialization or layout errors are logged with the topic and give a null
                // result, so subscribers receive null rather than an error.
                tracer.Error(ex, Resources.ApplicationMessageExtensions_ContentSerializerError, message.Topic);
            }

            return result;
        }

        /// <summary>
        /// Unlike GetContent, this has no try block, so layout or deserialization failures reach
        /// the caller.
        /// </summary>
        public static Exception GetError(this ApplicationMessage message, IMessagingSerializer serializer)
        {
            if (!message.IsError())
            {
                return null;
            }

            // Grab the serialized message envelope length
            var headerLength = BitConverter.ToInt32(message.Payload, 0);
            var contentLength = BitConverter.ToInt32(message.Payload, 4 + headerLength);

            // Grab just the serialized message content (from the complete payload schema)
            var messageContent = message.Payload.Bytes(8 + headerLength, contentLength);

            // Deserialize the message content
            return serializer.Deserialize<Exception>(messageContent);
        }

        public static IObservable<T> OfMessage<T>(this IObservable<ApplicationMessage> receiver, Func<ApplicationMessage, bool> predicate, IMessagingSerializer serializer)
            where T : class
        {
            // ObserveOn with the new-thread scheduler keeps header parsing and deserialization off
            // the thread that delivers messages. A Guid.Empty correlation id marks a one-way
            // message, so requests are left out here.
            return receiver.ObserveOn(NewThreadScheduler.Default)
                           .Where(m => m.GetHeader(serializer).CorrelationId == Guid.Empty)
                           .Where(predicate)
                           .Select(m => m.GetContent<T>(serializer));
        }

        public static IObservable<IRequest<T>> OfRequest<T>(this IObservable<ApplicationMessage> receiver, Func<ApplicationMessage, bool> predicate, IMessagingSerializer serializer)
            where T : class
        {
            // Sender and correlation id are copied from the header into each Request<T>, together
            // with the topic and the decoded content. The content is null if the type does not
            // match.
            return receiver.ObserveOn(NewThreadScheduler.Default)
                           .Where(m => m.GetHeader(serializer).CorrelationId != Guid.Empty)
                           .Where(predicate)
                           .Select(m => new Request<T>
                                        {
                                            SenderId = m.GetHeader(serializer).SenderId,
                                            CorrelationId = m.GetHeader(serializer).CorrelationId,
                                            Topic = m.Topic,
                                            Content = m.GetContent<T>(serializer)
                                        });
        }

        public static IObservable<Exception> OfError(this IObservable<ApplicationMessage> receiver, Func<ApplicationMessage, bool> predicate, IMessagingSerializer serializer)
        {
            return receiver.ObserveOn(NewThreadScheduler.Default)
                           .Where(m => m.IsError())
                           .Where(predicate)
                           .Select(m => m.GetError(serializer));
        }

        /// <summary>
        /// Mutates and returns the given header. The assembly-qualified object name it sets differs
        /// from the FullName the builder writes, so a built message never looks empty.
        /// </summary>
        private static PayloadHeader Empty(this PayloadHeader header)
        {
            header.CorrelationId = Guid.Empty;
            header.SenderId = string.Empty;
            header.PayloadTypeName = typeof(object).AssemblyQualifiedName;

            return header;
        }

        private static bool IsEmpty(this PayloadHeader header)
        {
            return header.CorrelationId == Guid.Empty &&
                   header.SenderId == string.Empty &&
                   header.PayloadTypeName == typeof(object).AssemblyQualifiedName;
        }
    }
}
