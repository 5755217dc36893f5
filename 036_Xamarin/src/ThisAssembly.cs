/*
 * Holds build and source-control version details as compile-time constants, grouped into nested
 * classes for the general version, the repository state and the version parts. Nothing is computed
 * at run time and no call order applies, since each value is a fixed literal. Because the values
 * repeat one another, they must all be changed together when the build changes.
 */
namespace Xamarin {
    using System;
    using System.Reflection;

    internal class ThisAssembly {
        /// <summary>
        /// The current version, not including revision or build metadata
        /// </summary>
        public const string SimpleVersion = "1.6.9";
        /// <summary>
        /// The full version string, with revision and build metadata
        /// </summary>
        public const string Version = "1.6.9.460";
        /// <summary>
        /// The version with informational metadata
        /// </summary>
        public const string InformationalVersion = "1.6.9.460-d16-0+8a9e5d64a";

        /// <summary>
        /// Describes the repository as it stood at build time. IsDirty and IsDirtyString carry the
        /// same flag, once as a bool and once as text. Commit is the first nine characters of Sha.
        /// </summary>
        public class Git {
            /// <summary>
            /// True if the working tree had untracked or uncommitted changes, False otherwise
            /// </summary>
            public const bool IsDirty = false;

            /// <summary>
            /// String representation of the dirty flag, used in InformationalVersion
            /// </summary>
            public const string IsDirtyString = "false";

            /// <summary>
            /// The current branch (if any)
            /// </summary>
            public const string Branch = "d16-0";

            /// <summary>
            /// The current commit (short format)
            /// </summary>
            public const string Commit = "8a9e5d64a";

            /// <summary>
            /// The current commit (long format)
            /// </summary>
            public const string Sha = "8a9e5d64aa51231a45d7b319e93686e73c836971";

            /// <summary>
            /// The total number of commits in the repository, as of last build
            /// </summary>
            public const string Commits = "460";

            /// <summary>
            /// The current tag or commit (if untagged)
            /// </summary>
            public const string Tag = "profiler-1.6.3-400-release-482-g8a9e5d64a";

            /// <summary>
            /// The last tag
            /// </summary>
            public const string BaseTag = "profiler-1.6.3-400-release";

            /// <summary>
            /// Splits SimpleVersion into its three parts, so 1.6.9 gives Major 1, Minor 6 and Patch
            /// 9. The parts are strings, so callers must parse them before comparing them as
            /// numbers.
            /// </summary>
            public class BaseVersion {
                /// <summary>
                /// The major portion of the version
                /// </summary>
                public const string Major = "1";
                /// <summary>
                /// The minor portion of the version
                /// </summary>
                public const string Minor = "6";
                /// <summary>
                /// The patch portion of the version
                /// </summary>
                public const string Patch = "9";
            }

            /// <summary>
            /// Label is empty, so DashLabel is empty as well, and a version assembled from these
            /// parts carries no suffix.
            /// </summary>
            public class SemVer {
                /// <summary>
                /// The major portion of the version
                /// </summary>
                public const string Major = "1";
                /// <summary>
                /// The minor portion of the version
                /// </summary>
                public const string Minor = "6";
                /// <summary>
                /// The number of commits since the last tag
                /// </summary>
                public const string Patch = "469";
                /// <summary>
                /// The version label portion of the version
                /// </summary>
                public const string Label = "";
                /// <summary>
                /// The same as Label, but with a preceding dash
                /// </summary>
                public const string DashLabel = "";
                /// <summary>
                /// The source of the version (file or AssemblyInformationalVersion)
                /// </summary>
                public const string Source = "File";
            }
        }
    }
}
