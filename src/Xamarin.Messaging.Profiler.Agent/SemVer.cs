/*
 * Exposes the assembly's build and source-control metadata as compile-time constants nested under
 * ThisAssembly, so callers read them with no instance or runtime lookup.
 */
namespace Xamarin
{
    using System;

    class ThisAssembly
    {
        public const string SimpleVersion = "1.6.9";
        public const string Version = "1.6.9.468";
        public const string InformationalVersion = "1.6.9.468-d16-0+980d60e1b";

               /// <summary>
               /// Git groups source-control details; IsDirty is the only bool among them, and
               /// IsDirtyString keeps the same value as text.
               /// </summary>
               public class Git
            {
        public const bool IsDirty = false;
        public const string IsDirtyString = "false";
        public const string Branch = "d16-0";
        public const string Commit = "980d60e1b";
        public const string Sha = "980d60e1b889cdb2059ae9c8cd9f4b59382f1b17";
        public const string Commits = "468";
        public const string Tag = "profiler-1.6.9-468-release";
        public const string BaseTag = "profiler-1.6.9-468-release";
        
        /// <summary>
        /// BaseVersion splits the first three parts of Version into separate string constants.
        /// </summary>
        public class BaseVersion
        {
          public const string Major = "1";
          public const string Minor = "6";
          public const string Patch = "9";
        }

        /// <summary>
        /// Every part here is a string, so comparing versions numerically needs parsing first; as
        /// const values they are copied into each assembly that reads them when it compiles.
        /// </summary>
        public class SemVer
        {
          public const string Major = "1";
          public const string Minor = "6";
          public const string Patch = "477";
          public const string Label = "";
          public const string DashLabel = "";
          public const string Source = "File";
        }
            }
    }
}
