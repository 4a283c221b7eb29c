/*
 * Immutable record of one detection sent to the hub. It copies SignalDetector's power, SNR,
 * bandwidth and confidence figures along with the profile, band and frequency that were scanned.
 */
namespace Dravevel.Radio.Agent.Scanning;

public sealed class SpectrumEvent
{
    /// <summary>
    /// A new GUID per instance unless an initializer sets one.
    /// </summary>
    public Guid EventId { get; init; } = Guid.NewGuid();

    public int AgentId { get; init; }

    public string DeviceSerial { get; init; } = string.Empty;

    public string ScanProfile { get; init; } = string.Empty;

    public string BandLabel { get; init; } = string.Empty;

    public long TunedFrequencyHz { get; init; }

    /// <summary>
    /// The scanner sets this equal to TunedFrequencyHz; no offset within the window is computed.
    /// </summary>
    public long CenterFrequencyHz { get; init; }

    public double PeakPowerDb { get; init; }

    public double AvgPowerDb { get; init; }

    public double NoiseFloorDb { get; init; }

    public double SnrDb { get; init; }

    public int EstimatedBandwidthHz { get; init; }

    public string ActivityType { get; init; } = "EnergyDetected";

    public string ModulationGuess { get; init; } = "Unknown";

    public double Confidence { get; init; }

    public int DwellMs { get; init; }

    public DateTime FirstSeenUtc { get; init; }

    public DateTime LastSeenUtc { get; init; }

    public string? Notes { get; init; }
}
