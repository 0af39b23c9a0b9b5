/*
 * Defines a single parameterless Execute entry point for a thread correlation worker, which
 * returns nothing.
 */
namespace Mindscape.SyroRia.Trace.PostProcess
{
  public interface IThreadCorrelationWorker
  {
    void Execute();
  }
}
