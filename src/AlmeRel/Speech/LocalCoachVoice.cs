/*
 * Speaks coach phrases through late-bound SAPI. A static semaphore lets only one utterance play at
 * a time across all instances. The Speak methods that return void queue speech in the background
 * and return immediately, while SpeakAndWaitAsync lets the caller await completion.
 */
using System.Runtime.InteropServices;

namespace AlmeRel.Speech;

/// <summary>
/// Small local voice helper. Uses Windows SAPI through COM late binding, so no
/// compile-time reference to System.Speech is required.
/// If SAPI is unavailable, speech is silently skipped.
/// </summary>
public sealed class LocalCoachVoice
{
    private static readonly SemaphoreSlim SpeechGate=new(1,1);
    private static readonly string[] PositivePhrases =
    [
        "Correct.",
        "Right.",
        "Good copy.",
        "Nice one.",
        "You're doing great."
    ];

    private readonly Random _random=new();

    public bool Enabled { get; set; } = true;
    public int Volume { get; set; } = 70;

    public void SpeakPositive(int correct,int completed)
    {
        if(!Enabled) return;
        string message=PositivePhrases[_random.Next(PositivePhrases.Length)];
        // A score is appended on every fifth completed item; for example, 8 correct of 10 adds
        // "Your score is 8 out of 10."
        if(completed>0&&completed%5==0) message+=$" Your score is {correct} out of {completed}.";
        SpeakAsync(message);
    }

    public void SpeakTryAgain()
    {
        if(Enabled) SpeakAsync("I didn't catch that clearly. Please try again.");
    }

    public void SpeakSessionWelcome(string studentName,bool returningStudent)
    {
        if(!Enabled) return;
        // The name is joined with a leading comma, so "Ann" gives "Welcome, Ann!" and a blank name
        // gives "Welcome!".
        string nameText=string.IsNullOrWhiteSpace(studentName)?"":", "+studentName.Trim();
        string message=returningStudent
            ? "Welcome back"+nameText+"! Let's continue your CW training. Are you ready?"
            : "Welcome"+nameText+"! Let's learn some CW. Are you ready?";
        SpeakAsync(message);
    }

    public void SpeakTeaching(string text)
    {
        if(Enabled&&!string.IsNullOrWhiteSpace(text)) SpeakAsync(text.Trim());
    }

    public async Task SpeakAndWaitAsync(string text,CancellationToken cancellationToken = default)
    {
        if(!Enabled||string.IsNullOrWhiteSpace(text)) return;
        cancellationToken.ThrowIfCancellationRequested();
        await SpeechGate.WaitAsync(cancellationToken);
        try
        {
            int volume=Math.Clamp(Volume,0,100);
            // The token only prevents work that has not started, so an utterance already playing
            // runs to the end before the check below throws.
            await Task.Run(()=>SpeakBlocking(text.Trim(),volume),cancellationToken);
        }
        finally
        {
            SpeechGate.Release();
        }
        cancellationToken.ThrowIfCancellationRequested();
    }

    private static void SpeakBlocking(string text,int volume)
    {
        try
        {
            // If the ProgID is not registered this returns null and speech is skipped. Any COM
            // failure is swallowed by the empty catch.
            var type=Type.GetTypeFromProgID("SAPI.SpVoice");
            if(type is null) return;
            dynamic? speaker=Activator.CreateInstance(type);
            if(speaker is null) return;
            speaker.Rate=0;
            speaker.Volume=Math.Clamp(volume,0,100);
            speaker.Speak(text);
            Marshal.FinalReleaseComObject(speaker);
        }
        catch { }
    }

    private void SpeakAsync(string text)
    {
        // Fire-and-forget: the caller never sees completion or errors. Volume is read only once
        // the gate is acquired.
        _ = Task.Run(async()=>
        {
            await SpeechGate.WaitAsync();
            try{SpeakBlocking(text,Math.Clamp(Volume,0,100));}
            finally{SpeechGate.Release();}
        });
    }
}
