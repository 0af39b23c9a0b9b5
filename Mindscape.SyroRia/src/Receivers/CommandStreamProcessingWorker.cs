/*
 * Drains fixed-size data blocks from memory-mapped files that one monitored process writes into
 * its own folder, and queues each block that has a valid length prefix. Execute opens the first
 * file in sorted order and polls TryReadNextSegment every 10 ms. When a file's blocks are used up,
 * or the process has gone, Execute calls Close, which disposes the map and deletes the file so the
 * next pass opens the following one. The read and write indexes live inside the mapped file, so
 * the reader's progress is written back where the writer can see it. The loop ends on cancellation
 * or when the folder is empty or missing, and then Completed is set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using Mindscape.SyroRia.Common.Logging;
using Mindscape.SyroRia.Logging;
using Mindscape.SyroRia.Queue;

namespace Mindscape.SyroRia.Receivers
{
  /// <summary>
  /// Result of one poll of the map: Payload is null when no usable block was read, and IsEndOfFile
  /// tells the caller to close the file.
  /// </summary>
  public class DataBlockReadResult
  {
    public byte[] Payload { get; set; }

    public bool IsEndOfFile { get; set; }
  }

  public class CommandStreamProcessingWorker
  {
    private const string LogKey = "File IPC Worker";
    /// <summary>
    /// Used both as the 10 ms sleep between polls and as the 10 s without data after which the
    /// process is checked for life.
    /// </summary>
    private const int IDLE_THRESHOLD = 10;
    private const int BlockSize = 32768;
    private const int DataBlockCount = 2048;
    /// <summary>
    /// 2048 blocks of 32768 bytes give 67,108,864 bytes, which is both the capacity of each map and
    /// the length of its view.
    /// </summary>
    private const int FileSize = DataBlockCount * BlockSize;
    const int WritePositionOffset = 279;
    /// <summary>
    /// The write and read block indexes are adjacent 32-bit ints in the mapped file, with the read
    /// index directly after the write index.
    /// </summary>
    const int ReadPositionOffset = WritePositionOffset + sizeof(int);

    private readonly IProcessingQueue<byte[]> _queue;
    private readonly CancellationToken _token;
    private readonly IAgentLogger _logger;
    private readonly string _processFolder;
    private readonly int _processId;

    private MemoryMappedFile _currentWorkingMap;
    private DateTime _lastTouch;
    private bool _processEnded;
    /// <summary>
    /// Reused for every block; payloads are copied out of it, so queued arrays never share this
    /// buffer.
    /// </summary>
    private byte[] _readBuffer = new byte[BlockSize];

    /// <summary>
    /// Polled by the owning receiver to learn when this worker has stopped.
    /// </summary>
    public bool Completed;

    public CommandStreamProcessingWorker(int processId, string processFolder, IProcessingQueue<byte[]> queue, CancellationToken token, IAgentLogger logger)
    {
      _processId = processId;
      _queue = queue;
      _token = token;
      _processFolder = processFolder;
      _logger = logger;
    }

    public event EventHandler<int> DataReceived;

    public void Execute()
    {
      Completed = false;
      MemoryMappedViewAccessor workingViewAccessor = null;
      string workingViewAccessorFilePath = null;
      while (!_token.IsCancellationRequested)
      {
        // If no active map, take next
        if (_currentWorkingMap == null)
        {
          try
          {
            // Files are ordered by their full paths in default string order, and only the first
            // one is opened.
            var files = Directory.GetFiles(_processFolder).OrderBy(f => f).ToList();
            if (files == null || files.Count == 0)
            {
              // With no files left the process's stream is drained, so the worker ends.
              break;
            }

            workingViewAccessorFilePath = files[0];
            workingViewAccessor = CreateOrOpenMap(workingViewAccessorFilePath);
            _lastTouch = DateTime.UtcNow;
          }
          catch (DirectoryNotFoundException)
          {
            break;
          }
          catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
          {
            // The file could not be opened right now; release any partial map and retry on the
            // next pass.
            _logger.Log(LogKey, LogLevel.Verbose, "Unable to open memory map " + workingViewAccessorFilePath + ": " + ex.Message);
            _currentWorkingMap?.Dispose();
            _currentWorkingMap = null;
            Thread.Sleep(IDLE_THRESHOLD);
            continue;
          }
        }

        var readResult = TryReadNextSegment(workingViewAccessor);

        if (readResult != null)
        {
          if (readResult.Payload != null)
          {
            // The first two bytes of the payload are its length prefix and are reported as the
            // packet size; the whole payload, prefix included, is queued.
            var packetSize = BitConverter.ToInt16(readResult.Payload, 0);
            DataReceived?.Invoke(this, packetSize);

            _queue.Enqueue(readResult.Payload);
            _lastTouch = DateTime.UtcNow;
          }
          
          if (readResult.IsEndOfFile)
          {
            // Closing deletes the file, so the next pass opens the following file.
            Close(workingViewAccessorFilePath, workingViewAccessor);
          }
        }
        else
        {
          // Once the process is known to be gone, a file with no new blocks is closed and removed
          // instead of waited on.
          if (_processEnded)
          {
            Close(workingViewAccessorFilePath, workingViewAccessor);
          }

          // Touch the process & see if alive. If not kill the worker
          if ((DateTime.UtcNow - _lastTouch).TotalSeconds >= IDLE_THRESHOLD)
          {
            try
            {
              // GetProcessById throws ArgumentException when no process with that id is running,
              // which marks the process as ended.
              Process.GetProcessById(_processId);
              _lastTouch = DateTime.UtcNow;
            }
            catch (ArgumentException)
            {
              _processEnded = true;
              Close(workingViewAccessorFilePath, workingViewAccessor);
            }
          }
        }

        Thread.Sleep(IDLE_THRESHOLD);
      }

      Completed = true;
    }

    private void Close(string currentWorkingFile, MemoryMappedViewAccessor view)
    {
      view.Dispose();
      _currentWorkingMap?.Dispose();
      _currentWorkingMap = null;

      Thread.Sleep(IDLE_THRESHOLD);
      try
      {
        // A failed delete leaves the file in place, so a later pass opens it again; if all its
        // blocks were read, its stored read index returns end of file at once.
        File.Delete(currentWorkingFile);
      }
      catch (IOException)
      {
        // Suck it up, who cares
      }
    }

    /// <summary>
    /// Reads one block if the writer is ahead of the reader. Example: with read index 5 and write
    /// index 7, it copies bytes 163840 to 196607, keeps the first N bytes, where N is the int16 at
    /// the start of the block, and stores read index 6. A read index outside 0 to 2047 is reported
    /// as end of file with no payload. Equal indexes return null, meaning nothing new.
    /// </summary>
    private DataBlockReadResult TryReadNextSegment(MemoryMappedViewAccessor view)
    {
      var writeOffset = view.ReadInt32(WritePositionOffset);
      var readOffset = view.ReadInt32(ReadPositionOffset);

      if (readOffset < 0 || readOffset >= DataBlockCount)
      {
        return new DataBlockReadResult()
        {
          IsEndOfFile = true
        };
      }

      if (readOffset < writeOffset)
      {
        var readResult = new DataBlockReadResult();

        view.ReadArray(readOffset * BlockSize, _readBuffer, 0, BlockSize);

        var packetSize = BitConverter.ToInt16(_readBuffer, 0);
        // A length below 2 cannot cover its own prefix; such a block gives no payload but is still
        // skipped by advancing the index.
        if (packetSize >= sizeof(short) && packetSize <= BlockSize)
        {
          readResult.Payload = new byte[packetSize];
          Array.Copy(_readBuffer, 0, readResult.Payload, 0, packetSize);
        }

        readOffset++;
        // Written back into the map so the writer's view shows the consumed position.
        view.Write(ReadPositionOffset, readOffset);

        // After block 2047 the index reaches 2048 and the file is finished.
        if (readOffset == DataBlockCount)
        {
          readResult.IsEndOfFile = true;
        }

        return readResult;
      }

      return null;
    }

    /// <summary>
    /// Example: process 1234 and file 0001.dat give the map name 1234:0001. On Windows the live map
    /// of that name is tried first; if none exists, the file is mapped from disk with read and
    /// write sharing, and leaveOpen false makes disposing the map close the stream.
    /// </summary>
    private MemoryMappedViewAccessor CreateOrOpenMap(string filePath)
    {
      var mapName = string.Format("{0}:{1}", _processId, Path.GetFileNameWithoutExtension(filePath));
      _currentWorkingMap = null;
      try
      {
        // Named maps exist only on Windows; elsewhere the file itself is always mapped.
        if (OperatingSystem.IsWindows())
        {
          _currentWorkingMap = MemoryMappedFile.OpenExisting(mapName, MemoryMappedFileRights.ReadWrite);
          _logger.Log(LogKey, LogLevel.Verbose, "Opening active memory map " + mapName);
        }
      }
      catch (FileNotFoundException)
      {
      }

      if (_currentWorkingMap == null)
      {
        var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        _currentWorkingMap = MemoryMappedFile.CreateFromFile(
          fileStream, OperatingSystem.IsWindows() ? mapName : null, (long)FileSize, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
        _logger.Log(LogKey, LogLevel.Verbose, "Opening inactive memory map " + mapName);
      }

      if (_currentWorkingMap != null)
      {
        return _currentWorkingMap.CreateViewAccessor(0, (long)FileSize, MemoryMappedFileAccess.ReadWrite);
      }

      return null;
    }
  }
}
