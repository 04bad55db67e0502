/*
 * Runs the isolated callsign drill inside the main form. It plays a hidden callsign, waits for one
 * typed or spoken reply, and sorts that reply into quit, repeat, speed change or answer. Each
 * reply handler awaits the next listen, so one awaited chain carries the whole drill until a quit,
 * a cancellation or a failure ends it. On quit, the session totals are stored and the parked
 * checkpoint is put back: either the saved screen state, or a novice lesson rebuilt from its JSON
 * snapshot. The keyboard path uses one pending TaskCompletionSource, which the Enter handler
 * completes.
 */
using AlmeRel.Evaluation;
using AlmeRel.HamRadio;
using AlmeRel.Speech;
using AlmeRel.UI;

namespace AlmeRel;

public sealed partial class MainForm : Form
{
    private async Task ListenForCallsignPracticeResponseAsync(CancellationToken token)
    {
        // Checked on every entry because this method is re-entered after each repeat, speed change
        // and miss; a drill that has ended or been cancelled stops the chain here.
        if (!_callsignPracticeActive || token.IsCancellationRequested)
            return;

        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            // Restarting the timer after refreshing the hint makes its interval count from this
            // prompt rather than from an earlier one.
            UpdateCallsignCommandReminder();
            _commandReminderTimer.Stop();
            _commandReminderTimer.Start();

            // Bumping the generation counter and cancelling speech before the wait keeps the
            // microphone out of the keyboard path, and the speak button is disabled while typing
            // is expected.
            _autoListenGeneration++;
            CancelActiveSpeech();
            btnSpeak.Text = "MIC OFF";
            btnSpeak.Enabled = false;
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);

            try
            {
                var rawText = await WaitForKeyboardInputAsync(
                    "TYPE — Callsign or CWC command, then press ENTER.",
                    token);

                if (_callsignPracticeActive && !token.IsCancellationRequested)
                    await HandleIsolatedCallsignPracticeRecognitionAsync(rawText, token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends this round without a message; the caller's chain unwinds
                // quietly.
                return;
            }

            return;
        }

        WhisperSpeechEngine? engine = null;

        try
        {
            btnSpeak.Text = "WAIT";
            btnSpeak.BackColor = Color.FromArgb(210, 160, 20);
            btnSpeak.Enabled = false;
            lblBottomStatus.Text = "WAIT — Callsign microphone is preparing.";

            // A new engine is created for each reply and released before the reply is handled, so
            // a nested listen never shares a recorder with this one.
            engine = new WhisperSpeechEngine(WhisperModelManager.ModelPath);
            await engine.StartRecordingAsync(token);

            // The drill may have ended while the recorder was starting, so the flags are checked
            // again before the student is told to talk.
            if (!_callsignPracticeActive || token.IsCancellationRequested)
                return;

            engine.ResetUtteranceDetectionGate();
            btnSpeak.Text = "TALK";
            btnSpeak.BackColor = Color.FromArgb(18, 104, 24);
            lblResponse.Text = "TALK";
            lblBottomStatus.Text = "TALK — Say the callsign, REPEAT ITEM, SET SPEED, or QUIT CALLSIGN.";

            await engine.WaitForUtteranceEndAsync(
                token,
                null,
                3,
                850);

            btnSpeak.Text = "MIC OFF";
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            lblResponse.Text = "PROCESSING...";
            lblBottomStatus.Text = "CALLSIGNS — Whisper is processing this callsign response only.";

            // Recognition runs with CancellationToken.None so a capture that has already ended is
            // always transcribed; the drill state is rechecked right after.
            var recognition = await engine.StopAndRecognizeAsync(CancellationToken.None);
            // Disposing here and clearing the variable frees the microphone before the handler
            // below may open a new engine, and keeps the finally block from disposing it twice.
            engine.Dispose();
            engine = null;

            if (!_callsignPracticeActive || token.IsCancellationRequested)
                return;

            // A failed or blank transcription counts as a miss with empty text, so it uses one of
            // the three tries.
            if (!recognition.Success || string.IsNullOrWhiteSpace(recognition.RawText))
            {
                await HandleCallsignPracticeMissAsync(string.Empty, token);
                return;
            }

            await HandleIsolatedCallsignPracticeRecognitionAsync(recognition.RawText, token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors are shown only while the drill is still active, so a late failure does not
            // overwrite the screen that was restored after quitting.
            if (_callsignPracticeActive)
            {
                btnSpeak.Text = "MIC OFF";
                btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
                lblResponse.Text = "VOICE ERROR";
                lblResponse.ForeColor = Color.OrangeRed;
                lblCoachMessage.Text = ex.Message;
                lblBottomStatus.Text = "CALLSIGNS — Microphone error.";
            }
        }
        finally
        {
            engine?.Dispose();
        }
    }

