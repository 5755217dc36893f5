namespace Xamarin {

    /// <summary>
    /// Provides compile-time information about this authoring assembly, including version, file references, 
    /// embedded resources, Git enlistment details, commit information, etc.
    /// </summary>
    /// <remarks>
    /// This infrastructure is focus primarily on supporting NuGet assemblies and their authoring, but 
    /// can be used for regular C# projects as well.
    /// </remarks>
    class ThisAssembly {
        
        /// <summary>
        /// Gets the semantic version of the authoring project.
        /// </summary>
        /// <example>1.3.35</example>
        public const string SimpleVersion = "1.6.2";
        
        /// <summary>
        /// Gets the full version (including pre-release and build metadata) the authoring project.
        /// </summary>
        /// <example>1.3.35</example>
        public const string Version = "1.6.2.133";
        
        /// <summary>
        /// Gets the full semantic version value as used by the version control system including 
        /// any pre-release values and build metadata.
        /// </summary>
        /// <example>1.3.35</example>
        public const string InformationalVersion = "1.6.2.133-d15-7+a4e1ee0";
        
        
        /// <summary>
        /// Information about the Git repository used for building the assembly, if available.
        /// </summary>
        public class Git {
            
            /// <summary>
            /// Gets data for whether the repository has diverged from the version it is based on.
            /// </summary>
            public const bool IsDirty = false;
            
            /// <summary>
            /// Gets data for whether the repository has diverged from the version it is based on.
            /// </summary>
            public const string IsDirtyString = "false";
            
            /// <summary>
            /// Gets the full name of the Git branch the repository is based on.
            /// </summary>
            public const string Branch = "d15-7";
            
            /// <summary>
            /// Gets the commit hash of the repository the project was built with.
            /// </summary>
            public const string Commit = "a4e1ee0";
            
            /// <summary>
            /// Gets the full commit Sha of the repository the project was built with.
            /// </summary>
            public const string Sha = "a4e1ee0dbcd16e8ca0c4fc67fcb8e46efc061cc2";
            
            /// <summary>
            /// Gets the amount of commits in the tagged version of the repository the project was built with.
            /// </summary>
            public const string Commits = "133";

            /// <summary>
            /// Gets the name of the tag used to build. If the build includes commits that aren't exactly a tagged
            /// version, the tag will be suffixed with dash, number of (newer) commits and the latest commit in the head of the branch.
            /// </summary>
            public const string Tag = "profiler-0.33.2-release-2658-ga4e1ee0";

            /// <summary>
            /// Gets the name of the tag at the base of this version of the SemVer. This is exactly the same as <see cref="Tag"/>
            /// in the case of a release version.
            /// </summary>
            public const string BaseTag = "profiler-0.33.2-release";
            
            /// <summary>
            /// Information about the base version without extended information (commit hash, tag, etc.)
            /// </summary>
            public class BaseVersion {
                
                /// <summary>
                /// Gets the major component of the version number.
                /// </summary>
                public const string Major = "1";
                
                /// <summary>
                /// Gets the minor component of the version number.
                /// </summary>
                public const string Minor = "6";
                
                /// <summary>
                /// Gets the patch component of the version number.
                /// </summary>
                public const string Patch = "2";
            }

            /// <summary>
            /// Provides information about the semantic version used for building.
            /// </summary>
            public class SemVer {
                
                /// <summary>
                /// Gets the major component of the semantic version value.
                /// </summary>
                public const string Major = "1";
                
                /// <summary>
                /// Gets the minor component of the semantic version value.
                /// </summary>
                public const string Minor = "6";
                
                /// <summary>
                /// Gets the patch component of the semantic version value.
                /// </summary>
                public const string Patch = "135";

                /// <summary>
                /// Gets the tag label of the semantic version value.
                /// </summary>
                public const string Label = "";

                /// <summary>
                /// Gets the tag label of the semantic version value formatted with a dash.
                /// </summary>
                public const string DashLabel = "";
                
                /// <summary>
                /// Gets the source from where the semantic version value was obtained.
                /// </summary>
                public const string Source = "File";
            }
        }
    }
}
