/*
 * Compile-time constants describing the project, its target framework, source-control state and
 * version strings. Because they are const, their values are copied into whatever code references
 * them when that code is compiled, so callers must be rebuilt to see new values. BrokerCommands
 * uses the same text as Version for its default broker version.
 */
using System;

namespace Xamarin
{
	/// <summary>
	/// A class that can be splat'd into the currently-being-compiled assembly.
	/// </summary>
	class ThisAssembly
	{
		/// <summary>
		/// Identifies the project of the currently-being-compiled assembly.
		/// </summary>
		public static class Project
		{
			public const string RootNamespace = "Xamarin.Messaging.Ssh";
			public const string AssemblyName = "Xamarin.Messaging.Ssh";
			public const string ProjectGuid = "{FB7F9C2B-934A-4E2E-95DE-CCA705073B94}";
			public const string RootSuffix = "";
			public const string TargetFrameworkVersion = "v4.5.2";
			public const string TargetFrameworkIdentifier = ".NETFramework";
			public const string TargetFrameworkMoniker = ".NETFramework,Version=v4.5.2";
			public const string TargetPlatformVersion = "7.0";
			public const string TargetPlatformIdentifier = "Windows";
			public const string TargetPlatformMoniker = "Windows,Version=7.0";
		}

		/// <summary>
		/// Identifies the current git commit and version state.
		/// </summary>
		public class Git
		{
			/// <summary>SemVer is a semantic version compliant with v2.0.0.</summary>
			public class SemVer
			{
				public const string Major = "99";
				public const string Minor = "1";
				public const string Patch = "543";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}

			/// <summary>
			/// Marks that the working tree had uncommitted changes when these values were recorded.
			/// </summary>
			public const bool IsDirty = true;
			public const string Branch = "master";
			public const string Commit = "24a60f9";
			public const string Sha = "24a60f939dfd0973f4bce251bbd5fe9fff17e819";
			public const string Commits = "543";
			public const string Tag = "";
			public const string BaseTag = "";

			/// <summary>BaseVersion is the Major.Minor.Patch components of SemVer.</summary>
			public class BaseVersion
			{
				public const string Major = "99";
				public const string Minor = "1";
				public const string Patch = "0";
			}
		}

		/// <summary>
		/// BaseVersion Major, Minor and Patch joined with dots: 99, 1 and 0 give 99.1.0.
		/// </summary>
		public const string SimpleVersion = "99.1.0";
		/// <summary>
		/// SimpleVersion followed by the Commits count as the fourth part: 99.1.0 plus 543 gives
		/// 99.1.0.543.
		/// </summary>
		public const string Version = "99.1.0.543";
		/// <summary>
		/// Version, then "-" and Branch, then "+" and the short Commit id.
		/// </summary>
		public const string InformationalVersion = "99.1.0.543-master+24a60f9";
	}
}