    /// <summary>
    /// Finds "quit" (as judged by CommandWordMatches) followed by "callsign(s)" or by the split
    /// form "call sign(s)". For example "please quit call sign" splits into [please, quit, call,
    /// sign] and matches at index 1 through the three-word branch. A bare "quit" at the end of the
    /// text returns false.
    /// </summary>
    private static bool IsQuitCallsignCommand(string cleanedCommand)
    {
        if (string.IsNullOrWhiteSpace(cleanedCommand))
            return false;

        var words = cleanedCommand.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            if (!CommandWordMatches(words[i], "quit"))
                continue;

            // The length checks come before any index access, so a "quit" near the end of the text
            // cannot read past the array.
            if (i + 1 < words.Length && (words[i + 1] == "callsign" || words[i + 1] == "callsigns"))
                return true;

            if (i + 2 < words.Length && words[i + 1] == "call" && (words[i + 2] == "sign" || words[i + 2] == "signs"))
                return true;
        }

        return false;
    }

    private async Task HandleIsolatedCallsignPracticeRecognitionAsync(
        string rawText,
        CancellationToken token)
    {
        // Quit is tested first, so a reply that holds both a quit phrase and a callsign ends the
        // drill instead of being scored.
        var cleanedCommand = CleanVoiceCommand(rawText);

        if (HasVoiceCommandPhrase(cleanedCommand, "quit callsign") ||
            HasVoiceCommandPhrase(cleanedCommand, "quit session") ||
            IsQuitCallsignCommand(cleanedCommand))
        {
            lblResponse.Text = "CALLSIGN PRACTICE COMPLETE";
            lblResponse.ForeColor = Color.WhiteSmoke;
            lblCoachMessage.Text = "Returning to the parked activity.";
            await _coachVoice.SpeakAndWaitAsync("Callsign practice complete. Return to session.", token);
            await EndIsolatedCallsignPracticeAsync();
            return;
        }

        if (HasVoiceCommandPhrase(cleanedCommand, "repeat item"))
        {
            lblTarget.Text = "CALLSIGN";
            lblTarget.ForeColor = Color.WhiteSmoke;
            lblResponse.Text = "REPEAT ITEM";
            lblResponse.ForeColor = Color.WhiteSmoke;
            lblCoachMessage.Text = "REPEATING";
            lblBottomStatus.Text = "CALLSIGNS — Repeating the same hidden callsign.";

            await _coachVoice.SpeakAndWaitAsync("Repeating.", token);
            // The same hidden target is resent at the current drill speeds, and the counters are
            // left unchanged, so a repeat does not count as an attempt.
            await SendCwAnnouncedAsync(
                _callsignPracticeTarget,
                _callsignPracticeWpm,
                _callsignPracticeEffectiveWpm,
                _toneHz,
                _cwVolume,
                token,
                1.0,
                1.0,
                SetCwMeterActivity);

            lblCoachMessage.Text = "WHAT DID YOU COPY?";
            await _coachVoice.SpeakAndWaitAsync("What did you copy?", token);
            await ListenForCallsignPracticeResponseAsync(token);
            return;
        }

        // Speed parsing works on the raw text, not the cleaned command, because
        // TryParseVoiceCheckSpeed does its own lowercasing and punctuation stripping.
        if (TryParseVoiceCheckSpeed(rawText, out var requestedWpm))
        {
            _callsignPracticeWpm = requestedWpm;
            // Effective speed is capped at the new character speed. At 20 WPM with 18 effective,
            // "set speed 15" gives 15 and 15; "set speed 25" leaves 18 effective.
            if (_callsignPracticeEffectiveWpm > _callsignPracticeWpm)
                _callsignPracticeEffectiveWpm = _callsignPracticeWpm;

            SetDisplayedWpm(_callsignPracticeWpm);
            lblTopWpm.Text = _callsignPracticeWpm.ToString();
            lblEffective.Text = _callsignPracticeEffectiveWpm.ToString("0.0");
            lblTopEffective.Text = _callsignPracticeEffectiveWpm.ToString("0.0");
            lblResponse.Text = $"SET SPEED {requestedWpm}";
            lblResponse.ForeColor = Color.WhiteSmoke;
            lblCoachMessage.Text = $"Callsign practice speed is now {requestedWpm} WPM.";

            await _coachVoice.SpeakAndWaitAsync($"Set speed {requestedWpm}.", token);
            lblCoachMessage.Text = "WHAT DID YOU COPY?";
            await _coachVoice.SpeakAndWaitAsync("What did you copy?", token);
            await ListenForCallsignPracticeResponseAsync(token);
            return;
        }

        var normalizedVoice = HamNormalizer.Normalize(rawText);
        var normalizedTarget = HamNormalizer.NormalizeTarget(_callsignPracticeTarget);
        // An answer is right if its normalized form equals the normalized target ignoring case, or
        // if VoiceCheckCallsignMatches accepts the raw text; either test is enough.
        var correct =
            string.Equals(normalizedVoice, normalizedTarget, StringComparison.OrdinalIgnoreCase) ||
            VoiceCheckCallsignMatches(rawText, normalizedTarget);

        if (!correct)
        {
            await HandleCallsignPracticeMissAsync(rawText, token);
            return;
        }

        _callsignPracticeCorrect++;
        lblTarget.Text = _callsignPracticeTarget;
        lblTarget.ForeColor = RadioTheme.Green;
        lblResponse.Text = "CORRECT";
        lblResponse.ForeColor = RadioTheme.Green;
        lblCoachMessage.Text = "CONFIRMED — " + _callsignPracticeTarget;
        lblBottomStatus.Text = "CALLSIGNS — Correct. Preparing another random callsign.";

        await _coachVoice.SpeakAndWaitAsync("Correct.", token);
        // The short pause, which can be cancelled, separates the spoken confirmation from the next
        // callsign's audio.
        await Task.Delay(700, token);
        await RunNextCallsignPracticeAsync(token);
    }

    private async Task HandleCallsignPracticeMissAsync(string rawText, CancellationToken token)
    {
        if (!_callsignPracticeActive || token.IsCancellationRequested)
            return;

        // The try counter rises on every miss. While it stays below 3 the same callsign is asked
        // again, so a counter at 1 becomes 2 and shows "TRY 3 OF 3". The miss that brings it to 3
        // reveals the callsign and counts a fail.
        _callsignPracticeTryNumber++;

        if (_callsignPracticeTryNumber < 3)
        {
            lblTarget.Text = "CALLSIGN";
            lblTarget.ForeColor = Color.WhiteSmoke;
            lblResponse.Text = "NEGATIVE COPY";
            lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
            lblCoachMessage.Text = $"TRY {_callsignPracticeTryNumber + 1} OF 3 — WHAT DID YOU COPY?";
            lblBottomStatus.Text = "CALLSIGNS — Same callsign. No penalty.";
            await _coachVoice.SpeakAndWaitAsync("Negative copy. What did you copy?", token);
            await ListenForCallsignPracticeResponseAsync(token);
            return;
        }

        _callsignPracticeFails++;
        lblTarget.Text = _callsignPracticeTarget;
        lblTarget.ForeColor = Color.FromArgb(234, 180, 62);
        lblResponse.Text = "CALLSIGN SHOWN";
        lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
        lblCoachMessage.Text = "THE CALLSIGN WAS " + _callsignPracticeTarget;
        lblBottomStatus.Text = "CALLSIGNS — Three attempts used. Preparing another random callsign.";
        // Letters are joined with spaces so the voice spells the callsign; a target "ABC" is
        // spoken as "A B C".
        var spoken = string.Join(" ", _callsignPracticeTarget.ToCharArray());
        await _coachVoice.SpeakAndWaitAsync("The callsign was " + spoken + ".", token);
        await Task.Delay(700, token);
        await RunNextCallsignPracticeAsync(token);
    }

    private async Task EndIsolatedCallsignPracticeAsync()
    {
        if (!_callsignPracticeActive)
            return;

        // A session row is written only when an operator is signed in and at least one item was
        // attempted, so quitting before any item leaves no empty record.
        if (_currentOperator is not null && _callsignPracticeItemsAttempted > 0)
        {
            _database.RecordCallsignPracticeSession(
                _currentOperator.Id,
                _callsignPracticeStartedUtc,
                DateTime.UtcNow,
                _callsignPracticeWpm,
                _callsignPracticeEffectiveWpm,
                _callsignPracticeItemsAttempted,
                _callsignPracticeCorrect,
                _callsignPracticeFails);
        }

        // Clearing the active flag before cancelling makes every pending handler's activity check
        // fail, and the cancelled token ends any awaited speech or listening in the chain.
        _callsignPracticeActive = false;
        _commandReminderTimer.Stop();
        lblTargetCommandHint.Text = "";
        _callsignPracticeCancellation?.Cancel();
        _callsignPracticeCancellation?.Dispose();
        _callsignPracticeCancellation = null;

        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        btnSpeak.Enabled = false;
        SetTrainingResponseOpen(false);

        CancelActiveSpeech();
        await Task.Delay(350);

        // The checkpoint is taken and cleared in one step, so it is applied at most once.
        var park = _callsignPracticePark;
        _callsignPracticePark = null;

        if (park is null)
            return;

        // Displays go back to the main lesson speeds (_wpm, _effectiveWpm), undoing any drill
        // speed change, which lived only in the drill fields.
        SetDisplayedWpm(_wpm);
        lblTopWpm.Text = _wpm.ToString();
        lblEffective.Text = _effectiveWpm.ToString("0.0");
        lblTopEffective.Text = _effectiveWpm.ToString("0.0");

        lblCoachMessage.Text = "RETURN TO SESSION";
        lblBottomStatus.Text = "CALLSIGNS COMPLETE — Restoring the saved training checkpoint.";
        // This announcement uses an uncancellable token because the drill's cancellation source
        // has just fired.
        await _coachVoice.SpeakAndWaitAsync("Return to session.", CancellationToken.None);

        // A checkpoint that was not a novice lesson is restored by copying back the saved mode,
        // target, session flag, label texts, colours and button states. The microphone stays off.
        if (!park.ResumeNoviceSession)
        {
            _trainerMode = park.Mode;
            UpdateModeSelectionFrame(_trainerMode);
            SetHomeDashboardVisible(_trainerMode == TrainerMode.Home);
            _currentTarget = park.Target;
            _sessionActive = park.SessionActive;
            lblMode.Text = park.ModeText;
            lblTarget.Text = park.TargetText;
            lblResponse.Text = park.ResponseText;
            lblCoachMessage.Text = park.CoachText;
            lblBottomStatus.Text = park.BottomStatusText;
            lblResponse.ForeColor = park.ResponseColor;
            lblTarget.ForeColor = park.TargetColor;
            btnStartSession.Text = park.StartButtonText;
            btnStartSession.Enabled = park.StartButtonEnabled;
            btnNewTarget.Visible = park.NewTargetVisible;
            btnNewTarget.Enabled = park.NewTargetEnabled;
            ShowDecisionZones(false);
            btnSpeak.Text = "MIC OFF";
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            btnSpeak.Enabled = false;
            return;
        }

        NoviceResumeState? state = null;

        // Any deserialization failure, like a blank JSON string, leaves state null and falls
        // through to the manual restart prompt below.
        try
        {
            if (!string.IsNullOrWhiteSpace(park.ResumeStateJson))
                state = System.Text.Json.JsonSerializer.Deserialize<NoviceResumeState>(park.ResumeStateJson);
        }
        catch
        {
            state = null;
        }

        // A snapshot with no items cannot resume a lesson, so the student is asked to start the
        // session by hand.
        if (state is null || state.Items.Count == 0)
        {
            lblMode.Text = "TRAINING";
            lblTarget.Text = "SAVED";
            lblResponse.Text = "START SESSION";
            lblCoachMessage.Text = "Callsign practice ended, but the saved checkpoint could not be restored automatically.";
            lblBottomStatus.Text = "SESSION SAVED — Press START SESSION to continue.";
            btnStartSession.Text = "START SESSION";
            btnStartSession.Enabled = true;
            return;
        }

        _trainerMode = TrainerMode.CharacterTrainingPreview;
        UpdateModeSelectionFrame(_trainerMode);
        SetHomeDashboardVisible(false);
        RestoreNoviceResumeState(state);
        // Every pending decision and pause flag is cleared after restoring, so the resumed lesson
        // starts with no stale prompt waiting for an answer.
        _sessionActive = true;
        _assessmentMode = false;
        _targetedWeakPractice = false;
        _novicePaused = false;
        _savedSessionParked = false;
        _novicePauseContext = NovicePauseContext.None;
        _awaitingDecision = false;
        _awaitingCompletedGroupRepeatDecision = false;
        _awaitingNextCharacterGroupDecision = false;
        _trainingResponseOpen = false;
        btnStartSession.Text = "STOP SESSION";
        btnStartSession.Enabled = true;
        btnNewTarget.Visible = false;
        btnNewTarget.Enabled = false;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        btnSpeak.Enabled = false;
        lblMode.Text = "TRAINING";
        lblBottomStatus.Text = "TRAINING — Saved checkpoint restored after CALLSIGNS.";

        // The old lesson source is disposed and a new one is created, so the resumed lesson gets a
        // token that has not been cancelled.
        _lessonCancellation?.Dispose();
        _lessonCancellation = new CancellationTokenSource();
        await ContinueRestoredNoviceLessonAsync(_lessonCancellation.Token);
    }

    private static bool TryParseVoiceCheckSpeed(string rawText, out int wpm)
    {
        wpm = 0;

        if (string.IsNullOrWhiteSpace(rawText))
            return false;

        // Lowercases and turns punctuation into spaces, then requires "set" directly followed by
        // "speed"; only the first "set" is considered. Filler words are dropped from the rest. For
        // "Set speed to twenty-five WPM" the tail is [twenty, five].
        var normalizedText = new string(rawText.ToLowerInvariant()
            .Select(ch => char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch) ? ch : ' ')
            .ToArray());

        var words = normalizedText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var setIndex = Array.FindIndex(words, word => word == "set");

        if (setIndex < 0 || setIndex + 1 >= words.Length || words[setIndex + 1] != "speed")
            return false;

        var tail = words
            .Skip(setIndex + 2)
            .Where(word => word is not "to" and not "at" and not "wpm" and not "per" and not "words" and not "word" and not "minute" and not "minutes")
            .ToArray();

        if (tail.Length == 0)
            return false;

        // Any digit token in 5..60 wins, taken in order, so "set speed 18" gives 18. Numbers
        // outside the range fall through to the word table.
        foreach (var token in tail)
        {
            if (int.TryParse(token, out var numericValue) && numericValue is >= 5 and <= 60)
            {
                wpm = numericValue;
                return true;
            }
        }

        var numberWords = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["five"] = 5,
            ["six"] = 6,
            ["seven"] = 7,
            ["eight"] = 8,
            ["nine"] = 9,
            ["ten"] = 10,
            ["eleven"] = 11,
            ["twelve"] = 12,
            ["thirteen"] = 13,
            ["fourteen"] = 14,
            ["fifteen"] = 15,
            ["sixteen"] = 16,
            ["seventeen"] = 17,
            ["eighteen"] = 18,
            ["nineteen"] = 19,
            ["twenty"] = 20,
            ["thirty"] = 30,
            ["forty"] = 40,
            ["fifty"] = 50,
            ["sixty"] = 60
        };

        // Only the first tail word is looked up. A tens word from twenty to fifty can take a
        // following unit word from five to nine, so [twenty, five] gives 25. "sixty five" stays
        // 60, and "twenty three" gives 20 because three is not in the table.
        if (tail.Length >= 1 && numberWords.TryGetValue(tail[0], out var tensOrWord))
        {
            var value = tensOrWord;

            if (value is 20 or 30 or 40 or 50 &&
                tail.Length >= 2 &&
                numberWords.TryGetValue(tail[1], out var units) &&
                units is >= 5 and <= 9)
            {
                value += units;
            }

            if (value is >= 5 and <= 60)
            {
                wpm = value;
                return true;
            }
        }

        return false;
    }

    private CoachFeedback GetVoiceCheckMomentum()
    {
        // Score adds correct answers and copy errors and subtracts voice errors; consecutive is
        // correct minus voice errors. With 8 correct, 2 copy errors and 1 voice error, score is 9
        // and consecutive is 7.
        var score = _correct + _copyErrors - _voiceErrors;
        var consecutive = _correct - _voiceErrors;
        return _coachEngine.EvaluateVoiceCheckMomentum(score, consecutive);
    }

    private string InputModePrompt(string voiceText, string keyboardText = "TYPE YOUR RESPONSE")
    {
        // Chooses the prompt by input mode; keyboard prompts fall back to a generic instruction.
        return _studentInputMode == StudentInputMode.Keyboard
            ? keyboardText
            : voiceText;
    }

    private void SetStudentInputMode(StudentInputMode mode)
    {
        // The switch is refused while a recording, an open text box or a pending keyboard wait
        // exists, so a reply in progress is never moved to the other input.
        if (_speechRecording || _keyboardResponseOpen || _keyboardInputTcs is not null)
            return;

        _studentInputMode = mode;
        CancelActiveSpeech();
        CloseKeyboardEntry();

        // Both modes leave the speak button disabled; only the status text differs, because the
        // listening code turns the button on itself.
        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            btnSpeak.Text = "MIC OFF";
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            btnSpeak.Enabled = false;
            lblBottomStatus.Text = "USING THE KEYBOARD FOR INPUT";
        }
        else
        {
            btnSpeak.Text = "MIC OFF";
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            btnSpeak.Enabled = false;
            lblBottomStatus.Text = "MICROPHONE INPUT — CWC will control MIC/TALK automatically.";
        }
    }

    private void OpenKeyboardEntry(string status)
    {
        _keyboardResponseOpen = true;
        lblResponse.Visible = false;
        txtKeyboardInput.Clear();
        txtKeyboardInput.Visible = true;
        txtKeyboardInput.Enabled = true;
        txtKeyboardInput.BringToFront();
        lblBottomStatus.Text = status;
        // Focus is posted to the message queue so it runs after the current layout work. The
        // visibility check skips it if the box was closed in the meantime.
        BeginInvoke(new Action(() =>
        {
            if (txtKeyboardInput.Visible && txtKeyboardInput.Enabled)
                txtKeyboardInput.Focus();
        }));
    }

    private void CloseKeyboardEntry()
    {
        _keyboardResponseOpen = false;
        txtKeyboardInput.Visible = false;
        txtKeyboardInput.Enabled = false;
        lblResponse.Visible = true;
    }

    private async void KeyboardInput_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;

        // Enter is suppressed so the single-line box neither beeps nor takes a newline. Blank
        // submissions are ignored and the box is kept open.
        e.SuppressKeyPress = true;
        var submitted = txtKeyboardInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(submitted))
            return;
        txtKeyboardInput.Clear();

        // A pending keyboard wait takes priority; otherwise text reaches the novice handler only
        // in training mode with the response window open, and is dropped in all other states.
        if (_keyboardInputTcs is not null)
        {
            _keyboardInputTcs.TrySetResult(submitted);
            return;
        }

        // A lesson part started by this answer ends quietly when STOP, a drill or REPEAT LESSON
        // cancels it.
        if (_trainerMode == TrainerMode.CharacterTrainingPreview && _trainingResponseOpen)
        {
            try { await HandleNoviceKeyboardInputAsync(submitted); }
            catch (OperationCanceledException) { }
        }
    }

    private async Task<string> WaitForKeyboardInputAsync(string status, CancellationToken token)
    {
        // The registration from the previous wait is disposed before a new one replaces it, so an
        // old token cannot complete the new source.
        _keyboardInputCancellation.Dispose();
        // Continuations run asynchronously, so completing the source from the Enter handler does
        // not run the waiting drill logic inline inside that event.
        var responseSource = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _keyboardInputTcs = responseSource;
        // Cancelling the token faults the source with OperationCanceledException, which callers
        // such as the callsign listener catch.
        _keyboardInputCancellation = token.Register(() => responseSource.TrySetCanceled(token));

        btnSpeak.Text = "TYPE";
        btnSpeak.BackColor = Color.FromArgb(18, 104, 24);
        btnSpeak.Enabled = false;
        OpenKeyboardEntry(status);

        try
        {
            return await responseSource.Task;
        }
        finally
        {
            // The field is cleared only if it still points at this wait, so a newer wait that
            // replaced it is not dropped.
            if (ReferenceEquals(_keyboardInputTcs, responseSource))
                _keyboardInputTcs = null;

            _keyboardInputCancellation.Dispose();
            CloseKeyboardEntry();

            // The speak button returns to its KEYBOARD state only in keyboard mode; in microphone
            // mode it stays as the listening code leaves it.
            if (_studentInputMode == StudentInputMode.Keyboard)
            {
                btnSpeak.Text = "KEYBOARD";
                btnSpeak.BackColor = Color.FromArgb(45, 70, 104);
                btnSpeak.Enabled = true;
            }
        }
    }

    private async Task HandleNoviceKeyboardInputAsync(string rawText)
    {
        if (!_sessionActive || !_trainingResponseOpen)
            return;

        // Captured before the response window is closed. After the guard above it is always true,
        // and it is passed to the command handler.
        var wasCoachingReply = _trainingResponseOpen;
        SetTrainingResponseOpen(false);

        lblResponse.Text = "PROCESSING...";
        lblCoachMessage.Text = "Checking your typed answer now.";
        lblBottomStatus.Text = "PROCESSING — Keyboard input.";

        // Pending decisions are checked in a fixed order: faster-speed permission, then an invalid
        // reply to the error-repeat question, then general commands, then the remaining repeat and
        // group decisions. Only text that passes all of them is scored as an answer.
        if (_awaitingFasterPermissionDecision)
        {
            if (!TryResolveFasterPermission(rawText))
                await ReopenFasterPermissionPromptAsync();
            return;
        }

        if (_awaitingStudentErrorRepeatDecision && !IsStudentErrorRepeatValidCommand(rawText))
        {
            await HandleStudentErrorRepeatDecisionAsync(rawText);
            return;
        }
        if (await HandleNoviceVoiceCommandAsync(rawText, wasCoachingReply))
            return;

        // A valid error-repeat command that the command handler did not use reopens the response
        // window instead of being scored.
        if (_awaitingStudentErrorRepeatDecision)
        {
            if (_sessionActive && _awaitingStudentErrorRepeatDecision)
            {
                SetTrainingResponseOpen(true);
            }
            return;
        }
        if (_awaitingBeginnerRepeatDecision)
        {
            await HandleBeginnerRepeatDecisionAsync(rawText);
            return;
        }
        if (_awaitingCompletedGroupRepeatDecision)
        {
            await HandleCompletedGroupRepeatDecisionAsync(rawText);
            return;
        }
        if (_awaitingNextCharacterGroupDecision)
        {
            await HandleNextCharacterGroupDecisionAsync(rawText);
            return;
        }
        if (!_awaitingBeginnerRepeatDecision && HasVoiceCommandPhrase(CleanVoiceCommand(rawText), "repeat item"))
        {
            await RepeatLastCwAsync();
            return;
        }

        // The reply is normalized against the current target and then evaluated with a factor of
        // 1.0 and an empty extra list, and the result goes to the shared preview evaluation.
        var normalizedResponse = HamNormalizer.NormalizeForExpectedTarget(rawText, _currentTarget);
        var evaluation = ResponseComparer.Evaluate(_currentTarget, normalizedResponse, 1.0, Array.Empty<string>());
        await HandleTrainingPreviewEvaluationAsync(evaluation, rawText, normalizedResponse);
    }
}
