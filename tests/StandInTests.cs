/*
 * Runs the real streamer, scanner and detector against the simulated librtlsdr, whose dongle
 * transmits a 1 kHz tone at TxHz in the mode set through environment variables. Audio tests
 * collect chunks from OnAudioDataAvailable, read them as 32-bit floats at 16 kHz, and fit the tone
 * to check its amplitude and what remains. Scanner tests use RecordingHub in place of the hub
 * client and a five-step band centred on TxHz, then check heartbeats, detections and how each run
 * ends.
 */
using Dravevel.Radio.Agent.AudioPipeline;
using Dravevel.Radio.Agent.Scanning;
using Microsoft.Extensions.Logging.Abstractions;
using NAudio.Wave;
using System.Runtime.InteropServices;
using Xunit;

namespace Dravevel.Radio.Agent.Tests;

/// <summary>
/// The streamer and the scanner over the simulated dongle and sound device of stubs/.
/// </summary>
public class StandInTests
{
    private const uint TxHz = 101000000;

    private static RtlSdrDongle Transmitter(string mode, float squelch)
    {
        // Nothing clears these variables, so they stay set for every later test.
        Environment.SetEnvironmentVariable("RTLSDR_STUB_TX_HZ", TxHz.ToString());
        Environment.SetEnvironmentVariable("RTLSDR_STUB_TX_MODE", mode);
        var dongle = SdrHardwareEngine.EnumerateLocalDevices()[0];
        dongle.Modulation = mode;
        dongle.Squelch = squelch;
        dongle.Volume = 20; // a gain of 1
        return dongle;
    }

    // Amplitude of the 1 kHz tone in 16 kHz samples, and what is left beside it.
    private static (double Tone, double Residual) Fit(float[] samples)
    {
        // Correlates with a sine and a cosine of one cycle per 16 samples, which is 1 kHz at 16
        // kHz. Scaled by 2/N, each sum gives that component's amplitude when the chunk holds whole
        // cycles.
        double s = 0, c = 0;
        for (int n = 0; n < samples.Length; n++)
        {
            s += samples[n] * Math.Sin(2 * Math.PI * n / 16);
            c += samples[n] * Math.Cos(2 * Math.PI * n / 16);
        }
        s *= 2.0 / samples.Length;
        c *= 2.0 / samples.Length;
        double rest = 0;
        // The residual is the RMS of what remains after subtracting the fitted tone: 0 for a pure
        // tone, growing with noise or distortion.
        for (int n = 0; n < samples.Length; n++)
        {
            double r = samples[n] - s * Math.Sin(2 * Math.PI * n / 16) - c * Math.Cos(2 * Math.PI * n / 16);
            rest += r * r;
        }
        return (Math.Sqrt(s * s + c * c), Math.Sqrt(rest / samples.Length));
    }

    private static float[] Floats(byte[] chunk)
    {
        // Each chunk holds 32-bit floats, four bytes per sample.
        var samples = new float[chunk.Length / 4];
        Buffer.BlockCopy(chunk, 0, samples, 0, chunk.Length);
        return samples;
    }

    [Fact]
    public void EveryDongleIsListedWithItsSerial()
    {
        // Sets how many dongles are listed, and is cleared right away so other tests see the
        // default.
        Environment.SetEnvironmentVariable("RTLSDR_STUB_DEVICES", "2");
        var dongles = SdrHardwareEngine.EnumerateLocalDevices();
        Environment.SetEnvironmentVariable("RTLSDR_STUB_DEVICES", null);
        Assert.Equal(new[] { "00000001", "00000002" }, dongles.Select(d => d.Serial));
        Assert.All(dongles, d => Assert.Null(d.ErrorStatus));
    }

