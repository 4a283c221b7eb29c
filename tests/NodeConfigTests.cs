/*
 * Tests NodeConfig's save-and-load round trip and its IP geolocation fallback against a local
 * JsonServer. Dispose deletes the config file after each test, so every test starts with nothing
 * saved.
 */
using Dravevel.Radio.Agent.Models;
using Xunit;

namespace Dravevel.Radio.Agent.Tests;

public class NodeConfigTests : IDisposable
{
    public void Dispose() => File.Delete(NodeConfig.ConfigPath);

    [Fact]
    public void SavedLocationLoadsBack()
    {
        new NodeConfig { Latitude = 51.5, Longitude = -0.12, StreetAddress = "1 Test Street" }.Save();
        var loaded = NodeConfig.Load();
        Assert.Equal(51.5, loaded.Latitude);
        Assert.Equal(-0.12, loaded.Longitude);
        Assert.Equal("1 Test Street", loaded.StreetAddress);
    }

    private static (double, double) SavedCoordinates()
    {
        var config = NodeConfig.Load();
        return (config.Latitude, config.Longitude);
    }

    [Fact]
    public async Task IpFallbackFillsMissingCoordinatesAndLeavesSavedOnesAlone()
    {
        // The fallback's endpoint comes from IP_GEOLOCATION_URL, which is reset in finally so
        // other tests reach the default.
        using var server = new JsonServer("{\"status\":\"success\",\"lat\":52.2,\"lon\":0.12}");
        Environment.SetEnvironmentVariable("IP_GEOLOCATION_URL", server.Url + "json/");
        try
        {
            await NodeConfig.FetchIpGeolocationFallbackAsync();
            // With nothing saved, the fallback fills in and saves the server's coordinates.
            Assert.Equal((52.2, 0.12), SavedCoordinates());

            new NodeConfig { Latitude = 10, Longitude = 20 }.Save();
            await NodeConfig.FetchIpGeolocationFallbackAsync();
            Assert.Equal((10.0, 20.0), SavedCoordinates());
            // A single request across both calls shows that the second call, with coordinates
            // already saved, made no request.
            Assert.Single(server.Requests);
        }
        finally
        {
            Environment.SetEnvironmentVariable("IP_GEOLOCATION_URL", null);
        }
    }
}
