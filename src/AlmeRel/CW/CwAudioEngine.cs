/*
 * Sends text as International Morse code through the sound device. The whole text is laid out as
 * tones on a time line (a dot lasts 1200 / wpm ms; with Farnsworth spacing the gaps between
 * characters and words stretch so that the text runs at the effective speed), rendered as one
 * buffer of 16-bit sine samples with soft edges, and played through WaveOutEvent. The meter
 * callback follows the same time line while the sound plays.
 */
using NAudio.Wave;

namespace AlmeRel.CW;

internal sealed class CwAudioEngine : ICwAudioEngine
{
    private const int SampleRate = 44100;
    // Each tone rises and falls over this many ms, so keying does not click.
    private const double EdgeMs = 5;

    private static readonly Dictionary<char, string> MorseCodes = new()
    {
        ['A'] = ".-", ['B'] = "-...", ['C'] = "-.-.", ['D'] = "-..", ['E'] = ".", ['F'] = "..-.",
        ['G'] = "--.", ['H'] = "....", ['I'] = "..", ['J'] = ".---", ['K'] = "-.-", ['L'] = ".-..",
        ['M'] = "--", ['N'] = "-.", ['O'] = "---", ['P'] = ".--.", ['Q'] = "--.-", ['R'] = ".-.",
        ['S'] = "...", ['T'] = "-", ['U'] = "..-", ['V'] = "...-", ['W'] = ".--", ['X'] = "-..-",
        ['Y'] = "-.--", ['Z'] = "--..",
        ['0'] = "-----", ['1'] = ".----", ['2'] = "..---", ['3'] = "...--", ['4'] = "....-",
        ['5'] = ".....", ['6'] = "-....", ['7'] = "--...", ['8'] = "---..", ['9'] = "----.",
        ['.'] = ".-.-.-", [','] = "--..--", ['?'] = "..--..", ['\''] = ".----.", ['/'] = "-..-.",
        ['('] = "-.--.", [')'] = "-.--.-", [':'] = "---...", ['='] = "-...-", ['+'] = ".-.-.",
        ['-'] = "-....-", ['"'] = ".-..-.", ['@'] = ".--.-."
    };

    private WaveOutEvent? _output;
    private bool _stopped;

    public async Task SendAsync(
        string text,
        int wpm,
        double effectiveWpm,
        int toneHz,
        int volume,
        CancellationToken token,
        double spacingMultiplier = 1,
        double speedMultiplier = 1,
        Action<bool>? meterActivity = null)
    {
        token.ThrowIfCancellationRequested();
        var tones = LayOut(text, wpm * speedMultiplier, effectiveWpm, spacingMultiplier);
        if (tones.Count == 0)
            return;

        var samples = Render(tones, toneHz, volume);
        var output = new WaveOutEvent();
        var played = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Raised on the context the player was made on, or on its own thread when there is none.
        output.PlaybackStopped += (_, e) =>
        {
            if (e.Exception is null)
                played.TrySetResult(true);
            else
                played.TrySetException(e.Exception);
        };
        output.Init(new RawSourceWaveStream(samples, 0, samples.Length, new WaveFormat(SampleRate, 16, 1)));
        _output = output;
        _stopped = false;

        using var meterCancel = new CancellationTokenSource();
        try
        {
            output.Play();
            // Registered after Play, so a token cancelled meanwhile still stops the sound.
            using (token.Register(output.Stop))
            {
                var meter = FollowTonesAsync(tones, meterActivity, meterCancel.Token);
                try
                {
                    await played.Task;
                }
                finally
                {
                    // A finished sound lets the meter catch up; a stopped or failed one ends it now.
                    if (played.Task.Status != TaskStatus.RanToCompletion || token.IsCancellationRequested || _stopped)
                        meterCancel.Cancel();
                    await meter;
                }
            }
        }
        finally
        {
            if (_output == output)
                _output = null;
            output.Dispose();
        }

        token.ThrowIfCancellationRequested();
        if (_stopped)
            throw new OperationCanceledException("CW playback was stopped.");
    }

