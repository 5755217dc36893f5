/*
 * Defines two plain data records that Newtonsoft.Json serialises in opt-in mode, so only members
 * marked with JsonProperty reach the JSON, and any new member needs that attribute too.
 * ProfileRunReport holds one session's figures as flat scalar properties, plus four lists of
 * DetailGroupRecord entries, each a name with a count and a size. There is no logic or validation:
 * callers fill the setters and pass the object to the serialiser.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalteDor.Core.Reporting
{
	/// <summary>
	/// One entry in any of the report's four ranked lists, shared by all four. A property added
	/// here without JsonProperty is left out of the JSON without any warning.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class DetailGroupRecord
	{
		[JsonProperty]
		public string Name { get; set; }

		[JsonProperty]
		public int Count { get; set; }

		[JsonProperty]
		public ulong Size { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class ProfileRunReport
	{
		// Report Data
		[JsonProperty]
		public string RequestedBy { get; set; }

		[JsonProperty]
		public string MlpdLocation { get; set; }

		[JsonProperty]
		public string OS { get; set; }

		[JsonProperty]
		public int DataFormatVersion { get; set; }

		// Runtime Data
		[JsonProperty]
		public int CompiledMethods { get; set; }

		[JsonProperty]
		public ulong GeneratedCodeSize { get; set; }

		[JsonProperty]
		public int GcResizes { get; set; }

		[JsonProperty]
		public int GcObjectMoves { get; set; }

		[JsonProperty]
		public int GcTotalCollections { get; set; }

		[JsonProperty]
		public ulong GcTotalCollectionTime { get; set; }

		[JsonProperty]
		public int GcGen0Collections { get; set; }

		[JsonProperty]
		public ulong GcGen0CollectionTime { get; set; }

		[JsonProperty]
		public int GcGen1Collections { get; set; }

		[JsonProperty]
		public ulong GcGen1CollectionTime { get; set; }

		[JsonProperty]
		public int GcGen2Collections { get; set; }

		[JsonProperty]
		public ulong GcGen2CollectionTime { get; set; }

		[JsonProperty]
		public ulong MaxHeapSize { get; set; }

		[JsonProperty]
		public ulong WorkingSet { get; set; }

		[JsonProperty]
		public ulong PrivateBytes { get; set; }

		[JsonProperty]
		public ulong VirtualBytes { get; set; }

		[JsonProperty]
		public ulong UserTime { get; set; }

		[JsonProperty]
		public ulong SystemTime { get; set; }

		[JsonProperty]
		public ulong TotalTime { get; set; }

		[JsonProperty]
		public ulong ThreadsLockedTime { get; set; }

		[JsonProperty]
		public ulong CPULoadAverage1M { get; set; }

		[JsonProperty]
		public ulong CPULoadAverage5M { get; set; }

		[JsonProperty]
		public ulong CPULoadAverage15M { get; set; }

		[JsonProperty]
		public ulong AllocatedObjects { get; set; }

		[JsonProperty]
		public ulong AllocatedMemory { get; set; }

		[JsonProperty]
		public ulong TotalRetainedSize { get; set; }

		/// <summary>
		/// Nothing here initialises the four lists, so they stay null until a caller assigns them.
		/// Code that reads a deserialised report should therefore allow for a list that is missing.
		/// </summary>
		[JsonProperty]
		public List<DetailGroupRecord> TopAllocations { get; set; }

		[JsonProperty]
		public List<DetailGroupRecord> TopMethods { get; set; }

		[JsonProperty]
		public List<DetailGroupRecord> TopSamples { get; set; }

		[JsonProperty]
		public List<DetailGroupRecord> HeapShots { get; set; }

		/// <summary>
		/// Only a total count of thrown exceptions is kept, with no per-exception detail.
		/// </summary>
		[JsonProperty]
		public int ThrownExceptions { get; set; }
	}
}
