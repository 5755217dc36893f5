/*
 * Holds the build's version and source-control values as compile-time constants, grouped by topic:
 * release numbers at the top, repository state under Git, and base-tag and semantic version parts
 * below that. Because they are const, each value is copied into any code that reads it when that
 * code is compiled.
 */
namespace Xamarin
{
    class ThisAssembly
    {
        public const string SimpleVersion = "1.6.3";
        public const string Version = "1.6.3.444";
        public const string InformationalVersion = "1.6.3.444-d15-8+55bd7d37a";
        public class Git
        {
            public const bool IsDirty = false;
            /// <summary>
            /// Carries the same flag as IsDirty as text, so the two must change together.
            /// </summary>
            public const string IsDirtyString = "false";
            public const string Branch = "d15-8";
            public const string Commit = "55bd7d37a";
            public const string Sha = "55bd7d37ad664cd49b31a74332ba7a5d433bf437";
            public const string Commits = "444";
            public const string Tag = "profiler-1.6.3-433-release-11-g55bd7d37a";
            public const string BaseTag = "profiler-1.6.3-433-release";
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
                public const string Patch = "447";
                public const string Label = "";
                public const string DashLabel = "";
                public const string Source = "File";
            }
        }
    }
}
