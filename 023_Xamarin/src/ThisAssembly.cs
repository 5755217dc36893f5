/*
 * Exposes build identity as compile-time constants: release numbers, a nested Git class with
 * branch, commit and tag, and nested classes splitting versions into parts. Callers read values
 * directly; nothing is computed at run time.
 */
namespace Xamarin
{
    class ThisAssembly
    {
		public const string SimpleVersion = "1.6.3";
		/// <summary>
		/// Version is SimpleVersion with the Commits count, 435, as its fourth part.
		/// </summary>
		public const string Version = "1.6.3.435";
		/// <summary>
		/// Built as Version, then "-" and Branch, then "+" and the short Commit hash.
		/// </summary>
		public const string InformationalVersion = "1.6.3.435-d15-8+f464aa7";

		public class Git
		{
					public const bool IsDirty = false;
			/// <summary>
			/// Same flag as IsDirty, kept as text.
			/// </summary>
			public const string IsDirtyString = "false";
			public const string Branch = "d15-8";
			public const string Commit = "f464aa7";
			public const string Sha = "f464aa72c6b1d802a3d9dc5b47bff69a2bc2e8f8";
			public const string Commits = "435";
			public const string Tag = "profiler-1.6.3-400-release-35-gf464aa7";
			public const string BaseTag = "profiler-1.6.3-400-release";

			public class BaseVersion
			{
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "3";
			}
			
			public class SemVer
			{
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "438";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}
	}
}
