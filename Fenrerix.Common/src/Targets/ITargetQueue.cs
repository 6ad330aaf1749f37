/*
 * Queue of records tagged by log and action, drained through a begin, then commit or abort dequeue
 * cycle that yields byte batches. It also checks batch and size limits, purges to a maximum size,
 * cleans expired records, vacuums, and reports current and last dequeue sizes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fenrerix.Common.Targets
{
   public interface ITargetQueue
   {
      Task Enqueue(string logName, string action, Dictionary<string, string> data);

      Task<byte[]> BeginDequeue();

      Task<bool> CommitDequeue();

      Task<bool> AbortDequeue();

      Task<bool> BatchLimitPolicy(int currentBatchSize);

      Task<bool> QueueSizeExceedsMaxLimit();

      Task<int> Purge(int maxQueueSize, int extraSize);

      Task<int> CleanExpiredRecords(DateTime expiredDate, int extraHours);

      Task DoVacuum();

      Task<int> GetQueueSize();

      Task<int> GetLastDequeueSize();
   }
}
