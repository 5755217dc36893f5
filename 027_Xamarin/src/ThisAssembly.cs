/*
 * Holds the build's version and source-control details as compile-time constants in nested classes
 * that carry values only. Because they are const, each value is copied into any code that reads it
 * when that code compiles.
 */
namespace Xamarin
{
	/// <summary>
	///  ThisAssembly allows you to reference the currently-being-built assembly in a strongly typed fashion at runtime.
	///  This is especially handy when logging or reporting information about the currently running assembly.
	/// </summary>
	internal class ThisAssembly
	{
		/// <summary>
		/// Three-part form, without the commit count that Version adds.
		/// </summary>
		public const string SimpleVersion = "1.6.2";

		/// <summary>
		/// SimpleVersion with Git.Commits appended as a fourth part: "1.6.2" + "." + "133".
		/// </summary>
		public const string Version = "1.6.2.133";

		/// <summary>
		/// Version, then "-" and Git.Branch, then "+" and Git.Commit.
		/// </summary>
		public const string InformationalVersion = "1.6.2.133-d15-7+a4e1ee0";

		/// <summary>
		/// IsDirty and IsDirtyString hold the same flag, once as a bool and once as text.
		/// </summary>
		public class Git
		{
			/// <summary>
			/// Gets a value indicating whether the source code had changes that were not checked in when it was built.
			/// </summary>
			public const bool IsDirty = false;

			/// <summary>
			/// Gets a value indicating whether the source code had changes that were not checked in when it was built.
			/// </summary>
			public const string IsDirtyString = "false";

			/// <summary>
			/// Gets the branch for the source code that downloaded when you built.
			/// </summary>
			public const string Branch = "d15-7";

			/// <summary>
			/// Gets the short Git SHA1 commit ID.
			/// </summary>
			public const string Commit = "a4e1ee0";

			/// <summary>
			/// Gets the full Git SHA1.
			/// </summary>
			public const string Sha = "a4e1ee0dbcd16e8ca0c4fc67fcb8e46efc061cc2";

			/// <summary>
			/// Gets the number of Git commits based on the tag &quot;profiler-0.33.2-release&quot; and this Git SHA (i.e. how &quot;far&quot; from the tag).
			/// </summary>
			public const string Commits = "133";

			/// <summary>
			/// Gets the Git tag name that this source code was built with.
			/// </summary>
			public const string Tag = "profiler-0.33.2-release-2658-ga4e1ee0";

			/// <summary>
			/// Gets the name of latest Git tag name that we could find in our history.
			/// </summary>
			public const string BaseTag = "profiler-0.33.2-release";

			/// <summary>
			/// Gets the components of the base versioning scheme from our Git tags: Major.Minor.Patch.
			/// </summary>
			public class BaseVersion
			{
				/// <summary>
				/// These parts match SimpleVersion "1.6.2" piece by piece.
				/// </summary>
				public const string Major = "1";

				public const string Minor = "6";

				public const string Patch = "2";
			}

			/// <summary>
			/// Gets the components of the SemVer v2 versioning scheme: Major.Minor.Patch-Label.
			/// </summary>
			public class SemVer
			{
				public const string Major = "1";

				public const string Minor = "6";

				/// <summary>
				/// Differs from BaseVersion.Patch, so the two sets give "1.6.135" and "1.6.2".
				/// </summary>
				public const string Patch = "135";

				/// <summary>
				/// Label and DashLabel are both empty, so appending either after Major.Minor.Patch
				/// adds nothing.
				/// </summary>
				public const string Label = "";

				public const string DashLabel = "";

				public const string Source = "File";
			}
		}
	}
}
