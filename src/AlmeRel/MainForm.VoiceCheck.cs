/*
 * Runs the Voice Check as a chain of awaited steps on the form. BeginIsolatedVoiceCheckAsync parks
 * the current lesson and labels in _voiceCheckPark. A prompt method then announces a target,
 * ListenForVoiceCheckResponseAsync captures one answer by keyboard or by a fresh Whisper engine,
 * and HandleIsolatedVoiceCheckRecognitionAsync grades it and calls the next prompt or listen.
 * _voiceCheckPhase moves through CallsignPlain, CallsignPhonetic, CharacterOne, CharacterTwo,
 * SetSpeed and EndDecision, and it must be set before each listen because the listener picks its
 * silence setting from it. Each awaited call returns only once the rest of the check has finished,
 * stopped on an error or been cancelled through _voiceCheckCancellation.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using AlmeRel.HamRadio;
using AlmeRel.Speech;
using AlmeRel.Evaluation;

namespace AlmeRel;

public sealed partial class MainForm
{
    // ---------- Isolated Voice Check / diagnostic verification ----------
    private async Task BeginIsolatedVoiceCheckAsync()
    {
        // Refuses to start while another voice activity is running or before the Whisper model is
        // ready, so only one feature drives the microphone at a time.
        if (_voiceCheckActive || _callsignPracticeActive || _qsoPracticeActive || _workMeActive || !WhisperModelManager.IsModelReady) return;

        // A checkpoint is kept only for a live character-training lesson that is not an assessment
        // or targeted practice, has an operator and has lesson items to return to.
        bool resumeNoviceSession = _sessionActive && _trainerMode == TrainerMode.CharacterTrainingPreview &&
                                   !_assessmentMode && !_targetedWeakPractice && _currentOperator != null && _activeLessonItems.Count > 0;
        string resumePhase = resumeNoviceSession ? GetCurrentNoviceResumePhase() : string.Empty;
        // The checkpoint is saved before the park record is built, so ResumeStateJson below reads
        // the operator's ResumeState after SaveNoviceResumeState has run.
        if (resumeNoviceSession) SaveNoviceResumeState(resumePhase);

        // Snapshots the mode, target, label texts, colours and button states before the check
        // overwrites them below.
        _voiceCheckPark = new VoiceCheckParkState
        {
            Mode = _trainerMode,
            SessionActive = _sessionActive,
            ResumeNoviceSession = resumeNoviceSession,
            ResumeStateJson = resumeNoviceSession ? (_currentOperator?.ResumeState ?? string.Empty) : string.Empty,
            Target = _currentTarget,
            ModeText = lblMode.Text,
            TargetText = lblTarget.Text,
            ResponseText = lblResponse.Text,
            CoachText = lblCoachMessage.Text,
            BottomStatusText = lblBottomStatus.Text,
            ResponseColor = lblResponse.ForeColor,
            TargetColor = lblTarget.ForeColor,
            StartButtonText = btnStartSession.Text,
            StartButtonEnabled = btnStartSession.Enabled,
            NewTargetVisible = btnNewTarget.Visible,
            NewTargetEnabled = btnNewTarget.Enabled
        };

        // Stops speech and the lesson sequence and clears every pending decision and pause flag,
        // so no lesson prompt or decision zone can react to Voice Check answers.
        SetTrainingResponseOpen(false);
        CancelActiveSpeech();
        CancelLessonSequence();
        _sessionActive = false;
        _awaitingDecision = false;
        _awaitingBeginnerRepeatDecision = false;
        _awaitingCompletedGroupRepeatDecision = false;
        _awaitingNextCharacterGroupDecision = false;
        _novicePaused = false;
        _savedSessionParked = false;
        _novicePauseContext = NovicePauseContext.None;
        ShowDecisionZones(false);
        // Short pause after cancelling speech and the lesson before the check takes over the voice
        // and the screen. The flag is raised before it, so a second start is refused.
        _voiceCheckActive = true;
        await Task.Delay(300);

        // Any earlier token source is cancelled and disposed before a new one is made; every later
        // step of this check runs on the new token.
        _voiceCheckCancellation?.Cancel();
        _voiceCheckCancellation?.Dispose();
        _voiceCheckCancellation = new CancellationTokenSource();

        // The TALK button is shown but disabled; it only reflects microphone state here and is
        // never the way to start listening.
        UpdateModeSelectionFrame(TrainerMode.VoiceCheck);
        SetHomeDashboardVisible(false);
        lblMode.Text = "VOICE CHECK";
        btnStartSession.Enabled = false;
        btnNewTarget.Visible = false;
        btnNewTarget.Enabled = false;
        btnSpeak.Visible = true;
        btnSpeak.Enabled = false;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        lblBottomStatus.Text = "VOICE CHECK — Training checkpoint saved. Voice Check now owns the microphone exclusively.";

        // Clearing the previous target lets the first callsign be any value; resetting the fail
        // count and phase starts the check at the plain-callsign step.
        _voiceCheckPreviousTarget = string.Empty;
        _voiceCheckCallsignFailCount = 0;
        _voiceCheckPhase = VoiceCheckPhase.CallsignPlain;
        await _coachVoice.SpeakAndWaitAsync("Voice Check entered.", _voiceCheckCancellation.Token);
        await RunVoiceCheckCallsignPromptAsync(false, _voiceCheckCancellation.Token);
    }

    /// <summary>
    /// Picks a new callsign, shows and speaks it, then listens. The caller sets _voiceCheckPhase
    /// beforehand, because this method does not change it and the listener reads it.
    /// </summary>
    private async Task RunVoiceCheckCallsignPromptAsync(bool phoneticResponse, CancellationToken token)
    {
        // Returns quietly if the check has ended while earlier steps were awaited.
        if (!_voiceCheckActive) return;
        string previous = _voiceCheckPreviousTarget;
        string callsign;
        // Regenerates until the callsign differs from the last target, ignoring case, so a retry
        // after a revealed answer never repeats the same callsign.
        do { callsign = GenerateVoiceCheckCallsign(); }
        while (string.Equals(callsign, previous, StringComparison.OrdinalIgnoreCase));
        _voiceCheckTarget = callsign;
        _voiceCheckPreviousTarget = callsign;
        // Each new callsign gets a fresh budget of four attempts.
        _voiceCheckCallsignFailCount = 0;

        lblTarget.Text = _voiceCheckTarget;
        lblResponse.Text = "WAIT FOR TALK";
        lblResponse.ForeColor = Color.WhiteSmoke;
        lblCoachMessage.Text = phoneticResponse
            ? $"Repeat {_voiceCheckTarget} phonetically."
            : $"Repeat callsign {_voiceCheckTarget}.";
        lblBottomStatus.Text = "VOICE CHECK — CWC will announce the callsign, then turn TALK on.";
        // Spaces out the characters, e.g. "K1QZ" becomes "K 1 Q Z", so the coach voice reads each
        // character separately instead of trying to say it as a word.
        string spelled = string.Join(" ", _voiceCheckTarget.ToCharArray());
        string prompt = phoneticResponse
            ? $"Callsign {spelled}. When talk is green, repeat it phonetically."
            : $"Callsign {spelled}. When talk is green, repeat the callsign normally.";
        await _coachVoice.SpeakAndWaitAsync(prompt, token);
        await ListenForVoiceCheckResponseAsync(token);
    }

    /// <summary>
    /// Picks one random letter or digit for the character steps and records the phase before
    /// listening.
    /// </summary>
    private async Task RunVoiceCheckCharacterPromptAsync(VoiceCheckPhase phase, CancellationToken token)
    {
        if (!_voiceCheckActive) return;
        // The pool has 36 characters; each step draws one uniformly at random.
        const string pool = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        string previous = _voiceCheckPreviousTarget;
        string character;
        // Rejects only a repeat of the last single character; when the last target was a callsign,
        // the comparison can never match and the first draw is kept.
        do { character = pool[_random.Next(pool.Length)].ToString(); }
        while (string.Equals(character, previous, StringComparison.OrdinalIgnoreCase));
        _voiceCheckTarget = character;
        _voiceCheckPreviousTarget = character;
        _voiceCheckPhase = phase;

        lblTarget.Text = _voiceCheckTarget;
        lblResponse.Text = "WAIT FOR TALK";
        lblResponse.ForeColor = Color.WhiteSmoke;
        lblCoachMessage.Text = $"Test CHAR: {_voiceCheckTarget}";
        lblBottomStatus.Text = "VOICE CHECK — CWC will announce the test character, then turn TALK on.";
        // Only the first character prompt mentions waiting for green TALK; the second uses the
        // shorter wording.
        string prompt = phase == VoiceCheckPhase.CharacterOne
            ? $"Test character {_voiceCheckTarget}. When talk is green, say {_voiceCheckTarget}."
            : $"Test character {_voiceCheckTarget}. Say {_voiceCheckTarget}.";
        await _coachVoice.SpeakAndWaitAsync(prompt, token);
        await ListenForVoiceCheckResponseAsync(token);
    }

    /// <summary>
    /// Fallback callsign check that splits the spoken text into tokens and requires exactly one
    /// token per expected character, each token being the character itself, a phonetic word or a
    /// spoken letter name.
    /// </summary>
    private static bool VoiceCheckCallsignMatches(string rawText, string expected)
    {
        // Blank input or a blank expected value is always a mismatch.
        if (string.IsNullOrWhiteSpace(rawText) || string.IsNullOrWhiteSpace(expected)) return false;

        // Lowercases the text and turns every character except letters, digits, whitespace and
        // hyphens into a space; "x-ray" is then joined into "xray" so it can match as one word.
        string cleaned = Regex.Replace(rawText.ToLowerInvariant(), @"[^a-z0-9\s-]", " ")
            .Replace("x-ray", "xray");
        // Drops filler words such as "callsign", "repeat" and "my", so "my callsign is kilo one
        // quebec zulu" leaves just the four phonetic words.
        List<string> words = Regex.Split(cleaned, @"\s+")
            .Where(t => !string.IsNullOrWhiteSpace(t) && t != "callsign" && t != "call" && t != "sign" &&
                        t != "repeat" && t != "the" && t != "is" && t != "my" && t != "it")
            .ToList();

        var tokens = new List<string>();
        for (int i = 0; i < words.Count; i++)
        {
            string current = words[i];
            // "double u" or "double you" is joined into one "doubleu" token, which is accepted for
            // W, instead of counting as two tokens.
            if (current == "double" && i + 1 < words.Count && (words[i + 1] == "u" || words[i + 1] == "you"))
            {
                tokens.Add("doubleu");
                i++;
                continue;
            }

            // Split only an unbroken alphanumeric fragment; normal one-word phonetics stay intact.
            if (current.Length > 1 && current.All(char.IsLetterOrDigit) && !IsVoiceCheckSpokenToken(current))
            {
                foreach (char c in current) tokens.Add(c.ToString());
                continue;
            }

            tokens.Add(current);
        }
        // The token count must equal the expected length: "kilo one quebec zulu" gives 4 tokens
        // for "K1QZ", while any extra word makes the match fail.
        if (tokens.Count != expected.Length) return false;

        // Compares position by position; the first token that does not fit its character fails the
        // whole callsign.
        for (int i = 0; i < expected.Length; i++)
        {
            if (!VoiceCheckTokenMatchesCharacter(tokens[i], expected[i])) return false;
        }
        return true;
    }

    /// <summary>
    /// Words that stay whole instead of being split into letters; without this, "oh" would become
    /// "o" and "h", and "echo" would become four letters.
    /// </summary>
    private static bool IsVoiceCheckSpokenToken(string token) => token switch
    {
        "alpha" or "bravo" or "delta" or "hotel" or "peter" or "aitch" or "india" or "oscar" or "uncle" or
        "romeo" or "tango" or "nancy" or "niner" or "baker" or "queen" or "queue" or "roger" or "sugar" or
        "eight" or "zebra" or "three" or "seven" or "alfa" or "able" or "echo" or "easy" or "golf" or "kilo" or
        "king" or "lima" or "mike" or "papa" or "xray" or "zulu" or "zero" or "item" or "oboe" or "tare" or
        "yoke" or "four" or "five" or "nine" or "charlie" or "foxtrot" or "juliett" or "uniform" or "whiskey" or
        "william" or "doubleu" or "juliet" or "quebec" or "london" or "november" or "dog" or "dee" or "fox" or
        "how" or "jig" or "jay" or "nan" or "one" or "two" or "tee" or "six" or "see" or "sea" or "aye" or
        "sierra" or "victor" or "whisky" or "yankee" or "george" or
        "are" or "bee" or "cee" or "cue" or "eff" or "eye" or "ell" or "ess" or "gee" or "kay" or "pee" or
        "you" or "vee" or "why" or "zed" or "zee" or "ay" or "be" or "ee" or "ef" or "el" or "em" or
        "en" or "oh" or "ex" or "to" or "too" or "tree" or "for" or "ate" => true,
        _ => false
    };

    /// <summary>
    /// Accepts a token for one expected character, comparing case-insensitively.
    /// </summary>
    private static bool VoiceCheckTokenMatchesCharacter(string token, char expected)
    {
        token = token.ToLowerInvariant();
        // A single-character token matches its own uppercase form, so "k" matches 'K' and "1"
        // matches '1'.
        if (token.Length == 1 && char.ToUpperInvariant(token[0]) == expected) return true;
        // Space-separated accepted words per character. "oh" appears for both O and 0, so either
        // reading passes. Any character not listed gets an empty list and never matches.
        string accepted = expected switch
        {
            'A' => "alpha alfa able ay aye", 'B' => "bravo baker bee be", 'C' => "charlie cee see sea",
            'D' => "delta dog dee", 'E' => "echo easy ee", 'F' => "foxtrot fox ef eff",
            'G' => "golf george gee", 'H' => "hotel how aitch", 'I' => "india item eye",
            'J' => "juliet juliett jig jay", 'K' => "kilo king kay", 'L' => "lima london ell el",
            'M' => "mike em", 'N' => "november nan nancy en", 'O' => "oscar oboe oh",
            'P' => "papa peter pee", 'Q' => "quebec queen cue queue", 'R' => "romeo roger are",
            'S' => "sierra sugar ess", 'T' => "tango tare tee", 'U' => "uniform uncle you",
            'V' => "victor vee", 'W' => "whiskey whisky william doubleu", 'X' => "xray ex",
            'Y' => "yankee yoke why", 'Z' => "zulu zebra zed zee",
            '0' => "zero oh", '1' => "one", '2' => "two too to", '3' => "three tree",
            '4' => "four for", '5' => "five", '6' => "six", '7' => "seven", '8' => "eight ate",
            '9' => "nine niner", _ => string.Empty
        };
        // Example: token "niner" with expected '9' finds "niner" in "nine niner" and returns true.
        return accepted.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(token, StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Builds a callsign from one fixed prefix and a random suffix of letters.
    /// </summary>
    private string GenerateVoiceCheckCallsign()
    {
        string[] prefixes = new[] { "VE3", "VA3", "K1", "K4", "W2", "N5", "G4", "DL1", "F4", "JA1", "VK2", "ZL1", "8P6", "9Y4" };
        const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        // Next(2, 4) excludes 4, so the suffix has two or three letters, e.g. "W2" plus "QZ" gives
        // "W2QZ".
        char[] suffix = new char[_random.Next(2, 4)];
        for (int i = 0; i < suffix.Length; i++) suffix[i] = letters[_random.Next(letters.Length)];
        return prefixes[_random.Next(prefixes.Length)] + new string(suffix);
    }

    /// <summary>
    /// Collects one answer for the current phase and hands it to the grader. Failed or empty
    /// recognition retries the same step by calling itself.
    /// </summary>
    private async Task ListenForVoiceCheckResponseAsync(CancellationToken token)
    {
        if (!_voiceCheckActive || token.IsCancellationRequested) return;
        // Keyboard mode skips the microphone entirely; a cancelled wait ends this step without an
        // error message.
        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            try
            {
                string typed = await WaitForKeyboardInputAsync("TYPE — Voice Check response, then press ENTER.", token);
                if (_voiceCheckActive && !token.IsCancellationRequested)
                    await HandleIsolatedVoiceCheckRecognitionAsync(typed, token);
            }
            catch (OperationCanceledException) { }
            return;
        }

        // A new engine is created for every answer and disposed before grading, so the microphone
        // is never held while the coach speaks the next prompt.
        WhisperSpeechEngine? engine = null;
        try
        {
            btnSpeak.Text = "WAIT";
            btnSpeak.BackColor = Color.FromArgb(210, 160, 20);
            btnSpeak.Enabled = false;
            lblBottomStatus.Text = "WAIT — Voice Check microphone is preparing.";
            engine = new WhisperSpeechEngine(WhisperModelManager.ModelPath);
            await engine.StartRecordingAsync(token);
            // The check may have ended while recording started, so the flag and token are checked
            // again before the screen shows TALK.
            if (!_voiceCheckActive || token.IsCancellationRequested) return;

            // Resets utterance detection so sound from before this point cannot end the new answer
            // early.
            engine.ResetUtteranceDetectionGate();
            btnSpeak.Text = "TALK";
            btnSpeak.BackColor = Color.FromArgb(18, 104, 24);
            lblBottomStatus.Text = "TALK — Voice Check is listening. Take your time; there is no timeout.";
            // Callsign phases pass 3, speed and end-decision phases pass 2, and the character
            // phases pass 1 as the silence setting; 850 is passed as a further fixed argument.
            int silenceSetting = _voiceCheckPhase switch
            {
                VoiceCheckPhase.CallsignPlain or VoiceCheckPhase.CallsignPhonetic => 3,
                VoiceCheckPhase.SetSpeed or VoiceCheckPhase.EndDecision => 2,
                _ => 1
            };
            await engine.WaitForUtteranceEndAsync(token, null, silenceSetting, 850);

            btnSpeak.Text = "MIC OFF";
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            lblResponse.Text = "PROCESSING...";
            lblBottomStatus.Text = "VOICE CHECK — Whisper is processing this diagnostic response only.";
            // Recognition runs only after the utterance has ended and the button shows MIC OFF
            // again.
            RecognitionResult recognized = await engine.StopAndRecognizeAsync();
            // The engine is disposed here and the variable cleared, so the finally block does not
            // dispose it a second time.
            engine.Dispose();
            engine = null;
            if (!_voiceCheckActive || token.IsCancellationRequested) return;

            // A failed recognition shows VOICE ERROR and an empty one shows nothing heard; both
            // repeat the same step without changing the phase or the callsign fail count.
            if (!recognized.Success || string.IsNullOrWhiteSpace(recognized.RawText))
            {
                lblResponse.Text = recognized.Success ? "HEARD: (nothing)" : "VOICE ERROR";
                lblResponse.ForeColor = Color.OrangeRed;
                lblCoachMessage.Text = "No clear response. The same Voice Check step will remain active.";
                await _coachVoice.SpeakAndWaitAsync("I did not hear that clearly. Please try again.", token);
                await ListenForVoiceCheckResponseAsync(token);
                return;
            }

            await HandleIsolatedVoiceCheckRecognitionAsync(recognized.RawText, token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other errors show the message on screen and start no further listen, so the check
            // waits at this step with the microphone off.
            if (_voiceCheckActive)
            {
                btnSpeak.Text = "MIC OFF";
                btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
                lblResponse.Text = "VOICE ERROR";
                lblResponse.ForeColor = Color.OrangeRed;
                lblCoachMessage.Text = ex.Message;
                lblBottomStatus.Text = "VOICE CHECK — Microphone error.";
            }
        }
        finally { engine?.Dispose(); }
    }
    /// <summary>
    /// Grades one answer against the current phase and calls the next prompt or listen itself, so
    /// each phase branch ends with its own return.
    /// </summary>
    private async Task HandleIsolatedVoiceCheckRecognitionAsync(string rawText, CancellationToken token)
    {
        // Voice Check has a deliberately tiny vocabulary: callsign/phonetics,
        // one random character, and one CW speed. Do not pass its short audio
        // syllables through general command routing; one common misrecognition
        // can otherwise become an unrelated top-level command or mode change.
        string response = rawText.Trim();
        lblResponse.Text = "HEARD: " + response;
        lblResponse.ForeColor = Color.WhiteSmoke;

        // Callsign phases: up to four attempts per callsign, after which the answer is revealed
        // and a new callsign is chosen for the same phase.
        if (_voiceCheckPhase is VoiceCheckPhase.CallsignPlain or VoiceCheckPhase.CallsignPhonetic)
        {
            string heard = HamNormalizer.Normalize(rawText);
            string expected = HamNormalizer.NormalizeTarget(_voiceCheckTarget);
            // The callsign passes if the normalized strings are equal, or if the token-by-token
            // fallback accepts the raw text against the normalized target.
            if (!string.Equals(heard, expected, StringComparison.OrdinalIgnoreCase) && !VoiceCheckCallsignMatches(rawText, expected))
            {
                _voiceCheckCallsignFailCount++;
                // Count trace: failures 1 to 3 ask again as tries 2, 3 and 4 of 4; the fourth
                // failure reveals the answer.
                if (_voiceCheckCallsignFailCount >= 4)
                {
                    // The phase is captured so the replacement callsign is asked in the same plain
                    // or phonetic form; the prompt method resets the fail count.
                    bool phoneticPhase = _voiceCheckPhase == VoiceCheckPhase.CallsignPhonetic;
                    string answer = _voiceCheckTarget;
                    string phoneticAnswer = HamPhonetics.ToStandardPhonetics(answer);
                    lblTarget.Text = answer;
                    lblResponse.Text = "ANSWER: " + answer;
                    lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
                    lblCoachMessage.Text = "THE CALLSIGN WAS " + answer + " — SELECTING ANOTHER";
                    lblBottomStatus.Text = "VOICE CHECK — Four failed recognitions. Answer revealed; moving to another callsign.";
                    await _coachVoice.SpeakAndWaitAsync($"The callsign was {phoneticAnswer}. Let's try another callsign.", token);
                    await RunVoiceCheckCallsignPromptAsync(phoneticPhase, token);
                    return;
                }
                // One failure gives a count of 1, so the coach shows "Try 2 of 4".
                int attemptNumber = _voiceCheckCallsignFailCount + 1;
                lblCoachMessage.Text = $"Callsign {_voiceCheckTarget} was not understood. Try {attemptNumber} of 4.";
                string retryPrompt = _voiceCheckPhase == VoiceCheckPhase.CallsignPhonetic
                    ? $"Please try {_voiceCheckTarget} again using phonetics."
                    : $"Please repeat callsign {_voiceCheckTarget} again.";
                await _coachVoice.SpeakAndWaitAsync(retryPrompt, token);
                await ListenForVoiceCheckResponseAsync(token);
                return;
            }
            // The phase must change before the next prompt, because
            // RunVoiceCheckCallsignPromptAsync does not set it and the listener chooses its
            // silence setting from it.
            if (_voiceCheckPhase == VoiceCheckPhase.CallsignPlain)
            {
                _voiceCheckPhase = VoiceCheckPhase.CallsignPhonetic;
                lblCoachMessage.Text = "Callsign PASS. Preparing a second callsign for a phonetic response.";
                await _coachVoice.SpeakAndWaitAsync("Callsign recognized. Next callsign, answer using phonetics.", token);
                await RunVoiceCheckCallsignPromptAsync(phoneticResponse: true, token);
            }
            else
            {
                lblCoachMessage.Text = "Phonetic callsign PASS. Preparing the first random character.";
                await _coachVoice.SpeakAndWaitAsync("Phonetic callsign recognized. Next, a random character.", token);
                await RunVoiceCheckCharacterPromptAsync(VoiceCheckPhase.CharacterOne, token);
            }
            return;
        }

        // Character phases have no attempt limit; an unrecognized character repeats the same step
        // until it passes or the check is cancelled.
        if (_voiceCheckPhase is VoiceCheckPhase.CharacterOne or VoiceCheckPhase.CharacterTwo)
        {
            // The raw text is normalized with the target as a hint, and then only a Pass
            // assessment counts.
            string normalizedResponse = HamNormalizer.NormalizeForExpectedTarget(rawText, _voiceCheckTarget);
            if (ResponseComparer.Evaluate(_voiceCheckTarget, normalizedResponse).Assessment != SpeechAssessmentLevel.Pass)
            {
                lblCoachMessage.Text = $"Character {_voiceCheckTarget} was not understood. Stay on this test and try again.";
                await _coachVoice.SpeakAndWaitAsync($"I did not understand {_voiceCheckTarget}. Please say {_voiceCheckTarget} again.", token);
                await ListenForVoiceCheckResponseAsync(token);
                return;
            }
            // CharacterOne leads to a second random character; CharacterTwo moves on to the speed
            // step.
            if (_voiceCheckPhase == VoiceCheckPhase.CharacterOne)
            {
                lblCoachMessage.Text = "Character PASS. Preparing a second random character.";
                await _coachVoice.SpeakAndWaitAsync("Character recognized. Here is another random character.", token);
                await RunVoiceCheckCharacterPromptAsync(VoiceCheckPhase.CharacterTwo, token);
            }
            else
            {
                // The speed step has no prompt method, so the phase and target label are set here
                // before listening directly.
                _voiceCheckPhase = VoiceCheckPhase.SetSpeed;
                lblTarget.Text = "SET SPEED 5-60";
                lblCoachMessage.Text = "Character PASS. Say SET SPEED followed by any speed from 5 to 60.";
                await _coachVoice.SpeakAndWaitAsync("Character recognized. When talk is green, say set speed followed by any speed from five to sixty.", token);
                await ListenForVoiceCheckResponseAsync(token);
            }
            return;
        }

        if (_voiceCheckPhase == VoiceCheckPhase.SetSpeed)
        {
            // Any text that does not parse as a speed command repeats this step without changing
            // the speed.
            if (!TryParseVoiceCheckSpeed(rawText, out int requestedWpm))
            {
                lblCoachMessage.Text = "SET SPEED was not understood. Choose any speed from 5 to 60 and try again.";
                await _coachVoice.SpeakAndWaitAsync("I did not understand the speed command. Please say set speed followed by a number from five to sixty.", token);
                await ListenForVoiceCheckResponseAsync(token);
                return;
            }
            // The effective speed is capped at the new character speed: with effective 12 and a
            // new speed of 8, effective becomes 8; with a new speed of 20 it stays 12.
            _wpm = requestedWpm;
            if (_effectiveWpm > _wpm) _effectiveWpm = _wpm;
            SetDisplayedWpm(_wpm);
            lblTopWpm.Text = _wpm.ToString();
            lblEffective.Text = _effectiveWpm.ToString("0.0");
            lblTopEffective.Text = _effectiveWpm.ToString("0.0");
            // The new speeds are also stored on the current operator when there is one.
            if (_currentOperator is not null) { _currentOperator.CurrentCharacterWpm = _wpm; _currentOperator.CurrentEffectiveWpm = _effectiveWpm; }
            lblTarget.Text = $"CW TEST • {requestedWpm} WPM";
            lblCoachMessage.Text = $"SET SPEED {requestedWpm} understood. Listen to the CW speed test.";
            await _coachVoice.SpeakAndWaitAsync($"Set speed {requestedWpm}. Listen to the CW speed test.", token);
            lblResponse.Text = $"SENDING AT {requestedWpm} WPM";
            lblBottomStatus.Text = "VOICE CHECK — Built-in CW sample is transmitting. MIC is OFF.";
            // The sample is sent with the requested speed as both character and effective speed,
            // so it plays with no extra spacing.
            await SendCwAnnouncedAsync(VoiceCheckCwSample, requestedWpm, requestedWpm, _toneHz, _cwVolume, token, 1d, 1d, SetCwMeterActivity);
            // The phase changes only after the sample has finished, so the yes/no question is
            // listened to with the end-decision silence setting.
            _voiceCheckPhase = VoiceCheckPhase.EndDecision;
            lblTarget.Text = "END VOICE CHECK?";
            lblResponse.Text = "";
            lblCoachMessage.Text = "Say YES to end, or NO to try another SET SPEED.";
            await _coachVoice.SpeakAndWaitAsync("Would you like to end the voice check? When talk is green, say yes or no.", token);
            await ListenForVoiceCheckResponseAsync(token);
            return;
        }

        if (_voiceCheckPhase == VoiceCheckPhase.EndDecision)
        {
            // Words are taken from the cleaned command text; "know" is counted as "no" because it
            // sounds the same.
            string[] words = CleanVoiceCommand(rawText).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool no = words.Any(w => w is "no" or "nope" or "negative" or "know");
            // "No" wins over "yes": an answer containing both words counts only as no.
            bool yes = !no && words.Any(w => w is "yes" or "yeah" or "yep" or "sure" or "okay" or "ok");
            // A speed command outranks yes and no, so "no, set speed 25" moves straight to a 25
            // WPM test.
            if (TryParseVoiceCheckSpeed(rawText, out _))
            {
                _voiceCheckPhase = VoiceCheckPhase.SetSpeed;
                // Re-enters the grader with the same text, which parses the speed again in the
                // SetSpeed branch.
                await HandleIsolatedVoiceCheckRecognitionAsync(rawText, token);
            }
            else if (yes)
            {
                btnSpeak.Text = "MIC OFF";
                btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
                lblCoachMessage.Text = "Voice Check complete. Returning to the paused activity.";
                await _coachVoice.SpeakAndWaitAsync("Voice check complete.", token);
                // Only a clear yes without a speed command ends the check and hands control back
                // to the paused activity.
                await EndIsolatedVoiceCheckAsync();
            }
            else if (no)
            {
                // No returns to the speed step and shows its prompt again, without changing the
                // current speed.
                _voiceCheckPhase = VoiceCheckPhase.SetSpeed;
                lblTarget.Text = "SET SPEED 5-60";
                lblResponse.Text = "WAIT FOR TALK";
                lblCoachMessage.Text = "Choose another speed. Say SET SPEED followed by any number from 5 to 60.";
                await _coachVoice.SpeakAndWaitAsync("Okay. When talk is green, say set speed followed by another speed from five to sixty.", token);
                await ListenForVoiceCheckResponseAsync(token);
            }
            else
            {
                // An answer with neither yes, no nor a speed asks again and keeps the end-decision
                // phase.
                lblCoachMessage.Text = "Please answer YES to end or NO to test another speed.";
                await _coachVoice.SpeakAndWaitAsync("Please answer yes or no.", token);
                await ListenForVoiceCheckResponseAsync(token);
            }
            return;
        }

    }
}
