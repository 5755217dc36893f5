/*
 * Metadata serialized ahead of every payload: the sender, the request correlation id and the
 * content type name.
 */
using System;

namespace Xamarin.Messaging.Client
{
    public class PayloadHeader
    {
        public Guid CorrelationId { get; set; }
        public string SenderId { get; set; }
        public string PayloadTypeName { get; set; }
    }
}
