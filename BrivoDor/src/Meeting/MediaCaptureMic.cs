/*
 * Microphone capture through the Windows audio graph in the communications category, so the
 * system's echo cancellation and noise suppression run on the signal. Every graph quantum is
 * mixed to mono, resampled to 16 kHz and cut into 20 ms blocks of 16-bit PCM (640 bytes), which go
 * to the handler on the graph's thread. FormatDescription tells the graph's input format once the
 * first quantum has arrived.
 */
using System.Runtime.InteropServices;
using Windows.Devices.Enumeration;
using Windows.Media;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.Render;
using WinRT;

namespace BrivoDor.Meeting;

public sealed class MediaCaptureMic : IDisposable
{
    private const int OutRate = 16000;
    private const int BlockBytes = 640;

    [ComImport, Guid("5B0D3235-4DBA-4D44-865E-8F1D0E4FD04D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private unsafe interface IMemoryBufferByteAccess
    {
        void GetBuffer(out byte* buffer, out uint capacity);
    }

    private AudioGraph? _graph;
    private AudioFrameOutputNode? _output;
    private Action<byte[]>? _handler;
    private readonly List<byte> _pending = new(BlockBytes * 2);
    private double _phase;
    private uint _inRate;
    private uint _channels;
    private volatile bool _firstFrame;

    public string FormatDescription => _firstFrame ? $"MediaCapture {_inRate}Hz/{_channels}ch/float → 16kHz/1ch/16bit" : "";

    /// <summary>Opens the device (null = system default) and starts; false with a reason on failure.</summary>
    public bool Start(Action<byte[]> handler, out string error, string? deviceId)
    {
        error = "";
        try
        {
            Task.Run(async () =>
            {
                var settings = new AudioGraphSettings(AudioRenderCategory.Communications);
                var created = await AudioGraph.CreateAsync(settings);
                if (created.Status != AudioGraphCreationStatus.Success) throw new InvalidOperationException("AudioGraph " + created.Status);
                _graph = created.Graph;
                DeviceInformation? device = string.IsNullOrEmpty(deviceId) ? null : await DeviceInformation.CreateFromIdAsync(deviceId);
                var input = device == null
                    ? await _graph.CreateDeviceInputNodeAsync(MediaCategory.Communications)
                    : await _graph.CreateDeviceInputNodeAsync(MediaCategory.Communications, _graph.EncodingProperties, device);
                if (input.Status != AudioDeviceNodeCreationStatus.Success) throw new InvalidOperationException("麦克风 " + input.Status);
                _output = _graph.CreateFrameOutputNode();
                input.DeviceInputNode.AddOutgoingConnection(_output);
                _inRate = _graph.EncodingProperties.SampleRate;
                _channels = Math.Max(1u, _graph.EncodingProperties.ChannelCount);
            }).GetAwaiter().GetResult();
            _handler = handler;
            _graph!.QuantumStarted += OnQuantum;
            _graph.Start();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Dispose();
            return false;
        }
    }

    private unsafe void OnQuantum(AudioGraph sender, object args)
    {
        if (_output is not { } output || _handler is not { } handler) return;
        using var frame = output.GetFrame();
        using var buffer = frame.LockBuffer(AudioBufferAccessMode.Read);
        using var reference = buffer.CreateReference();
        reference.As<IMemoryBufferByteAccess>().GetBuffer(out byte* data, out uint capacity);
        var samples = (float*)data;
        int frames = (int)(Math.Min(capacity, buffer.Length) / 4 / _channels);
        _firstFrame = true;
        double step = (double)_inRate / OutRate;
        for (; _phase < frames; _phase += step)
        {
            int i = (int)_phase;
            float sum = 0;
            for (int c = 0; c < _channels; c++) sum += samples[i * _channels + c];
            var s = (short)Math.Clamp(sum / _channels * 32767f, short.MinValue, short.MaxValue);
            _pending.Add((byte)s);
            _pending.Add((byte)(s >> 8));
            if (_pending.Count == BlockBytes)
            {
                handler(_pending.ToArray());
                _pending.Clear();
            }
        }
        _phase -= frames;
    }

    public void Stop()
    {
        try { _graph?.Stop(); } catch (Exception) { }
    }

    public void Dispose()
    {
        Stop();
        if (_graph != null) _graph.QuantumStarted -= OnQuantum;
        _graph?.Dispose();
        _graph = null;
        _output = null;
        _handler = null;
    }
}
