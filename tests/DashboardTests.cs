/*
 * Drives the Dashboard window through its controls by name, clicking buttons and reading the log
 * box and the status label. Each test gets a shown window, and the saved node config is deleted
 * afterwards, so a saved address does not carry into the next test. Clicks that open dialogs go
 * through ClickClosingDialogs, which closes every other form from a timer and reports the caption
 * of the last one. Hub tests use a client whose connection points at a loopback address where no
 * hub is expected, and which is never started, or fails to start.
 */
using Dravevel.Radio.Agent.AudioPipeline;
using Dravevel.Radio.Agent.Models;
using Microsoft.AspNetCore.SignalR.Client;
using System.Windows.Forms;
using Xunit;

namespace Dravevel.Radio.Agent.Tests;

public class DashboardTests : IDisposable
{
    private readonly Dashboard _dashboard = new();

    public DashboardTests() => _dashboard.Show();

    public void Dispose()
    {
        _dashboard.Dispose();
        File.Delete(NodeConfig.ConfigPath);
    }

    /// <summary>
    /// Searches nested controls too. A name that is not found gives an empty array, so the [0]
    /// throws IndexOutOfRangeException.
    /// </summary>
    private T Find<T>(string name) where T : Control => (T)_dashboard.Controls.Find(name, true)[0];

    private string LogText => Find<RichTextBox>("rtbLogs").Text;

    /// <summary>
    /// Pumps the message loop so async handlers resuming on the UI thread can finish. It gives up
    /// after five seconds and leaves the following assert to fail.
    /// </summary>
    private static void PumpUntil(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!done() && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Clicks, pumps until done, and closes any message box; returns the last box's caption.
    private string? ClickClosingDialogs(string button, Func<bool> done)
    {
        string? caption = null;
        // With the Windows Forms context installed, awaits in the click handler resume on this
        // thread, where PumpUntil runs them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // Dashboard is the only form kept; any other open form is taken for a dialog, closed,
            // and its title remembered.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f is not Dashboard).ToList())
            {
                caption = form.Text;
                form.Close();
            }
        };
        timer.Start();
        Find<Button>(button).PerformClick();
        // Waits until done holds and only the dashboard remains open, so a dialog that opens late
        // is still closed before the method returns.
        PumpUntil(() => done() && Application.OpenForms.Count == 1);
        return caption;
    }

    private static AgentHubClient UnreachableHub(out HubConnection connection)
    {
        connection = new HubConnectionBuilder().WithUrl("http://127.0.0.1:9/hub").Build();
        return new AgentHubClient(connection);
    }

    [Fact]
    public void WindowOpensWithTheSavedAddressAndTheLogo()
    {
        // Saved before the window is built, so the address must come from the stored config.
        new NodeConfig { StreetAddress = "1 Test Street" }.Save();
        using var dashboard = new Dashboard();
        dashboard.Show();
        Assert.Equal("1 Test Street", dashboard.Controls.Find("txtAddress", true)[0].Text);
        Assert.EndsWith("thrallradio_logo_transparent.png", ((PictureBox)dashboard.Controls.Find("pictureBoxEarth", true)[0]).ImageLocation);
    }

    [Fact]
    public void TandemTuneLogsTheFrequencyOrWarnsWhenEmpty()
    {
        Find<Button>("btnTandemTune").PerformClick();
        Assert.Contains("Please enter a target frequency", LogText);

        Find<TextBox>("txtTandemFreq").Text = "146.52";
        Find<Button>("btnTandemTune").PerformClick();
        Assert.Contains("secondary tuner lock onto 146.52 MHz", LogText);
    }

