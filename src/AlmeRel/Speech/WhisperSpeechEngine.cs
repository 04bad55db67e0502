/*
 * Records one spoken answer from the microphone and transcribes it locally with Whisper. The
 * capture runs at 16 kHz mono 16-bit, the rate Whisper works at, in 50 ms buffers; for each buffer
 * the engine keeps its loudness (RMS), measured against the audio clock, so the waits below count
 * recorded time rather than wall time. A buffer counts as speech when its loudness reaches the
 * level chosen by the caller's silenceThreshold. StopAndRecognizeAsync stops the capture and hands
 * all of it to Whisper.net. One engine serves one answer; callers create a new one each time.
 */
using System.Text;
using NAudio.Wave;
using Whisper.net;

namespace AlmeRel.Speech;

public sealed class WhisperSpeechEngine : IDisposable
{
    private const int SampleRate = 16000;
    private const int BufferMilliseconds = 50;
    private const int PollMilliseconds = 20;

    /// <summary>
    /// RMS loudness, as a fraction of full scale, for one step of silenceThreshold: level 1 is
    /// about -44 dBFS, 2 about -38 and 3 about -35. Room hiss stays under level 1; speech close
    /// to the microphone is well over level 3.
    /// </summary>
    private const double LevelStep = 0.006;

    private readonly string _modelPath;
    private readonly object _gate = new();
    private readonly MemoryStream _recording = new();
    /// <summary>
    /// One entry per captured buffer: the sample count at its end and its RMS loudness.
    /// </summary>
    private readonly List<(long EndSample, double Rms)> _levels = new();
    private WaveInEvent? _waveIn;
    private TaskCompletionSource<bool>? _stopped;
    private long _samplesCaptured;
    /// <summary>
    /// Utterance detection looks only at buffers that end after this sample.
    /// </summary>
    private long _gateSample;

    public WhisperSpeechEngine(string modelPath)
    {
        _modelPath = modelPath;
    }

    public Task StartRecordingAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _stopped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waveIn = new WaveInEvent
        {
            WaveFormat = new WaveFormat(SampleRate, 16, 1),
            BufferMilliseconds = BufferMilliseconds
        };
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;
        _waveIn.StartRecording();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns once the input has stayed under level 1 for quietMs of recorded time, counted from
    /// the start of the recording or the last louder buffer, or after maxWaitMs of waiting at most.
    /// </summary>
    public async Task WaitForQuietAsync(CancellationToken cancellationToken, int quietMs, int maxWaitMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(maxWaitMs);
        while (DateTime.UtcNow < deadline)
        {
            lock (_gate)
            {
                if (SamplesSinceSound(0, LevelStep) >= MillisecondsToSamples(quietMs))
                    return;
            }

            await Task.Delay(PollMilliseconds, cancellationToken);
        }
    }

    /// <summary>
    /// Forgets the sound captured so far, so only what comes after this call can open and close
    /// an utterance. The recording itself keeps everything.
    /// </summary>
    public void ResetUtteranceDetectionGate()
    {
        lock (_gate)
        {
            _gateSample = _samplesCaptured;
        }
    }

    /// <summary>
    /// Returns once speech has been heard after the gate and detectionGraceMilliseconds of
    /// silence have followed it; there is no time limit. silenceThreshold is the level, 1 to 3,
    /// below which the input counts as silence: the callers pass 1 for single characters, which
    /// are short and can be quiet, 2 for words and spoken settings, and 3 for callsigns, commands
    /// and answers while the microphone is left open, where stray noise must not count as an
    /// answer. The second parameter is not used.
    /// </summary>
    public async Task WaitForUtteranceEndAsync(
        CancellationToken cancellationToken,
        object? second = null,
        int silenceThreshold = 2,
        int detectionGraceMilliseconds = 850)
    {
        double level = silenceThreshold * LevelStep;
        long grace = MillisecondsToSamples(detectionGraceMilliseconds);
        while (true)
        {
            lock (_gate)
            {
                if (_levels.Any(entry => entry.EndSample > _gateSample && entry.Rms >= level)
                    && SamplesSinceSound(_gateSample, level) >= grace)
                    return;
            }

            await Task.Delay(PollMilliseconds, cancellationToken);
        }
    }

