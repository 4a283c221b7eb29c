/*
 * Control surface for running, stopping and polling a profile-driven spectrum scan.
 */
namespace Dravevel.Radio.Agent.Scanning;

public interface ISpectrumScanner
{
    Task RunAsync(ScanProfile profile, CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    bool IsRunning { get; }
}
