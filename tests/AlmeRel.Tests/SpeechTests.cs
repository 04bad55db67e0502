/*
 * Speech input and grading: ResponseComparer's grades, WhisperSpeechEngine listening to the
 * stand-in microphone (fed from a WAV written here), WhisperModelManager's model file, and the
 * Windows audio dialog's device list and TEST MIC playback through the stand-in output.
 */
using AlmeRel.Evaluation;
using AlmeRel.Speech;
using NAudio.Wave;

namespace AlmeRel.Tests;

public sealed class SpeechTests
{
    [Fact]
    public void Evaluate_PassesTheTargetFailsAnotherAndPassesOnAMatchingAlternative()
    {
        // The same letters in a different case pass, while a single changed letter fails.
        Assert.Equal(SpeechAssessmentLevel.Pass, ResponseComparer.Evaluate("k1abc", "K1ABC").Assessment);
        Assert.Equal(SpeechAssessmentLevel.Fail, ResponseComparer.Evaluate("k1abc", "K1ABD").Assessment);
        // The alternative is another reading of the response. Spelled out in words it reads as the
        // target, so the grade passes even though the main response misses by one letter.
        Assert.Equal(SpeechAssessmentLevel.Pass,
            ResponseComparer.Evaluate("k1abc", "K1ABD", 0.4, ["kilo one alpha bravo charlie"]).Assessment);
    }

    [Theory]
    // The target loses its space; an alternative goes through the target's variant list ("and" is
    // ANT); an alternative that reads otherwise does not rescue a miss.
    [InlineData("cq dx", "CQDX", null, SpeechAssessmentLevel.Pass)]
    [InlineData("ANT", "", "and", SpeechAssessmentLevel.Pass)]
    [InlineData("k1abc", "K1ABD", "kilo one alpha bravo delta", SpeechAssessmentLevel.Fail)]
    public void Evaluate_NormalizesTargetAndAlternativesLikeTheResponse(string target, string response, string? alternative, SpeechAssessmentLevel expected)
    {
        // A null alternative becomes an empty array rather than an array holding null.
        string[] alternatives = alternative is null ? [] : [alternative];
        Assert.Equal(expected, ResponseComparer.Evaluate(target, response, 1.0, alternatives).Assessment);
    }

    [Fact]
    public async Task Engine_HearsTheUtteranceEndAndTheQuietThenReportsABadModelAsAFailure()
    {
        // In a fresh data folder, ModelPath points into a new, empty temporary folder.
        TestData.UseFreshDataFolder();
        UseMicrophoneWav(toneMs: 500, amplitude: 0.5);
        Directory.CreateDirectory(Path.GetDirectoryName(WhisperModelManager.ModelPath)!);
        // With plain text in place of a model, construction and recording still work. Only
        // StopAndRecognizeAsync reports the problem, and it does so as a failed result rather than
        // an exception.
        File.WriteAllText(WhisperModelManager.ModelPath, "not a model");

        using (var engine = new WhisperSpeechEngine(WhisperModelManager.ModelPath))
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            await engine.StartRecordingAsync();
            // This waits until sound above level 1 has been heard and then 400 ms pass below that
            // level. The lower bound of 850 ms leaves 50 ms of slack under 500 + 400.
            await engine.WaitForUtteranceEndAsync(CancellationToken.None, null, 1, 400);
            // The tone ends at 500 ms and the 400 ms gap must follow it.
            Assert.InRange(clock.ElapsedMilliseconds, 850, 3000);

            var result = await engine.StopAndRecognizeAsync();
            Assert.False(result.Success);
            Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
        }

