namespace Dravevel.Radio.Agent
{
    /// <summary>
    /// One RTL-SDR dongle as listed by SdrHardwareEngine, with the tuning and audio settings that
    /// the streamer reads while it runs.
    /// </summary>
    public class RtlSdrDongle
    {
        public uint Index { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Product { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
        public string? ErrorStatus { get; set; }

        public uint FrequencyHz { get; set; } = 100000000;
        // |I|+|Q| meter, 0 to 100.
        public int SignalStrength { get; set; }
        // Samples whose |I|+|Q| is below this are played as silence.
        public float Squelch { get; set; }
        // "FM" or "AM".
        public string Modulation { get; set; } = "FM";
        // 0 to 100.
        public int Volume { get; set; } = 50;
    }
}
