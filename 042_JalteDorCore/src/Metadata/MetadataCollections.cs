/*
 * Defines metadata records for garbage collections, thread lock waits and loaded images. Each
 * record is bound to its ProfileMetadata through the base constructor, has read-only properties
 * set once at construction, and can only be created inside this assembly. HeapShotsList keeps
 * heapshots in the order they are added but takes most totals from its allocation source, falling
 * back to zero or false when no source is set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using JalteDor.Core.Framework;
using JalteDor.Core.SourceCodeLookup;

using Log = JalteDor.Core.Log;

namespace JalteDor.Core.Metadata {
	public class GcCollectionInfo : MetadataObject {

		internal GcCollectionInfo (ProfileMetadata metadata, ulong start, ulong end, int generation) : base(metadata)
		{
			TimeRange = new TimeSlice (start, end);
			Generation = generation;
		}

		public TimeSlice TimeRange { get; private set; }
		public int Generation { get; private set; }
	}

	public class ThreadLockInfo : MetadataObject {

		internal ThreadLockInfo (ProfileMetadata metadata, ThreadContext thread, ulong start, ulong end, int lockObject, CallTreeNode node) : base(metadata)
		{
			Thread = thread;
			TimeRange = new TimeSlice (start, end);
			LockObject = lockObject;
			Node = node;
		}

		public ThreadContext Thread { get; private set; }
		public TimeSlice TimeRange { get; private set; }

		public int LockObject { get; private set; }
		public CallTreeNode Node { get; private set; }
	}

	public class ImageInfo : MetadataObject
	{
		internal ImageInfo (ProfileMetadata metadata, long pointer, string name) : base (metadata)
		{
			Pointer = pointer;
			Name = name;
			// Keeps only the file-name part of the path, so a name like "/usr/lib/Foo.dll" gives
			// "Foo.dll".
			AssemblyName = System.IO.Path.GetFileName (name);
		}

		public long Pointer { get; }

		public string Name { get; }

		public string AssemblyName { get; }

	}

	internal class HeapShotsList : IHeapShotsList
	{
		readonly List<HeapShot> heapshots = new List<HeapShot> ();

		public HeapShotsList(IAllocationsList source) {
			AllocationsSource = source;
		}

		internal void Add (HeapShot heapshot)
		{
			heapshots.Add(heapshot);
		}

		internal void Add (IEnumerable<HeapShot> source)
		{
			heapshots.AddRange(source);
		}

		/// <summary>
		/// ElementAt on a List uses its indexer, so an out-of-range index throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public HeapShot this[int index] => heapshots.ElementAt(index);

		public IEnumerator<HeapShot> GetEnumerator () => heapshots.GetEnumerator ();

		IEnumerator IEnumerable.GetEnumerator () => heapshots.GetEnumerator ();

		/// <summary>
		/// These totals describe the allocation source, not the stored heapshots, and are zero when
		/// no source was given.
		/// </summary>
		public int AliveCount => AllocationsSource?.AliveCount ?? 0;

		public IAllocationsList AllocationsSource { get; private set; }

		public ulong BiggestAllocation => (ulong)(AllocationsSource?.BiggestAllocation ?? 0);

		public int Count => heapshots.Count;

		public ulong Size => (ulong)(AllocationsSource?.Size ?? 0);

		/// <summary>
		/// Uses the last heapshot added rather than a sum over all of them; an empty list gives 0.
		/// </summary>
		public ulong RetainedSize => (ulong)((heapshots != null && heapshots.Count >= 1) ? heapshots[heapshots.Count - 1].RetainedSize : 0);

		public int TotalObjects => AllocationsSource?.TotalObjects ?? 0;

		public bool HasHeapshots => AllocationsSource?.HasHeapshots ?? false;
	}
}