        using (var engine = new WhisperSpeechEngine(WhisperModelManager.ModelPath))
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            await engine.StartRecordingAsync();
            // This needs 300 ms with no sound. The tone lasts until 500 ms, so the wait takes at
            // least 800 ms, and the bound again allows 50 ms of slack.
            await engine.WaitForQuietAsync(CancellationToken.None, 300, 5000);
            Assert.InRange(clock.ElapsedMilliseconds, 750, 3000);
        }
    }

    /// <summary>
    /// A sine wave's RMS is its amplitude divided by √2. So 0.0127 gives about 0.009, and 0.5 gives
    /// about 0.35.
    /// </summary>
    [Theory]
    // A quiet tone (RMS 0.009) is speech at level 1 but silence at level 3, and a loud tone heard
    // before the gate is reset does not count.
    [InlineData(0.0127, 1, false, true)]
    [InlineData(0.0127, 3, false, false)]
    [InlineData(0.5, 1, true, false)]
    public async Task WaitForUtteranceEnd_CountsOnlySoundOverTheLevelAfterTheGate(double amplitude, int silenceThreshold, bool resetAfterTone, bool returns)
    {
        UseMicrophoneWav(toneMs: 300, amplitude);
        // The model path is never loaded here, because these waits only listen and never
        // recognize.
        using var engine = new WhisperSpeechEngine("unused");
        await engine.StartRecordingAsync();
        if (resetAfterTone)
        {
            // This waits past the tone until 100 ms of quiet, so the gate is reset only after all
            // the loud sound.
            await engine.WaitForQuietAsync(CancellationToken.None, 100, 5000);
            engine.ResetUtteranceDetectionGate();
        }

        // The 1.5 s cap makes a wait that never hears qualifying sound end by cancellation, which
        // is what the false cases expect.
        using var timeout = new CancellationTokenSource(1500);
        var wait = engine.WaitForUtteranceEndAsync(timeout.Token, null, silenceThreshold, 300);
        if (returns) await wait;
        else await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);
    }

    [Fact]
    public async Task StopAndRecognize_WithOnlySilence_SaysNothingWasHeard()
    {
        Environment.SetEnvironmentVariable("CWC_MIC_IN", null);
        using var engine = new WhisperSpeechEngine("unused");
        await engine.StartRecordingAsync();
        await Task.Delay(300);

        var result = await engine.StopAndRecognizeAsync();

        Assert.False(result.Success);
        Assert.Contains("NOTHING HEARD", result.ErrorMessage);
    }

    [Fact]
    public async Task ModelManager_IsReadyOnlyWithANonEmptyFileAndThenDownloadsNothing()
    {
        TestData.UseFreshDataFolder();
        // A fresh folder has no model file, so the model is not ready.
        Assert.False(WhisperModelManager.IsModelReady);
        Directory.CreateDirectory(Path.GetDirectoryName(WhisperModelManager.ModelPath)!);
        // An empty model file still does not count as ready.
        File.WriteAllBytes(WhisperModelManager.ModelPath, []);
        Assert.False(WhisperModelManager.IsModelReady);
        File.WriteAllBytes(WhisperModelManager.ModelPath, [1, 2, 3]);
        Assert.True(WhisperModelManager.IsModelReady);

        var reports = new ReportList();
        // With a ready file, EnsureModelAsync reports exactly once, with READY. The file's bytes
        // stay as they were, so nothing was downloaded.
        await WhisperModelManager.EnsureModelAsync(reports, CancellationToken.None);

        Assert.Contains("READY", Assert.Single(reports));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(WhisperModelManager.ModelPath));
        File.Delete(WhisperModelManager.ModelPath);
        Assert.False(WhisperModelManager.IsModelReady);
    }

    [Fact]
    public void WindowsAudioForm_ListsTheMicrophoneAndTestMicPlaysTheSampleBack() => UiThread.Run(() =>
    {
        UseMicrophoneWav(toneMs: 1000, amplitude: 0.5);
        var output = Path.Combine(TestData.UseFreshDataFolder(), "out");
        // Playback is written as files into this folder. The folder may not exist until the first
        // playback, hence the Exists check below.
        Environment.SetEnvironmentVariable("CWC_AUDIO_OUT", output);
        using var form = new WindowsAudioForm();
        form.Show();
        Assert.Contains(Ui.All(form), c => c is Label && c.Text.Contains("Stand-in microphone"));

        Ui.All(form).OfType<Button>().Single(b => b.Text == "TEST MIC").PerformClick();
        Assert.True(Ui.Pump(() => Directory.Exists(output) && Directory.GetFiles(output).Length > 0), "no playback was written");

        using var played = new WaveFileReader(Directory.GetFiles(output).Single());
        Assert.Equal(16000, played.WaveFormat.SampleRate);
        // TEST MIC is expected to play back about 3 s at 16 kHz, even though the input WAV lasts 2
        // s.
        Assert.InRange(played.TotalTime.TotalSeconds, 2.9, 3.2);
        var first = new byte[3200];
        played.Read(first, 0, first.Length);
        Assert.Contains(first, b => b != 0);
    });

    [Fact]
    public void WindowsAudioForm_SoundSettingsSaysTheyCannotOpenOffWindows() => UiThread.Run(() =>
    {
        // No audio variables are set up for this test; the form must report in a control that the
        // sound settings cannot open.
        using var form = new WindowsAudioForm();
        form.Show();

        Ui.All(form).OfType<Button>().Single(b => b.Text == "WINDOWS SOUND SETTINGS").PerformClick();

        Assert.Contains(Ui.All(form), c => c.Text.Contains("cannot open on this system"));
    });

    /// <summary>
    /// Writes a 16 kHz mono 16-bit WAV of a 440 Hz tone followed by a second of silence and names
    /// it in CWC_MIC_IN for the stand-in microphone.
    /// </summary>
    internal static void UseMicrophoneWav(int toneMs, double amplitude)
    {
        // Each call gets a new GUID name, so every WAV is a separate file.
        var path = Path.Combine(Path.GetTempPath(), "almerel-tests", Guid.NewGuid().ToString("N") + ".wav");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1)))
        {
            // At 16 kHz there are 16 samples per ms. For example, toneMs 500 gives 8000 tone
            // samples followed by 16000 silent ones.
            for (int i = 0; i < 16 * (toneMs + 1000); i++)
            {
                // The phase comes from the sample index, giving 440 cycles for every 16000
                // samples.
                double value = i < 16 * toneMs ? amplitude * Math.Sin(2 * Math.PI * 440 * i / 16000) : 0;
                writer.WriteSample((float)value);
            }
        }

        // The variable is process-wide, so it stays set for later tests until something clears it.
        Environment.SetEnvironmentVariable("CWC_MIC_IN", path);
    }

    /// <summary>
    /// This keeps every progress report in order, so a test can check that exactly one arrived.
    /// </summary>
    private sealed class ReportList : List<string>, IProgress<string>
    {
        public void Report(string value) => Add(value);
    }
}
