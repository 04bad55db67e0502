/*
 * What WhisperSpeechEngine.StopAndRecognizeAsync returns for one recording. Success is false, with
 * ErrorMessage saying why, when nothing was heard or recognition failed. RawText is the
 * transcription as Whisper wrote it, Confidence the mean of Whisper's segment probabilities
 * (0 to 1), and Alternatives other readings of the same recording for the grader to try: each
 * segment's text on its own when Whisper split the recording into several.
 */
namespace AlmeRel.Speech;

public sealed class RecognitionResult
{
    public bool Success { get; init; }

    public string RawText { get; init; } = string.Empty;

    public string? ErrorMessage { get; init; }

    public double Confidence { get; init; }

    public IReadOnlyList<string> Alternatives { get; init; } = Array.Empty<string>();
}
