/*
 * Builds and holds the samplers for one process: a default sampler from the process's sampling
 * settings, plus one sampler per sampling override. The samplers are created once in the
 * constructor and reused for every trace, so their counters and buckets persist across calls.
 * GetDataSampler returns the sampler of an override that matches the trace, or else the default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.Elrolix.Common.Interfaces.Utilities;

namespace Mindscape.SyroRia.Sampling
{
  public class PerProcessDataSamplerFactory : IDataSamplerFactory
  {
    private readonly IDateProvider _dateProvider;
    private readonly IDataSampler _defaultProcessDataSampler;

    private readonly Dictionary<ISamplingOverride, IDataSampler> _overrideDataSamplers =
      new Dictionary<ISamplingOverride, IDataSampler>();

    /// <summary>
    /// Maps each sampling method to a constructor; a method missing from this table makes the
    /// lookup throw KeyNotFoundException.
    /// </summary>
    private readonly
      Dictionary<DataSamplingMethod, Func<IDateProvider, ISamplingSettingsProvider, IDataSampler>>
      _dataSamplerConstructors =
        new Dictionary<DataSamplingMethod, Func<IDateProvider, ISamplingSettingsProvider, IDataSampler>>()
        {
          {DataSamplingMethod.None, (dateProvider, samplingSettingsProvider) => new AcceptAllSampler()},
          {DataSamplingMethod.Simple, (dateProvider, samplingSettingsProvider) => SimpleRateSampler.Create(samplingSettingsProvider)},
          {DataSamplingMethod.Thumbprint, (dateProvider, samplingSettingsProvider) => PerTraceThumbprintRateSampler.Create(dateProvider, samplingSettingsProvider)}
        };

    public PerProcessDataSamplerFactory(IProcessConfiguration processConfiguration, IDateProvider dateProvider)
    {
      _dateProvider = dateProvider;

      _defaultProcessDataSampler = CreateDataSamplerForProcess(processConfiguration);

      if (processConfiguration != null)
      {
        InitializeOverrideDataSamplers(processConfiguration.SamplingOverrides);
      }
    }

    public IDataSampler GetDataSampler(DetailsBundle trace)
    {
      // If several overrides match, the first in dictionary enumeration order is used, and
      // Dictionary does not define that order.
      var overrideSampler = _overrideDataSamplers
        .Where(kvp => kvp.Key.IsMatching(trace))
        .Select(kvp => kvp.Value)
        .FirstOrDefault();

      return overrideSampler ?? _defaultProcessDataSampler;
    }

    private void InitializeOverrideDataSamplers(IList<SamplingOverride> samplingOverrides)
    {
      foreach (var samplingOverride in samplingOverrides)
      {
        var dataSampler = CreateDataSamplerForOverride(samplingOverride);
        // Add throws ArgumentException if two overrides compare equal.
        _overrideDataSamplers.Add(samplingOverride, dataSampler);
      }
    }

    private IDataSampler CreateDataSamplerForProcess(IProcessConfiguration processConfiguration)
    {
      var samplingSettingsOverride = processConfiguration?.GetSamplingSettingsProvider();
      return CreateDataSamplerForOverride(samplingSettingsOverride);
    }

    private IDataSampler CreateDataSamplerForOverride(ISamplingSettingsProvider samplingSettingsProvider)
    {
      // With no provider, the method defaults to Thumbprint.
      var samplingMethod = samplingSettingsProvider?.SamplingMethod ?? DataSamplingMethod.Thumbprint;

      return _dataSamplerConstructors[samplingMethod](_dateProvider, samplingSettingsProvider);
    }
  }
}
