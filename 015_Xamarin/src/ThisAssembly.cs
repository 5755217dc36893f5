/*
 * Exposes build version and source-control details as compile-time string constants, grouped into
 * nested classes for the commit and for the base and semantic version parts; nothing here runs or
 * holds state.
 */
namespace Xamarin {
    internal class ThisAssembly {
        public const string SimpleVersion = "1.6.0";
        public const string Version = "1.6.0.16";
        public const string InformationalVersion = "1.6.0.16-d15-5+b195a86";

        public class Git
        {
            public const string Branch = "d15-5";
            public const string Commit = "b195a86";
            public const string Sha = "b195a86ea22779f9e24c355b14ae1c3dc42371d9";
            public const string Commits = "16";
            public const string Tag = "";
            public const string BaseTag = "";

            public class BaseVersion {
                public const string Major = "1";
                public const string Minor = "6";
                public const string Patch = "0";
            }

            public class SemVer {
                public const string Major = "1";
                public const string Minor = "6";
                /// <summary>
                /// Patch here is 16, matching Commits and the last part of Version, whereas
                /// BaseVersion.Patch stays 0.
                /// </summary>
                public const string Patch = "16";
                public const string Label = "";
                public const string DashLabel = "";
                public const string Source = "File";
            }
        }
    }
}
