/*
 * Strategy contract in which Handles tests whether a bundle applies and Process acts on a
 * post-processing context, with separate hooks for periodic cleanup and flushing everything.
 */
namespace Mindscape.SyroRia.Trace.PostProcess.ThreadCorrelation
{
  using Mindscape.Elrolix.APM.Messages.Binary;
  
  public interface IThreadCorrelationStrategy
  {
    bool Handles(DetailsBundle bundle);
    void Process( PostProcessingBundleContext postProcessingContext );
    void PerformPeriodicCleanup();
    void FlushAll();
  }
}
