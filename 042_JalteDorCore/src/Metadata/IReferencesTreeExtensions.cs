/*
 * Runs the references tree's cycle, cycles-to-roots and node-by-allocation queries on thread-pool
 * tasks, so callers can await the resulting tree without blocking.
 */
using System.Threading.Tasks;

namespace JalteDor.Core.Metadata {
	public static class IReferencesTreeExtensions
	{
		public static Task<IReferencesTree> GetCyclesAsync (this IReferencesTree self) => Task.Run (() => self.GetCycles ());

		public static Task<IReferencesTree> GetCyclesToRootsAsync (this IReferencesTree self) => Task.Run (() => self.GetCyclesToRoots ());

		/// <summary>
		/// If self is null, the exception is raised inside the task and surfaces as a faulted task
		/// rather than at the call.
		/// </summary>
		public static Task<IReferencesTree> GetNodesAsync (this IReferencesTree self, int allocId) => Task.Run (() => self.GetNodes (allocId));
	}
}
