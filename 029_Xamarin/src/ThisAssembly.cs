/*
 * Compile-time string constants that describe this assembly's version; ProfilerAgentInfo passes
 * Version to its base class as the agent's reported version. The nested classes group the
 * source-control details and the version split into major, minor and patch parts, all kept as
 * strings rather than numbers.
 */
using System;

namespace Xamarin
{
	internal class ThisAssembly
	{
		public const string InformationalVersion = "1.6.0.16-d15-5+b195a86";
		public const string SimpleVersion = "1.6.0";
		public const string Version = "1.6.0.16";
        
		public  class Git
		{
			public const string BaseTag = "";
			public const string Branch = "d15-5";
			public const string Commit = "b195a86";
			public const string Commits = "16";
			public const string Sha = "b195a86ea22779f9e24c355b14ae1c3dc42371d9";
			public const string Tag = "";
            
			public class BaseVersion
			{
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "0";
			}

			public class SemVer
			{
				public const string DashLabel = "";
				public const string Label = "";
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "16";
				public const string Source = "File";
			}
		}
	}
}
