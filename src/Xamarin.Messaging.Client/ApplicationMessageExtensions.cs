/*
 * Decodes the framed payloads that ApplicationMessageBuilder produces and turns a raw stream of
 * MQTT messages into typed streams. GetHeader reads the length-prefixed PayloadHeader, and
 * GetContent and GetError use the header length to find the second length-prefixed block. The
 * OfMessage, OfRequest and OfError operators split the stream by correlation id or by error topic
 * before decoding. Decoding failures are logged as warnings and yield an empty header or null
 * instead of throwing.
 */
using System;
using System.Net.Mqtt;
using System.Net.Mqtt.Sdk;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Resource = Xamarin.Messaging.Client.Properties.Resources;
using Xamarin.Messaging.Client.Serialization;

namespace Xamarin.Messaging.Client
{
    public static class ApplicationMessageExtensions
    {
        private static readonly ITracer tracer = Tracer.Get(typeof(ApplicationMessageExtensions));

        /// <summary>
        /// A message counts as an error when its topic contains the segment "/error/" anywhere, not
        /// only at a fixed level.
        /// </summary>
        public static bool IsError(this MqttApplicationMessage message)
        {
            return message.Topic.Contains("/error/");
        }

        public static PayloadHeader GetHeader(this MqttApplicationMessage message, IMessagingSerializer serializer)
        {
            return message.Payload.GetHeader(serializer);
        }

        public static PayloadHeader GetHeader(this byte[] payload, IMessagingSerializer serializer)
        {
            try
            {
                // Bytes 0-3 hold the header length and the header follows from offset 4. A payload
                // too short for this throws, and the catch turns that into an empty header.
                var headerLength = BitConverter.ToInt32(payload, 0);
                var headerBytes = payload.Bytes(4, headerLength);
                var header = serializer.Deserialize<PayloadHeader>(headerBytes);

                // A null deserialization result is replaced with an empty header, so callers never
                // receive null.
                return header ?? new PayloadHeader().Empty();
            }
            catch (Exception e)
            {
                tracer.Warn(e, Resource.ApplicationMessageExtensions_HeaderSerializerError);
                return new PayloadHeader().Empty();
            }
        }

        public static T GetContent<T>(this MqttApplicationMessage message, IMessagingSerializer serializer)
            where T : class
        {
            // For a class type default(T) is null, which is what every failure path returns.
            T content = default(T);

            if (IsError(message))
            {
                return content;
            }

            try
            {
                var header = message.GetHeader(serializer);

                // Content is deserialized only when the header names exactly T, or when T is
                // object. An empty header carries the assembly-qualified object name, which does
                // not match typeof(T).FullName, so for any other T such a message is rejected
                // here.
                if (header.PayloadTypeName == typeof(T).FullName || typeof(T) == typeof(object))
                {
                    var serializedContent = message.Payload;
                    // With an empty header the whole payload is deserialized as the content;
                    // otherwise the content block is cut out after the header.
                    if (!header.IsEmpty())
                    {
                        var headerLength = BitConverter.ToInt32(message.Payload, 0);
                        // Example: with a 10-byte header the content length sits at offset 4+10 =
                        // 14 and the content starts at 8+10 = 18.
                        var contentLength = BitConverter.ToInt32(message.Payload, 4 + headerLength);
                        serializedContent = message.Payload.Bytes(8 + headerLength, contentLength);
                    }

                    content = serializer.Deserialize<T>(serializedContent);
                }
                else
                {
                    tracer.Warn(Resource.ApplicationMessageExtensions_IncompatibleContentType, header.PayloadTypeName, typeof(T));
                }

                return content;
            }
            catch (Exception e)
            {
                tracer.Warn(e, Resource.ApplicationMessageExtensions_ContentSerializerError, message.Topic);
                return content;
            }
        }

        /// <summary>
        /// Returns null for non-error topics and for payloads that cannot be decoded. The exception
        /// is read from the same block position GetContent uses, without checking the header's type
        /// name.
        /// </summary>
        public static Exception GetError(this MqttApplicationMessage message, IMessagingSerializer serializer)
        {
            if (!IsError(message))
            {
                return null;
            }

            try
            {
                var headerLength = BitConverter.ToInt32(message.Payload, 0);
                var exceptionLength = BitConverter.ToInt32(message.Payload, 4 + headerLength);
                var serializedContent = message.Payload.Bytes(8 + headerLength, exceptionLength);

                var exception = serializer.Deserialize<Exception>(serializedContent);
                return exception;
            }
            catch (Exception e)
            {
                tracer.Warn(e, Resource.ApplicationMessageExtensions_ExceptionSerializerError, message.Topic);
                return null;
            }
        }

