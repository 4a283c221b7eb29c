/*
 * Sweeps a scan profile's frequencies on the SDR, publishing a heartbeat before each tune and a
 * SpectrumEvent for each window SignalDetector flags. The hardware is configured once per run,
 * then each frequency is tuned, optionally left to settle, and captured for the dwell time. A
 * looping profile repeats the sweep until canceled or stopped, and both are checked only between
 * frequencies.
 */
using Microsoft.Extensions.Logging;

namespace Dravevel.Radio.Agent.Scanning;

public sealed class SpectrumScanner : ISpectrumScanner
{
    private readonly ISdrHardwareEngine _hardware;
    private readonly SignalDetector _signalDetector;
    private readonly IAgentHubClient _hubClient;
    private readonly ILogger<SpectrumScanner> _logger;

    private volatile bool _isRunning;

    /// <summary>
    /// Set by StopAsync; the running loop reads it before each step.
    /// </summary>
    private volatile bool _stopRequested;

    public SpectrumScanner(
        ISdrHardwareEngine hardware,
        SignalDetector signalDetector,
        IAgentHubClient hubClient,
        ILogger<SpectrumScanner> logger)
    {
        _hardware = hardware;
        _signalDetector = signalDetector;
        _hubClient = hubClient;
        _logger = logger;
    }

    public bool IsRunning => _isRunning;

    public async Task RunAsync(ScanProfile profile, CancellationToken cancellationToken)
    {
        if (profile is null) throw new ArgumentNullException(nameof(profile));
        // Only one run may use the hardware at a time; a second call while running throws instead
        // of waiting.
        if (_isRunning)
            throw new InvalidOperationException("SpectrumScanner is already running.");

        _isRunning = true;
        // Clears any earlier stop request, so a StopAsync issued before this point has no effect
        // on the new run.
        _stopRequested = false;

        try
        {
            _logger.LogInformation(
                "Starting spectrum scan. Profile={Profile} Band={Band} Range={Start}-{End} Step={Step}Hz Dwell={Dwell}ms SampleRate={SampleRate}",
                profile.Name,
                profile.BandLabel,
                profile.StartFrequencyHz,
                profile.EndFrequencyHz,
                profile.StepHz,
                profile.DwellMs,
                profile.SampleRate);

            await _hardware.ConfigureAsync(profile.SampleRate, profile.GainTenthsDb, cancellationToken);

            do
            {
                foreach (long frequencyHz in profile.EnumerateFrequencies())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The break leaves only this pass; the loop condition below then sees the flag
                    // and ends the run.
                    if (_stopRequested) break;

                    // Sent for every frequency, detected or not, and before tuning, so the hub
                    // sees where the scanner is about to dwell.
                    await _hubClient.PublishScanHeartbeatAsync("Scanning", profile.Name, frequencyHz, cancellationToken);
                    await _hardware.TuneAsync(frequencyHz, cancellationToken);

                    // A positive SettleMs inserts a pause between tuning and capture; zero or less
                    // skips it.
                    if (profile.SettleMs > 0)
                    {
                        await Task.Delay(profile.SettleMs, cancellationToken);
                    }

                    var window = await _hardware.CaptureIqWindowAsync(
                        profile.SampleRate,
                        profile.DwellMs,
                        cancellationToken);

                    // The adapter returns an empty window when no device is open or the read
                    // yielded nothing, and such frequencies publish no event.
                    if (window.IsEmpty) continue;

                    var detection = _signalDetector.Analyze(window, profile.SampleRate, profile.DetectionThresholdDb);

                    if (detection.SignalDetected)
                    {
                        var now = DateTime.UtcNow;

                        // AgentId stays 0, and both time stamps come from one clock reading, so
                        // first and last seen are identical.
                        var spectrumEvent = new SpectrumEvent
                        {
                            AgentId = 0,
                            DeviceSerial = _hardware.DeviceSerial,
                            ScanProfile = profile.Name,
                            BandLabel = profile.BandLabel,
                            TunedFrequencyHz = frequencyHz,
                            CenterFrequencyHz = frequencyHz,
                            PeakPowerDb = detection.PeakPowerDb,
                            AvgPowerDb = detection.AvgPowerDb,
                            NoiseFloorDb = detection.NoiseFloorDb,
                            SnrDb = detection.SnrDb,
                            EstimatedBandwidthHz = detection.EstimatedBandwidthHz,
                            ActivityType = "EnergyDetected",
                            ModulationGuess = "Unknown",
                            Confidence = detection.Confidence,
                            DwellMs = profile.DwellMs,
                            FirstSeenUtc = now,
                            LastSeenUtc = now,
                            Notes = null
                        };

                        _logger.LogInformation(
                            "Signal detected! Freq={FrequencyHz} Peak={PeakPowerDb:F2}dB SNR={SnrDb:F2}dB BW={BandwidthHz}Hz Conf={Confidence:F2}",
                            spectrumEvent.CenterFrequencyHz,
                            spectrumEvent.PeakPowerDb,
                            spectrumEvent.SnrDb,
                            spectrumEvent.EstimatedBandwidthHz,
                            spectrumEvent.Confidence);

                        await _hubClient.PublishSpectrumEventAsync(spectrumEvent, cancellationToken);
                    }
                }
            }
            while (profile.LoopContinuously && !cancellationToken.IsCancellationRequested && !_stopRequested);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, whether from the check above or from an awaited call, ends the run
            // without rethrowing.
            _logger.LogInformation("Spectrum scan canceled.");
        }
        catch (Exception ex)
        {
            // Hardware and hub errors are logged and swallowed, so the returned task completes
            // rather than faults.
            _logger.LogError(ex, "Spectrum scan failed.");
        }
        finally
        {
            // Reset on every exit path so a later RunAsync can start.
            _isRunning = false;
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The running loop ends at its next step; IsRunning turns false when RunAsync returns.
        _stopRequested = true;
        // Does not wait for the loop to end; await the RunAsync task or poll IsRunning for that.
        return Task.CompletedTask;
    }
}
