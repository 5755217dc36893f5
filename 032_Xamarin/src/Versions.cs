/*
 * Holds the version parts and commit for each of three products as string constants in nested
 * classes, so that other code can read them at compile time.
 */
namespace Xamarin
{
    class Versions
    {
        /// <summary>
        /// These values match ThisAssembly.Version and its Git commit.
        /// </summary>
        public class VisualStudio
        {
            public const string Major = "99";
            public const string Minor = "1";
            public const string Build = "0";
            public const string Revision = "543";
            public const string Commit = "24a60f9";
        }
        public class iOS
        {
            public const string Major = "10";
            public const string Minor = "5";
            public const string Build = "0";
            public const string Revision = "269";
            public const string Commit = "5b4bc02";
        }
        public class Android
        {
            public const string Major = "7";
            public const string Minor = "1";
            public const string Build = "99";
            public const string Revision = "46";
            public const string Commit = "abe7990";
        }
    }
}
