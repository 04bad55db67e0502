/*
 * STAND-IN for NAudio.WinMM's WaveInEvent, the Windows microphone, which cannot run without
 * winmm.dll. It keeps the real class's name and the members AlmeRel calls. StartRecording hands
 * out, in buffers of BufferMilliseconds at the pace of real time, the samples of the WAV file named
 * by the environment variable CWC_MIC_IN (16 kHz mono 16-bit, the format AlmeRel records in), and
 * silence after it; only silence when the variable is unset. It reports one capture device. Like
 * the real class, it raises its events on the synchronization context it was created on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NAudio.Wave;

public class WaveInEvent : IDisposable
{
    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;
    private Thread? _thread;
    private volatile bool _stopRequested;

    public static int DeviceCount => 1;

    public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);

    public int BufferMilliseconds { get; set; } = 100;

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public static WaveInCapabilities GetCapabilities(int devNumber) =>
        new("Stand-in microphone (CWC_MIC_IN)", 1);

    public void StartRecording()
    {
        if (_thread is not null) throw new InvalidOperationException("Already recording");
        _stopRequested = false;
        _thread = new Thread(RecordingThread) { IsBackground = true, Name = "WaveInEvent stand-in" };
        _thread.Start();
    }

    /// <summary>
    /// Returns at once; RecordingStopped follows when the recording thread has handed out its
    /// last buffer, as with the real class.
    /// </summary>
    public void StopRecording() => _stopRequested = true;

    public void Dispose() => StopRecording();

    private void RecordingThread()
    {
        var format = WaveFormat;
        int bufferBytes = Math.Max(format.BlockAlign, format.AverageBytesPerSecond * BufferMilliseconds / 1000 / format.BlockAlign * format.BlockAlign);
        var path = Environment.GetEnvironmentVariable("CWC_MIC_IN");
        var clock = Stopwatch.StartNew();
        long delivered = 0;
        Exception? error = null;
        try
        {
            using var reader = string.IsNullOrWhiteSpace(path) ? null : new WaveFileReader(path);
            while (true)
            {
                // Each buffer is due once the wall clock has reached its end, as a microphone fills it.
                var due = TimeSpan.FromSeconds((double)(delivered + bufferBytes) / format.AverageBytesPerSecond);
                var wait = due - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                if (_stopRequested) break;

                // A new array for every buffer, because a posted event may be handled after the
                // next buffer is filled. The part the file does not fill stays zero, that is silence.
                var buffer = new byte[bufferBytes];
                int filled = 0;
                while (reader is not null && filled < bufferBytes)
                {
                    int read = reader.Read(buffer, filled, bufferBytes - filled);
                    if (read <= 0) break;
                    filled += read;
                }

                delivered += bufferBytes;
                var args = new WaveInEventArgs(buffer, bufferBytes);
                Raise(() => DataAvailable?.Invoke(this, args));
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }

        _thread = null;
        var stopped = new StoppedEventArgs(error);
        Raise(() => RecordingStopped?.Invoke(this, stopped));
    }

    private void Raise(Action raise)
    {
        if (_syncContext is null) raise();
        else _syncContext.Post(_ => raise(), null);
    }
}

/// <summary>
/// The two fields of the real structure that AlmeRel reads.
/// </summary>
public struct WaveInCapabilities
{
    internal WaveInCapabilities(string productName, int channels)
    {
        ProductName = productName;
        Channels = channels;
    }

    public string ProductName { get; }

    public int Channels { get; }
}
