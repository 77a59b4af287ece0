using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NordeLix;

/// <summary>
/// Records what the default playback device plays (WASAPI loopback, through NAudio) and delivers it
/// as 16-bit mono PCM at 48000 Hz, the rate the receiving side plays share audio at:
/// (pcm, sampleRate = 48000, channels = 1, pts in microseconds since Start).
/// </summary>
public sealed class WasapiLoopbackCapture : IDisposable
{
    public event Action<byte[], int, int, long>? OnAudioFrame;

    const int SampleRate = 48000;

    NAudio.Wave.WasapiLoopbackCapture? _capture;
    long _samplesDelivered;
    BufferedWaveProvider? _resampleInput;
    ISampleProvider? _resampler;

    public void Start()
    {
        if (_capture != null) return;
        var capture = new NAudio.Wave.WasapiLoopbackCapture();
        _samplesDelivered = 0;
        _resampleInput = null;
        _resampler = null;
        capture.DataAvailable += (_, e) => Deliver(capture.WaveFormat, e.Buffer, e.BytesRecorded);
        capture.RecordingStopped += (_, e) =>
        {
            if (e.Exception != null) NordeLixLog.D($"shareAudio: 采集中断 {e.Exception.Message}");
        };
        _capture = capture;
        capture.StartRecording();
    }

    void Deliver(WaveFormat format, byte[] buffer, int bytes)
    {
        var pcm = ToMono16(format, buffer, bytes);
        if (format.SampleRate != SampleRate) pcm = Resample(format.SampleRate, pcm);
        if (pcm.Length == 0) return;
        long pts = _samplesDelivered * 1_000_000L / SampleRate;
        _samplesDelivered += pcm.Length / 2;
        OnAudioFrame?.Invoke(pcm, SampleRate, 1, pts);
    }

    /// <summary>
    /// Converts 16-bit mono PCM at the device rate to 48000 Hz through NAudio's WDL resampler,
    /// which keeps its filter state from one buffer to the next.
    /// </summary>
    byte[] Resample(int deviceRate, byte[] pcm)
    {
        if (_resampleInput == null || _resampler == null)
        {
            _resampleInput = new BufferedWaveProvider(new WaveFormat(deviceRate, 16, 1)) { ReadFully = false };
            _resampler = new WdlResamplingSampleProvider(_resampleInput.ToSampleProvider(), SampleRate);
        }
        _resampleInput.AddSamples(pcm, 0, pcm.Length);
        var output = new List<byte>(pcm.Length * SampleRate / deviceRate + 64);
        var samples = new float[1024];
        int read;
        while ((read = _resampler.Read(samples)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                short sample = (short)Math.Clamp(samples[i] * 32767.0, short.MinValue, short.MaxValue);
                output.Add((byte)sample);
                output.Add((byte)(sample >> 8));
            }
        }
        return output.ToArray();
    }

    /// <summary>Mixes all channels of IEEE float or 16-bit PCM frames down to 16-bit mono.</summary>
    static byte[] ToMono16(WaveFormat format, byte[] buffer, int bytes)
    {
        int channels = Math.Max(1, format.Channels);
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format.Encoding == WaveFormatEncoding.Extensible && format.BitsPerSample == 32);
        int sampleBytes = format.BitsPerSample / 8;
        int frames = bytes / (sampleBytes * channels);
        var pcm = new byte[frames * 2];
        for (int f = 0; f < frames; f++)
        {
            double sum = 0;
            for (int c = 0; c < channels; c++)
            {
                int offset = (f * channels + c) * sampleBytes;
                sum += isFloat ? BitConverter.ToSingle(buffer, offset) : BitConverter.ToInt16(buffer, offset) / 32768.0;
            }
            short sample = (short)Math.Clamp(sum / channels * 32767.0, short.MinValue, short.MaxValue);
            pcm[f * 2] = (byte)sample;
            pcm[f * 2 + 1] = (byte)(sample >> 8);
        }
        return pcm;
    }

    public void Stop()
    {
        var capture = _capture;
        _capture = null;
        if (capture == null) return;
        capture.StopRecording();
        capture.Dispose();
    }

    public void Dispose() => Stop();
}
