/*
 * Identifies an agent by name and version and derives from them an MQTT client id, an install
 * folder, a zip name and an executable path. The version defaults to the broker's own version. The
 * client id is fixed at construction; the target path can be overridden and otherwise falls back
 * to a default under the XMA root.
 */
using System;
using System.Linq;
using System.IO;

namespace Xamarin.Messaging
{
	/// <summary>
	/// Agent info to uniquely identify an agent
	/// </summary>
	public class AgentInfo
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.AgentInfo"/> class
		/// with the current process version.
		/// </summary>
		/// <param name="name">Name.</param>
		public AgentInfo(string name) : this(name, BrokerInfo.Version)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Xamarin.Messaging.AgentInfo"/> class
		/// with the specified parameters
		/// </summary>
		/// <param name="name">Name.</param>
		/// <param name="version">Version.</param>
		public AgentInfo(string name, string version)
		{
			Name = name;
			Version = version;
			// The id is computed once here, so it can't drift from Name and Version, which have no
			// setters.
			ClientId = GenerateClientId();
		}

		private string targetPath;

		/// <summary>
		/// Gets the display name with the format [Name] [Version]
		/// </summary>
		/// <value>The display name.</value>
		public string DisplayName
		{
			get
			{
				return Name + " " + Version;
			}
		}

		/// <summary>
		/// Gets the name of the agent.
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; }

		/// <summary>
		/// Gets the version of the agent.
		/// </summary>
		/// <value>The version.</value>
		public string Version { get; }

		/// <summary>
		/// Gets a client id to be used with MQTT.
		/// We take advantage of the [Name] [Version] and generate
		/// a client id out of the name and version concatenated.
		/// </summary>
		/// <value>The agent client id.</value>
		public string ClientId { get; }

		/// <summary>
		/// Gets or sets the target path.
		/// </summary>
		/// <value>The target path.</value>
		public string TargetPath
		{
			get
			{
				if (string.IsNullOrEmpty(targetPath))
				{
					targetPath = Path.Combine(MessagingConstants.XmaRootPath, "Agents", Name, Version);
				}

				return targetPath;
			}
			set
			{
				targetPath = value;
			}
		}

		/// <summary>
		/// Gets the name of the zip file.
		/// </summary>
		/// <value>The name of the zip file.</value>
		public string ZipFilename =>
			Name + ".zip";

		/// <summary>
		/// Gets the target assembly file.
		/// </summary>
		/// <value>The target assembly.</value>
		public string TargetFile =>
			Path.Combine(TargetPath, Name + ".exe");

		string GenerateClientId()
		{
			var value = Name + Version;
			return new string(value.Where(x => char.IsLetterOrDigit(x)).ToArray());
		}
	}
}
