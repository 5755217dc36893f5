/*
 * Compile-time constants that describe this assembly's version, its source-control state, its
 * project identity and its target framework. Being const, their values are copied into every
 * assembly that references them at compile time, so changing one takes effect in other assemblies
 * only after they are rebuilt.
 */
using System;
using System.Reflection;

namespace Xamarin
{
	/// <summary>
	/// These version parts are strings, so joining or comparing them is textual, not numeric.
	/// </summary>
	class Versions
	{
		public class Messaging
		{
			/// <summary>
			/// MessagingContext.GetXmaLogsPath joins Major and Minor as "Major.Minor" to name the
			/// default log folder, so changing them moves the default log location.
			/// </summary>
			public const string Major = "1";
			public const string Minor = "1";
			public const string Build = "6";
			public const string Revision = "97";
			/// <summary>
			/// Holds the same short commit text as ThisAssembly.Git.Commit.
			/// </summary>
			public const string Commit = "b368755";
		}
	}
}

namespace Xamarin
{
	/// <summary>
	/// This assembly.
	/// </summary>
	class ThisAssembly
	{
		/// <summary>
		/// The simple version of the assembly (i.e. just the version number).
		/// </summary>
		public const string SimpleVersion = "1.1.6";
		/// <summary>
		/// The assembly version.
		/// </summary>
		public const string Version = "1.1.6.97";
		/// <summary>
		/// The complete informational version.
		/// </summary>
		public const string InformationalVersion = "1.1.6.97-remotes/origin/d15-5-localization~5+b368755";

		/// <summary>
		/// Git repository information.
		/// </summary>
		public class Git
		{
			/// <summary>
			/// Whether the repository is dirty.
			/// </summary>
			public const bool IsDirty = false;
			/// <summary>
			/// The name of the current branch (may be empty).
			/// </summary>
			public const string Branch = "remotes/origin/d15-5-localization~5";
			/// <summary>
			/// The _short_ name of the current commit (may be empty).
			/// </summary>
			public const string Commit = "b368755";
			/// <summary>
			/// The SHA-1 of the current commit (may be empty).
			/// </summary>
			public const string Sha = "b368755255867a121ae4cf6f4597b34406c6deb1";
			/// <summary>
			/// The total number of commits that were merged between the current
			/// commit and the last tag, including the current commit (will be 0
			/// exactly on a tag).
			/// </summary>
			public const string Commits = "97";
			/// <summary>
			/// The description of the repository state. This may be empty if the
			/// current commit has no tags.
			/// </summary>
			public const string Tag = "";
			/// <summary>
			/// The name of the underlying tag (may be empty). This is the same as
			/// <see cref="Tag"/> but does not include the jargon.
			/// </summary>
			public const string BaseTag = "";

			/// <summary>
			/// The version parts as written, held separately from SemVer.
			/// </summary>
			public class BaseVersion
			{
				public const string Major = "1";
				public const string Minor = "1";
				public const string Patch = "6";
			}

			/// <summary>
			/// The SemVer parts as written. Its Patch differs from BaseVersion.Patch, so the two
			/// aren't interchangeable.
			/// </summary>
			public class SemVer
			{
				public const string Major = "1";
				public const string Minor = "1";
				public const string Patch = "103";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}

		/// <summary>
		/// Project identity and target framework values from the project definition, kept as
		/// strings.
		/// </summary>
		public static class Project
		{
			/// <summary>
			/// The root namespace of the project.
			/// </summary>
			public const string RootNamespace = "Xamarin.Messaging";
			/// <summary>
			/// The name of the assembly.
			/// </summary>
			public const string AssemblyName = "Xamarin.Messaging.Common";
			/// <summary>
			/// The GUID of the project.
			/// </summary>
			public const string ProjectGuid = "{26BA3296-4DAD-449F-9DCB-E817B689D6FF}";
			/// <summary>
			/// The suffix of the project's root namespace to satisfy StyleCop when naming
			/// an explicit namespace (i.e. <c>namespace Windows {}</c>).
			/// </summary>
			public const string RootSuffix = "";
			/// <summary>
			/// The target framework version (i.e. the <c>TargetFrameworkVersion</c> property
			/// in the project definition file).
			/// </summary>
			public const string TargetFrameworkVersion = "v4.6";

			/// <summary>
			/// Together with TargetFrameworkVersion, this makes up TargetFrameworkMoniker.
			/// </summary>
			public const string TargetFrameworkIdentifier = ".NETFramework";

			public const string TargetFrameworkMoniker = ".NETFramework,Version=v4.6";

                        public const string TargetPlatformVersion = "7.0";

                        /// <summary>
                        /// Together with TargetPlatformVersion, this makes up
                        /// TargetPlatformMoniker.
                        /// </summary>
                        public const string TargetPlatformIdentifier = "Windows";

                        public const string TargetPlatformMoniker = "Windows,Version=7.0";
                }
        }
}
