/*
 * CW audio: sending text as Morse through CwAudioEngine and the Keyboard CW dialog. The stand-in
 * sound device writes what it plays as WAV files into CWC_AUDIO_OUT; the tests measure the tones,
 * the gaps and the pitch in them.
 */
using AlmeRel.CW;
using AlmeRel.UI;
using NAudio.Wave;

namespace AlmeRel.Tests;

public sealed class CwAudioTests : IDisposable
{
    private readonly string _audioOut = Path.Combine(Path.GetTempPath(), "almerel-cw", Guid.NewGuid().ToString("N"));

    public CwAudioTests() => Environment.SetEnvironmentVariable("CWC_AUDIO_OUT", _audioOut);

    public void Dispose() => Environment.SetEnvironmentVariable("CWC_AUDIO_OUT", null);

    [Fact]
    public async Task ParisAt20WpmPlaysItsMorseTimingAtTheTone()
    {
        var meter = new List<bool>();
        await new CwAudioEngine().SendAsync("PARIS", 20, 20, 700, 50, CancellationToken.None, meterActivity: meter.Add);

        var sound = Measure(SingleWav());
        // .--. .- .-. .. ... in 60 ms units; PARIS is 50 units with the closing word gap, which is
        // not played.
        Assert.Equal(new double[] { 1, 3, 3, 1, 1, 3, 1, 3, 1, 1, 1, 1, 1, 1 }, sound.Tones.Select(t => Units(t, 60)));
        Assert.Equal(new double[] { 1, 1, 1, 3, 1, 3, 1, 1, 3, 1, 3, 1, 1 }, sound.Gaps.Select(g => Units(g, 60)));
        Assert.InRange(sound.Hz, 690, 710);
        Assert.InRange(sound.Peak, 0.45, 0.55);
        Assert.Equal(Enumerable.Range(0, 28).Select(i => i % 2 == 0), meter);
    }

    // Farnsworth at 20 WPM with 10 effective: each of the 19 spacing units of PARIS lasts
    // (6000 - 31 * 60) / 19 = 217.9 ms, so a gap between characters is 653.7 ms. The spacing
    // multiplier scales that gap but never below 3 units; the speed multiplier scales the tones.
    [Theory]
    [InlineData(20, 10, 1, 1, 60, 653.7)]
    [InlineData(20, 10, 0.5, 1, 60, 326.8)]
    [InlineData(20, 20, 0.28, 1, 60, 180)]
    [InlineData(20, 20, 1, 2, 30, 326.8)]
    public async Task GapsStretchToTheEffectiveSpeedAndTheMultipliersScaleThem(int wpm, double effectiveWpm, double spacing, double speed, double toneMs, double gapMs)
    {
        await new CwAudioEngine().SendAsync("EE", wpm, effectiveWpm, 700, 50, CancellationToken.None, spacing, speed);

        var sound = Measure(SingleWav());
        Assert.All(sound.Tones, t => Assert.InRange(t, toneMs - 6, toneMs + 2));
        Assert.InRange(Assert.Single(sound.Gaps), gapMs - 2, gapMs + 6);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CancellingOrStopStopsTheSoundEarly(bool useStop)
    {
        var engine = new CwAudioEngine();
        var meter = new List<bool>();
        using var cts = new CancellationTokenSource();
        var send = engine.SendAsync("PARIS PARIS", 20, 20, 700, 50, cts.Token, meterActivity: meter.Add);
        await Task.Delay(400);
        if (useStop)
            engine.Stop();
        else
            cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => send);
        var wav = SingleWav();
        using (var reader = new WaveFileReader(wav))
            Assert.InRange(reader.TotalTime.TotalMilliseconds, 300, 1500);
        Assert.False(meter.Last());
    }

    [Theory]
    [InlineData("k/?", "-.- -..-. ..--..")]
    [InlineData("73 .,=", "--... ...-- / .-.-.- --..-- -...-")]
    [InlineData("Q#Z", "--.- --..")]
    public async Task TheMorseTableCoversTypedCharacters(string text, string morse)
    {
        await new CwAudioEngine().SendAsync(text, 40, 40, 700, 50, CancellationToken.None);

        Assert.Equal(morse, Pattern(Measure(SingleWav()), 30));
    }

