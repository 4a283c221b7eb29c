namespace Dravevel.Radio.Agent.AudioPipeline;

/// <summary>
/// Phase-difference FM discriminator; state is the previous sample, so one instance per continuous
/// stream.
/// </summary>
public class FmDemodulator
{
    private float lastI = 0f;
    private float lastQ = 0f;

    public float DemodulateFm(byte rawI, byte rawQ)
    {
        // Normalize baseband 8-bit IQ (-1.0 to 1.0)
        float i = (rawI - 127.5f) / 128.0f;
        float q = (rawQ - 127.5f) / 128.0f;

        // Atan2 phase angle
        float currentAngle = (float)Math.Atan2(q, i);
        // The first call compares with (0, 0), whose Atan2 is 0, so its output is just the first
        // sample's phase.
        float lastAngle = (float)Math.Atan2(lastQ, lastI);

        // Calculate change in phase
        float diff = currentAngle - lastAngle;

        // Unwrap phase jump [-pi, pi]
        if (diff > Math.PI) diff -= (float)(2.0 * Math.PI);
        // Wraps into [-π, π] so a crossing of ±π reads as a small step, not a jump of nearly 2π.
        if (diff < -Math.PI) diff += (float)(2.0 * Math.PI);

        lastI = i;
        lastQ = q;

        // Return unwrapped phase deviation
        return diff / (float)Math.PI;
    }
}
