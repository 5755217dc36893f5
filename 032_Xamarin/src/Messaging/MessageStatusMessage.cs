/*
 * Describes the result of handling one message: which client it concerns, the topic template and
 * the topic evaluated for the specific message, a status and the time taken. Create fills all of
 * these in one step, using a topic generator supplied by the caller.
 */
namespace Xamarin.Messaging
{
	/// <summary>
	/// The publish result information.
	/// </summary>
	[Topic("xma/message-status")]
	public class MessageStatusMessage
	{
		/// <summary>
		/// Creates the publish result for the specified message, topic generator, clientId, status and total amount of time in milliseconds
		/// </summary>
		/// <returns>The create.</returns>
		/// <param name="message">Message.</param>
		/// <param name="topicGenerator">Topic generator.</param>
		/// <param name="clientId">Client identifier.</param>
		/// <param name="status">Status.</param>
		/// <param name="totalMs">Total milliseconds.</param>
		/// <typeparam name="TMessage">The 1st type parameter.</typeparam>
		public static MessageStatusMessage Create<TMessage>(
			TMessage message,
			ITopicGenerator topicGenerator,
			string clientId,
			MessageStatus status,
			int totalMs = 0)
		{
			// The template is looked up by the static type TMessage, not by the runtime type of
			// the message, so callers should pass the concrete contract type.
			var publishTopic = topicGenerator.GetPublishTopic<TMessage>();

			// Topic keeps the template as the generator returned it, while EvaluatedTopic holds
			// the generator's result for this particular message instance. When totalMs is
			// omitted, TotalMilliseconds is 0.
			var result = new MessageStatusMessage
			{
				Topic = publishTopic,
				EvaluatedTopic = topicGenerator.GetTopic(publishTopic, message),
				ClientId = clientId,
				Status = status,
				TotalMilliseconds = totalMs
			};

			return result;
		}

		/// <summary>
		/// The client unique identifier.
		/// </summary>
		/// <returns>The client identifier.</returns>
		public string ClientId { get; set; }

		/// <summary>
		/// The publish topic.
		/// </summary>
		/// <returns>The topic.</returns>
		public string Topic { get; set; }

		/// <summary>
		/// The evaluated topic.
		/// </summary>
		/// <returns>The evaluated topic.</returns>
		public string EvaluatedTopic { get; set; }

		/// <summary>
		/// The message status.
		/// </summary>
		/// <returns>The status.</returns>
		public MessageStatus Status { get; set; }

		/// <summary>
		/// The total milliseconds it took for the message to be processed.
		/// </summary>
		/// <returns>The milliseconds.</returns>
		public int TotalMilliseconds { get; set; }
	}
}
