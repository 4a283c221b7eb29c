/*
 * Adapts an RTL-SDR dongle to the scanner's hardware interface through raw native calls. It keeps
 * one device handle from the first ConfigureAsync until Close. Before that handle exists, tuning
 * is skipped and capture returns an empty window. Captured bytes are interleaved I/Q pairs,
 * converted to floats centred on zero.
 */
namespace Dravevel.Radio.Agent.Scanning;

public class SdrScannerAdapter : ISdrHardwareEngine
{
    private readonly RtlSdrDongle _dongle;
    /// <summary>
    /// Falls back to a fixed serial when the dongle reports none, so DeviceSerial is never empty.
    /// </summary>
    public string DeviceSerial => !string.IsNullOrEmpty(_dongle.Serial) ? _dongle.Serial : "GENERIC-001";
    
    // Internal raw hardware pointer
    private IntPtr _dev = IntPtr.Zero;

    public SdrScannerAdapter(RtlSdrDongle dongle)
    {
        _dongle = dongle;
    }

    public Task ConfigureAsync(int sampleRate, int gainTenthsDb, CancellationToken cancellationToken)
    {
        if (_dev == IntPtr.Zero)
        {
            // Opened once and reused; later ConfigureAsync calls only change the sample rate and
            // gain on the already-open handle.
            _dev = SdrHardwareEngine.OpenDeviceRaw(_dongle.Index);
            if (_dev == IntPtr.Zero)
                throw new Exception("Failed to open SDR for scanning");
        }

        SdrHardwareEngine.SetSampleRateRaw(_dev, (uint)sampleRate);
        // A profile without a gain (0) leaves the dongle's gain as it is.
        if (gainTenthsDb != 0) SdrHardwareEngine.SetGainRaw(_dev, gainTenthsDb);
        return Task.CompletedTask;
    }

    public Task TuneAsync(long frequencyHz, CancellationToken cancellationToken)
    {
        if (_dev != IntPtr.Zero)
        {
            SdrHardwareEngine.SetFrequencyRaw(_dev, (uint)frequencyHz);
        }
        return Task.CompletedTask;
    }

    public async Task<IQWindow> CaptureIqWindowAsync(int sampleRate, int dwellMs, CancellationToken cancellationToken)
    {
        if (_dev == IntPtr.Zero)
            return new IQWindow { I = Array.Empty<float>(), Q = Array.Empty<float>() };

        // The long cast keeps sampleRate * dwellMs from overflowing int. For example, 250,000 Hz
        // for 10 ms gives 5,000 bytes, which the next line rounds up to 5,120.
        int bytesToRead = (int)((long)sampleRate * dwellMs / 1000 * 2); // 2 bytes (I, Q) per sample
        // Ensure bytesToRead is a multiple of 512 (required by librtlsdr read_sync)
        bytesToRead = (bytesToRead + 511) & ~511;

        // The blocking read runs on the thread pool; the token only stops it from starting, not a
        // read already under way.
        byte[] buffer = await Task.Run(() => SdrHardwareEngine.ReadSyncRaw(_dev, bytesToRead), cancellationToken);

        if (buffer == null || buffer.Length == 0)
            return new IQWindow { I = Array.Empty<float>(), Q = Array.Empty<float>() };

        int numSamples = buffer.Length / 2;
        float[] iSamples = new float[numSamples];
        float[] qSamples = new float[numSamples];

        for (int i = 0; i < numSamples; i++)
        {
            // Subtracting 127.5 maps the unsigned bytes 0 to 255 onto ±127.5, the range
            // SignalDetector scales back to ±1.
            iSamples[i] = buffer[i * 2] - 127.5f;
            qSamples[i] = buffer[i * 2 + 1] - 127.5f;
        }

        return new IQWindow
        {
            I = iSamples,
            Q = qSamples
        };
    }

    /// <summary>
    /// Not part of the interface, so the owner must call it to release the device; repeated calls
    /// do nothing once the handle is zeroed.
    /// </summary>
    public void Close()
    {
        if (_dev != IntPtr.Zero)
        {
            SdrHardwareEngine.CloseDeviceRaw(_dev);
            _dev = IntPtr.Zero;
        }
    }
}