        /// <summary>
        /// Matching is left to the evaluator, unlike the overload below, which needs an exact
        /// string match.
        /// </summary>
        public static IObservable<MqttApplicationMessage> OfTopic(this IObservable<MqttApplicationMessage> receiver, string topic, IMqttTopicEvaluator topicEvaluator)
        {
            return receiver.Where(m => topicEvaluator.Matches(m.Topic, topic));
        }

        public static IObservable<MqttApplicationMessage> OfTopic(this IObservable<MqttApplicationMessage> receiver, string topic)
        {
            return receiver.Where(m => m.Topic == topic);
        }

        public static IObservable<T> OfMessage<T>(this IObservable<MqttApplicationMessage> receiver, IMessagingSerializer serializer, Func<MqttApplicationMessage, bool> predicate = null) where T : class
        {
            try
            {
                // Delivery moves onto NewThreadScheduler before the header is parsed, so decoding
                // and downstream observers do not run on the thread that produced the message.
                // Only messages with an empty correlation id pass, which leaves requests to
                // OfRequest.
                var subRecieve = receiver.ObserveOn(NewThreadScheduler.Default)
                    .Where(m => m.GetHeader(serializer).CorrelationId == Guid.Empty);

                if (predicate != null)
                {
                    subRecieve = subRecieve.Where(predicate);
                }

                // Messages whose content does not decode to T produce null and are dropped here.
                return subRecieve.Select(m => m.GetContent<T>(serializer))
                    .Where(c => c != null);
            }
            catch (Exception e)
            {
                // This catch only covers building the pipeline; failures while messages flow are
                // caught inside GetHeader and GetContent.
                tracer.Warn(e, e.Message);
                return Observable.Empty<T>();
            }
        }

        public static IObservable<IRequest<T>> OfRequest<T>(this IObservable<MqttApplicationMessage> receiver, IMessagingSerializer serializer, Func<MqttApplicationMessage, bool> predicate = null) where T : class
        {
            try
            {
                var subRecieve = receiver.ObserveOn(NewThreadScheduler.Default)
                    .Where(m => m.GetHeader(serializer).CorrelationId != Guid.Empty);

                if (predicate != null)
                {
                    subRecieve = subRecieve.Where(predicate);
                }

                // Unlike OfMessage, null content is not filtered out, so a request of the wrong
                // type still arrives with its sender and correlation id and a null Content.
                return subRecieve.Select(m => new Request<T>
                {
                    SenderId = m.GetHeader(serializer).SenderId,
                    CorrelationId = m.GetHeader(serializer).CorrelationId,
                    Topic = m.Topic,
                    Content = m.GetContent<T>(serializer)
                });
            }
            catch (Exception e)
            {
                tracer.Warn(e, e.Message);
                return Observable.Empty<IRequest<T>>();
            }
        }

        public static IObservable<Exception> OfError(this IObservable<MqttApplicationMessage> receiver, IMessagingSerializer serializer, Func<MqttApplicationMessage, bool> predicate = null)
        {
            try
            {
                // Only error topics pass; each is decoded with GetError, and those that cannot be
                // decoded are dropped.
                var subRecieve = receiver.ObserveOn(NewThreadScheduler.Default)
                    .Where(m => m.IsError());

                if (predicate != null)
                {
                    subRecieve = subRecieve.Where(predicate);
                }

                return subRecieve.Select(m => m.GetError(serializer))
                    .Where(e => e != null);
            }
            catch (Exception e)
            {
                tracer.Warn(e, e.Message);
                return Observable.Empty<Exception>();
            }
        }

        /// <summary>
        /// Fills the given header with the sentinel values that IsEmpty checks for: an empty
        /// correlation id, an empty sender and the assembly-qualified object type name.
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
            // All three fields must hold the sentinels. A header written by
            // ApplicationMessageBuilder never matches, since it requires a non-empty sender and
            // stores FullName.
            return
                header.CorrelationId == Guid.Empty
                    && header.SenderId == string.Empty
                    && header.PayloadTypeName == typeof(object).AssemblyQualifiedName;
        }
    }
}
