/*
 * Builds the agent from appsettings.json and environment variables, then runs the window. Once the
 * window has loaded, it lists the dongles, applies the Radio settings to the first one, builds the
 * scanner, binds CORE's commands, starts the stream and connects to the hub. Wire links the
 * window's buttons and the stream's events to the hub client before the window shows. BindCommands
 * maps hub commands onto the streamer and the scanner, and ConnectAsync starts the connection and
 * registers the node again after each reconnect. When Application.Run returns, the streamer is
 * disposed, the scanner is stopped and the connection is disposed, in that order.
 */
using System.Drawing;
using System.Windows.Forms;
using Dravevel.Radio.Agent.AudioPipeline;
using Dravevel.Radio.Agent.Models;
using Dravevel.Radio.Agent.Scanning;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Dravevel.Radio.Agent
{
    /// <summary>
    /// Starts the agent: settings, the window, the first dongle's stream, the scanner and the
    /// connection to the CORE hub, and stops them when the window's message loop ends.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on its UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // The JSON file is optional, so with no appsettings.json only environment variables
            // supply settings; they are added last and so override the file's keys.
            IConfiguration settings = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: true)
                .AddEnvironmentVariables()
                .Build();

            using var loggers = LoggerFactory.Create(builder => builder.AddConsole());
            // HubUrl must be present in the settings, because the ! does not supply a value.
            // Automatic reconnect raises the Reconnecting and Reconnected events that ConnectAsync
            // handles.
            var connection = new HubConnectionBuilder().WithUrl(settings["HubUrl"]!).WithAutomaticReconnect().Build();
            var hub = new AgentHubClient(connection);
            var dashboard = new Dashboard();
            var streamer = new RtlSdrStreamer();
            // Assigned only inside the Load handler, after its first await, so it can still be
            // null at shutdown; the ?. below allows for that.
            SpectrumScanner? scanner = null;
            // Wired before Application.Run, so the buttons work as soon as the window appears.
            Wire(dashboard, streamer, hub);

            // Each await hands control back to the message loop, so the window stays responsive
            // while geolocation and the hub connection run.
            dashboard.Load += async (_, _) =>
            {
                // Runs first, so coordinates are saved before ConnectAsync reads NodeConfig to
                // register the node.
                await NodeConfig.FetchIpGeolocationFallbackAsync();
                var dongles = SdrHardwareEngine.EnumerateLocalDevices();
                foreach (var found in dongles)
                {
                    // A dongle with an ErrorStatus is logged in red, with that status in place of
                    // its name and serial.
                    Log(dashboard, found.ErrorStatus ?? $"Dongle {found.Index}: {found.Name} (serial {found.Serial})",
                        found.ErrorStatus == null ? Color.Lime : Color.Red);
                }

                // With no dongle found, a fresh RtlSdrDongle with its defaults (100000000 Hz, FM,
                // volume 50, empty serial) is used, so startup carries on.
                var dongle = dongles.FirstOrDefault() ?? new RtlSdrDongle();
                // Each Radio: key falls back to the dongle's current value when it is absent. For
                // example, with no Radio:FrequencyHz the default 100000000 Hz stays.
                dongle.FrequencyHz = settings.GetValue("Radio:FrequencyHz", dongle.FrequencyHz);
                dongle.Modulation = settings.GetValue("Radio:Modulation", dongle.Modulation)!;
                dongle.Squelch = settings.GetValue("Radio:Squelch", dongle.Squelch);
                dongle.Volume = settings.GetValue("Radio:Volume", dongle.Volume);

                // The scanner's heartbeats and events go through the same hub client as the audio,
                // so Pause mutes them too.
                scanner = new SpectrumScanner(new SdrScannerAdapter(dongle),
                    new SignalDetector(loggers.CreateLogger<SignalDetector>()), hub, loggers.CreateLogger<SpectrumScanner>());
                // Bound before ConnectAsync starts the connection, so the handlers exist as soon
                // as commands can arrive.
                BindCommands(connection, dashboard, streamer, scanner);

                streamer.Start(dongle);
                streamer.SetFrequency(dongle.FrequencyHz);
                Log(dashboard, $"Listening on {dongle.FrequencyHz} Hz ({dongle.Modulation}).", Color.Cyan);
                // Awaited last and never throws, so an unreachable hub only shows Offline and
                // leaves the stream and scanner running.
                await ConnectAsync(connection, hub, dashboard, dongle.Serial);
            };

            // Blocks until the window closes; everything after this runs at shutdown.
            Application.Run(dashboard);

            streamer.Dispose();
            // The StopAsync task is not waited on. Only the connection's disposal is waited on,
            // and for at most five seconds, so a slow hub cannot hold the process open
            // indefinitely.
            scanner?.StopAsync(CancellationToken.None);
            connection.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Hands the window's buttons and the stream's events to the stream and the hub.
        /// </summary>
        public static void Wire(Dashboard dashboard, RtlSdrStreamer streamer, AgentHubClient hub)
        {
            dashboard.OnRadioStopRequested = streamer.Stop;
            dashboard.OnRadioPauseRequested = () =>
            {
                // Pause toggles rather than sets: a second press resumes. While paused, every hub
                // call returns a completed task without sending.
                hub.Paused = !hub.Paused;
                Log(dashboard, hub.Paused ? "Hub telemetry paused." : "Hub telemetry resumed.", Color.Yellow);
            };
            // The send's task is discarded, so the stream's callback never waits on the hub.
            streamer.OnAudioDataAvailable += chunk => _ = hub.StreamAudioChunkAsync(chunk);
            streamer.OnTranscriptionDecoded += text =>
            {
                Log(dashboard, "[Whisper] " + text, Color.Lime);
                _ = hub.PublishTranscriptionAsync(text);
            };
            streamer.OnError += error => Log(dashboard, error, Color.Red);
            streamer.OnStreamStopped += () => Log(dashboard, "SDR stream stopped.", Color.Orange);
        }

        /// <summary>
        /// Each handler logs the command in cyan before acting. SetFrequency and SetSampleRate take
        /// their argument as a uint.
        /// </summary>
        private static void BindCommands(HubConnection connection, Dashboard dashboard, RtlSdrStreamer streamer, SpectrumScanner scanner)
        {
            void Command(string text) => Log(dashboard, "CORE command: " + text, Color.Cyan);

            connection.On<uint>("SetFrequency", hz => { Command($"SetFrequency {hz}"); streamer.SetFrequency(hz); });
            connection.On<uint>("SetSampleRate", hz => { Command($"SetSampleRate {hz}"); streamer.SetSampleRate(hz); });
            connection.On("StartRecording", () => { Command("StartRecording"); streamer.StartRecording(); });
            connection.On("StopRecording", () => { Command("StopRecording"); streamer.StopRecording(); });
            connection.On<ScanProfile>("StartScan", profile =>
            {
                Command($"StartScan {profile.Name}");
                // Only one scan may run at a time. RunAsync itself throws
                // InvalidOperationException for a second run, so this check logs a refusal instead
                // of starting one.
                if (scanner.IsRunning)
                {
                    Log(dashboard, "StartScan refused: a scan is already running.", Color.Orange);
                    return;
                }
                // Not awaited, so the handler returns while a scan, possibly a continuous one,
                // keeps running.
                _ = scanner.RunAsync(profile, CancellationToken.None);
            });
            // Returning the StopAsync task lets SignalR await it as the handler's result.
            connection.On("StopScan", () => { Command("StopScan"); return scanner.StopAsync(CancellationToken.None); });
        }

        /// <summary>
        /// Connects to the hub and registers the node; the window shows the connection's state.
        /// </summary>
        public static async Task ConnectAsync(HubConnection connection, AgentHubClient hub, Dashboard dashboard, string deviceSerial)
        {
            // Reads NodeConfig each time it runs, so a reconnect sends the location saved most
            // recently, including one saved from the window after startup.
            Task Register()
            {
                var config = NodeConfig.Load();
                return hub.RegisterNodeAsync(deviceSerial, config.Latitude, config.Longitude, config.StreetAddress);
            }

            connection.Reconnecting += _ => { dashboard.UpdateStatus("Reconnecting"); return Task.CompletedTask; };
            // A reconnect gives the hub a new connection, so the node registers again.
            connection.Reconnected += _ => { dashboard.UpdateStatus("Connected"); return Register(); };
            connection.Closed += _ => { dashboard.UpdateStatus("Disconnected"); return Task.CompletedTask; };
            // A failure of StartAsync or of the first registration ends in Offline and a red log
            // line. Nothing here retries, as automatic reconnect only acts on a connection that
            // has started.
            try
            {
                dashboard.UpdateStatus("Connecting");
                await connection.StartAsync();
                dashboard.UpdateStatus("Connected");
                await Register();
            }
            catch (Exception ex)
            {
                dashboard.UpdateStatus("Offline");
                Log(dashboard, "CORE hub unreachable: " + ex.Message, Color.Red);
            }
        }

        private static void Log(Dashboard dashboard, string message, Color color)
        {
            Console.WriteLine(message);
            // The console line is written even once the window is gone; AppendLog is skipped then,
            // so a disposed control is never touched.
            if (!dashboard.IsDisposed) dashboard.AppendLog(message, color);
        }
    }
}
