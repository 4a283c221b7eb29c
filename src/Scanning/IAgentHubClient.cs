/*
 * Outbound contract the scanner uses to send detected-signal events and a per-frequency status
 * heartbeat.
 */
namespace Dravevel.Radio.Agent.Scanning;

public interface IAgentHubClient
{
    Task PublishSpectrumEventAsync(SpectrumEvent spectrumEvent, CancellationToken cancellationToken);
    Task PublishScanHeartbeatAsync(string status, string scanProfile, long frequencyHz, CancellationToken cancellationToken);
}
