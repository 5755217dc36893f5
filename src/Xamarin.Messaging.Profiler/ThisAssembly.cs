/*
 * Records the build's identity as compile-time constants: assembly version strings plus
 * source-control details nested under Git, and ProfilerAgentInfo reports Version to identify the
 * agent.
 */
using System;

namespace Xamarin
{
	class ThisAssembly
	{
		/// <summary>
		/// Being const, these values are copied into any referencing assembly at compile time, so a
		/// change reaches that assembly only when it is rebuilt.
		/// </summary>
		public const string SimpleVersion = "1.6.4";
		public const string Version = "1.6.4.16";
		public const string InformationalVersion = "1.6.4.16-d15-9+6396ca4";

		public ThisAssembly ()
		{
		}

		public class Git
		{
			public const bool IsDirty = false;
			public const string IsDirtyString = "false";
			public const string Branch = "d15-9";
			public const string Commit = "6396ca4";
			public const string Sha = "6396ca41a5255e97aa8a9f1aca5dac247ed45985";
			public const string Commits = "16";
			public const string Tag = "profiler-1.6.3-444-release-29-g6396ca4";
			public const string BaseTag = "profiler-1.6.3-444-release";

			public class BaseVersion
			{
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "4";
			}

			public class SemVer
			{
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "20";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}
	}
}
