/*
 * Supplies transformers and filters for bundles it Handles, split into two stages: post-processing
 * and thread correlation.
 */
namespace Mindscape.SyroRia.Trace.PostProcess.TransformerProviders
{
  using System.Collections.Generic;
  using Filters;
  using Mindscape.Elrolix.APM.Messages.Binary;
  using Transformers;

  public interface ITransformerProvider
  {
    bool Handles( DetailsBundle bundle );
    /// <summary>
    /// Transformers come as an array of lists, so each stage can hold several separate groups,
    /// while the filters for each stage are one flat list.
    /// </summary>
    List<ITraceTransformer>[] PostProcessingTransformers { get; }
    List<IBundleFilter> PostProcessingFilters { get; }
    List<ITraceTransformer>[] ThreadCorrelationTransformers { get; }
    List<IBundleFilter> ThreadCorrelationFilters { get; }
  }
}
