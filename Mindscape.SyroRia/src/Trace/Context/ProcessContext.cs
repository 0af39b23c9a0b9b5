/*
 * Holds per-process trace state: the configuration, a method info cache, the pending batched
 * commands and a batch counter. GetPendingCommands returns the run of pending batches whose
 * counters follow on one by one from the current counter. CompensateForMissingBatches moves the
 * counter forward or back onto a pending batch so that such a run can start again.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Model.WireProtocol.Commands;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Trace.Cache;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.SyroRia.Trace.Context
{
	public class ProcessContext
	{
		/// <summary>
		/// Incrementing never lets the counter reach this value, because it wraps to 1 instead.
		/// </summary>
		private const uint MAXIMUM_BATCH_COUNTER = uint.MaxValue - 5;

		private readonly IAgentLogger                _logger;

		public const int MAX_PENDING_BATCHES = 10;

		public ProcessContext(IProcessConfiguration configuration, IAgentLogger logger, uint batchCounter)
		{
			Configuration   = configuration;
			_logger         = logger;
			MethodCache     = new MethodInfoCache();
			PendingBatches  = new List<BatchedCommand>();
			BatchCounter    = batchCounter;
			Frequency       = (ulong)TimeUtils.GetFrequency();
		}

		public IProcessConfiguration    Configuration   { get; private set; }
		public IMethodInfoCache         MethodCache     { get; private set; }
		public List<BatchedCommand>     PendingBatches  { get; private set; }
		public uint                     BatchCounter    { get; private set; }
		public ulong                    Frequency       { get; set; }

		public void IncrementBatchCounter()
		{
			BatchCounter++;

			// For example, uint.MaxValue - 6 increments to uint.MaxValue - 5, which meets the
			// limit and becomes 1.
			if (BatchCounter >= MAXIMUM_BATCH_COUNTER)
			{
				BatchCounter = 1;
			}
		}

		public List<BatchedCommand> GetPendingCommands()
		{
			var result = new List<BatchedCommand>();

			// Get any commands that are pending
			if (PendingBatches.Count == 0) return result;

			// Holds the next counter value expected; the scan stops at the first gap.
			var search = BatchCounter;

			// Batches at or above the counter come first, then the lower, wrapped-around ones,
			// each group in ascending order. With counter 7 and pending 8, 7, 2, 1, the order is
			// 7, 8, 1, 2, so 7 and 8 are returned and 1 ends the run.
			foreach (var pending in PendingBatches.Where(b => b.Counter >= BatchCounter).OrderBy(b => b.Counter).Union(
				PendingBatches.Where(b => b.Counter < BatchCounter).OrderBy(b => b.Counter)))
			{
				if (pending.Counter == search)
				{
					result.Add(pending);

					search++;

					if(search >= MAXIMUM_BATCH_COUNTER)
					{
						search = 1;
					}
				}
				else
				{
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// In the case where the process is resumed after being suspended, the pending batches may no longer
		/// line up with the batch counter, so the counter is realigned with the lowest pending batch
		/// </summary>
		internal void CompensateForMissingBatches()
		{
			if (PendingBatches.Count == 0)
			{
				return;
			}

			uint? lowestPending = null;

			var lowestBatchAboveBatchCounter = PendingBatches
				.Where(b => b.Counter >= BatchCounter).OrderBy(b => b.Counter).FirstOrDefault();

			if (lowestBatchAboveBatchCounter != null)
			{
				lowestPending = lowestBatchAboveBatchCounter.Counter;
			}

			// Every pending batch is below the counter, so the counter is set back to the lowest
			// one; counter 10 with pending 3 and 5 becomes 3.
			if (!lowestPending.HasValue)
			{
				var lowestBatch = PendingBatches.OrderBy(b => b.Counter).First();

				lowestPending = lowestBatch.Counter;

				_logger.Log(nameof(CompensateForMissingBatches), LogLevel.Info,
					$"The lowest pending batch counter ({lowestPending}) is less than the current process counter ({BatchCounter}). Resetting the process counter to match the lowest pending batch.");

				BatchCounter = lowestPending.Value;
			}
			else
			{
				// Steps forward through IncrementBatchCounter so the wrap to 1 still applies;
				// counter 4 with lowest pending 7 gives a diff of 3 and ends at 7.
				var diff = lowestPending - BatchCounter;

				for (var index = 0; index < diff; index++)
				{
					IncrementBatchCounter();
				}
			}
		}
	}
}
