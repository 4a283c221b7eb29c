namespace Dravevel.Radio.Agent.AudioPipeline;

/// <summary>
/// Envelope detector for 8-bit IQ with a slow running-average DC removal; keeps state across calls,
/// so use one instance per stream.
/// </summary>
public class AmDemodulator
{
    private float _dcOffset = 0f;
    private const float Alpha = 0.002f; // Smoothing factor for DC offset tracking

    public float DemodulateAm(byte rawI, byte rawQ)
    {
        float i = rawI - 127.5f;
        float q = rawQ - 127.5f;

        // 1. Envelope detection: Magnitude = sqrt(I^2 + Q^2)
        float magnitude = (float)Math.Sqrt(i * i + q * q);

        // 2. DC removal: Follow the slowly changing average magnitude
        _dcOffset = _dcOffset + Alpha * (magnitude - _dcOffset);

        // 3. Output scaled deviation
        float output = magnitude - _dcOffset;
        // Divides by 64 to bring envelope deviations of about ±64 near ±1.
        return output / 64.0f;
    }
}
