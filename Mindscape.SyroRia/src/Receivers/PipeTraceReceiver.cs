/*
 * Accepts clients on a named pipe, creating one server instance per connection, and hands each
 * connected stream to a PipeClientWorker on its own long-running task. Each worker's packets and
 * bytes are counted into the base receiver's totals. After each connection the loop creates the
 * next instance, so several clients can be served at once, up to the platform's instance limit.
 */
using Mindscape.SyroRia.Common;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Mindscape.SyroRia.Receivers
{
  public class PipeTraceReceiver : TraceReceiverBase, ITraceReceiver
  {
    const int BufferSize = 8192;

    private readonly string _pipeName;

    public PipeTraceReceiver(
      IAgentLogger logger,
      IAgentConfiguration configuration,
      IProcessingQueue<byte[]> queue,
      CancellationToken token)
      : base(queue, logger, token)
    {
      _pipeName = configuration.TraceListenPipeName;
    }

    public void Execute()
    {
      PipeSecurity pipeSecurity = null;
      // Pipe ACLs and message mode exist only on Windows; elsewhere the pipe is a plain byte-mode
      // pipe.
      if (OperatingSystem.IsWindows())
      {
        // A throwaway server instance supplies the pipe's default security, which is then extended
        // to let authenticated users write.
        using (var tempPipe = new NamedPipeServerStream(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances))
        {
          pipeSecurity = tempPipe.GetAccessControl();
        }
        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.Write, AccessControlType.Allow));
      }

      while (!_token.IsCancellationRequested)
      {
        var pipeClient = OperatingSystem.IsWindows()
          ? NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Message, PipeOptions.None, BufferSize, BufferSize, pipeSecurity)
          : new NamedPipeServerStream(_pipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None, BufferSize, BufferSize);
        // Blocks until a client connects, so cancellation is checked only between connections.
        pipeClient.WaitForConnection();

        Task.Factory.StartNew(() =>
        {
          // The using block disposes the worker when its Execute returns.
          using (var receiver = new PipeClientWorker(pipeClient, _queue, _token))
          {
            receiver.DataReceived += (sender, amount) =>
            {
              _packetsReceived++;
              _bytesReceived += amount;
            };
            receiver.Execute();
          }
        }, _token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
      }
    }

    public void Dispose()
    {
    }
  }
}
