/*
 * Combines several receivers into one. The counters sum each channel's current values on every
 * read. Execute runs each channel on its own long-running task and then blocks until the token is
 * cancelled, and Dispose disposes each channel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.SyroRia.Common.Logging;

namespace Mindscape.SyroRia.Receivers
{
  public class MultiChannelReceiver : ITraceReceiver
  {
    private readonly CancellationToken _token;
    private readonly ILogger _logger;
    private readonly List<ITraceReceiver> _channels;

    public long PacketsReceived
    {
      get { return _channels.Sum(c => c.PacketsReceived); }
    }

    public long BytesReceived
    {
      get { return _channels.Sum(c => c.BytesReceived); }
    }

    public MultiChannelReceiver(List<ITraceReceiver> channels, ILogger logger, CancellationToken token)
    {
      _channels = channels;
      _token = token;
      _logger = logger;
    }


    public void Execute()
    {
      // Because the token is passed in, a channel whose task has not started before cancellation
      // never runs.
      _channels.ForEach(c => Task.Factory.StartNew(() => c.Execute(), _token, TaskCreationOptions.LongRunning, TaskScheduler.Default));
      _token.WaitHandle.WaitOne();
    }

    public void Dispose()
    {
      _channels.ForEach(c => c.Dispose());
    }
  }
}
