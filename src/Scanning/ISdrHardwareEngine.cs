/*
 * Hardware abstraction the scanner drives: configure once per run, then tune and capture one
 * dwell-length IQ window per frequency.
 */
namespace Dravevel.Radio.Agent.Scanning;

public interface ISdrHardwareEngine
{
    string DeviceSerial { get; }

    Task ConfigureAsync(int sampleRate, int gainTenthsDb, CancellationToken cancellationToken);

    Task TuneAsync(long frequencyHz, CancellationToken cancellationToken);

    Task<IQWindow> CaptureIqWindowAsync(int sampleRate, int dwellMs, CancellationToken cancellationToken);
}
