using System.Runtime.InteropServices;
using NAudio.Wave;
using System.IO;
using Whisper.net;
using Whisper.net.Ggml;
using System.Net.Http;

namespace Dravevel.Radio.Agent.AudioPipeline;

/// <summary>
/// Live audio path: streams from the dongle, decimates to 16 kHz, demodulates AM or FM, and feeds
/// playback, network chunks, WAV recording and Whisper.
/// </summary>
public class RtlSdrStreamer : IDisposable
{
    private IntPtr _dev = IntPtr.Zero;
    private RtlSdrDongle? _configRef;
    private Thread? _readThread;
    private bool _isStreaming;
    /// <summary>
    /// Held in a field so the delegate passed to native code stays reachable by the GC while
    /// streaming.
    /// </summary>
    private SdrHardwareEngine.rtlsdr_read_async_cb_t _callbackDelegate;

    private FmDemodulator _fmDemodulator = new FmDemodulator();
    private AmDemodulator _amDemodulator = new AmDemodulator();
    private BufferedWaveProvider? _waveProvider;
    private WaveOutEvent? _waveOut;
    private float[] _audioBuffer = new float[32000];

    private uint _inputSampleRate = 2048000;
    private uint _outputSampleRate = 16000;
    private int _decimationFactor = 1;
    private int _sampleCount = 0;

    // Network Throttling Buffer
    private List<byte> _audioNetworkBuffer = new List<byte>();
    /// <summary>
    /// Example: 8192-byte chunks hold 2048 float samples, 128 ms at 16 kHz.
    /// </summary>
    private const int ChunkSizeBytes = 8192;
    
    public event Action<string>? OnError;
    public event Action? OnStreamStopped;

    // Events for SignalR Integration
    public event Action<byte[]>? OnAudioDataAvailable;
    public event Action<string>? OnTranscriptionDecoded;

    // Whisper HF-Style ML Buffer
    private List<float> _aiAudioBuffer = new List<float>();
    private WhisperFactory? _whisperFactory;
    private WhisperProcessor? _whisperProcessor;
    private bool _isWhisperInitialized = false;
    private DateTime _lastProcessTime = DateTime.MinValue;
    private const int MaxWhisperBufferSeconds = 15; // Max size to prevent latency lag

    public bool IsRecording => _waveWriter != null;
    private WaveFileWriter? _waveWriter;
    private string _currentRecordingPath = "";
    // Held while the read callback writes a sample and while StopRecording closes the writer.
    private readonly object _recordingLock = new object();

    public RtlSdrStreamer()
    {
        // Bound once here so the same delegate instance is handed to every stream start.
        _callbackDelegate = AsyncReadCallback;
    }

    public void Start(RtlSdrDongle config)
    {
        if (_isStreaming) return;
        _configRef = config;

        try
        {
            _dev = SdrHardwareEngine.OpenDeviceRaw(config.Index);
            if (_dev == IntPtr.Zero) throw new Exception("Failed to open device for streaming.");

            // The out value is discarded, so a failed configuration does not stop streaming.
            SdrHardwareEngine.TestConfiguration(config, out _); // Ensure rates are set

            _inputSampleRate = 2048000;
            // Example: 2,048,000 / 16,000 = 128, so every 128th IQ pair becomes one audio sample.
            _decimationFactor = (int)(_inputSampleRate / _outputSampleRate);
            if (_decimationFactor == 0) _decimationFactor = 1;

            // Initialize Audio Player
            var waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)_outputSampleRate, 1);
            _waveProvider = new BufferedWaveProvider(waveFormat)
            {
                BufferDuration = TimeSpan.FromSeconds(5),
                DiscardOnBufferOverflow = true
            };

            _waveOut = new WaveOutEvent();
            _waveOut.Init(_waveProvider);
            _waveOut.Play();

            // Init Whisper ML Core in background so it doesn't delay stream
            _ = Task.Run(async () => await InitWhisperAsync());

