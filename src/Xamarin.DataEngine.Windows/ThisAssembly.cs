/*
 * Compile-time constants that describe the build. They hold the plain, full and informational
 * version strings, plus nested classes that group source-control facts (dirty flag, branch,
 * commit, tag) and the base and semantic version parts. Every value is a string except IsDirty.
 */
using System;

namespace Xamarin {
    class ThisAssembly {

		public const string SimpleVersion = "1.6.9";
		public const string Version = "1.6.9.390";
		public const string InformationalVersion = "1.6.9.390-d16-0-p1+0b449e6a9";
		
        public class Git {
            public const Boolean IsDirty = false;
            /// <summary>
            /// Same flag as IsDirty, held as a string constant.
            /// </summary>
            public const String IsDirtyString = "false";
			
			public const String Branch = "d16-0-p1";
			public const String Commit = "0b449e6a9";
			public const String Sha = "0b449e6a95e5cd69930c2b4338ebf9aa750ee185";
			public const String Commits = "390";
			public const String Tag = "profiler-1.6.3-400-release-412-g0b449e6a9";
			public const String BaseTag = "profiler-1.6.3-400-release";
			
			
			/// <summary>
			/// Major, minor and patch are strings, so they must be parsed before any numeric
			/// comparison.
			/// </summary>
			public class BaseVersion {
				public const String Major = "1";
				public const String Minor = "6";
				public const String Patch = "9";
			}
			
            public class SemVer {
				public const String Major = "1";
				public const String Minor = "6";
				public const String Patch = "399";
				public const String Label = "";
				
				public const String DashLabel = "";
				public const String Source = "File";
				
			}
			
		}
    }
}
