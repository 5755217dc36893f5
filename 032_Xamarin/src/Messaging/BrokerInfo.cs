/*
 * Reports the broker's fixed name and its version, which is taken from the assembly's build
 * metadata.
 */
namespace Xamarin.Messaging
{
	/// <summary>
	/// Broker info.
	/// </summary>
	public static class BrokerInfo
	{
		/// <summary>
		/// Gets the name (Broker).
		/// </summary>
		/// <value>The name.</value>
		public static string Name
		{
			get
			{
				return "Broker";
			}
		}

		/// <summary>
		/// Gets the version using the format [Major.Minor.Build.Revision] e.g 99.1.0.123
		/// </summary>
		/// <value>The version.</value>
		public static string Version
		{
			get
			{
				// ThisAssembly.Version is a constant, so this returns the value built into the
				// assembly.
				var version = ThisAssembly.Version;
				return version;
			}
		}
	}
}
