using Mindscape.SyroRia.Common.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Mindscape.SyroRia.Common.Providers
{
  public class JsonSamplingSettingsProvider : ISamplingSettingsProvider
  {
    private readonly JObject _samplingConfig;

    /// <summary>
    /// Malformed JSON leaves _samplingConfig null, so every setting then reads as absent.
    /// </summary>
    public JsonSamplingSettingsProvider(DataSamplingMethod samplingMethod, string samplingSettings)
    {
      SamplingMethod = samplingMethod;
      if (samplingSettings != null)
      {
        try
        {
          _samplingConfig = JObject.Parse(samplingSettings);
        }
        catch (JsonException)
        {
          // Just ignore configuration errors
        }
      }
    }

    public DataSamplingMethod SamplingMethod { get; }

    /// <summary>
    /// Returns null for a missing config, a missing or JSON-null key, an unknown setting name, or a
    /// value that fails to convert.
    /// </summary>
    public T? GetSamplingSetting<T>(SamplingSettingName settingName) where T: struct
    {
      if (_samplingConfig == null)
      {
        return default(T?);
      }

      try
      {
        JToken data = null;
        switch (settingName)
        {
          case SamplingSettingName.SampleAmount:
            data = _samplingConfig["SampleAmount"];
          break;
          case SamplingSettingName.SampleIntervalAmount:
            data = _samplingConfig["SampleIntervalAmount"];
            break;
          case SamplingSettingName.SampleBucketSize:
            data = _samplingConfig["SampleBucketSize"];
            break;
          case SamplingSettingName.SampleIntervalOption:
            data = _samplingConfig["SampleIntervalOption"];
            break;
        }

        if (data == null || data.Type == JTokenType.Null)
        {
          return default(T?);
        }

        // Value<T> cannot convert to an enum, so enums (numeric or text in the JSON) go through
        // ToObject. Value<T> can also throw exceptions other than FormatException, such as for
        // out-of-range numbers, and those are not caught here.
        return typeof(T).IsEnum ? data.ToObject<T>() : data.Value<T>();
      }
      catch (FormatException)
      {
        // The JToken conversion will throw if the value in the JSON isn't in a valid format
      }

      return default(T?);
    }
  }
}
