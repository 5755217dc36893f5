namespace Xamarin
{
    using System;

    partial class ThisAssembly
    {
        /// <summary>
        /// The simple version (no pre-release).
        /// </summary>
        public const string SimpleVersion = "99.1.0";
        /// <summary>
        /// The full version.
        /// </summary>
        public const string Version = "99.1.0.543";

        /// <summary>
        /// The informational version (with semver extended.sha)
        /// </summary>
        public const string InformationalVersion = "99.1.0.543-master+24a60f9";
    }
}
namespace Xamarin
{
    using System;

    partial class ThisAssembly
    {
        /// <summary>
        /// Git commit hash and other source control constants.
        /// </summary>
        public partial class Git
        {
            /// <summary>
            /// The sha of the latest commit.
            /// </summary>
            public const string Sha = "24a60f939dfd0973f4bce251bbd5fe9fff17e819";

            /// <summary>
            /// The short sha of the latest commit.
            /// </summary>
            public const string Commit = "24a60f9";

            /// <summary>
            /// The git branch from which the project was built. This will be "HEAD" when in detached head.
            /// </summary>
            public const string Branch = "master";

            /// <summary>
            /// The total number of commits in the history up to the current one. 
            /// </summary>
            public const string Commits = "543";
            /// <summary>
            /// Whether the repo has any modified or untracked files.
            /// </summary>
            public const bool IsDirty = false;

            /// <summary>
            /// The closest tag to the current commit, excluding any local ones (i.e. "stable" or tfm).
            /// </summary>
            public const string BaseTag = "";

            /// <summary>
            /// The tag on the current commit, if any. Otherwise it's empty.
            /// </summary>
            public const string Tag = "";

            /// <summary>Base version information.</summary>
            public partial class BaseVersion
            {
                /// <summary>
                /// Gets the base version major part.
                /// </summary>
                public const string Major = "99";

                /// <summary>
                /// Gets the base version minor part.
                /// </summary>
                public const string Minor = "1";

                /// <summary>
                /// Gets the base version patch part.
                /// </summary>
                public const string Patch = "0";
            }

            /// <summary>Semantic version information.</summary>
            public partial class SemVer
            {
                /// <summary>
                /// Gets the SemVer 2.0 major part.
                /// </summary>
                public const string Major = "99";

                /// <summary>
                /// Gets the SemVer 2.0 minor part.
                /// </summary>
                public const string Minor = "1";

                /// <summary>
                /// Gets the SemVer 2.0 patch part.
                /// </summary>
                public const string Patch = "543";

                /// <summary>
                /// Gets the SemVer 2.0 label part.
                /// </summary>
                public const string Label = "";

                /// <summary>
                /// Gets the SemVer 2.0 dash label part or empty.
                /// </summary>
                public const string DashLabel = "";

                /// <summary>
                /// Gets the source of the semantic version, either "stable" branch, the tag, or the file itself.
                /// </summary>
                public const string Source = "File";
            }
        }
    }
}
namespace Xamarin
{
    using System;

    partial class ThisAssembly
    {
        /// <summary>
        /// Project constants.
        /// </summary>
        public static partial class Project
        {
            /// <summary>
            /// Gets the namespace this assembly belongs to.
            /// </summary>
            public const string RootNamespace = "Xamarin.Messaging.Client";
            /// <summary>
            /// Gets the assembly name.
            /// </summary>
            public const string AssemblyName = "Xamarin.Messaging.Client";
            /// <summary>
            /// Gets the project unique identifier.
            /// </summary>
            public const string ProjectGuid = "{66BE4A40-BFE1-4922-A50D-63AEF5BF7DFC}";
            /// <summary>
            /// Gets the root suffix of this project from which the root namespace is derived from. 
            /// Used to form the <see cref="RootNamespace"/> value.
            /// </summary>
            public const string RootSuffix = "";
            /// <summary>
            /// Gets the .NET target framework version.
            /// </summary>
            public const string TargetFrameworkVersion = "v4.5.2";
            /// <summary>
            /// Gets the .NET target framework identifier.
            /// </summary>
            public const string TargetFrameworkIdentifier = ".NETFramework";
            /// <summary>
            /// Gets the .NET target framework moniker.
            /// </summary>
            public const string TargetFrameworkMoniker = ".NETFramework,Version=v4.5.2";
            /// <summary>
            /// Gets the .NET target platform version.
            /// </summary>
            public const string TargetPlatformVersion = "7.0";
            /// <summary>
            /// Gets the .NET target platform identifier.
            /// </summary>
            public const string TargetPlatformIdentifier = "Windows";
            /// <summary>
            /// Gets the .NET target platform moniker.
            /// </summary>
            public const string TargetPlatformMoniker = "Windows,Version=7.0";
        }
    }
}
