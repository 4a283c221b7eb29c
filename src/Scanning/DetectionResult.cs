namespace Dravevel.Radio.Agent.Scanning;

/// <summary>
/// What SignalDetector measured over one IQ window.
/// </summary>
public sealed class DetectionResult
{
    public bool SignalDetected { get; init; }

    public double PeakPowerDb { get; init; }

    public double AvgPowerDb { get; init; }

    public double NoiseFloorDb { get; init; }

    public double SnrDb { get; init; }

    public int EstimatedBandwidthHz { get; init; }

    public double Confidence { get; init; }
}
