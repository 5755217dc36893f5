/*
 * Plain settable carrier for a received request: the sender id, the source topic, a Guid that
 * correlates it with its reply, and the typed content.
 */
using System;

namespace Xamarin.Messaging.Client
{
    /// <summary>
    /// Has no behavior of its own; every member is an auto-property implementing IRequest&lt;T&gt;.
    /// </summary>
    internal class Request<T> : IRequest<T>
    {
        #region IMessage implementation

        /// <summary>The id of the entity that sent the request</summary>
        public string SenderId { get; set; }

        /// <summary>
        ///     The topic the request is being sent from
        /// </summary>
        public string Topic { get; set; }

        /// <summary>
        ///     An unique identifier for the request
        /// </summary>
        public Guid CorrelationId { get; set; }

        /// <summary>The content of the request</summary>
        public T Content { get; set; }

        #endregion
    }
}
