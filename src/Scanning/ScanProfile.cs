namespace Dravevel.Radio.Agent.Scanning;

/// <summary>
/// A band to scan: its range and step, the dwell per step and the detection threshold.
/// </summary>
public sealed class ScanProfile
{
    public string Name { get; init; } = string.Empty;

    public string BandLabel { get; init; } = string.Empty;

    public long StartFrequencyHz { get; init; }

    public long EndFrequencyHz { get; init; }

    public long StepHz { get; init; }

    public int DwellMs { get; init; } = 50;

    public int SettleMs { get; init; }

    public int SampleRate { get; init; } = 2048000;

    public int GainTenthsDb { get; init; }

    public double DetectionThresholdDb { get; init; } = 6.0;

    public bool LoopContinuously { get; init; }

    /// <summary>
    /// Start to end inclusive, by step. A step that is not positive, or an end below the start,
    /// throws on the first step rather than giving a range that never ends or is empty.
    /// </summary>
    public IEnumerable<long> EnumerateFrequencies()
    {
        if (StepHz <= 0) throw new InvalidOperationException($"Scan profile '{Name}' needs a positive step.");
        if (EndFrequencyHz < StartFrequencyHz) throw new InvalidOperationException($"Scan profile '{Name}' ends below its start.");

        for (long frequencyHz = StartFrequencyHz; frequencyHz <= EndFrequencyHz; frequencyHz += StepHz)
        {
            yield return frequencyHz;
        }
    }
}
