/*
 * Chooses the sampler factory for each trace by its process id. Processes marked through
 * SetProfilerSampling get the accept-all factory. Other processes get a factory built once from
 * their process configuration and then cached, or the shared default when they have no
 * configuration. A settings reload clears that cache, so the next trace of each process rebuilds
 * from the current configuration, while the profiler-sampling marks remain. The reload
 * subscription is removed when the cancellation token fires.
 */
using System.Collections.Concurrent;
using System.Threading;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Providers;
using Mindscape.SyroRia.Services;
using Mindscape.Elrolix.Common.Interfaces.Utilities;

namespace Mindscape.SyroRia.Sampling
{
  public class DataSamplerFactory : IProfilerSampledDataSamplerFactory
  {
    private readonly ConcurrentDictionary<int, IDataSamplerFactory> _processFactories =
      new ConcurrentDictionary<int, IDataSamplerFactory>();

    /// <summary>
    /// Used as a concurrent set of process ids; the byte values carry nothing.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _processProfilerSampling =
      new ConcurrentDictionary<int, byte>();

    private readonly IProcessConfigurationProvider _processConfigurationProvider;
    private readonly IDateProvider _dateProvider;
    private readonly IDataSamplerFactory _defaultDataSamplerFactory;
    private readonly IDataSamplerFactory _defaultProfilerSampledDataSamplerFactory;

    public DataSamplerFactory(
      IProcessConfigurationProvider processConfigurationProvider,
      IAgentSettingsStore agentSettingsStore,
      IDateProvider dateProvider,
      CancellationToken cancellationToken)
    {
      _processConfigurationProvider = processConfigurationProvider;
      _dateProvider = dateProvider;

      _defaultProfilerSampledDataSamplerFactory = new ProfilerSampledDataSamplerFactory();
      // A null configuration gives the thumbprint sampler, built from a null settings provider,
      // with no overrides.
      _defaultDataSamplerFactory = new PerProcessDataSamplerFactory(null, _dateProvider);

      agentSettingsStore.SettingsReloaded += OnSettingsReloaded;
      cancellationToken.Register(() => { agentSettingsStore.SettingsReloaded -= OnSettingsReloaded; });
    }

    private void OnSettingsReloaded(object sender, System.EventArgs args)
    {
      Reset();
    }

    /// <summary>
    /// Counts only the cached per-process factories, not the profiler-sampled processes.
    /// </summary>
    public int DataSamplersCount => _processFactories.Count;

    public IDataSampler GetDataSampler(DetailsBundle trace)
    {
      return GetDataSamplerFactory(trace.ProcessId).GetDataSampler(trace);
    }

    public bool IsProfilerSampling(int processId)
    {
      return _processProfilerSampling.ContainsKey(processId);
    }

    public void SetProfilerSampling(int processId)
    {
      _processProfilerSampling.TryAdd(processId, 0);
    }

    private IDataSamplerFactory GetDataSamplerFactory(int processId)
    {
      // The profiler-sampling mark is checked first, so it takes precedence over any cached
      // per-process factory.
      if (_processProfilerSampling.ContainsKey(processId))
      {
        return _defaultProfilerSampledDataSamplerFactory;
      }

      // If several threads make the first call for one process at the same time, the creation
      // delegate may run more than once, but only one result is stored.
      return _processFactories.GetOrAdd(processId, CreateDataSamplerFactoryForProcess);
    }

    private IDataSamplerFactory CreateDataSamplerFactoryForProcess(int processId)
    {
      var processConfiguration = _processConfigurationProvider.GetConfigurationForProcess(processId);

      if (processConfiguration == null)
      {
        return _defaultDataSamplerFactory;
      }

      return new PerProcessDataSamplerFactory(processConfiguration, _dateProvider);
    }

    private void Reset()
    {
      _processFactories.Clear();
    }
  }
}