    /// <summary>
    /// Stops the capture, waits for its last buffer and transcribes the whole recording. A
    /// recording that never reached level 1, or a model that cannot be loaded or run, gives
    /// Success false with a message instead of an exception.
    /// </summary>
    public async Task<RecognitionResult> StopAndRecognizeAsync(CancellationToken cancellationToken = default)
    {
        if (_waveIn is not null)
        {
            _waveIn.StopRecording();
            await _stopped!.Task;
        }

        float[] samples;
        lock (_gate)
        {
            if (!_levels.Any(entry => entry.Rms >= LevelStep))
            {
                return new RecognitionResult { ErrorMessage = "NOTHING HEARD — Check the microphone and speak again." };
            }

            samples = ToSamples(_recording.ToArray());
        }

        try
        {
            // Loading the model and transcribing take seconds of processor time, so both run on the
            // thread pool to keep the window responsive.
            var segments = await Task.Run(() => TranscribeAsync(samples, cancellationToken), cancellationToken);
            var text = new StringBuilder();
            foreach (var segment in segments)
            {
                text.Append(segment.Text);
            }

            return new RecognitionResult
            {
                Success = true,
                RawText = text.ToString().Trim(),
                Confidence = segments.Count == 0 ? 0 : segments.Average(segment => (double)segment.Probability),
                // Each segment on its own is another reading when Whisper split the answer, for
                // example a hesitation before the callsign.
                Alternatives = segments.Count > 1
                    ? segments.Select(segment => segment.Text.Trim()).ToArray()
                    : Array.Empty<string>()
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new RecognitionResult { ErrorMessage = "RECOGNITION FAILED — " + ex.Message };
        }
    }

    public void Dispose()
    {
        if (_waveIn is null)
            return;

        _waveIn.DataAvailable -= OnDataAvailable;
        _waveIn.RecordingStopped -= OnRecordingStopped;
        _waveIn.Dispose();
        _waveIn = null;
    }

    private async Task<List<SegmentData>> TranscribeAsync(float[] samples, CancellationToken cancellationToken)
    {
        using var factory = WhisperFactory.FromPath(_modelPath);
        using var processor = factory.CreateBuilder()
            .WithLanguage("en")
            .WithProbabilities()
            .Build();
        var segments = new List<SegmentData>();
        await foreach (var segment in processor.ProcessAsync(samples, cancellationToken))
        {
            segments.Add(segment);
        }

        return segments;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        int count = e.BytesRecorded / 2;
        double sum = 0;
        for (int i = 0; i < count; i++)
        {
            double sample = BitConverter.ToInt16(e.Buffer, i * 2) / 32768.0;
            sum += sample * sample;
        }

        lock (_gate)
        {
            _recording.Write(e.Buffer, 0, count * 2);
            _samplesCaptured += count;
            _levels.Add((_samplesCaptured, count == 0 ? 0 : Math.Sqrt(sum / count)));
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e) => _stopped?.TrySetResult(true);

    /// <summary>
    /// Recorded samples since the end of the last buffer at or over level, counting from
    /// fromSample when no such buffer came after it. Call under _gate.
    /// </summary>
    private long SamplesSinceSound(long fromSample, double level)
    {
        long lastSound = fromSample;
        foreach (var entry in _levels)
        {
            if (entry.EndSample > fromSample && entry.Rms >= level)
                lastSound = entry.EndSample;
        }

        return _samplesCaptured - lastSound;
    }

    private static long MillisecondsToSamples(int milliseconds) => (long)milliseconds * SampleRate / 1000;

    private static float[] ToSamples(byte[] pcm)
    {
        var samples = new float[pcm.Length / 2];
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
        }

        return samples;
    }
}
