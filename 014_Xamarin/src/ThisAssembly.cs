#pragma warning disable 1591

namespace Xamarin {
	internal class ThisAssembly {
		public const string SimpleVersion = "1.6.2";
		public const string Version = "1.6.2.126";
		public const string InformationalVersion = "1.6.2.126-d15-7+fac519ab9";
		public class Git {
            public const bool IsDirty = false;
			/// <summary>
			/// Text form of IsDirty; keep the two in step when either changes.
			/// </summary>
			public const string IsDirtyString = "false";
			public const string Branch = "d15-7";
			public const string Commit = "fac519ab9";
			public const string Sha = "fac519ab9ea1c430baeb43465519664d5def63f9";
			public const string Commits = "126";
			public const string Tag = "profiler-0.33.2-release-2651-gfac519ab9";
			public const string BaseTag = "profiler-0.33.2-release";
			public class BaseVersion {
				/// <summary>
				/// Version parts are strings, so compare them numerically only after parsing.
				/// </summary>
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "2";
			}
			public class SemVer {
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "128";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}
	}
}
#pragma warning restore 1591
