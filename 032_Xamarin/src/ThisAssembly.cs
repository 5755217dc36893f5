/*
 * Holds build metadata as compile-time constants: the assembly version strings, Git details and
 * project settings. Because they are constants, their values are copied into any code that uses
 * them.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin
{
	class ThisAssembly
	{
		public const string SimpleVersion = "99.1.0";
		/// <summary>
		/// BrokerInfo.Version returns this string, and it is also the default version for
		/// AgentInfo.
		/// </summary>
		public const string Version = "99.1.0.543";
		public const string InformationalVersion = "99.1.0.543-master+24a60f9";
		
		public class Git
		{
			public const bool IsDirty = true;
			public const string Branch = "master";
			public const string Commit = "24a60f9";
			public const string Sha = "24a60f939dfd0973f4bce251bbd5fe9fff17e819";
			public const string Commits = "543";
			public const string Tag = "";
			public const string BaseTag = "";
			
			public class BaseVersion
			{
				public const string Major = "99";
				public const string Minor = "1";
				public const string Patch = "0";	
			}
			
			public class SemVer
			{
				public const string Major = "99";
				public const string Minor = "1";
				/// <summary>
				/// The SemVer patch is the commit count ("543"), not the base patch ("0").
				/// </summary>
				public const string Patch = "543";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}

		public static class Project {
			public const string RootNamespace = "Xamarin.Messaging";
			public const string AssemblyName = "Xamarin.Messaging.Common";
			public const string ProjectGuid = "{26BA3296-4DAD-449F-9DCB-E817B689D6FF}";
			public const string RootSuffix = "";
			public const string TargetFrameworkVersion = "v4.5.2";
			public const string TargetFrameworkIdentifier = ".NETFramework";
			public const string TargetFrameworkMoniker = ".NETFramework,Version=v4.5.2";
			public const string TargetPlatformVersion = "7.0";
			public const string TargetPlatformIdentifier = "Windows";
			public const string TargetPlatformMoniker = "Windows,Version=7.0";
  		}
	}
}
