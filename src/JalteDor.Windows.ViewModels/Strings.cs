// The window's texts: command captions, menu headers and file dialog filters.
namespace JalteDor.Resources.Lang
{
    /// <summary>
    /// Every member is a const, so assemblies that reference these texts embed the values when they
    /// are built and must be rebuilt to pick up a change.
    /// </summary>
    public static class Strings
    {
        public const string TakeSnapshot = "Take Snapshot";
        public const string Search = "Search";
        public const string ExpandPanel = "Expand Panel";
        public const string CollapsePanel = "Collapse Panel";

        /// <summary>
        /// Nested so menu captions are read as Strings.MenuHeader.Open.
        /// </summary>
        public static class MenuHeader
        {
            public const string Open = "Open...";
            public const string OpenLogDirectory = "Open Log Directory";
            public const string ZoomOut = "Zoom Out";
            public const string Exit = "Exit";
        }

        public static class Wildcard
        {
            /// <summary>
            /// Holds only the description, with the pattern in parentheses; it contains no
            /// "|"-separated pattern part.
            /// </summary>
            public const string TraceFiles = "Trace files (*.mlpd)";
        }
    }
}
