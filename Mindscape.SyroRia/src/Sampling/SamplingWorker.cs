/*
 * Moves trace bundles from the input queue to the output queue, keeping only those that the
 * trace's sampler accepts. Kept traces are tagged before they are forwarded; rejected ones only
 * increase the dropped counter. The loop runs until cancellation, logs any exception and keeps
 * going, and pauses up to 1 ms on each pass.
 */
using System;
using System.Threading;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using Mindscape.SyroRia.Trace;

namespace Mindscape.SyroRia.Sampling
{
  public class SamplingWorker
  {
    private readonly IProcessingQueue<DetailsBundle> _inputQueue;
    private readonly IProcessingQueue<DetailsBundle> _outputQueue;
    private long _droppedFromSampling;
    private readonly CancellationToken _cancellationToken;
    private readonly IDataSamplerFactory _dataSamplerFactory;
    private readonly ITraceTagger _traceTagger;
    private readonly IAgentLogger _logger;

    public SamplingWorker(IProcessingQueue<DetailsBundle> inputQueue, IProcessingQueue<DetailsBundle> outputQueue,
      IDataSamplerFactory dataSamplerFactory, ITraceTagger traceTagger, IAgentLogger logger, CancellationToken cancellationToken)
    {
      _inputQueue = inputQueue;
      _outputQueue = outputQueue;
      _dataSamplerFactory = dataSamplerFactory;
      _logger = logger;
      _cancellationToken = cancellationToken;
      _traceTagger = traceTagger;
    }

    public long DroppedFromSampling => _droppedFromSampling;

    public void Execute()
    {
      while (!_cancellationToken.IsCancellationRequested)
      {
        try
        {
          var trace = _inputQueue.Dequeue();
          if (trace == null)
          {
            // A null from Dequeue is skipped; the finally block still waits before the next
            // attempt.
            continue;
          }

          var processDataSampler = _dataSamplerFactory.GetDataSampler(trace);

          if (processDataSampler.TakeSample(trace))
          {
            try
            {
              // A tagging failure is logged, and the trace is still forwarded.
              _traceTagger.TagTrace(trace.PrimaryTrace);
            }
            catch (Exception ex)
            {
              _logger.LogException(ex);
            }

            _outputQueue.Enqueue(trace);
          }
          else
          {
            _droppedFromSampling++;
          }
        }
        catch (Exception ex)
        {
          _logger.LogException(ex);
        }
        finally
        {
          // Waiting on the token's handle instead of sleeping lets cancellation end the pause at
          // once.
          _cancellationToken.WaitHandle.WaitOne(1);
        }
      }
    }
  }
}