    [Fact]
    public async Task StopHaltsTheStreamAndPauseMutesTheHubUntilPressedAgain()
    {
        using var streamer = new RtlSdrStreamer();
        // The connection is never started, so once Pause is released every send throws
        // InvalidOperationException. That is how the test tells that a muted send went nowhere.
        var hub = UnreachableHub(out _);
        Program.Wire(_dashboard, streamer, hub);
        bool stopped = false;
        streamer.OnStreamStopped += () => stopped = true;

        streamer.Start(SdrHardwareEngine.EnumerateLocalDevices()[0]);
        Find<Button>("btnStop").PerformClick();
        PumpUntil(() => stopped);
        Assert.True(stopped);
        Assert.Contains("SDR stream stopped.", LogText);

        Find<Button>("btnPause").PerformClick();
        await hub.StreamAudioChunkAsync(new byte[8]); // muted: nothing is sent
        await hub.PublishScanHeartbeatAsync("Scanning", "test", 1, CancellationToken.None);

        Find<Button>("btnPause").PerformClick();
        await Assert.ThrowsAsync<InvalidOperationException>(() => hub.StreamAudioChunkAsync(new byte[8]));
    }

    [Fact]
    public async Task UnreachableHubShowsOffline()
    {
        var hub = UnreachableHub(out var connection);
        // Started without awaiting and then pumped, because ConnectAsync's status updates run on
        // the UI thread.
        var connecting = Program.ConnectAsync(connection, hub, _dashboard, "00000001");
        PumpUntil(() => connecting.IsCompleted);
        await connecting;
        Assert.Equal("SignalR Hub: Offline", Find<Label>("lblStatus").Text);
        Assert.Contains("CORE hub unreachable", LogText);
    }

    [Fact]
    public void SaveGeocodesTheAddressOrWarns()
    {
        var save = Find<Button>("btnUpdateLoc");
        // With no address typed, saving shows a Warning; done waits for the button to be enabled
        // again.
        Assert.Equal("Warning", ClickClosingDialogs("btnUpdateLoc", () => save.Enabled));

        using var found = new JsonServer("{\"status\":\"OK\",\"results\":[{\"geometry\":{\"location\":{\"lat\":50.8,\"lng\":-1.09}}}]}");
        // Points the geocoder at the local JsonServer; the variable is cleared at the end so later
        // tests use the default.
        Environment.SetEnvironmentVariable("GEOCODING_API_URL", found.Url + "geocode/json");
        Find<TextBox>("txtAddress").Text = "1 Harbour Road, Portsmouth";
        Assert.Equal("Success", ClickClosingDialogs("btnUpdateLoc", () => save.Enabled && LogText.Contains("mapped")));
        var saved = NodeConfig.Load();
        Assert.Equal((50.8, -1.09, "1 Harbour Road, Portsmouth"), (saved.Latitude, saved.Longitude, saved.StreetAddress));
        // The address must be URL-encoded, with spaces as %20 and the comma as %2C, and exactly
        // one request made.
        Assert.Contains("address=1%20Harbour%20Road%2C%20Portsmouth&key=", Assert.Single(found.Requests));

        using var unknown = new JsonServer("{\"status\":\"ZERO_RESULTS\",\"results\":[]}");
        Environment.SetEnvironmentVariable("GEOCODING_API_URL", unknown.Url + "geocode/json");
        // A ZERO_RESULTS reply gives an Error dialog, and its status is logged.
        Assert.Equal("Error", ClickClosingDialogs("btnUpdateLoc", () => save.Enabled && LogText.Contains("Geocoding failed")));
        Assert.Contains("Status: ZERO_RESULTS", LogText);
        Environment.SetEnvironmentVariable("GEOCODING_API_URL", null);
    }

    [Fact]
    public void InstallUsbSoftwareLaunchesZadigOrSaysItIsMissing()
    {
        string zadig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zadig-2.9.exe");
        // With zadig-2.9.exe beside the tests, no dialog opens and the caption stays null.
        Assert.Null(ClickClosingDialogs("btnZadig", () => true));
        Assert.Contains("Launching Zadig", LogText);

        // Moved aside and restored in finally, so a failed assert does not leave the file missing
        // for other tests.
        File.Move(zadig, zadig + ".away");
        try
        {
            Assert.Equal("Missing Dependency", ClickClosingDialogs("btnZadig", () => true));
        }
        finally
        {
            File.Move(zadig + ".away", zadig);
        }
    }
}
