/*
 * Holds build and source-control details as compile-time constants, grouped in nested classes so
 * callers read paths such as ThisAssembly.Git.SemVer.Patch. Because every value is const, it is
 * copied into calling code at compile time.
 */
namespace Xamarin {
	internal class ThisAssembly
	{
		public ThisAssembly()
		{}
		
		public const string Version = "1.6.2.145";
		public const string SimpleVersion = "1.6.2";
		public const string InformationalVersion = "1.6.2.145-d15-7+165eb46c6";

		
		public class Git
		{
			
			public const bool IsDirty = false;
			/// <summary>
			/// Keep this text in step with IsDirty above.
			/// </summary>
			public const string IsDirtyString = "false";
			public const string Branch = "d15-7";
			public const string Commit = "165eb46c6";
			public const string Sha = "165eb46c69c158c1473ce4c80e9971cdc2d5352d";
			public const string Commits = "145";
			public const string Tag = "profiler-1.6.2-133-release-12-g165eb46c6";
			public const string BaseTag = "profiler-1.6.2-133-release";

			public class BaseVersion
			{
				
				/// <summary>
				/// The parts are strings, so numeric comparison needs parsing first.
				/// </summary>
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "2";
			}

			public class SemVer
			{
				
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "147";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}
	}
}