            _isStreaming = true;
            _readThread = new Thread(() =>
            {
                // Blocks until StopAsyncStream is called or the device fails; the cleanup after it
                // runs on this thread.
                SdrHardwareEngine.StartAsyncStream(_dev, _callbackDelegate);
                _isStreaming = false;
                Cleanup();
                OnStreamStopped?.Invoke();
            })
            {
                IsBackground = true,
                Priority = ThreadPriority.Highest
            };
            _readThread.Start();
        }
        catch (Exception ex)
        {
            OnError?.Invoke("Stream Error: " + ex.Message);
            Cleanup();
        }
    }

    private async Task InitWhisperAsync()
    {
        try
        {
            string modelPath = "ggml-base.bin"; 
            // A relative path, so the model is looked up and downloaded in the working directory,
            // not the app folder.
            if (!File.Exists(modelPath))
            {
                Console.WriteLine("[Whisper] Downloading GGML Base Model...");
                using var hc = new HttpClient();
                using var modelStream = await new WhisperGgmlDownloader(hc).GetGgmlModelAsync(GgmlType.Base);
                // Written under another name and renamed once complete, so a failed download leaves
                // no file that a later start takes for the model.
                using (var fileWriter = File.OpenWrite(modelPath + ".part"))
                    await modelStream.CopyToAsync(fileWriter);
                File.Move(modelPath + ".part", modelPath);
            }
            
            // A stream stopped before the last init finished left its engine undisposed.
            _whisperProcessor?.Dispose();
            _whisperFactory?.Dispose();
            _whisperFactory = WhisperFactory.FromPath(modelPath);
            _whisperProcessor = _whisperFactory.CreateBuilder()
                .WithLanguage("en")
                .Build();
                
            // Set last, after the processor is built, because the callback checks this flag before
            // using the processor.
            _isWhisperInitialized = true;
            _lastProcessTime = DateTime.UtcNow; 
            Console.WriteLine("[Whisper] Local ML Engine Engaged.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Whisper] Failed to initialize ML Engine: " + ex.Message);
        }
    }

    public void Stop()
    {
        if (_isStreaming && _dev != IntPtr.Zero)
        {
            // Only signals the native loop; the device is closed later by the read thread's
            // Cleanup.
            SdrHardwareEngine.StopAsyncStream(_dev);
        }
        if (IsRecording) StopRecording();
    }

    public void StartRecording()
    {
        if (_waveWriter != null || !_isStreaming) return;
        _currentRecordingPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"recording_{DateTime.UtcNow.Ticks}.wav");
        
        // Use IEEE float 32-bit to guarantee matching _audioBuffer
        var format = WaveFormat.CreateIeeeFloatWaveFormat((int)_outputSampleRate, 1);
        _waveWriter = new WaveFileWriter(_currentRecordingPath, format);
        Console.WriteLine("[Archiver] Writing baseband to " + _currentRecordingPath);
    }

    public string? StopRecording()
    {
        lock (_recordingLock)
        {
            if (_waveWriter == null) return null;
            _waveWriter.Flush();
            _waveWriter.Dispose();
            _waveWriter = null;
        }
        Console.WriteLine("[Archiver] Closed baseband recording: " + _currentRecordingPath);
        return _currentRecordingPath;
    }

    public void SetFrequency(uint freqHz)
    {
        if (_dev != IntPtr.Zero) {
            SdrHardwareEngine.SetFrequencyRaw(_dev, freqHz);
            // Mirrors the new frequency into the shared config that other code reads.
            _configRef!.FrequencyHz = freqHz;
        }
    }

    public void SetSampleRate(uint rateHz)
    {
         if (_dev != IntPtr.Zero) {
            SdrHardwareEngine.SetSampleRateRaw(_dev, rateHz);
            _inputSampleRate = rateHz;
            // Recomputed so the audio output stays at 16 kHz after the input rate changes.
            _decimationFactor = (int)(_inputSampleRate / _outputSampleRate);
            if (_decimationFactor == 0) _decimationFactor = 1;
         }
    }

    // Receives raw 2-channel byte pairs from hardware thread
    private void AsyncReadCallback(IntPtr buf, uint len, IntPtr ctx)
    {
        // Runs on the native read thread; only the WAV writer is locked against calls from other
        // threads.
        if (!_isStreaming) return;

        byte[] data = new byte[len];
        Marshal.Copy(buf, data, 0, (int)len);

        // Decimation & Demodulation
        for (int i = 0; i < len; i += 2)
        {
            // The counter persists across callbacks, so decimation stays evenly spaced across
            // buffer boundaries.
            _sampleCount++;
            if (_sampleCount % _decimationFactor == 0)
            {
                byte rawI = data[i];
                byte rawQ = data[i+1];
                
                // Calculate absolute signal energy Power = |I| + |Q|
                float power = Math.Abs(rawI - 127.5f) + Math.Abs(rawQ - 127.5f);
                
                // Update console signal strength meter every ~10ms
                if (_sampleCount % 10000 == 0)
                {
                    // Example: |I|+|Q| of 150 gives 100; anything at or above 150 caps at 100.
                    _configRef!.SignalStrength = (int)Math.Min(100f, (power / 1.5f));
                }
                
                // Below squelch one silent sample keeps playback timing, but nothing goes to the
                // network, WAV or Whisper.
                if (power < _configRef!.Squelch)
                {
                    // WRITE SILENCE (0.0f Float32)
                    byte[] silenceBytes = BitConverter.GetBytes(0.0f);
                    _waveProvider!.AddSamples(silenceBytes, 0, sizeof(float));
                }
                else
                {
                    // PROCESS AUDIO
                    float audioSample = 0f;
                    if (_configRef!.Modulation == "AM")
                    {
                        audioSample = _amDemodulator.DemodulateAm(rawI, rawQ);
                    }
                    else
                    {
                        audioSample = _fmDemodulator.DemodulateFm(rawI, rawQ);
                    }
                    
                    // Volume 100 gives a gain of 5 before clipping to ±1.
                    float vol = _configRef!.Volume / 100f * 5f;
                    audioSample *= vol;
                    
                    if (audioSample > 1.0f) audioSample = 1.0f;
                    if (audioSample < -1.0f) audioSample = -1.0f;
                    
                    // PUSH AUDIO SAMPLE (4 Bytes per Float32)
                    byte[] audioSampleBytes = BitConverter.GetBytes(audioSample);
                    _waveProvider!.AddSamples(audioSampleBytes, 0, sizeof(float));
                    
                    // NETWORK CHUNKING: Buffer active sound outputs
                    _audioNetworkBuffer.AddRange(audioSampleBytes);
                    if (_audioNetworkBuffer.Count >= ChunkSizeBytes)
                    {
                        byte[] chunk = _audioNetworkBuffer.ToArray();
                        _audioNetworkBuffer.Clear();
                        
                        // Emit asynchronously out of the read loop
                        Task.Run(() => OnAudioDataAvailable?.Invoke(chunk));
                    }
                    
                    // ARCHIVER
                    lock (_recordingLock)
                    if (_waveWriter != null)
                    {
                         float[] single = new float[] { audioSample };
                         _waveWriter.WriteSamples(single, 0, 1);
                    }
                    
                    // Whisper Buffer
                    if (_isWhisperInitialized)
                    {
                        _aiAudioBuffer.Add(audioSample);
                    }
                }
            }
        }
        
        // Every 10 Seconds, flush buffer to Whisper in background thread
        if (_isWhisperInitialized && _aiAudioBuffer.Count > _outputSampleRate * 5)
        {
            var elapsed = DateTime.UtcNow - _lastProcessTime;
            if (elapsed.TotalSeconds > 10)
            {
                _lastProcessTime = DateTime.UtcNow;
                // Copy out before clearing to avoid data race on async thread
                var localSttBuffer = _aiAudioBuffer.ToArray();
                _aiAudioBuffer.Clear(); 
                
                _ = Task.Run(() => DecodeSpeechAsync(localSttBuffer));
            }
            else if (_aiAudioBuffer.Count > _outputSampleRate * MaxWhisperBufferSeconds) 
            {
                // Hard cap to prevent memory runaway
                _aiAudioBuffer.RemoveRange(0, _aiAudioBuffer.Count - (int)(_outputSampleRate * MaxWhisperBufferSeconds));
            }
        }
    }

    private async Task DecodeSpeechAsync(float[] audioData)
    {
        try
        {
            string fullTranscript = "";
            // ProcessAsync returns an IAsyncEnumerable, Await them all
            await foreach (var segment in _whisperProcessor!.ProcessAsync(audioData))
            {
                fullTranscript += segment.Text;
            }

            if (!string.IsNullOrWhiteSpace(fullTranscript))
            {
                OnTranscriptionDecoded?.Invoke(fullTranscript.Trim());
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Whisper] Decoding Error: " + ex.Message);
        }
    }

    private void Cleanup()
    {
        if (_waveOut != null) { _waveOut.Stop(); _waveOut.Dispose(); _waveOut = null; }
        if (_isWhisperInitialized) 
        { 
            // DisposeAsync waits for a decode in progress, which Dispose would throw on.
            _whisperProcessor?.DisposeAsync().AsTask().Wait();
            _whisperFactory?.Dispose(); 
            _isWhisperInitialized = false; 
        }
        // Runs on the stream thread and then on Dispose, so it may execute twice; _dev is zeroed
        // after closing.
        SdrHardwareEngine.CloseDeviceRaw(_dev);
        _dev = IntPtr.Zero;
    }

    public void Dispose()
    {
        // Stop only signals the stream, so the read thread is awaited before Cleanup runs here.
        Stop();
        _readThread?.Join();
        Cleanup();
    }
}
