namespace Dravevel.Radio.Agent.Scanning;

/// <summary>
/// One captured window of IQ samples, I and Q of equal length.
/// </summary>
public sealed class IQWindow
{
    public float[] I { get; init; } = Array.Empty<float>();

    public float[] Q { get; init; } = Array.Empty<float>();

    public int Length => I.Length;

    public bool IsEmpty => Length == 0;
}
