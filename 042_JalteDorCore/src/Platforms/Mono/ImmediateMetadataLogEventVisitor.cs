/*
 * Feeds a Mono log event stream into a ProfileMetadata, setting its current time from each event's
 * timestamp. It raises ReadingStarted once and TimeTicked about once per wall-clock second.
 * Counter description events register counters, and sample events add values matched to them by
 * index.
 */
using System;
using Mono.Profiler.Log;
using JalteDor.Core.Framework;
using JalteDor.Core.Metadata;

namespace JalteDor.Core.Platforms.Mono
{
	class ImmediateMetadataLogEventVisitor : LogEventVisitor
	{
		bool readingStarted = false;
		public ProfileMetadata Metadata { get; private set; }

		public event Action<ImmediateMetadataLogEventVisitor> ReadingStarted;
		public event Action<ImmediateMetadataLogEventVisitor, ulong> TimeTicked;

		long lastTimeTick = DateTime.Now.Ticks;

		public ImmediateMetadataLogEventVisitor(ProfileMetadata metadata) 
		{
			Metadata = metadata;
		}

		public override void VisitBefore(LogEvent ev)
		{
			Metadata.CurrentTime = (ulong)ev.Timestamp;

			// The flag makes the version log and ReadingStarted happen only on the first event.
			if (!readingStarted) {
				Metadata.StartTime = Metadata.CurrentTime;
				LoggingService.LogInfo (this, $"reading MLPD with version {ev.Buffer.StreamHeader.FormatVersion}");
				readingStarted = true;
				ReadingStarted?.Invoke(this);
			}

			// This measures wall-clock time, not log time, and the first interval counts from
			// construction.
			var elapsed = new TimeSpan(DateTime.Now.Ticks - lastTimeTick);
			if (elapsed.TotalSeconds > 1) {
				lastTimeTick = DateTime.Now.Ticks;
				TimeTicked?.Invoke(this, Metadata.CurrentTime);
			}
		}

		public override void Visit (CounterDescriptionsEvent ev)
		{
			foreach (var desc in ev.Descriptions) {
				Metadata.AddPerfCounter (desc.SectionName, desc.CounterName, desc.Type, desc.Unit, desc.Variance, (ulong)desc.Index);
			}
		}

		public override void Visit (CounterSamplesEvent ev)
		{
			foreach (var sample in ev.Samples) {
				Metadata.AddPerfCounterValue ((ulong)sample.Index, ev.Timestamp, sample.Type, sample.Value);
			}
		}
	}
}
