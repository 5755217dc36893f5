/*
 * Holds the build's version numbers and source-control details as compile-time constants. The
 * outer class has the product versions, the nested Git class has branch, commit and tag data, and
 * Git's nested BaseVersion and SemVer classes hold the version split into parts. Nothing is
 * computed at run time; callers just read the values. Because they are const, each value is copied
 * into any assembly that references it when that assembly is compiled, so changing one here needs
 * those callers rebuilt too.
 */
using System;

namespace Xamarin {

	/// <summary>
	/// Convenience constants and strings extracted from the current assembly using the GitTasks custom build task.
	/// </summary>
	class ThisAssembly
	{
	    /// <summary>
	    /// Returns a string that contains the running application's build version info.
	    /// </summary>
	    public const string SimpleVersion = "1.6.9";
	    public const string Version = "1.6.9.468";
	    public const string InformationalVersion = "1.6.9.468-d16-0+980d60e1b";

	    /// <summary>
	    /// Git repository labels.
	    /// </summary>
	    public class Git
	    {
	        /// <summary>
	        /// Describes whether the working directory was clean at the time of build.
	        /// 'true' if the working directory was dirty (i.e. uncommitted changes), otherwise 'false'.
	        /// </summary>
	        public const bool IsDirty  = false;
            /// <summary>
            /// Text form of IsDirty; nothing in the code ties the two together, so they must be
            /// changed together.
            /// </summary>
            public const string IsDirtyString = "false";

	        /// <summary>
	        /// The name of the checked-out branch, at the time of build.
	        /// If the HEAD is detached, this is the commit hash.
	        /// </summary>
	        public const string Branch = @"d16-0";

	        /// <summary>
	        /// The short form of the SHA of the latest commit.
	        /// </summary>
	        public const string Commit = @"980d60e1b";

	        /// <summary>
	        /// The current SHA of the HEAD.
	        /// </summary>
	        public const string Sha    = @"980d60e1b889cdb2059ae9c8cd9f4b59382f1b17";

	        /// <summary>
	        /// The commit count on the root-to-HEAD path.
	        /// </summary>
	        public const string Commits = @"468";

	        /// <summary>
	        /// The last tag parsed on the current branch.
	        /// </summary>
	        public const string Tag = @"profiler-1.6.9-468-release";

	        /// <summary>
	        /// The tag that HEAD points to -or- it's nearest header.
	        /// </summary>
	        public const string BaseTag = @"profiler-1.6.9-468-release";

	        /// <summary>
	        /// A set of sub-classes that contain version constants loaded from a file.
	        /// </summary>
	        public class BaseVersion
	        {
	            /// <summary>
	            /// These are strings, not numbers, and they match the dotted parts of
	            /// SimpleVersion; compare them only after parsing, since as text "10" sorts before
	            /// "9".
	            /// </summary>
	            public const string Major = @"1";
	            public const string Minor = @"6";
	            /// <summary>
	            /// Patch is the third dotted part, 9 here, not the commit count held in
	            /// Git.Commits.
	            /// </summary>
	            public const string Patch = @"9";
	        }

	        /// <summary>
	        /// Semantic versioning extracted from the current assembly using the GitTasks custom build task.
	        /// </summary>
	        public class SemVer
	        {
	            /// <summary>
	            /// The major version of an application assembly.
	            /// </summary>
	            public const string Major = @"1";

	            /// <summary>
	            /// The minor version of an application assembly.
	            /// </summary>
	            public const string Minor = @"6";

	            /// <summary>
	            /// The patch version of an application assembly.
	            /// </summary>
	            public const string Patch = @"477";

	            /// <summary>
	            /// The version label of an application assembly.
	            /// </summary>
	            public const string Label = @"";

	            /// <summary>
	            /// The version label of an application assembly, including the leading dash label separator, if non-empty.
	            /// </summary>
	            public const string DashLabel = @"";

		    /// <summary>
		    /// Indicates where this version comes from: AssemblyVersion, File, ManifestVersion, GitTag or MissingHeader.
		    /// </summary>
		    public const string Source = @"File";
	        }
	    }
	}
}
