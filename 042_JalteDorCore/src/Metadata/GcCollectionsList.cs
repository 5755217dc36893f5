/*
 * Keeps GC collection records in arrival order and updates running totals as each one is added, so
 * the per-generation figures are never recomputed from the list. Add appends the record, adds its
 * time-range length to the total time, and then bumps the count and time of generation 0, 1 or 2.
 */
using System.Collections;
using System.Collections.Generic;

using Xamarin.DataEngine;

namespace JalteDor.Core.Metadata
{
	class GcCollectionsList : IGcCollectionsList
	{
		readonly Vector<GcCollectionInfo> gcCollections = new Vector<GcCollectionInfo> (100);

		public void Add (GcCollectionInfo collection)
		{
			gcCollections.Add (collection);

			TotalCollectionTime += collection.TimeRange.Length;
			// Any other generation value still goes into the list and the total time but into no
			// generation field, so Gen0 + Gen1 + Gen2 counts can be less than TotalCollections.
			switch (collection.Generation) {
			case 0:
				Gen0Collections++;
				Gen0CollectionTime += collection.TimeRange.Length;
				break;
			case 1:
				Gen1Collections++;
				Gen1CollectionTime += collection.TimeRange.Length;
				break;
			case 2:
				Gen2Collections++;
				Gen2CollectionTime += collection.TimeRange.Length;
				break;
			}
		}

		public int Count {
			get {
				return gcCollections.Count;
			}
		}

		public GcCollectionInfo this [int index] {
			get {
				return gcCollections [index];
			}
		}

		public IEnumerator<GcCollectionInfo> GetEnumerator ()
		{
			return (IEnumerator<GcCollectionInfo>)gcCollections.GetEnumerator ();
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator ();
		}

		/// <summary>
		/// Same value as Count, read from the list itself.
		/// </summary>
		public int TotalCollections {
			get {
				return gcCollections.Count;
			}
		}

		public ulong TotalCollectionTime {
			get;
			private set;
		}

		public int Gen0Collections {
			get;
			private set;
		}

		public ulong Gen0CollectionTime {
			get;
			private set;
		}

		public int Gen1Collections {
			get;
			private set;
		}

		public ulong Gen1CollectionTime {
			get;
			private set;
		}

		public int Gen2Collections {
			get;
			private set;
		}

		public ulong Gen2CollectionTime {
			get;
			private set;
		}


	}

}
