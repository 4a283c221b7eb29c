/*
 * Feeds SignalDetector synthetic IQ windows: empty, pure noise, a carrier keyed on and off, and
 * three samples. It checks detection, SNR and noise floor. The fixed seed makes every window
 * identical on each run.
 */
using Dravevel.Radio.Agent.Scanning;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dravevel.Radio.Agent.Tests;

public class SignalDetectorTests
{
    private readonly SignalDetector _detector = new(NullLogger<SignalDetector>.Instance);

    private static IQWindow Window(int n, Func<int, Random, (float, float)> sample)
    {
        var random = new Random(7);
        var i = new float[n];
        var q = new float[n];
        for (int k = 0; k < n; k++) (i[k], q[k]) = sample(k, random);
        return new IQWindow { I = i, Q = q };
    }

    /// <summary>
    /// The sum of three uniforms, centred on zero and scaled by 3, is roughly Gaussian with
    /// variance 3 × 1/12 × 9 = 2.25.
    /// </summary>
    private static float Noise(Random random) => (float)(random.NextDouble() + random.NextDouble() + random.NextDouble() - 1.5) * 3f;

    [Fact]
    public void EmptyWindowIsNeverADetection()
    {
        var result = _detector.Analyze(new IQWindow(), 2048000, 0.0);
        Assert.False(result.SignalDetected);
        // An empty window reports −120 dB as its noise floor.
        Assert.Equal(-120.0, result.NoiseFloorDb);
    }

    [Fact]
    public void NoiseStaysUnderThresholdAndAKeyedCarrierClearsIt()
    {
        var noise = _detector.Analyze(Window(20000, (k, r) => (Noise(r), Noise(r))), 2048000, 15.0);
        // Even pure noise measures 8 to 12 dB of SNR here, so the 15 dB threshold is what keeps it
        // from counting.
        Assert.InRange(noise.SnrDb, 8.0, 12.0);
        Assert.False(noise.SignalDetected);

        // On for half the window, off for the other half.
        var keyed = _detector.Analyze(Window(20000, (k, r) => k % 2000 < 1000 ? (100f + Noise(r), Noise(r)) : (Noise(r), Noise(r))), 2048000, 15.0);
        Assert.True(keyed.SignalDetected);
        Assert.True(keyed.Confidence > 0.5);
    }

    [Fact]
    public void WindowShorterThanEightSamplesUsesTheSamplesThereAre()
    {
        var result = _detector.Analyze(new IQWindow { I = new[] { 3f, 4f, 0f }, Q = new[] { 4f, 3f, 0f } }, 2048000, 3.0);
        // The magnitudes are 5, 5 and 0, and an SNR of exactly 0 dB is expected, so a 3 dB
        // threshold gives no detection.
        Assert.Equal(0.0, result.SnrDb, 6);
        Assert.False(result.SignalDetected);
    }
}
