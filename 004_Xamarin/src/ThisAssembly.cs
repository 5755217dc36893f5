/*
 * Exposes build identity as constants: the assembly version strings, the source-control branch and
 * commit of the build, the semantic version parts, and the project's target framework settings.
 */
using System;
using System.Reflection;

namespace Xamarin
{
	/// <summary>
	/// Declared without an access modifier, so it is internal to this assembly; its nested classes
	/// group constants whose values are inlined wherever they are used.
	/// </summary>
	[System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	class ThisAssembly
	{
		public const string SimpleVersion = "1.1.6";
		/// <summary>
		/// Matches the AssemblyVersion attribute and the default version that
		/// CheckBrokerRunningAsync uses to locate the broker.
		/// </summary>
		public const string Version = "1.1.6.132";
		/// <summary>
		/// Version followed by the branch and the short commit, joined with '-' and '+'.
		/// </summary>
		public const string InformationalVersion = "1.1.6.132-remotes/origin/mag/VsFeedback+b169738";

		/// <summary>
		/// Gets the current git commit information.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
		public partial class Git
		{
			public const bool IsDirty = false;
			/// <summary>
			/// Text form of IsDirty, for places that need a string.
			/// </summary>
			public const string IsDirtyString = "false";
			public const string Branch = "remotes/origin/mag/VsFeedback";
			public const string Commit = "b169738";
			public const string Sha = "b16973895b7d4f9d29a02a7491f93d7a7cdd5831";
			/// <summary>
			/// Same count as the last part of Version.
			/// </summary>
			public const string Commits = "132";
			public const string Tag = "";
			public const string BaseTag = "";

			/// <summary>
			/// Gets the base version information of the repository.
			/// </summary>
			[System.Diagnostics.DebuggerNonUserCodeAttribute()]
			[System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
			public partial class BaseVersion
			{
				public const string Major = "1";
				public const string Minor = "1";
				public const string Patch = "6";
			}

			/// <summary>
			/// Gets the semantic version information of the repository.
			/// </summary>
			[System.Diagnostics.DebuggerNonUserCodeAttribute()]
			[System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
			public partial class SemVer
			{
				public const string Major = "1";
				public const string Minor = "1";
				/// <summary>
				/// Differs from BaseVersion.Patch, so values from the two version groups are not
				/// interchangeable when comparing versions.
				/// </summary>
				public const string Patch = "138";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}

		/// <summary>
		/// Gets information about the current project.
		/// </summary>
		public static partial class Project
		{
			public const string RootNamespace = "Xamarin.Messaging.Ssh";
			public const string AssemblyName = "Xamarin.Messaging.Ssh";
			public const string ProjectGuid = "{FB7F9C2B-934A-4E2E-95DE-CCA705073B94}";
			public const string RootSuffix = "";
			public const string TargetFrameworkVersion = "v4.6";
			public const string TargetFrameworkIdentifier = ".NETFramework";
			public const string TargetFrameworkMoniker = ".NETFramework,Version=v4.6";
			public const string TargetPlatformVersion = "7.0";
			public const string TargetPlatformIdentifier = "Windows";
			public const string TargetPlatformMoniker = "Windows,Version=7.0";
		}
	}
}
