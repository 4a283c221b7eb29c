// Stand-in, on this machine, for the CORE hub, the Google Geocoding API and the IP geolocation
// API. It prints one line for every call it receives. POST /command/{name} with a JSON array of
// arguments sends that hub command to every connected agent.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Services.AddSignalR(options => options.MaximumReceiveMessageSize = 1024 * 1024);
var app = builder.Build();

Dictionary<string, (double Lat, double Lon)> Table(string file) =>
    File.ReadLines(Path.Combine(AppContext.BaseDirectory, file))
        .Where(line => line.Length > 0 && line[0] != '#')
        .Select(line => line.Split('|'))
        .ToDictionary(f => f[0].Trim(), f => (double.Parse(f[1]), double.Parse(f[2])), StringComparer.OrdinalIgnoreCase);
var addresses = Table("addresses.txt");
var ipLocations = Table("ip_locations.txt");

app.MapHub<CoreHub>("/hubs/agent");

app.MapPost("/command/{name}", async (string name, HttpRequest request, IHubContext<CoreHub> hub) =>
{
    using var reader = new StreamReader(request.Body);
    string body = await reader.ReadToEndAsync();
    var arguments = body.Trim().Length == 0 ? [] : JsonSerializer.Deserialize<JsonElement[]>(body)!;
    await hub.Clients.All.SendCoreAsync(name, arguments.Cast<object?>().ToArray());
    Console.WriteLine($"[CORE] sent command {name} {body}");
    return Results.Ok();
});

app.MapGet("/maps/api/geocode/json", (string? address, string? key) =>
{
    Console.WriteLine($"[Geocoding] address={address}");
    // Any non-empty key passes here, whereas Google also answers REQUEST_DENIED for an invalid
    // key. Results carry only geometry.location, without Google's other fields such as
    // formatted_address and place_id.
    if (string.IsNullOrEmpty(key)) return Results.Json(new { status = "REQUEST_DENIED", results = Array.Empty<object>() });
    if (address == null || !addresses.TryGetValue(address.Trim(), out var place))
        return Results.Json(new { status = "ZERO_RESULTS", results = Array.Empty<object>() });
    return Results.Json(new { status = "OK", results = new[] { new { geometry = new { location = new { lat = place.Lat, lng = place.Lon } } } } });
});

app.MapGet("/json/", (HttpContext context) =>
{
    string ip = context.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "";
    Console.WriteLine($"[IP geolocation] {ip}");
    return ipLocations.TryGetValue(ip, out var place)
        ? Results.Json(new { status = "success", lat = place.Lat, lon = place.Lon, query = ip })
        : Results.Json(new { status = "fail", message = "private range", query = ip });
});

app.Run();

public class CoreHub : Hub
{
    public void RegisterNode(string deviceSerial, double latitude, double longitude, string streetAddress) =>
        Console.WriteLine($"[CORE] RegisterNode serial={deviceSerial} lat={latitude} lon={longitude} address={streetAddress}");

    public void PublishScanHeartbeat(string status, string scanProfile, long frequencyHz) =>
        Console.WriteLine($"[CORE] PublishScanHeartbeat {status} profile={scanProfile} freq={frequencyHz}");

    public void PublishSpectrumEvent(JsonElement spectrumEvent) =>
        Console.WriteLine($"[CORE] PublishSpectrumEvent freq={spectrumEvent.GetProperty("tunedFrequencyHz")} snr={spectrumEvent.GetProperty("snrDb").GetDouble():F1}");

    public void StreamAudioChunk(byte[] chunk) => Console.WriteLine($"[CORE] StreamAudioChunk {chunk.Length} bytes");

    public void PublishTranscription(string text) => Console.WriteLine($"[CORE] PublishTranscription {text}");
}
