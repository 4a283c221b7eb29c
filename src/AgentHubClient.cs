using Dravevel.Radio.Agent.Scanning;
using Microsoft.AspNetCore.SignalR.Client;

namespace Dravevel.Radio.Agent;

/// <summary>
/// The agent's calls on the CORE hub over one SignalR connection. While Paused nothing is sent.
/// A call made while the connection is not active fails with InvalidOperationException.
/// </summary>
public sealed class AgentHubClient : IAgentHubClient
{
    private readonly HubConnection _connection;

    public AgentHubClient(HubConnection connection)
    {
        _connection = connection;
    }

    public bool Paused { get; set; }

    public Task RegisterNodeAsync(string deviceSerial, double latitude, double longitude, string streetAddress) =>
        SendAsync("RegisterNode", CancellationToken.None, deviceSerial, latitude, longitude, streetAddress);

    public Task StreamAudioChunkAsync(byte[] chunk) => SendAsync("StreamAudioChunk", CancellationToken.None, chunk);

    public Task PublishTranscriptionAsync(string text) => SendAsync("PublishTranscription", CancellationToken.None, text);

    public Task PublishScanHeartbeatAsync(string status, string scanProfile, long frequencyHz, CancellationToken cancellationToken) =>
        SendAsync("PublishScanHeartbeat", cancellationToken, status, scanProfile, frequencyHz);

    public Task PublishSpectrumEventAsync(SpectrumEvent spectrumEvent, CancellationToken cancellationToken) =>
        SendAsync("PublishSpectrumEvent", cancellationToken, spectrumEvent);

    private Task SendAsync(string method, CancellationToken cancellationToken, params object?[] args) =>
        Paused ? Task.CompletedTask : _connection.SendCoreAsync(method, args, cancellationToken);
}
