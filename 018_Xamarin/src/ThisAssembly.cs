/*
 * Build-identity constants, all strings: three version forms at the top, source-control details
 * under Git, and base and semantic version parts nested below that. Since they are const, each
 * value is copied into any assembly that reads it at compile time.
 */
using System;

namespace Xamarin
{
	/// <summary>
	/// Provides strongly-typed access to several items of information compiled into this assemby.
	/// </summary>
	internal class ThisAssembly
	{
		public const string SimpleVersion = "1.5.5";
  		public const string Version = "1.5.5.10";
  		/// <summary>
  		/// Extends Version with a label and the short commit id; ProfilerAgentInfo reports Version.
  		/// </summary>
  		public const string InformationalVersion = "1.5.5.10-d15-3+292cc19";

		public class Git
		{
			public const string Branch = "d15-3";
			public const string Commit = "292cc19";
			public const string Sha = "292cc19a9e1fb102bcde34ab2763c3f99d601bcf";
			public const string Commits = "10";
			public const string Tag = "";
			public const string BaseTag = "";
	
			public class BaseVersion
			{
				public const string Major = "1";
				public const string Minor = "5";
				public const string Patch = "5";
			}
	
			public class SemVer
			{
				public const string Major = "1";
				public const string Minor = "5";
				public const string Patch = "15";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}
	}
}
