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
}
