namespace Mindscape.SyroRia.Transmitters
{
  /// <summary>
  /// A startable manager that exposes integer counters for processed, failed, invalid API key,
  /// invalid endpoint and rate-limited outcomes.
  /// </summary>
  public interface ITransmissionManager
  {
    void Start();

    int Processed { get; }
    int Failed { get; }
    int InvalidApiKey { get; }
    int InvalidEndpoint { get; }
    int RateLimited { get; }
  }
}
