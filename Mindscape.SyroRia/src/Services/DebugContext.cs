using Mindscape.SyroRia.Trace;

namespace Mindscape.SyroRia.Services
{
  /// <summary>
  /// Context passed to the modules of <see cref="DebugService"/>.
  /// </summary>
  public class DebugContext
  {
    public ITraceManager TraceManager { get; set; }
  }
}