    public void Stop()
    {
        var output = _output;
        if (output is null)
            return;
        _stopped = true;
        output.Stop();
    }

    /// <summary>
    /// Start and length in ms of every tone. Unknown characters are left out; runs of white space
    /// make one word gap.
    /// </summary>
    private static List<(double Start, double Length)> LayOut(string text, double characterWpm, double effectiveWpm, double spacingMultiplier)
    {
        double unit = 1200 / characterWpm;
        // PARIS is 50 units: 31 of them are its tones and the gaps inside its characters, which keep
        // the character speed; the other 19 (gaps between characters and after the word) stretch
        // so that PARIS takes 60 / effectiveWpm seconds.
        double spaceUnit = effectiveWpm < characterWpm
            ? (60000 / effectiveWpm - 31 * unit) / 19
            : unit;
        // The multiplier never closes a gap below the standard 3 and 7 units, so letters stay apart.
        double characterGap = Math.Max(3 * unit, 3 * spaceUnit * spacingMultiplier);
        double wordGap = Math.Max(7 * unit, 7 * spaceUnit * spacingMultiplier);

        var tones = new List<(double Start, double Length)>();
        double time = 0;
        foreach (var word in text.ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            bool firstInWord = true;
            foreach (char c in word)
            {
                if (!MorseCodes.TryGetValue(c, out var code))
                    continue;
                if (tones.Count > 0)
                    time += firstInWord ? wordGap : characterGap;
                firstInWord = false;
                for (int i = 0; i < code.Length; i++)
                {
                    if (i > 0)
                        time += unit;
                    double length = code[i] == '-' ? 3 * unit : unit;
                    tones.Add((time, length));
                    time += length;
                }
            }
        }
        return tones;
    }

    /// <summary>
    /// 16-bit mono samples from the start of the first tone to the end of the last, at volume
    /// percent of full scale.
    /// </summary>
    private static byte[] Render(List<(double Start, double Length)> tones, int toneHz, int volume)
    {
        var last = tones[tones.Count - 1];
        var data = new byte[ToSamples(last.Start + last.Length) * 2];
        double amplitude = short.MaxValue * volume / 100.0;
        foreach (var (start, length) in tones)
        {
            int first = ToSamples(start);
            int count = ToSamples(start + length) - first;
            double edge = Math.Min(ToSamples(EdgeMs), count / 2);
            for (int i = 0; i < count; i++)
            {
                // Raised-cosine edges at both ends of the tone.
                double distance = Math.Min(i, count - 1 - i);
                double envelope = distance < edge ? 0.5 - 0.5 * Math.Cos(Math.PI * distance / edge) : 1;
                short value = (short)Math.Round(amplitude * envelope * Math.Sin(2 * Math.PI * toneHz * i / SampleRate));
                data[(first + i) * 2] = (byte)value;
                data[(first + i) * 2 + 1] = (byte)(value >> 8);
            }
        }
        return data;
    }

    private static int ToSamples(double ms) => (int)Math.Round(ms * SampleRate / 1000);

    /// <summary>
    /// Calls meterActivity at each tone's start and end, timed from now, and leaves it off when
    /// cancelled.
    /// </summary>
    private static async Task FollowTonesAsync(List<(double Start, double Length)> tones, Action<bool>? meterActivity, CancellationToken token)
    {
        if (meterActivity is null)
            return;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        bool on = false;
        try
        {
            foreach (var (start, length) in tones)
            {
                await WaitUntilAsync(clock, start, token);
                on = true;
                meterActivity(true);
                await WaitUntilAsync(clock, start + length, token);
                on = false;
                meterActivity(false);
            }
        }
        catch (OperationCanceledException)
        {
            if (on)
                meterActivity(false);
        }
    }

    private static async Task WaitUntilAsync(System.Diagnostics.Stopwatch clock, double ms, CancellationToken token)
    {
        var wait = TimeSpan.FromMilliseconds(ms) - clock.Elapsed;
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait, token);
        token.ThrowIfCancellationRequested();
    }
}
