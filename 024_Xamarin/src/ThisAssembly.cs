/*
 * Compile-time constants describing the build: source-control state under Git, and version strings
 * below. Because all of them are const, referencing code embeds their values when it is compiled.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

// ReSharper disable once CheckNamespace
namespace Xamarin
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal class ThisAssembly
    {
        #region Git Metadata
        public class Git
        {
            /// <summary>
            /// Keep this and IsDirtyString in agreement, since they are independent literals.
            /// </summary>
            public const bool IsDirty = false;
            public const string IsDirtyString = "false";
            public const string Branch = "d15-6";
            public const string Commit = "3982ba0d8";
            public const string Sha = "3982ba0d8004220e84f17183599e9be48b3b2282";
            public const string Commits = "462";
            public const string Tag = "profiler-0.33.2-release-2533-g3982ba0d8";
            public const string BaseTag = "profiler-0.33.2-release";

            public class BaseVersion
            {
                public const string Major = "1";
                public const string Minor = "6";
                public const string Patch = "1";
            }

            public class SemVer
            {
                public const string Major = "1";
                public const string Minor = "6";
                public const string Patch = "463";
                public const string Label = "";
                public const string DashLabel = "";
                public const string Source = "File";
            }
        }
        #endregion

        #region Assembly Metadata
        /// <summary>
        /// Equals the BaseVersion parts joined as Major.Minor.Patch.
        /// </summary>
        public const string SimpleVersion = "1.6.1";
        /// <summary>
        /// SimpleVersion with Commits appended as the fourth part; ProfilerAgentInfo reports this
        /// value.
        /// </summary>
        public const string Version = "1.6.1.462";
        /// <summary>
        /// Version, then Branch after a dash, then Commit after a plus.
        /// </summary>
        public const string InformationalVersion = "1.6.1.462-d15-6+3982ba0d8";
        #endregion
    }
}
