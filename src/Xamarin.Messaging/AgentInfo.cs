/*
 * AgentInfo describes an agent by name and version. From these it derives a client id made only of
 * letters and digits, and an install location under the XMA path.
 */
using System;
using System.IO;
using System.Linq;

using Xamarin.Messaging;

namespace Xamarin.Messaging
{
    public class AgentInfo
    {
        /// <summary>
        /// Stays null until TargetPath is first read or set.
        /// </summary>
        string targetPath;

        public AgentInfo(string name) : this(name, ThisAssembly.Version)
        {
        }

		public AgentInfo(string name, string version)
        {
            Name = name;
            Version = version;
            // Computed once here, so the id can't drift from Name and Version, e.g. name "Build"
            // with version "1.2.3" gives "Build123".
            ClientId = GenerateClientId();
        }

        public string DisplayName => $"{Name} {Version}";

        public string Name { get; }
        public string Version { get; }
        public string ClientId { get; }

        public string TargetPath
        {
            get
            {
                // A null or empty value falls back to the default path, so setting null restores
                // the default.
                if (string.IsNullOrEmpty(targetPath))
                {
					// The default is XMA/Agents/<Name>/<Version> under the current user's home
					// directory.
					targetPath = Path.Combine (MessagingContext.GetXmaPath (), "Agents", Name, Version);
                }
                return targetPath;
            }
            set
            {
                targetPath = value;
            }
        }

        public string ZipFilename => $"{Name}.zip";
        public string TargetFile => Path.Combine(TargetPath, $"{Name}.exe");

        string GenerateClientId()
        {
            string name = Name + Version;
            return new string(name.Where(x => char.IsLetterOrDigit(x)).ToArray());
        }
    }
}
