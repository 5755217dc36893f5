using System;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Get environment info result.
	/// </summary>
	public class GetEnvironmentInfoResult
	{
		/// <summary>
		/// The operating system version.
		/// </summary>
		public Version OsVersion { get; set; }
	}

	/// <summary>
	/// Get environment info.
	/// </summary>
	[Topic("xma/get-env-info")]
	public class GetEnvironmentInfoMessage
	{
	}
}
