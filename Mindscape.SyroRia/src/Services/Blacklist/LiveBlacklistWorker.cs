/*
 * Runs a polling loop that takes detail bundles from an input queue and forwards them to an output
 * queue, while handing some of them to a background analysis for live method blacklisting. A
 * bundle is analysed only when no earlier analysis is still running, so bundles that arrive
 * meanwhile are forwarded without analysis. The analysis gathers method names from the bundle's
 * primary and thread traces and adds any that are new to the process's live blacklists. It then
 * stores and saves those blacklists and rewrites the blacklist files. The _processingBundle flag
 * is shared between the loop and the background task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Queue;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Services.Messaging;
using System.Linq;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Common.Model;

namespace Mindscape.SyroRia.Services.Blacklist
{
  /// <summary>
  /// A worker used to look for slow trace messages and blacklist murderer methods on our behalf
  /// </summary>
  public class LiveBlacklistWorker
  {
    private readonly IProcessingQueue<DetailsBundle> _inputQueue;
    private readonly IProcessingQueue<DetailsBundle> _outputQueue;
    private readonly CancellationToken _cancellationToken;
    private readonly ILiveBlacklistTraceAnalyzer _liveBlacklistTraceAnalyzer;
    private readonly IAgentLogger _logger;
    private readonly IProcessConfigurationProvider _processConfigurationProvider;
    private readonly IAgentSettingsStore _agentSettingsStore;
    private readonly IBlacklistFileWriter _blacklistFileWriter;
    /// <summary>
    /// Set by the loop before it starts an analysis task and cleared by that task when it ends, so
    /// a new analysis starts only after the previous one has finished.
    /// </summary>
    private bool _processingBundle;
    /// <summary>
    /// Counts only bundles handed to analysis, not every bundle dequeued.
    /// </summary>
    private long _totalProcessed;

    /// <summary>
    /// Initializes the LiveBlacklistWorker with the required dependencies
    /// </summary>
    /// <param name="inputQueue"></param>
    /// <param name="outputQueue"></param>
    /// <param name="liveBlacklistTraceAnalyzer"></param>
    /// <param name="processConfigurationProvider"></param>
    /// <param name="agentSettingsStore"></param>
    /// <param name="blacklistFileWriter"></param>
    /// <param name="logger"></param>
    /// <param name="cancellationToken"></param>
    public LiveBlacklistWorker(IProcessingQueue<DetailsBundle> inputQueue,
      IProcessingQueue<DetailsBundle> outputQueue,
      ILiveBlacklistTraceAnalyzer liveBlacklistTraceAnalyzer,
      IProcessConfigurationProvider processConfigurationProvider,
      IAgentSettingsStore agentSettingsStore,
      IBlacklistFileWriter blacklistFileWriter,
      IAgentLogger logger,
      CancellationToken cancellationToken)
    {
      _inputQueue = inputQueue;
      _outputQueue = outputQueue;
      _liveBlacklistTraceAnalyzer = liveBlacklistTraceAnalyzer;
      _blacklistFileWriter = blacklistFileWriter;
      _processConfigurationProvider = processConfigurationProvider;
      _agentSettingsStore = agentSettingsStore;
      _logger = logger;
      _cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Gets the total number of bundles processed 
    /// </summary>
    public long TotalProcessed
    {
      get { return _totalProcessed; }
    }

    /// <summary>
    /// Entry point to synchronously execute the processor logic
    /// </summary>
    public void Execute()
    {
      // Each iteration handles at most one bundle, so the loop checks for cancellation between
      // bundles.
      while (!_cancellationToken.IsCancellationRequested)
      {
        ExecuteOnce();
      }
    }

    /// <summary>
    /// Executes a single iteration of the worker
    /// </summary>
    internal void ExecuteOnce()
    {
      try
      {
        var bundle = _inputQueue.Dequeue();
        if (bundle == null)
        {
          // An empty queue still goes through the finally block, so the loop waits before polling
          // again.
          return;
        }

        // While an analysis is running, this bundle skips analysis but is still forwarded below.
        if (!_processingBundle)
        {
          _processingBundle = true;
          _totalProcessed++;
          
          // Analysis runs off the loop thread, so evaluation and file writes don't hold up
          // forwarding.
          Task.Run(() => ProcessBundleForMethodBlacklisting(bundle), _cancellationToken);
        }

        // send the bundle to the next worker to handle it
        _outputQueue.Enqueue(bundle);
      }
      catch (Exception ex)
      {
        _logger.LogException(ex);
      }
      finally
      {
        // Waits up to 1 ms and returns early once cancellation is signalled, pacing the polling.
        _cancellationToken.WaitHandle.WaitOne(1);
      }
    }

    private void ProcessBundleForMethodBlacklisting(DetailsBundle bundle)
    {
      try
      {
        var methodsToBlacklist = new List<string>();

        var results = _liveBlacklistTraceAnalyzer.Evaluate(bundle.PrimaryTrace);
        methodsToBlacklist.AddRange(results);

        // If ThreadTraces is null, the comparison is false and only the primary trace is used.
        if (bundle.ThreadTraces?.Count > 0)
        {
          foreach (var trace in bundle.ThreadTraces)
          {
            results = _liveBlacklistTraceAnalyzer.Evaluate(trace);
            methodsToBlacklist.AddRange(results);
          }
        }

        var processConfig = _processConfigurationProvider.GetConfigurationForProcess(bundle.ProcessId);
        // With no configuration for the process, the methods found are discarded.
        if (processConfig != null)
        {
          var addedMethodToBlacklist = false;
          var existingBlacklists = processConfig.LiveBlacklists;

          foreach (var blacklistMethod in methodsToBlacklist)
          {
            // Newly added entries are included in this check, so for an existing list {A} and
            // matches [A, B, B], B is added once.
            var exists = existingBlacklists.Any(lb => lb.ClassMethodName == blacklistMethod);
            if (!exists)
            {
              addedMethodToBlacklist = true;
              // Changes the list held by processConfig directly, and new entries start enabled.
              existingBlacklists.Add(new LiveBlacklistConfiguration() { ClassMethodName = blacklistMethod, Enabled = true});
            }
          }

          // Settings are stored and files rewritten only when a new method was added.
          if (addedMethodToBlacklist)
          {
            _agentSettingsStore.SetLiveBlacklists(processConfig.ProcessType, processConfig.Identifier, existingBlacklists);
            _agentSettingsStore.SaveChanges();
            // The files are written after the settings are saved.
            _blacklistFileWriter.WriteBlacklistFiles();
          }
        }
      }
      catch (Exception ex)
      {
        _logger.LogException(ex);
      }
      finally
      {
        // Cleared in finally so that a failed analysis doesn't block analysis of later bundles.
        _processingBundle = false;
      }
    }
  }
}
