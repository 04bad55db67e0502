/*
 * What the main window needs from the CW sound: send a text as Morse code at given speeds, tone and
 * volume, and stop whatever is playing.
 */
namespace AlmeRel.CW;

internal interface ICwAudioEngine
{
    /// <summary>
    /// Plays the text as Morse code and completes when it has been heard. speedMultiplier scales
    /// the character speed and spacingMultiplier the gaps between characters and words;
    /// meterActivity hears true and false at the start and end of each tone. Cancelling the token,
    /// or Stop, ends the sound at once with OperationCanceledException.
    /// </summary>
    Task SendAsync(
        string text,
        int wpm,
        double effectiveWpm,
        int toneHz,
        int volume,
        CancellationToken token,
        double spacingMultiplier = 1,
        double speedMultiplier = 1,
        Action<bool>? meterActivity = null);

    void Stop();
}
