/*
 * Constants describing the build: source-control state, project and target-framework identifiers,
 * and the version strings composed from them.
 */
namespace Xamarin {
    internal class ThisAssembly {
        /// <summary>
        /// Source-control state at build time; IsDirtyString holds IsDirty as text.
        /// </summary>
        public class Git {
            public const bool IsDirty = false;
            public const string IsDirtyString = "false";
            public const string Branch = "remotes/origin/dev/VsFeedback";
            public const string Commit = "b169738";
            public const string Sha = "b16973895b7d4f9d29a02a7491f93d7a7cdd5831";
            public const string Commits = "132";
            public const string Tag = "";
            public const string BaseTag = "";
            /// <summary>
            /// BaseVersion gives the first three parts of Version and SimpleVersion.
            /// </summary>
            public class BaseVersion {
                public const string Major = "1";
                public const string Minor = "1";
                public const string Patch = "6";
            }
            /// <summary>
            /// SemVer's Patch is separate from BaseVersion's and does not appear in Version below.
            /// </summary>
            public class SemVer {
                public const string Major = "1";
                public const string Minor = "1";
                public const string Patch = "138";
                public const string Label = "";
                public const string DashLabel = "";
                public const string Source = "File";
            }
        }
        /// <summary>
        /// Each moniker joins identifier and version, e.g. .NETFramework and v4.6 give
        /// .NETFramework,Version=v4.6.
        /// </summary>
        public static class Project {
            public const string RootNamespace = "Xamarin.Messaging.Client";
            public const string AssemblyName = "Xamarin.Messaging.Client";
            public const string ProjectGuid = "{66BE4A40-BFE1-4922-A50D-63AEF5BF7DFC}";
            public const string RootSuffix = "";
            public const string TargetFrameworkVersion = "v4.6";
            public const string TargetFrameworkIdentifier = ".NETFramework";
            public const string TargetFrameworkMoniker = ".NETFramework,Version=v4.6";
            public const string TargetPlatformVersion = "7.0";
            public const string TargetPlatformIdentifier = "Windows";
            public const string TargetPlatformMoniker = "Windows,Version=7.0";
        }
        public const string SimpleVersion = "1.1.6";
        /// <summary>
        /// Version appends the Commits count to the base version: 1.1.6 and 132 give 1.1.6.132.
        /// </summary>
        public const string Version = "1.1.6.132";
        /// <summary>
        /// Adds the branch after a dash and the short commit after a plus; AgentConsoleRunner logs
        /// this value at startup.
        /// </summary>
        public const string InformationalVersion = "1.1.6.132-remotes/origin/dev/VsFeedback+b169738";
    }
}
