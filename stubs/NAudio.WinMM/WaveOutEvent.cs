/*
 * STAND-IN for NAudio.WinMM's WaveOutEvent, the Windows sound device, which cannot run without
 * winmm.dll. It keeps the real class's name and the members AlmeRel calls. Play reads the wave
 * provider on a background thread at the pace of real time, so a caller waits as long as the
 * sound would last. When playback ends or is stopped, what was played is written as one WAV file
 * into the folder named by the environment variable CWC_AUDIO_OUT; nothing is written when it is
 * unset. PlaybackStopped is raised on the synchronization context the player was created on, as
 * the real class does.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NAudio.Wave;

public class WaveOutEvent : IDisposable
{
    private static int _fileCounter;
    private readonly SynchronizationContext? _syncContext = SynchronizationContext.Current;
    private IWaveProvider? _provider;
    private Thread? _thread;
    private volatile bool _stopRequested;

    public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => _provider = waveProvider;

    public void Play()
    {
        if (_provider is null) throw new InvalidOperationException("Must call Init first");
        if (PlaybackState == PlaybackState.Playing) return;
        _stopRequested = false;
        PlaybackState = PlaybackState.Playing;
        _thread = new Thread(PlaybackThread) { IsBackground = true, Name = "WaveOutEvent stand-in" };
        _thread.Start();
    }

    public void Stop()
    {
        _stopRequested = true;
        if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
    }

    public void Dispose() => Stop();

    private void PlaybackThread()
    {
        var provider = _provider!;
        var format = provider.WaveFormat;
        var played = new MemoryStream();
        var chunk = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 50 / format.BlockAlign * format.BlockAlign)];
        var clock = Stopwatch.StartNew();
        Exception? error = null;
        try
        {
            while (!_stopRequested)
            {
                int read = provider.Read(chunk, 0, chunk.Length);
                if (read <= 0) break;
                played.Write(chunk, 0, read);
                // Sleeps until the wall clock catches up with the audio handed over so far.
                var due = TimeSpan.FromSeconds((double)played.Length / format.AverageBytesPerSecond);
                var wait = due - clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
            WriteWaveFile(format, played.ToArray());
        }
        catch (Exception ex)
        {
            error = ex;
        }

        PlaybackState = PlaybackState.Stopped;
        var args = new StoppedEventArgs(error);
        if (_syncContext is null) PlaybackStopped?.Invoke(this, args);
        else _syncContext.Post(_ => PlaybackStopped?.Invoke(this, args), null);
    }

    private static void WriteWaveFile(WaveFormat format, byte[] data)
    {
        var folder = Environment.GetEnvironmentVariable("CWC_AUDIO_OUT");
        if (string.IsNullOrWhiteSpace(folder) || data.Length == 0) return;
        Directory.CreateDirectory(folder);
        var name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _fileCounter):D4}.wav";
        using var writer = new WaveFileWriter(Path.Combine(folder, name), format);
        writer.Write(data, 0, data.Length);
    }
}
