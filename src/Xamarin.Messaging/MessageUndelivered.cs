/*
 * Holds a message that could not be delivered: its topic, sender and raw payload.
 */
using System.Net.Sockets;

namespace Xamarin.Messaging
{
	public class MessageUndelivered
    {
        public string Topic { get; set; }
		public string SenderId { get; set; }
        public byte[] Payload { get; set; }
    }
}
