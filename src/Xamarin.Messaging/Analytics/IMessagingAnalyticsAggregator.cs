/*
 * Adds one named value to an analytics event in progress, as Connection does.
 */
namespace Xamarin.Messaging.Analytics
{
	public interface IMessagingAnalyticsAggregator
	{
		void Aggregate(string property, object data);
	}
}
