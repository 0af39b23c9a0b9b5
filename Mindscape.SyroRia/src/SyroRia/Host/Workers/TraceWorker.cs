using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using SyroRia.Core.Receivers;
using SyroRia.Model.WireProtocol;
using Mindscape.SyroRia.Model.WireProtocol.Commands;
using Spectre.Console;

namespace SyroRia.Host.Workers;

/// <summary>
/// Listens for profiler commands over UDP. It prints each parsed command to the console and can
/// append them to a file. A second listener for debug logs is optional.
/// </summary>
public class TraceWorker : BackgroundService
{
    public record Settings
    {
        /// <summary>
        /// During development, tracing was collected from two different port to listen to the Profiler
        /// - 2248 For Debugging Traces implemented via UDP Headers instead of the custom StreamFrame
        /// - 2258 For Non-Debug Traces implemented via StreamFrame which is common in Production
        ///
        /// Now that the Debug features are depreciated, they continue to support these legacy settings
        /// file settings in the hands of customers an older profiler could have been left on the application
        /// so for that reason we listen on a default port even if we don't expect anyone to be sending
        /// commands to that port from the 1st party profiler.
        /// </summary>
        public required int TraceUdpListeningPort { get; init; }
        public bool WriteToFile { get; init; }
        public bool WriteHumanReadable { get; init; }

        /// <summary>
        /// The address that the UDP Receiver should listen on
        /// </summary>
        public required IPAddress TraceUdpListeningAddress { get; set; }
        
        /// <summary>
        /// Port 2248 was used for special information that helped the profiler assist with debugging. We no longer
        /// use this method of communication so this port isn't supported by default.
        /// </summary>
        public int TraceUdpDebugPort { get; set; }

        /// <summary>
        /// Debug logging from the Profiler is disabled by default.
        /// </summary>
        public bool EnableDebugLogs { get; set; }

        /// <summary>
        /// Output File Path
        /// </summary>
        public string? OutputPath { get; set; }
    }

