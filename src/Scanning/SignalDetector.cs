using Microsoft.Extensions.Logging;

namespace Dravevel.Radio.Agent.Scanning;

/// <summary>
/// Energy detector over one IQ window: SNR is average power relative to the quietest fifth of
/// samples, and bandwidth and confidence are coarse heuristics.
/// </summary>
public sealed class SignalDetector
{
    private readonly ILogger<SignalDetector> _logger;

    public SignalDetector(ILogger<SignalDetector> logger)
    {
        _logger = logger;
    }

    public DetectionResult Analyze(IQWindow window, int sampleRate, double detectionThresholdDb)
    {
        if (window == null) throw new ArgumentNullException(nameof(window));
        if (window.IsEmpty)
        {
            // An empty window reports a -120 dB floor everywhere and never counts as a detection.
            return new DetectionResult
            {
                SignalDetected = false,
                PeakPowerDb = -120.0,
                AvgPowerDb = -120.0,
                NoiseFloorDb = -120.0,
                SnrDb = 0.0,
                EstimatedBandwidthHz = 0,
                Confidence = 0.0
            };
        }

        int n = window.Length;
        double[] magnitudesSquared = new double[n];
        double sumPower = 0.0;
        double maxPower = double.MinValue;

        for (int i = 0; i < n; i++)
        {
            double i_val = window.I[i];
            double q_val = window.Q[i];
            double p = (i_val * i_val) + (q_val * q_val);
            
            // Avoid log(0)
            if (p < 1e-20) p = 1e-20;
            
            magnitudesSquared[i] = p;
            sumPower += p;
            if (p > maxPower) maxPower = p;
        }

        // n is at least one here because empty windows returned above.
        double avgPower = sumPower / n;
        double peakPowerDb = LinearToDb(maxPower);
        double avgPowerDb = LinearToDb(avgPower);

        // Estimate noise floor by sorting power values and taking the bottom 20%
        double[] sortedPowers = new double[n];
        Array.Copy(magnitudesSquared, sortedPowers, n);
        Array.Sort(sortedPowers); // ascending

        // Uses at least 8 samples, or the whole window when it is shorter than that.
        int noiseSampleCount = Math.Min(n, Math.Max(8, n / 5));
        double noiseSum = 0.0;
        for (int i = 0; i < noiseSampleCount; i++)
        {
            noiseSum += sortedPowers[i];
        }

        double noiseFloorDb = LinearToDb(noiseSum / noiseSampleCount);
        // Example: average -20 dB over a -30 dB floor gives 10 dB SNR, which a 6 dB threshold
        // reports as detected.
        double snrDb = avgPowerDb - noiseFloorDb;

        bool detected = snrDb >= detectionThresholdDb;

        // Bandwidth estimation from the spread of the signal magnitude
        int estimatedBandwidthHz = EstimateBandwidth(window, sampleRate);

        double confidence = ComputeConfidence(snrDb, detectionThresholdDb, estimatedBandwidthHz);

        return new DetectionResult
        {
            SignalDetected = detected,
            PeakPowerDb = peakPowerDb,
            AvgPowerDb = avgPowerDb,
            NoiseFloorDb = noiseFloorDb,
            SnrDb = snrDb,
            EstimatedBandwidthHz = estimatedBandwidthHz,
            Confidence = confidence
        };
    }

    private static double LinearToDb(double linear)
    {
        // Floor at 1e-20 keeps the result at or above -200 dB instead of negative infinity.
        return 10.0 * Math.Log10(Math.Max(linear, 1e-20));
    }

    private static double ComputeConfidence(double snrDb, double thresholdDb, int bandwidthHz)
    {
        // Margin in dB by which the SNR clears the threshold; negative means below threshold.
        double marginDb = snrDb - thresholdDb;
        
        // Baseline confidence depending on how far above threshold the SNR is
        double baseConfidence;
        if (marginDb < 0) baseConfidence = 0.05;
        else if (marginDb < 2.0) baseConfidence = 0.25;
        else if (marginDb < 5.0) baseConfidence = 0.50;
        else if (marginDb < 10.0) baseConfidence = 0.75;
        else baseConfidence = 0.90;

        // Lower confidence when no bandwidth could be estimated
        if (bandwidthHz <= 0) baseConfidence *= 0.85;

        // Highest reachable value is 0.90, so the 0.99 ceiling only matters if the table above
        // changes.
        return Math.Max(0.0, Math.Min(baseConfidence, 0.99));
    }

    /// <summary>
    /// Classifies magnitude variance into fixed bandwidth buckets; magnitudes are scaled from the
    /// adapter's ±127.5 sample range to ±1, the range the thresholds are set for.
    /// </summary>
    private int EstimateBandwidth(IQWindow window, int sampleRate)
    {
        // Simple bandwidth heuristic based on the variance of the signal magnitude
        int n = window.Length;
        if (n < 8) return 0;

        double meanMagnitude = 0.0;
        double meanMagSq = 0.0;

        for (int i = 0; i < n; i++)
        {
            double mag = Math.Sqrt((window.I[i] * window.I[i]) + (window.Q[i] * window.Q[i])) / 127.5;
            meanMagnitude += mag;
            meanMagSq += mag * mag;
        }

        meanMagnitude /= n;
        // Clamped at zero because rounding can make E[m²] minus mean² slightly negative.
        double variance = Math.Max(0.0, (meanMagSq / n) - (meanMagnitude * meanMagnitude));

        // Higher variance = wider spread of signal components in noise
        if (variance < 0.0005) return 2500;      // Narrow CW / AM data / ham narrow
        if (variance < 0.002) return 12500;      // Standard narrowband FM voice
        if (variance < 0.01) return 25000;       // Wideband FM
        if (variance < 0.05) return 75000;       // Ultra-wide broadcast / AM
        
        // Example: 2,048,000 Hz sample rate gives min(1,024,000, 200,000) = 200,000 Hz.
        return Math.Min(sampleRate / 2, 200000); // Noise burst/pulse
    }
}
