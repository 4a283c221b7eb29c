/*
 * Stores the node's coordinates and street address as indented JSON beside the application. It can
 * also fill in the coordinates from an IP geolocation lookup while both are still zero. Load and
 * Save each read or rewrite the whole file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using System.Threading.Tasks;

namespace Dravevel.Radio.Agent.Models;

public class NodeConfig
{
    public double Latitude { get; set; } = 0.0;
    public double Longitude { get; set; } = 0.0;
    
    // Get configured path in the current working folder
    public static string ConfigPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "node_config.json");

    public static NodeConfig Load()
    {
        if (File.Exists(ConfigPath))
        {
            string json = File.ReadAllText(ConfigPath);
            // A file holding the JSON literal null deserializes to null and falls back to
            // defaults, while malformed JSON throws to the caller.
            return JsonSerializer.Deserialize<NodeConfig>(json) ?? new NodeConfig();
        }
        return new NodeConfig();
    }

    public void Save()
    {
        string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ConfigPath, json);
    }
    
    public string StreetAddress { get; set; } = string.Empty;

    // Fills in coordinates from IP-API geolocation when none are set
    public static async Task FetchIpGeolocationFallbackAsync()
    {
        // Works on a freshly loaded copy rather than any instance a caller holds, so callers must
        // Load again to see the new coordinates.
        NodeConfig config = Load();
        // Check if uninitialized default values (0,0)
        if (config.Latitude == 0.0 && config.Longitude == 0.0)
        {
            try
            {
                using var client = new System.Net.Http.HttpClient();
                var response = await client.GetStringAsync(Environment.GetEnvironmentVariable("IP_GEOLOCATION_URL") ?? "http://ip-api.com/json/");
                using var doc = JsonDocument.Parse(response);
                var root = doc.RootElement;
                
                // Any other status, a failed request or a missing property leaves the file
                // untouched, because the catch below swallows every exception.
                if (root.GetProperty("status").GetString() == "success")
                {
                    config.Latitude = root.GetProperty("lat").GetDouble();
                    config.Longitude = root.GetProperty("lon").GetDouble();
                    config.Save();
                }
            }
            catch { } // Ignore silently
        }
    }
}
