/*
 * Watches a root folder that holds one subfolder per process id and starts a
 * CommandStreamProcessingWorker thread for each new subfolder, adding the worker's packet and byte
 * counts to the base receiver's totals. Every 10 ms it drops workers that have completed and tries
 * to delete their folders, then scans for folders that have no worker. A folder whose delete fails
 * stays in place and is picked up by a new worker on a later scan.
 */
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Mindscape.SyroRia.Receivers
{
  public class FileTraceReceiver : TraceReceiverBase, ITraceReceiver
  {
    private const string LogKey = "File IPC Receiver";

    private readonly string _commandStreamFilePath;
    private readonly Dictionary<int, CommandStreamProcessingWorker> _workers = new Dictionary<int, CommandStreamProcessingWorker>();

    public FileTraceReceiver(IAgentLogger logger, IAgentConfiguration configuration, IProcessingQueue<byte[]> queue, CancellationToken token)
      : base(queue, logger, token)
    {
      _commandStreamFilePath = configuration.ProfilerCommandStreamFilePath;
    }

    public void Execute()
    {
      if (!Directory.Exists(_commandStreamFilePath))
      {
        Directory.CreateDirectory(_commandStreamFilePath);
      }

      while (!_token.IsCancellationRequested)
      {
        // ToList copies the completed entries first, so the dictionary can be changed inside the
        // loop.
        foreach (var workerPair in _workers.Where(w => w.Value.Completed).ToList())
        {
          _workers.Remove(workerPair.Key);
          try
          {
            // The delete is non-recursive, so a folder that still holds files throws IOException
            // and stays.
            Directory.Delete(Path.Combine(_commandStreamFilePath, workerPair.Key.ToString()));
          }
          catch (IOException)
          {
            // Suck it up, and will delete the directory later
          }
        }

        foreach (var directory in Directory.GetDirectories(_commandStreamFilePath))
        {
          var pid = 0;
          // Folder names that are not positive integers leave pid at 0 or below and are ignored.
          int.TryParse(Path.GetFileNameWithoutExtension(directory), out pid);
          if (pid > 0 && !_workers.ContainsKey(pid))
          {
            _logger.Log(LogKey, LogLevel.Verbose, "Receiver is now monitoring " + directory);
            var worker = new CommandStreamProcessingWorker(pid, directory, _queue, _token, _logger);
            worker.DataReceived += (sender, bytesReceived) =>
            {
              _packetsReceived++;
              _bytesReceived += bytesReceived;
            };
            _workers.Add(pid, worker);
            // Each worker gets its own dedicated thread and runs until its folder is drained or
            // the token is cancelled.
            new Thread(new ThreadStart(worker.Execute)).Start();
          }
        }

        Thread.Sleep(10);
      }
    }

    public void Dispose()
    {
    }
  }
}