    [Fact]
    public void FmStreamGivesToneChunksRecordsSquelchesAwayAndStops()
    {
        var chunks = new List<byte[]>();
        var stopped = new ManualResetEventSlim();
        using var streamer = new RtlSdrStreamer();
        streamer.OnAudioDataAvailable += chunk => { lock (chunks) chunks.Add(chunk); };
        streamer.OnStreamStopped += stopped.Set;

        streamer.Start(Transmitter("FM", 20));
        // Tunes onto the transmitter after starting, so the chunks carry the tone.
        streamer.SetFrequency(TxHz);
        streamer.StartRecording();
        Thread.Sleep(1000);
        // StopRecording returns the WAV path; after about a second of recording, the file must
        // hold over half a second.
        string path = streamer.StopRecording()!;

        byte[] last;
        lock (chunks) last = chunks.Last();
        var (tone, rest) = Fit(Floats(last));
        Assert.InRange(tone, 0.55, 0.7); // 5 kHz deviation at 16 kHz: 0.625
        Assert.True(rest < 0.05, $"rest {rest}");
        using (var wav = new WaveFileReader(path)) Assert.True(wav.TotalTime > TimeSpan.FromSeconds(0.5));
        File.Delete(path);
        for (int k = 0; k < 200; k++) // stopped while the stream writes to it
        {
            // Waits of 0 to 6 ms vary where a write is interrupted, and every file must still be
            // deletable afterwards.
            streamer.StartRecording();
            Thread.Sleep(k % 7);
            File.Delete(streamer.StopRecording()!);
        }

        // Tuning 5 MHz away leaves only noise, which squelch 20 silences. After 300 ms to settle,
        // no chunk may arrive in the next 500 ms.
        streamer.SetFrequency(TxHz + 5000000);
        Thread.Sleep(300);
        int count;
        lock (chunks) count = chunks.Count;
        Thread.Sleep(500);
        lock (chunks) Assert.Equal(count, chunks.Count);

        streamer.Stop();
        // OnStreamStopped must fire within three seconds of Stop.
        Assert.True(stopped.Wait(3000));
    }

    [Fact]
    public void AmStreamGivesToneChunksAndDisposeWaitsForTheStreamToEnd()
    {
        var chunks = new List<byte[]>();
        var stopped = new ManualResetEventSlim();
        using var streamer = new RtlSdrStreamer();
        streamer.OnAudioDataAvailable += chunk => { lock (chunks) chunks.Add(chunk); };
        streamer.OnStreamStopped += stopped.Set;
        streamer.Start(Transmitter("AM", 0));
        streamer.SetFrequency(TxHz);
        Thread.Sleep(800);
        // Called mid-stream and checked right after with no wait, so Dispose must not return until
        // the stream has ended.
        streamer.Dispose();
        Assert.True(stopped.IsSet);

        byte[] last;
        lock (chunks) last = chunks.Last();
        var (tone, rest) = Fit(Floats(last));
        Assert.InRange(tone, 0.65, 0.9); // an envelope of 50 ± 50 over 64
        Assert.True(rest < 0.1, $"rest {rest}");
    }