    /// <summary>
    /// Many UDP callbacks can write, but only ProcessQueue reads. The channel is unbounded, so
    /// TryWrite does not fail while the writer is open, and a slow reader lets memory grow.
    /// </summary>
    private readonly Channel<ReadOnlyMemory<byte>> queue = Channel.CreateUnbounded<ReadOnlyMemory<byte>>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false,
        AllowSynchronousContinuations = false
    });
    private readonly Settings settings;
    private readonly UdpReceiver udpReceiver;

    public TraceWorker(UdpReceiver udpReceiver, Settings settings)
    {
        this.udpReceiver = udpReceiver;
        this.settings = settings;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        //Create File Path name for Output File:
        if (settings.OutputPath == null)
        {
            var currentDirectory = Directory.GetCurrentDirectory();
            var pid = Environment.ProcessId;
            var saveCommandPath = Path.Combine(currentDirectory, "Recordings");
            var filename = $"{DateTime.Now:yyyy-MM-dd}-{pid}.commands";

            if (!Directory.Exists(saveCommandPath))
            {
                Directory.CreateDirectory(saveCommandPath);
            }

            // The path gets a .hr or .raw extension to match the write format. It is computed even
            // when WriteToFile is false, so the console output below always shows a path.
            settings.OutputPath = Path.Combine(saveCommandPath, filename + (settings.WriteHumanReadable ? ".hr" : ".raw"));
        }

        // Before we run the task, output what the settings are:
        AnsiConsole.MarkupLine($"[bold Green]TraceWorker started[/]");
        AnsiConsole.MarkupLine($"[Teal]Should write to File:[/] {settings.WriteToFile}");
        AnsiConsole.MarkupLine($"[Teal]Writing to File:[/] " + settings.OutputPath);
        AnsiConsole.MarkupLine($"[Teal]Writing as Human Readable:[/] {settings.WriteHumanReadable}");
        AnsiConsole.MarkupLine($"[Teal]Profiler Debug Logs Enabled:[/] {settings.EnableDebugLogs}");

        // A linked source lets the finally block stop the other tasks when only one of them has
        // ended.
        using var workerCancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

        List<Task> workerTasks = [
            udpReceiver.Listen(new UdpReceiver.UdpConfig()
                {
                    Purpose = "Trace Receiver - Listens for Wire Commands from the Profiler",
                    ListeningPort = settings.TraceUdpListeningPort,
                    ListeningAddress = settings.TraceUdpListeningAddress
                }, OnReceiveCommand, workerCancellation.Token)
        ];
        
        if (settings.EnableDebugLogs)
        {
            workerTasks.Add(udpReceiver.Listen(new UdpReceiver.UdpConfig()
            {
                Purpose = "Debug Receiver - Listens for Debug Logs from the Profiler",
                ListeningPort = settings.TraceUdpDebugPort,
                ListeningAddress = settings.TraceUdpListeningAddress
            }, OnReceiveDebugLog, workerCancellation.Token));
        }

        workerTasks.Add(ProcessQueue(workerCancellation.Token));

        try
        {
            // The worker ends as soon as any one task finishes. Awaiting that task rethrows its
            // fault. A task that ends cleanly without a shutdown request counts as an error.
            var completedTask = await Task.WhenAny(workerTasks);
            await completedTask;

            if (!stoppingToken.IsCancellationRequested)
            {
                throw new InvalidOperationException("A TraceWorker task stopped unexpectedly.");
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine("[bold Red]Error in TraceWorker: " + ex.Message.EscapeMarkup() + "[/]");
            throw;
        }
        finally
        {
            // Completing the writer first makes later TryWrite calls fail instead of queueing data
            // that will never be read. Cancelling then unblocks the listeners and the reader.
            queue.Writer.TryComplete();
            await workerCancellation.CancelAsync();

            try
            {
                // The remaining tasks are awaited only so they finish before disposal. Their
                // exceptions are ignored because the first failure was already handled above.
                await Task.WhenAll(workerTasks);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// It only enqueues and returns, so parsing and file writes never hold up the UDP receive loop.
    /// The message is copied in ProcessQueue, so it must stay valid until it is read.
    /// </summary>
    private Task<Acknowledgement> OnReceiveCommand(ReadOnlyMemory<byte> message, CancellationToken token)
    {
        queue.Writer.TryWrite(message);
        return Acknowledgement.EmptyAcknowledgmentTask;
    }

    private async Task ProcessQueue(CancellationToken token)
    {
        try
        {
            await foreach (var buffer in queue.Reader.ReadAllAsync(token))
            {
                var currentBuffer = buffer.ToArray();

                var expandedCommands = BatchedCommandExpander.Expand(new[] { currentBuffer }).ToArray();
                foreach (var expandedCommand in expandedCommands)
                {
                    var command = CommandParser.Parse(expandedCommand);
                    AnsiConsole.WriteLine(command?.ToString() ?? "returned null");
                }

                if (settings.WriteToFile)
                {
                    if (!settings.WriteHumanReadable)
                    {
                        // Raw mode appends the original batched bytes, not the expanded commands.
                        // The file is reopened for each message.
                        await using var stream = new FileStream(settings.OutputPath!, FileMode.Append);
                        await stream.WriteAsync(buffer, token);
                    }
                    else
                    {
                        // Each command takes two lines: its expanded form as JSON, then the parsed
                        // text. A command that fails to parse gets "returned null".
                        var linesToBeWritten = expandedCommands.SelectMany(expandedCommand =>
                        {
                            var command = CommandParser.Parse(expandedCommand);

                            return new[]
                            {
                                "┌" + new string(' ', 42) +
                                JsonSerializer.Serialize(expandedCommand),
                                "└" + (command?.ToString() ?? "returned null")
                            };
                        });

                        await File.AppendAllLinesAsync(settings.OutputPath!, linesToBeWritten, token);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Exception: {ex.ToString().EscapeMarkup()}[/]");
            throw;
        }
    }

    private Task<Acknowledgement> OnReceiveDebugLog(ReadOnlyMemory<byte> rawMessage, CancellationToken token)
    {
        // Escaping the payload keeps bracket characters in the log from being read as Spectre
        // markup.
        AnsiConsole.MarkupLine("[bold orange3]Debug:[/] [orange3]" +
                               Encoding.ASCII.GetString(rawMessage.Span).EscapeMarkup() + "[/]");
        return Acknowledgement.EmptyAcknowledgmentTask;
    }
}