    [Fact]
    public void KeyboardCwSendsTypedTextAtItsSettingsAndNothingWhenEmpty() => UiThread.Run(() =>
    {
        using var form = new KeyboardCwForm(30, 600, 60);
        form.Show();
        var box = form.Controls.OfType<TextBox>().Single();
        var send = form.Controls.OfType<Button>().Single(b => b.Text == "SEND");

        send.PerformClick();
        box.Text = "cq";
        send.PerformClick();
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while ((!Directory.Exists(_audioOut) || !send.Enabled) && DateTime.UtcNow < deadline)
            Application.DoEvents();

        var sound = Measure(SingleWav());
        Assert.Equal("-.-. --.-", Pattern(sound, 40));
        Assert.InRange(sound.Hz, 590, 610);
        Assert.InRange(sound.Peak, 0.55, 0.65);
    });

    private string SingleWav() => Assert.Single(Directory.GetFiles(_audioOut, "*.wav"));

    private static double Units(double ms, double unitMs) => Math.Round(ms / unitMs);

    /// <summary>Dots, dashes, a space between characters and " / " between words.</summary>
    private static string Pattern((List<double> Tones, List<double> Gaps, double Hz, double Peak) sound, double unitMs)
    {
        var text = new System.Text.StringBuilder();
        for (int i = 0; i < sound.Tones.Count; i++)
        {
            if (i > 0 && sound.Gaps[i - 1] > 5 * unitMs)
                text.Append(" / ");
            else if (i > 0 && sound.Gaps[i - 1] > 2 * unitMs)
                text.Append(' ');
            text.Append(sound.Tones[i] > 2 * unitMs ? '-' : '.');
        }
        return text.ToString();
    }

    /// <summary>
    /// Tone and gap lengths in ms, taking 1 ms blocks whose peak passes 30% of the loudest sample
    /// as sounding; the pitch from the upward zero crossings in the tones; the peak as a fraction of
    /// full scale.
    /// </summary>
    internal static (List<double> Tones, List<double> Gaps, double Hz, double Peak) Measure(string wav)
    {
        float[] samples;
        int rate;
        using (var reader = new WaveFileReader(wav))
        {
            var provider = reader.ToSampleProvider();
            rate = provider.WaveFormat.SampleRate;
            samples = new float[reader.SampleCount];
            provider.Read(samples, 0, samples.Length);
        }

        double peak = samples.Max(Math.Abs);
        int block = rate / 1000;
        var runs = new List<(bool On, int Ms)>();
        for (int b = 0; b + block <= samples.Length; b += block)
        {
            bool on = Enumerable.Range(b, block).Any(i => Math.Abs(samples[i]) > 0.3 * peak);
            if (runs.Count > 0 && runs[runs.Count - 1].On == on)
                runs[runs.Count - 1] = (on, runs[runs.Count - 1].Ms + 1);
            else
                runs.Add((on, 1));
        }
        var tones = runs.Where(r => r.On).Select(r => (double)r.Ms).ToList();
        var gaps = runs.SkipWhile(r => !r.On).Where(r => !r.On).Select(r => (double)r.Ms).ToList();
        if (!runs[runs.Count - 1].On)
            gaps.RemoveAt(gaps.Count - 1);

        // The pitch is read between the first and last upward crossings of the longest tone.
        int longest = runs.IndexOf(runs.Where(r => r.On).OrderBy(r => r.Ms).Last());
        int start = runs.Take(longest).Sum(r => r.Ms) * block;
        var crossings = Enumerable.Range(start + 1, runs[longest].Ms * block - 1)
            .Where(i => samples[i - 1] < 0 && samples[i] >= 0).ToList();
        double hz = (crossings.Count - 1) * (double)rate / (crossings.Last() - crossings.First());
        return (tones, gaps, hz, peak);
    }
}
