/*
 * Runs the student response turn for the Morse trainer. It opens and closes the answer window for
 * keyboard or microphone input and starts automatic Whisper listening that abandons itself when it
 * goes stale. It also shows the decision buttons, plays CW with the right speed multipliers,
 * repeats a missed item three times and, after a yes/no prompt, three more times faster, and
 * refreshes the score labels. The methods share _trainingResponseOpen, _autoListenGeneration,
 * _speechRecording, _activeSpeechEngine and _fasterPermissionTcs. AskFasterPermissionAsync creates
 * the pending answer, and TryResolveFasterPermission completes it.
 */
using AlmeRel.Training;
using AlmeRel.Speech;

namespace AlmeRel;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Always records whether an answer is accepted, but only CharacterTrainingPreview mode changes
    /// the input controls; in other modes only the flag changes.
    /// </summary>
    private void SetTrainingResponseOpen(bool open)
    {
        _trainingResponseOpen = open;
        if (_trainerMode == TrainerMode.CharacterTrainingPreview)
        {
            if (_studentInputMode == StudentInputMode.Keyboard)
            {
                // Bumping the generation makes any in-flight BeginAutomaticStudentListeningAsync
                // stale, so it disposes its engine at its next check instead of taking over the
                // mic.
                _autoListenGeneration++;
                if (_speechRecording)
                    CancelActiveSpeech();

                // In keyboard mode the mic button shows MIC OFF and stays disabled whether the
                // window is opening or closing.
                btnSpeak.Enabled = false;
                btnSpeak.FlatAppearance.BorderColor = Color.WhiteSmoke;
                btnSpeak.Text = "MIC OFF";
                btnSpeak.BackColor = Color.FromArgb(150, 24, 20);

                if (open && _sessionActive)
                {
                    // An existing decision or error-repeat message is left in place, while the
                    // yes/no prompts clear it so the spoken question stands alone.
                    if (!_awaitingDecision && !_awaitingStudentErrorRepeatDecision)
                        lblCoachMessage.Text = _awaitingFasterPermissionDecision || _awaitingCompletedGroupRepeatDecision
                            ? ""
                            : "TYPE YOUR RESPONSE";
                    UpdateTargetCommandReminder();
                    // The intro sentence is spoken only the first time this flag is false; nothing
                    // here sets it back.
                    if (!_commandReminderIntroSpoken)
                    {
                        _commandReminderIntroSpoken = true;
                        _coachVoice.SpeakTeaching("You can use these commands when needed.");
                    }
                    // Stopping before starting restarts the reminder interval from zero on each
                    // opened turn.
                    _commandReminderTimer.Stop();
                    _commandReminderTimer.Start();
                    OpenKeyboardEntry(_awaitingDecision || _awaitingStudentErrorRepeatDecision
                        ? ""
                        : _awaitingFasterPermissionDecision || _awaitingCompletedGroupRepeatDecision
                            ? ""
                            : "TYPE YOUR RESPONSE — Type your answer or command, then press ENTER.");
                }
                else
                {
                    _commandReminderTimer.Stop();
                    CloseKeyboardEntry();
                }
            }
            else
            {
                CloseKeyboardEntry();

                // Visible helper only. It must not wake the mic, synthesize speech,
                // or consume/evaluate any target until Speak/Auto Check opens a turn.
                if (_sessionActive && !_callsignPracticeActive && !_qsoPracticeActive && !_workMeActive)
                {
                    if (string.IsNullOrWhiteSpace(lblTargetCommandHint.Text))
                        UpdateTargetCommandReminder();
                    if (!_commandReminderTimer.Enabled)
                        _commandReminderTimer.Start();
                }

                // There are three outcomes: already recording shows green TALK; closed invalidates
                // listening and cancels speech; open but not yet recording shows amber WAIT and
                // starts listening.
                bool speakMode = open && _sessionActive;
                btnSpeak.Enabled = false;
                btnSpeak.FlatAppearance.BorderColor = Color.WhiteSmoke;
                if (speakMode && _speechRecording && _activeSpeechEngine is not null)
                {
                    btnSpeak.Text = "TALK";
                    btnSpeak.BackColor = Color.FromArgb(18, 104, 24);
                }
                else if (!speakMode)
                {
                    _autoListenGeneration++;
                    btnSpeak.Text = "MIC OFF";
                    btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
                    if (_speechRecording)
                        CancelActiveSpeech();
                }
                else
                {
                    btnSpeak.Text = "WAIT";
                    btnSpeak.BackColor = Color.FromArgb(210, 160, 20);
                    lblBottomStatus.Text = "WAIT — Microphone is preparing. Please wait for GREEN / TALK.";
                    // The task is not awaited; BeginAutomaticStudentListeningAsync catches its own
                    // errors and reports them on the status label.
                    if (!_autoListenStarting)
                        BeginAutomaticStudentListeningAsync();
                }
            }
        }
    }

    private async Task BeginAutomaticStudentListeningAsync()
    {
        // Each guard makes a repeat call harmless: a start already under way, an active recording
        // or a closed window all end the call with no effect.
        if (_autoListenStarting || _speechRecording || !_trainingResponseOpen)
            return;

        if (!_sessionActive || !WhisperModelManager.IsModelReady)
            return;

        _autoListenStarting = true;
        // Taking a fresh generation lets any later bump mark this attempt stale. For example, if
        // this call takes 7 and the window closes during StartRecordingAsync, the count becomes 8
        // and the check below disposes the engine.
        int generation = ++_autoListenGeneration;
        WhisperSpeechEngine? engine = null;
        bool keepListening = false;

        try
        {
            // Any previous engine is cancelled first, so only one engine records at a time.
            CancelActiveSpeech();
            engine = new WhisperSpeechEngine(WhisperModelManager.ModelPath);
            _activeSpeechEngine = engine;

            await engine.StartRecordingAsync();

            if (generation != _autoListenGeneration
                || !_trainingResponseOpen
                || !_sessionActive
                || _studentInputMode == StudentInputMode.Keyboard
                || _callsignPracticeActive
                || _qsoPracticeActive
                || _workMeActive
                || !ReferenceEquals(_activeSpeechEngine, engine))
            {
                if (ReferenceEquals(_activeSpeechEngine, engine))
                    _activeSpeechEngine = null;
                engine.Dispose();
                // After an early abandon, keepListening lets the finally block restart listening
                // if the window is still open and no other engine has taken over.
                keepListening = _trainingResponseOpen && _sessionActive;
                return;
            }

            const int autoCloseGapMs = 850;
            // The 100 ms settle is used only for word items outside pause, parked session and
            // decision states.
            bool settleWordTurn = !_novicePaused && !_savedSessionParked && !_awaitingDecision
                && _currentLessonItem?.Kind == LessonMaterialKind.Word;

            // Give the audio route a brief chance to settle before a word turn opens.
            if (settleWordTurn)
            {
                await Task.Delay(100);

                if (generation != _autoListenGeneration
                    || !_trainingResponseOpen
                    || !_sessionActive
                    || !ReferenceEquals(_activeSpeechEngine, engine))
                {
                    if (ReferenceEquals(_activeSpeechEngine, engine))
                        _activeSpeechEngine = null;
                    engine.Dispose();
                    keepListening = _trainingResponseOpen && _sessionActive;
                    return;
                }

                // Re-arm so only metering observed during this listening window
                // can close the automatic turn.
                engine.ResetUtteranceDetectionGate();
            }

            _speechRecording = true;
            btnSpeak.Text = "TALK";
            btnSpeak.BackColor = Color.FromArgb(18, 104, 24);
            lblBottomStatus.Text = _savedSessionParked
                ? "SAVED — MIC ON • Say CONTINUE SESSION or RESUME SESSION when you return."
                : _novicePaused
                ? "PAUSED — MIC ON • Say RESUME SESSION or STOP SESSION."
                : "TALK — CWC is listening for your answer or command.";

            // The silence threshold is 3 while paused or parked, 2 for word items and 1 otherwise,
            // and it is passed with the 850 ms gap to the engine.
            int silenceThreshold = _novicePaused || _savedSessionParked ? 3
                : _currentLessonItem?.Kind == LessonMaterialKind.Word ? 2
                : 1;

            await engine.WaitForUtteranceEndAsync(CancellationToken.None, null, silenceThreshold, autoCloseGapMs);

            // A stale result is dropped, and keepListening stays false, so no restart follows.
            if (generation != _autoListenGeneration
                || !_speechRecording
                || !_trainingResponseOpen
                || !_sessionActive
                || !ReferenceEquals(_activeSpeechEngine, engine))
            {
                return;
            }

            // The flag is cleared before processing so that anything reopening the window during
            // StopSpeechAndProcessAsync is not refused by the guard at the top.
            _autoListenStarting = false;
            await StopSpeechAndProcessAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The error text is shown only for the current attempt; the speech is cancelled either
            // way.
            if (generation == _autoListenGeneration && _trainingResponseOpen && _sessionActive)
                lblBottomStatus.Text = "MIC ERROR — " + ex.Message;
            CancelActiveSpeech();
        }
        finally
        {
            _autoListenStarting = false;
            // The restart happens only after an early abandon, when nothing is recording, no
            // engine is held and the microphone mode and plain training still apply.
            if (keepListening && !_speechRecording && _activeSpeechEngine is null && _trainingResponseOpen && _sessionActive && _studentInputMode != StudentInputMode.Keyboard && !_callsignPracticeActive && !_qsoPracticeActive && !_workMeActive)
                _ = BeginAutomaticStudentListeningAsync();
        }
    }

    private void ShowDecisionZones(bool visible)
    {
        // Decision mode swaps New Target for the two wrong-answer buttons, which appear but stay
        // disabled, and forces the mic button off.
        _awaitingDecision = visible;

        btnNewTarget.Visible = !visible;
        btnNewTarget.Enabled = !visible;

        btnSpeak.Visible = true;
        btnSpeak.Enabled = false;
        if (visible)
        {
            btnSpeak.Text = "MIC OFF";
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        }

        btnCopyWrong.Visible = visible;
        btnCopyWrong.Enabled = false;
        btnVoiceWrong.Visible = visible;
        btnVoiceWrong.Enabled = false;

        if (visible)
        {
            btnCopyWrong.BringToFront();
            btnVoiceWrong.BringToFront();
            // Child index 0 is the top of the z-order, and the speak button is moved last so it
            // ends up above both wrong-answer buttons.
            Controls.SetChildIndex(btnCopyWrong, 0);
            Controls.SetChildIndex(btnVoiceWrong, 0);
            btnSpeak.BringToFront();
            Controls.SetChildIndex(btnSpeak, 0);
        }
        else
        {
            btnCopyWrong.Visible = false;
            btnVoiceWrong.Visible = false;

            // The manual Continue button remains visible only in Voice Check mode.
            bool showVoiceCheckContinue = _trainerMode == TrainerMode.VoiceCheck;
            btnNewTarget.Visible = showVoiceCheckContinue;
            btnNewTarget.Enabled = showVoiceCheckContinue;
            btnSpeak.Visible = true;
            // In preview mode the mic button is usable only while a response window is open; other
            // modes need only an active session.
            btnSpeak.Enabled = _trainerMode == TrainerMode.CharacterTrainingPreview
                ? _sessionActive && _trainingResponseOpen
                : _sessionActive;

            if (showVoiceCheckContinue)
                btnNewTarget.BringToFront();
            btnSpeak.BringToFront();
        }
    }

    private async Task SendCwWithMeterAsync(string text, CancellationToken token, double spacingMultiplier = 1.0)
    {
        // The novice character speed multiplier applies only outside assessment and targeted weak
        // practice.
        double speedMultiplier = !_assessmentMode && !_targetedWeakPractice
            ? _noviceCharacterSpeedMultiplier
            : 1.0;
        await SendCwAnnouncedAsync(
            text,
            _wpm,
            _effectiveWpm,
            _toneHz,
            _cwVolume,
            token,
            spacingMultiplier,
            speedMultiplier,
            SetCwMeterActivity);
    }

    private async Task SendCwTeachingRawAsync(string text, int wpm, double effectiveWpm, CancellationToken token, double spacingMultiplier = 1.0)
    {
        // At exactly 20 wpm the multiplier is forced to 1.0 whatever the mode.
        double speedMultiplier = wpm == 20
            ? 1.0
            : !_assessmentMode && !_targetedWeakPractice ? _noviceCharacterSpeedMultiplier : 1.0;
        await _cwAudio.SendAsync(text, wpm, effectiveWpm, _toneHz, _cwVolume, token, spacingMultiplier, speedMultiplier, SetCwMeterActivity);
    }

    private async Task SendCwAnnouncedAsync(
        string text,
        int wpm,
        double effectiveWpm,
        int toneHz,
        int volume,
        CancellationToken token,
        double spacingMultiplier,
        double speedMultiplier,
        Action<bool>? meterActivity)
    {
        await _cwAudio.SendAsync(
            text,
            wpm,
            effectiveWpm,
            toneHz,
            volume,
            token,
            spacingMultiplier,
            speedMultiplier,
            meterActivity);
    }

    private async Task SendMissedItemReinforcementAsync(string text, bool isWord, CancellationToken token)
    {
        // A just-missed item is repeated three times at learning speed.
        double wordSpacingMultiplier = isWord
            ? GetBeginnerWordSpacingMultiplier()
                * 0.75
                * 0.75
                * 0.5
            : 1.0;

        // The pause is 3600 divided by the effective wpm, with wpm floored at 5 and the result
        // floored at 450 ms. At 10 wpm, 3600 / 10 = 360, which rises to 450; at 5 wpm the pause is
        // 720.
        int normalPauseMs = Math.Max(
            450,
            (int)Math.Round(3600.0 / Math.Max(5, _effectiveWpm)));

        SetDisplayedWpm(_wpm);
        for (int i = 1; i <= 3; i++)
        {
            token.ThrowIfCancellationRequested();
            lblCoachMessage.Text = $"REINFORCE — LEARNING SPEED   {i} / 3";
            await SendCwWithMeterAsync(text, token, wordSpacingMultiplier);
            await Task.Delay(normalPauseMs, token);
        }

        if (await AskFasterPermissionAsync(token))
        {
            // Speed is 1.5 times, rounded and clamped to 5–60, and effective wpm may not exceed
            // it. At 20 wpm and 12 effective wpm this gives 30 and 18, with a pause of 3600 / 18 =
            // 200, raised to 350 ms.
            int fasterWpm = Math.Clamp((int)Math.Round(_wpm * 1.50), 5, 60);
            double fasterEffectiveWpm = Math.Clamp(_effectiveWpm * 1.50, 5, fasterWpm);
            int fasterPauseMs = Math.Max(
            350,
            (int)Math.Round(3600.0 / Math.Max(5, fasterEffectiveWpm)));
            SetDisplayedWpm(fasterWpm);
            for (int i = 1; i <= 3; i++)
            {
                token.ThrowIfCancellationRequested();
                lblCoachMessage.Text = $"REINFORCE — 50% FASTER   {i} / 3";
                await SendCwAnnouncedAsync(
                    text,
                    fasterWpm,
                    fasterEffectiveWpm,
                    _toneHz,
                    _cwVolume,
                    token,
                    wordSpacingMultiplier,
                    1.0,
                    SetCwMeterActivity);
                await Task.Delay(fasterPauseMs, token);
            }
            SetDisplayedWpm(_wpm);
        }
    }

    private async Task<bool> AskFasterPermissionAsync(CancellationToken token)
    {
        // The flag and completion source exist before the prompt is spoken, so an answer that
        // arrives early can already resolve it.
        _awaitingFasterPermissionDecision = true;
        // Continuations run asynchronously, so TrySetResult in TryResolveFasterPermission returns
        // before this method resumes and closes the window again.
        _fasterPermissionTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lblTarget.Text = "";
        lblResponse.Text = "";
        lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
        lblCoachMessage.Text = "";
        lblBottomStatus.Text = "";
        // The window stays closed while the coach asks, which cancels any mic turn during the
        // prompt; it reopens only after speech finishes and the token is still live.
        SetTrainingResponseOpen(false);
        await _coachVoice.SpeakAndWaitAsync("Yes or no.", token);
        token.ThrowIfCancellationRequested();
        SetTrainingResponseOpen(true);

        using CancellationTokenRegistration registration = token.Register(() => _fasterPermissionTcs?.TrySetCanceled(token));
        try
        {
            return await _fasterPermissionTcs.Task;
        }
        finally
        {
            _awaitingFasterPermissionDecision = false;
            _fasterPermissionTcs = null;
            SetTrainingResponseOpen(false);
        }
    }

    private bool TryResolveFasterPermission(string rawText)
    {
        string text = CleanVoiceCommand(rawText);
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A negative always wins, even if "yes" also appears. The checks are substring matches, so
        // "do nothing" counts as negative through "do not".
        bool negative = words.Any(w => w is "no" or "nope" or "negative" or "know" or "now") ||
            text.Contains("do not", StringComparison.Ordinal) ||
            text.Contains("don't", StringComparison.Ordinal) ||
            text.Contains("dont", StringComparison.Ordinal);
        bool affirmative = !negative && words.Any(w => w is "yes" or "yeah" or "yep" or "sure" or "okay" or "ok");
        // Returning false leaves the question pending so the caller can handle the text some other
        // way.
        if (!affirmative && !negative)
            return false;

        // A recognized answer closes this temporary audio path before the pending
        // speech task continues or cancels.
        SetTrainingResponseOpen(false);
        // If no question is pending this completes nothing but still reports the text as handled.
        _fasterPermissionTcs?.TrySetResult(affirmative);
        return true;
    }

    private async Task ReopenFasterPermissionPromptAsync()
    {
        lblTarget.Text = "";
        lblResponse.Text = "";
        lblCoachMessage.Text = "";
        lblBottomStatus.Text = "";
        // The prompt is spoken without cancellation, and the window reopens only if the question
        // is still pending in an active session.
        await _coachVoice.SpeakAndWaitAsync("Yes or no.", CancellationToken.None);
        if (_sessionActive && _awaitingFasterPermissionDecision)
            SetTrainingResponseOpen(true);
    }

    private void SetCwMeterActivity(bool active)
    {
        // Callbacks can arrive off the UI thread, so the update is posted with BeginInvoke.
        // InvalidOperationException, which BeginInvoke throws when the form has no window handle,
        // is ignored.
        void SetMeter()
        {
            if (IsDisposed)
                return;
            signalMeter.Value = active ? 82 : 0;
        }

        try
        {
            if (InvokeRequired)
                BeginInvoke((Action)SetMeter);
            else
                SetMeter();
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void UpdateStats()
    {
        // Accuracy is correct × 100 / completed; 7 of 9 gives 77.8, shown as "78%". With nothing
        // completed the label shows "--" while the gauge shows "0%".
        double acc = _completed == 0 ? 0 : _correct * 100.0 / _completed;
        lblAccuracy.Text = _completed == 0 ? "--" : $"{acc:F0}%";
        lblFirstTry.Text = _firstTryPasses.ToString();
        lblRetry.Text = _retryPasses.ToString();
        lblTotal.Text = _completed.ToString();
        lblGaugeValue.Text = $"{acc:F0}%";
        accuracyNeedle.Value = acc;
        lblScore.Text = $"{_correct} / {_completed}";
    }

    private void SetBusy(bool busy)
    {
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }
}
