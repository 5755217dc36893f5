/*
 * Declares the profiler's named counters as static fields, each created once by an
 * InstrumentationService registration call with a slash-separated key and a category. User
 * commands and the session start go under the Telemetry category, and analysis steps go under
 * Benchmark. Plain Counter fields are registered with RegisterCounter and TimerCounter fields with
 * RegisterTimerCounter. Other code reaches a counter through these fields rather than by its key
 * string.
 */
using JalteDor.Core.Framework.Instrumentation;

namespace JalteDor.Core
{
	/// <summary>
	/// The fields use static initializers, so a class's counters are registered no later than the
	/// first access to one of its own fields; the nested classes are separate types, so using
	/// StartApp alone need not register the Commands or Benchmarks counters.
	/// </summary>
	internal static class Counters
	{
		public static TimerCounter	StartApp = InstrumentationService.RegisterTimerCounter ("jaltedor/session/start-app", CounterCategory.Telemetry);

		public static class Commands
		{
			/// <summary>
			/// Three plain counters and one timer share the "jaltedor/command/" key prefix, and
			/// every key in this class is registered under Telemetry.
			/// </summary>
			public static Counter		PauseProfiling = InstrumentationService.RegisterCounter ("jaltedor/command/pause-profiling", CounterCategory.Telemetry);
			public static Counter		ResumeProfiling = InstrumentationService.RegisterCounter ("jaltedor/command/resume-profiling", CounterCategory.Telemetry);
			public static Counter		TakeSnapshot = InstrumentationService.RegisterCounter ("jaltedor/command/take-snapshot", CounterCategory.Telemetry);

			public static TimerCounter	SaveAs = InstrumentationService.RegisterTimerCounter ("jaltedor/command/save-as", CounterCategory.Telemetry);
		}

		internal static class Benchmarks
		{
			/// <summary>
			/// Every timer in this class uses the Benchmark category and the "jaltedor/metadata/"
			/// key prefix, and the blank lines group them by data kind: allocations, call tree,
			/// heapshots, samples and cycles.
			/// </summary>
			public static TimerCounter	ProcessSnapshot = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/process-snapshot", CounterCategory.Benchmark);
			public static TimerCounter	FilterAllocations = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/filter-allocations", CounterCategory.Benchmark);
			public static TimerCounter	GroupAllocations = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/group-allocations", CounterCategory.Benchmark);
			public static TimerCounter	SortAllocations = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/sort-allocations", CounterCategory.Benchmark);
			public static TimerCounter	SortAllocationsGroups = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/sort-allocations-groups", CounterCategory.Benchmark);

			public static TimerCounter	FilterCallTree = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/filter-call-tree", CounterCategory.Benchmark);
			public static TimerCounter	InvertCallTree = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/invert-call-tree", CounterCategory.Benchmark);
			public static TimerCounter	MergeCallTree = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/merge-call-tree", CounterCategory.Benchmark);
			public static TimerCounter	FlattenCallTree = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/flatten-call-tree", CounterCategory.Benchmark);
			public static TimerCounter	SortCallTree = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/sort-call-tree", CounterCategory.Benchmark);

			public static TimerCounter	FilterHeapshots = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/filter-heapshots", CounterCategory.Benchmark);
			public static TimerCounter	SortHeapshots = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/sort-heapshots", CounterCategory.Benchmark);

			public static TimerCounter	FilterSamples = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/filter-samples", CounterCategory.Benchmark);
			public static TimerCounter	SortSamples = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/sort-samples", CounterCategory.Benchmark);

			/// <summary>
			/// These field names differ from the key wording, so code must refer to the fields
			/// exactly as written here.
			/// </summary>
			public static TimerCounter	GetCyles = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/get-cycles", CounterCategory.Benchmark);
			public static TimerCounter	GetCylesToRoots = InstrumentationService.RegisterTimerCounter ("jaltedor/metadata/get-cycles-to-roots", CounterCategory.Benchmark);
		}
	}
}
