/*
 * Builds sampling settings from stored JSON, both through a ProcessConfiguration's provider and
 * through a JsonSamplingSettingsProvider directly. It also checks that a SamplingOverride matches
 * traces by verb and URL and can itself serve as the source of simple sampling settings.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.SyroRia.Common.Model;
using Mindscape.SyroRia.Common.Providers;
using Xunit;

namespace Common.Tests.Providers;

public class SamplingSettingsTests
{
    /// <summary>
    /// SampleIntervalOption is read either by name or as a number, and 3 must mean Hours for both
    /// cases to pass.
    /// </summary>
    [Theory]
    [InlineData("\"Hours\"")]
    [InlineData("3")]
    public void ThumbprintAndSimpleSettingsAreReadFromStoredJson(string hours)
    {
        var factory = SamplingSettingsFactory.GetInstance();
        var stored = new ProcessConfiguration
        {
            SamplingMethod = DataSamplingMethod.Thumbprint,
            SamplingConfig = "{\"SampleAmount\":3,\"SampleIntervalAmount\":2,\"SampleIntervalOption\":" + hours + "}",
        };

        // The stored method and JSON are turned into a provider by the configuration itself.
        var thumbprint = factory.CreateTraceThumbprintSamplingSettings(stored.GetSamplingSettingsProvider());
        var simple = factory.CreateSimpleSamplingSettings(new JsonSamplingSettingsProvider(DataSamplingMethod.Simple, "{\"SampleAmount\":1,\"SampleBucketSize\":4}"));

        // The interval is the interval amount times the option: 2 with Hours gives two hours.
        Assert.Equal((3, TimeSpan.FromHours(2)), (thumbprint.SampleAmount, thumbprint.Interval));
        Assert.Equal((1, 4), (simple.SampleAmount, simple.SampleBucketSize));
    }

    [Fact]
    public void AnOverrideMatchesTheTracesItNamesAndCarriesItsOwnSettings()
    {
        var samplingOverride = new SamplingOverride { Name = "GET /home", SamplingMethod = DataSamplingMethod.Simple, SampleAmount = 1, SampleBucketSize = 5 };

        // "GET /home" matches a GET trace for "/HOME", so URL case is ignored.
        Assert.True(samplingOverride.IsMatching(Bundle("/HOME")));
        Assert.False(samplingOverride.IsMatching(Bundle("/about")));
        // The override's own SampleBucketSize of 5 is used, not a default.
        Assert.Equal(5, SamplingSettingsFactory.GetInstance().CreateSimpleSamplingSettings(samplingOverride).SampleBucketSize);
    }

    /// <summary>
    /// Wraps a GET trace for the given URL; the four numbers and the key only fill the constructor.
    /// </summary>
    private static DetailsBundle Bundle(string url) => new(new HttpTraceDetails(1, 1, 1, "key") { Verb = "GET", Url = url });
}