    /// <summary>
    /// Reads the tuner gain straight from the library, bypassing the adapter, to see what the scan
    /// left set.
    /// </summary>
    [DllImport("librtlsdr.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_get_tuner_gain(IntPtr dev);

    /// <summary>
    /// Records only heartbeat frequencies and spectrum events, under locks, because the scanner
    /// calls from its own task.
    /// </summary>
    private sealed class RecordingHub : IAgentHubClient
    {
        public readonly List<long> Heartbeats = new();
        public readonly List<SpectrumEvent> Events = new();

        public Task PublishSpectrumEventAsync(SpectrumEvent spectrumEvent, CancellationToken cancellationToken)
        {
            lock (Events) Events.Add(spectrumEvent);
            return Task.CompletedTask;
        }

        public Task PublishScanHeartbeatAsync(string status, string scanProfile, long frequencyHz, CancellationToken cancellationToken)
        {
            lock (Heartbeats) Heartbeats.Add(frequencyHz);
            return Task.CompletedTask;
        }
    }

    private static (SpectrumScanner, RecordingHub, SdrScannerAdapter) Scanner()
    {
        var adapter = new SdrScannerAdapter(Transmitter("AM", 0));
        var hub = new RecordingHub();
        return (new SpectrumScanner(adapter, new SignalDetector(NullLogger<SignalDetector>.Instance), hub, NullLogger<SpectrumScanner>.Instance), hub, adapter);
    }

    /// <summary>
    /// From TxHz − 2 MHz to TxHz + 2 MHz in 1 MHz steps gives five frequencies, 99 to 103 MHz, with
    /// the transmitter on the middle one.
    /// </summary>
    private static ScanProfile Band(bool loop) => new()
    {
        Name = "test", StartFrequencyHz = TxHz - 2000000, EndFrequencyHz = TxHz + 2000000, StepHz = 1000000,
        SampleRate = 1024000, DwellMs = 20, GainTenthsDb = 280, DetectionThresholdDb = 15.0, LoopContinuously = loop
    };

    [Fact]
    public async Task ScanBeatsEveryStepAndReportsOnlyTheTransmitter()
    {
        var (scanner, hub, adapter) = Scanner();
        await scanner.RunAsync(Band(false), CancellationToken.None);
        adapter.Close();
        var dev = SdrHardwareEngine.OpenDeviceRaw(0); // the stand-in's dongles share one tuner
        // The profile's 280 tenths of a dB, that is 28 dB, is what the tuner holds after the scan.
        Assert.Equal(280, rtlsdr_get_tuner_gain(dev));
        SdrHardwareEngine.CloseDeviceRaw(dev);

        // One heartbeat per step, in order, and none extra, since this profile does not loop.
        Assert.Equal(new long[] { 99000000, 100000000, 101000000, 102000000, 103000000 }, hub.Heartbeats);
        // Only the step at TxHz clears 15 dB; steps 1 MHz away see noise alone.
        var detection = Assert.Single(hub.Events);
        Assert.Equal(TxHz, detection.TunedFrequencyHz);
        Assert.Equal("00000001", detection.DeviceSerial);
    }

    [Fact]
    public async Task ContinuousScanRefusesASecondRunAndEndsOnStop()
    {
        var (scanner, hub, adapter) = Scanner();
        var run = scanner.RunAsync(Band(true), CancellationToken.None);
        while (hub.Heartbeats.Count < 7) await Task.Delay(10);
        // Seven heartbeats are more than one pass of five steps, so the run has looped at least
        // once.
        Assert.True(scanner.IsRunning);
        // A second RunAsync while one is running throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => scanner.RunAsync(Band(false), CancellationToken.None));

        await scanner.StopAsync(CancellationToken.None);
        // WhenAny returning run means it ended within three seconds of StopAsync.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(3000)));
        Assert.False(scanner.IsRunning);
        adapter.Close();
    }

    [Fact]
    public async Task ProfileWithoutAForwardStepEndsInsteadOfLooping()
    {
        var (scanner, hub, adapter) = Scanner();
        // backwards ends below its start and standing has a zero step. EnumerateFrequencies throws
        // for both on the first step, so even a looping run must end.
        var backwards = new ScanProfile { StartFrequencyHz = TxHz, EndFrequencyHz = TxHz - 1, StepHz = 1000000, LoopContinuously = true };
        var standing = new ScanProfile { StartFrequencyHz = TxHz, EndFrequencyHz = TxHz, StepHz = 0, LoopContinuously = true };
        foreach (var profile in new[] { backwards, standing })
        {
            var run = scanner.RunAsync(profile, CancellationToken.None);
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(3000)));
        }
        adapter.Close();
        // The throw comes before any frequency is produced, so neither profile sends a heartbeat.
        Assert.Empty(hub.Heartbeats);
    }
}
