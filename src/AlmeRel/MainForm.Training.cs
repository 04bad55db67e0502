/*
 * Runs the beginner and assessment training flow: starting a session resets the counters, builds
 * or restores the lesson items and then either runs the assessment or continues the novice lesson.
 * On the beginner path a group of up to five characters is taught (spoken name, then three CW
 * sends each), the learner is asked whether to repeat it, then copies it in a hidden response
 * exercise, and is finally asked whether to repeat the group or go on to the next one. Each yes/no
 * handler cleans the reply and sorts it into positive or negative with word lists, and a negative
 * always wins. The handlers share the _awaiting… flags, _beginnerGroupStart/_beginnerGroupEnd and
 * _lessonCancellation, which is recreated only when it is null or already cancelled. Input is
 * closed before the coach speaks and reopened only if the session is still active and the same
 * flag is still set.
 */
using System.Drawing;
using AlmeRel.HamRadio;
using AlmeRel.Training;

namespace AlmeRel;

public sealed partial class MainForm
{
    /// <summary>
    /// Replays the current lesson item's CW and asks for the answer again. It does nothing without
    /// an active session and a current item. Input is closed and the talk button disabled first, so
    /// no answer is taken while the coach and the CW play.
    /// </summary>
    private async Task RepeatLastCwAsync()
    {
        if (!_sessionActive || _currentLessonItem is null)
            return;

        SetTrainingResponseOpen(false);
        btnSpeak.Enabled = false;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        lblTarget.Text = "LISTEN";
        lblResponse.Text = "REPEAT";
        lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
        lblCoachMessage.Text = "Repeating the last CW item.";
        lblBottomStatus.Text = "REPEAT — Listen again.";

        await _coachVoice.SpeakAndWaitAsync("Repeating.");

        // A cancelled source would hand out an already-cancelled token, so a new one is made in
        // that case. Otherwise the live sequence's token is reused, so stopping the lesson also
        // stops this replay.
        if (_lessonCancellation is null || _lessonCancellation.IsCancellationRequested)
            _lessonCancellation = new CancellationTokenSource();

        var token = _lessonCancellation.Token;
        await SendCwWithMeterAsync(_currentLessonItem.Text, token);
        await PromptForStudentResponseAsync(token);
    }


    /// <summary>
    /// Handles the answer to "repeat this group?" after teaching. Positive reruns the teaching for
    /// the same range, negative starts the hidden response exercise, and anything else asks again.
    /// "know" and "now" count as a heard "no", and "next" and "continue" count as negative because
    /// here negative means do not repeat.
    /// </summary>
    private async Task HandleBeginnerRepeatDecisionAsync(string rawText)
    {
        var text = CleanVoiceCommand(rawText);
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Whole words are matched from the split list, while multi-word phrases are matched as
        // substrings of the cleaned text. Several spellings of "don't" are listed because the
        // cleaned text's punctuation is not fixed here.
        var negative = words.Any(w => w is "no" or "nope" or "know" or "next" or "negative" or "continue" or "now") ||
                       text.Contains("do not", StringComparison.Ordinal) ||
                       text.Contains("don't", StringComparison.Ordinal) ||
                       text.Contains("dont", StringComparison.Ordinal) ||
                       text.Contains("move on", StringComparison.Ordinal) ||
                       text.Contains("go on", StringComparison.Ordinal) ||
                       text.Contains("no repeat", StringComparison.Ordinal) ||
                       text.Contains("not repeat", StringComparison.Ordinal);

        // Positive needs a yes-word and no negative marker at all. For example, "no repeat" holds
        // "repeat" but also "no", so it continues. "yes continue" also continues, because
        // "continue" is negative.
        var positive = !negative && words.Any(w => w is "yes" or "yep" or "yeah" or "sure" or "okay" or "ok" or "repeat");

        SetTrainingResponseOpen(false);
        btnSpeak.Enabled = false;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);

        // RunBeginnerGroupTeachingAsync reads the group range from
        // _beginnerGroupStart/_beginnerGroupEnd, which still hold this group.
        if (positive)
        {
            _awaitingBeginnerRepeatDecision = false;
            lblResponse.Text = "REPEAT";
            lblCoachMessage.Text = "Repeating the five-character group.";
            lblBottomStatus.Text = "REPEAT LESSON — Returning to LISTEN mode.";
            await _coachVoice.SpeakAndWaitAsync("Repeating.");

            if (_lessonCancellation is null || _lessonCancellation.IsCancellationRequested)
                _lessonCancellation = new CancellationTokenSource();

            await RunBeginnerGroupTeachingAsync(_lessonCancellation.Token);
            return;
        }

        if (negative)
        {
            _awaitingBeginnerRepeatDecision = false;
            lblResponse.Text = "CONTINUE";
            lblCoachMessage.Text = "Preparing your response exercise.";
            lblBottomStatus.Text = "CONTINUE — Moving to hidden RESPONSE mode.";

            if (_lessonCancellation is null || _lessonCancellation.IsCancellationRequested)
                _lessonCancellation = new CancellationTokenSource();

            // The response exercise uses the same range that was just taught.
            await StartBeginnerGroupResponseAsync(_beginnerGroupStart, _beginnerGroupEnd, _lessonCancellation.Token);
            return;
        }

        // Neither list matched: the flag stays set and the question is repeated. Input reopens
        // only if the session is still active and the flag is still set after the prompt; stopping
        // the session during the prompt leaves input closed.
        _awaitingBeginnerRepeatDecision = true;
        lblResponse.Text = "";
        lblCoachMessage.Text = _studentInputMode == StudentInputMode.Keyboard
            ? "YES OR NO"
            : "Please answer YES or NO.";
        lblBottomStatus.Text = "REPEAT CHECK — Please say YES or NO.";
        await _coachVoice.SpeakAndWaitAsync("Please say yes or no.");

        if (_sessionActive && _awaitingBeginnerRepeatDecision)
        {
            SetTrainingResponseOpen(true);
            btnSpeak.Enabled = true;
        }
    }

    /// <summary>
    /// Handles "repeat this group?" after a response group is finished. It uses the same word lists
    /// as the teaching question but without the "no repeat"/"not repeat" phrases. Unlike that
    /// handler, it leaves the talk button as it is.
    /// </summary>
    private async Task HandleCompletedGroupRepeatDecisionAsync(string rawText)
    {
        var text = CleanVoiceCommand(rawText);
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var negative = words.Any(w => w is "no" or "nope" or "know" or "next" or "negative" or "continue" or "now") ||
                       text.Contains("do not", StringComparison.Ordinal) ||
                       text.Contains("don't", StringComparison.Ordinal) ||
                       text.Contains("dont", StringComparison.Ordinal) ||
                       text.Contains("move on", StringComparison.Ordinal) ||
                       text.Contains("go on", StringComparison.Ordinal);
        var positive = !negative && words.Any(w => w is "yes" or "yep" or "yeah" or "sure" or "okay" or "ok" or "repeat");

        SetTrainingResponseOpen(false);

        if (positive)
        {
            _awaitingCompletedGroupRepeatDecision = false;
            lblResponse.Text = "REPEAT GROUP";
            lblCoachMessage.Text = "Repeating the completed response group.";
            lblBottomStatus.Text = "REINFORCEMENT — Repeating the same five-character response group.";
            await _coachVoice.SpeakAndWaitAsync("Okay. Let's repeat the group.");

            if (_lessonCancellation is null || _lessonCancellation.IsCancellationRequested)
                _lessonCancellation = new CancellationTokenSource();

            // A positive answer runs the hidden response exercise again over the same range rather
            // than re-teaching it.
            await StartBeginnerGroupResponseAsync(_beginnerGroupStart, _beginnerGroupEnd, _lessonCancellation.Token);
            return;
        }

        if (negative)
        {
            _awaitingCompletedGroupRepeatDecision = false;
            // Before advancing, a one-shot flag is set and _lessonIndex is moved to the group's
            // last index, not past it.
            _skipCompletedGroupRepeatPromptOnce = true;
            _lessonIndex = _beginnerGroupEnd;
            lblResponse.Text = "CONTINUE";
            lblCoachMessage.Text = "Moving on.";
            lblBottomStatus.Text = "GROUP COMPLETE — Continuing to the next training step.";
            await AdvanceTrainingPreviewAsync();
            return;
        }

        _awaitingCompletedGroupRepeatDecision = true;
        lblResponse.Text = "";
        lblCoachMessage.Text = "Would you like to repeat this group?";
        lblBottomStatus.Text = "";
        await _coachVoice.SpeakAndWaitAsync("Would you like to repeat this group?");

        if (_sessionActive && _awaitingCompletedGroupRepeatDecision)
            SetTrainingResponseOpen(true);
    }

    /// <summary>
    /// Records where the next group starts and raises the decision flag before speaking, so
    /// HandleNextCharacterGroupDecisionAsync can use the stored start. The spoken wording depends
    /// on the input mode.
    /// </summary>
    private async Task AskNextCharacterGroupDecisionAsync(int nextStart)
    {
        _pendingNextCharacterGroupStart = nextStart;
        _awaitingNextCharacterGroupDecision = true;
        SetTrainingResponseOpen(false);
        lblTarget.Text = "NEXT GROUP";
        lblResponse.Text = "";
        lblCoachMessage.Text = "Would you like to continue to the next character group?";
        lblBottomStatus.Text = "NEXT GROUP — Say YES to continue now or NO to continue next session.";
        await _coachVoice.SpeakAndWaitAsync(InputModePrompt(
            "Would you like to continue to the next character group? Please say yes or no.",
            "Would you like to continue to the next character group? Type YES or NO."));
        if (_sessionActive && _awaitingNextCharacterGroupDecision)
            SetTrainingResponseOpen(true);
    }

    /// <summary>
    /// Here "next" and "continue" are positive, because the question is whether to continue now.
    /// Negative is still checked first, so "next session" holds the word "next" but matches the
    /// "next session" phrase and saves for later.
    /// </summary>
    private async Task HandleNextCharacterGroupDecisionAsync(string rawText)
    {
        var text = CleanVoiceCommand(rawText);
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var negative = words.Any(w => w is "no" or "nope" or "negative" or "know" or "now") ||
                       text.Contains("not now", StringComparison.Ordinal) ||
                       text.Contains("next session", StringComparison.Ordinal);
        var positive = !negative && words.Any(w => w is "yes" or "yep" or "yeah" or "sure" or "okay" or "next" or "ok" or "continue");

        SetTrainingResponseOpen(false);

        if (positive)
        {
            _awaitingNextCharacterGroupDecision = false;
            var next = _pendingNextCharacterGroupStart;
            // The pending start is reset to -1 once it has been used, on both branches.
            _pendingNextCharacterGroupStart = -1;
            _beginnerGroupStart = next;
            // The group covers five items, or fewer at the end of the list. For example, next = 10
            // with 13 items gives end = min(14, 12) = 12, a three-item group.
            _beginnerGroupEnd = Math.Min(next + 4, _activeLessonItems.Count - 1);
            lblResponse.Text = "CONTINUE";
            lblCoachMessage.Text = "Starting the next character group.";
            lblBottomStatus.Text = "NEXT GROUP — Continuing now.";
            await _coachVoice.SpeakAndWaitAsync("Okay. Let's learn the next group of characters.");
            // Unlike the other handlers, this one does not recreate the source: it uses the
            // current token, or CancellationToken.None when there is no source.
            await RunBeginnerGroupTeachingAsync(_lessonCancellation?.Token ?? CancellationToken.None);
            return;
        }

        if (negative)
        {
            _awaitingNextCharacterGroupDecision = false;
            var next = _pendingNextCharacterGroupStart;
            _pendingNextCharacterGroupStart = -1;
            _beginnerGroupStart = next;
            _beginnerGroupEnd = Math.Min(next + 4, _activeLessonItems.Count - 1);
            // The index and the teach phase are set before the save, so the saved resume state
            // starts by teaching the new group.
            _lessonIndex = next;
            _beginnerCopyPhase = false;
            SaveNoviceResumeState("TEACH");
            await _coachVoice.SpeakAndWaitAsync("Okay. Your progress is saved.");
            CancelActiveSpeech();
            // The save and the spoken confirmation come before the teardown. The teardown then
            // cancels the sequence, closes the database session and clears every decision flag, so
            // no prompt stays open.
            CancelLessonSequence();
            CompleteActiveTrainingSession("Training group completed; next group saved.");
            _sessionActive = false;
            btnStartSession.Text = "START SESSION";
            btnStartSession.Enabled = true;
            _awaitingDecision = false;
            _awaitingBeginnerRepeatDecision = false;
            _awaitingCompletedGroupRepeatDecision = false;
            _skipCompletedGroupRepeatPromptOnce = false;
            _awaitingNextCharacterGroupDecision = false;
            ShowDecisionZones(false);
            SetTrainingResponseOpen(false);
            btnSpeak.Text = "MIC OFF";
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            btnSpeak.Enabled = false;
            lblTarget.Text = "SESSION COMPLETE";
            // The score avoids dividing by zero when nothing was completed. For example, 7 correct
            // of 9 gives 77.8, shown as 78%.
            lblResponse.Text = $"{_correct} / {_completed}  •  {(_completed == 0 ? 0 : (int)Math.Round(_correct * 100.0 / _completed))}%";
            lblCoachMessage.Text = "Progress saved. Press START SESSION when ready.";
            lblBottomStatus.Text = "SESSION COMPLETE — Progress saved. START SESSION is available.";
            _lastTrainingMaterialFrameMode = null;
            _modeSelectionFrame.Visible = false;
            return;
        }

        _awaitingNextCharacterGroupDecision = true;
        lblResponse.Text = "";
        lblCoachMessage.Text = InputModePrompt("YES OR NO.", "YES OR NO.");
        lblBottomStatus.Text = "NEXT GROUP — Say YES to continue now or NO for next session.";
        await _coachVoice.SpeakAndWaitAsync(InputModePrompt("Yes or no.", "YES OR NO."));
        if (_sessionActive && _awaitingNextCharacterGroupDecision)
            SetTrainingResponseOpen(true);
    }

    /// <summary>
    /// Stops the speech safety timer, clears the recording flag and disposes the active speech
    /// engine, ignoring any error from Dispose. Setting the field to null makes a second call skip
    /// the dispose.
    /// </summary>
    private void CancelActiveSpeech()
    {
        _speechSafetyTimer.Stop();
        _speechRecording = false;

        try { _activeSpeechEngine?.Dispose(); }
        catch { }

        _activeSpeechEngine = null;
    }

    /// <summary>
    /// Settles a mismatch between the heard answer and the target. copyWrong = true means the
    /// learner copied wrongly: a copy error is counted and feedback is taken from the coach engine
    /// when an operator is loaded. false means speech recognition was at fault, so it counts as
    /// correct with no penalty. Training preview mode hands the whole decision to
    /// ResolveTrainingPreviewDecision.
    /// </summary>
    private void ResolveDecision(bool copyWrong)
    {
        if (_trainerMode == TrainerMode.CharacterTrainingPreview)
        {
            ResolveTrainingPreviewDecision(copyWrong);
            return;
        }

        _completed++;

        CoachFeedback? feedback;
        if (copyWrong)
        {
            _copyErrors++;
            feedback = _currentOperator is not null
                ? _coachEngine.RecordStudentWrong(_currentOperator.Id, _currentTarget)
                : new CoachFeedback("No problem, OM. We'll keep working it.");

            lblResponse.Text = "COPY MISMATCH";
            lblResponse.ForeColor = Color.LightCoral;
            lblCoachMessage.Text = feedback.DisplayText;

            if (!string.IsNullOrWhiteSpace(feedback.SpokenText))
                _coachVoice.SpeakTeaching(feedback.SpokenText);
        }
        else
        {
            _voiceErrors++;
            _correct++;
            lblResponse.Text = "VOICE ERROR";
            lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
            lblCoachMessage.Text = "CW copy protected — no penalty.";
        }
        _voiceAttempt = 0;

        _awaitingDecision = false;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        btnSpeak.Enabled = true;
        ShowDecisionZones(false);
        UpdateStats();

        // Momentum feedback only replaces the message after a voice error; after a copy error the
        // mismatch feedback stays on screen.
        var momentum = GetVoiceCheckMomentum();

        if (momentum is not null && !copyWrong)
        {
            lblCoachMessage.Text = momentum.DisplayText;
            if (!string.IsNullOrWhiteSpace(momentum.SpokenText))
                _coachVoice.SpeakTeaching(momentum.SpokenText);
        }
    }
    /// <summary>
    /// Starts a training or assessment session. It needs a loaded operator, no running session and
    /// the coach voice turned on. Any earlier speech and lesson sequence are cancelled first, and a
    /// new token source is made for this session.
    /// </summary>
    private async Task StartCharacterTrainingPreviewAsync()
    {
        if (_currentOperator is null || _sessionActive)
            return;

        if (!chkCoachVoice.Checked)
        {
            lblBottomStatus.Text = "TRAINING — Turn Friendly OM ON for spoken training cues.";
            lblCoachMessage.Text = "Friendly OM is required for spoken training cues in this build.";
            return;
        }

        CancelActiveSpeech();
        CancelLessonSequence();
        _lessonCancellation = new CancellationTokenSource();
        var token = _lessonCancellation.Token;

        _sessionNumber++;
        _sessionActive = true;
        btnStartSession.Text = "STOP SESSION";
        _completed = 0;
        _correct = 0;
        _firstTryPasses = 0;
        _retryPasses = 0;
        _voiceErrors = 0;
        _copyErrors = 0;
        _lessonIndex = 0;
        _lessonFailures = 0;
        _currentLessonItem = null;

        _assessmentWeakCharacters.Clear();
        _assessmentCorrectStreak = 0;
        _targetedWeakPractice = false;
        _beginnerCopyPhase = false;
        _beginnerGroupStart = 0;
        _beginnerGroupEnd = 4;
        _noviceCompletedGroupTests = 0;
        _noviceCharacterSpeedMultiplier = 1.0d;
        _trainingTalkGreenReminderPending = true;

        _assessmentMode = _trainingEntryChoice == TrainingEntryChoice.AssessMyCw;

        if (_assessmentMode)
        {
            // Character speed is at least 15 WPM. For example, an operator stored at 12 starts at
            // 15.
            _assessmentStartWpm = Math.Max(15, _currentOperator.CurrentCharacterWpm);
            _wpm = _assessmentStartWpm;
            _effectiveWpm = _wpm;
            _activeLessonItems = _lessonEngine.BuildAssessmentItems(_random, 12);
            _activeTrainingSessionId = _database.StartTrainingSession(_currentOperator.Id, "ASSESSMENT", _wpm, _effectiveWpm);
        }
        else
        {
            _wpm = Math.Max(15, _currentOperator.CurrentCharacterWpm);
            // Effective speed is kept between 5 and the character speed. For example, with wpm 15
            // a stored 3.0 becomes 5.0 and a stored 20.0 becomes 15.0.
            _effectiveWpm = Math.Min(_wpm, Math.Max(5.0, _currentOperator.CurrentEffectiveWpm));
            // A saved resume is used only once: the request flag and the pending state are cleared
            // after it is restored. Otherwise fresh beginner items are built and the first group
            // is 0 to min(4, count-1).
            if (_returningStudentWantsResume && _pendingResumeState is not null)
            {
                _startingFromSavedResume = true;
                RestoreNoviceResumeState(_pendingResumeState);
                _returningStudentWantsResume = false;
                _pendingResumeState = null;
            }
            else
            {
                _activeLessonItems = _lessonEngine.BuildBeginnerItems(_random);
                _beginnerGroupStart = 0;
                _beginnerGroupEnd = Math.Min(4, _activeLessonItems.Count - 1);
            }
            _activeTrainingSessionId = _database.StartTrainingSession(_currentOperator.Id, "CHARACTERS", _wpm, _effectiveWpm);
        }

        SetDisplayedWpm(_wpm);
        lblTopWpm.Text = _wpm.ToString();
        lblTopEffective.Text = _effectiveWpm.ToString("0.0");
        lblEffective.Text = _effectiveWpm.ToString("0.0");
        lblSession.Text = _sessionNumber.ToString();
        lblMode.Text = _assessmentMode ? "ASSESSMENT" : "TRAINING";
        btnNewTarget.Visible = false;
        btnNewTarget.Enabled = false;
        btnSpeak.Enabled = false;

        UpdateStats();

        // Cancellation ends the start quietly. Any other error is shown in the status bar and the
        // talk button is disabled.
        try
        {
            // Gives ", Name" for the greetings, or an empty string when no display name is set.
            var operatorName = string.IsNullOrWhiteSpace(_currentOperator.DisplayName)
                ? ""
                : ", " + _currentOperator.DisplayName.Trim();

            if (_assessmentMode)
            {
                lblTarget.Text = "READY";
                lblResponse.Text = "ASSESSMENT";
                lblCoachMessage.Text = "CWC will find your current level and weak characters.";
                lblBottomStatus.Text = "ASSESSMENT — Coach is establishing your starting point.";
                await _coachVoice.SpeakAndWaitAsync($"Welcome{operatorName}. Let's see where you are. I'll send some characters. Copy as many as you can. Listen.", token);
            }
            else
            {
                lblBottomStatus.Text = "TRAINING — Beginner teaching path.";
                // The welcome is skipped when resuming from a saved state.
                if (!_startingFromSavedResume)
                    await _coachVoice.SpeakAndWaitAsync($"Welcome{operatorName}. Let's begin your training. Listen.", token);

                if (_studentInputMode == StudentInputMode.Voice)
                {
                    await _coachVoice.SpeakAndWaitAsync("Respond only when the talk button turns green.", token);
                    await _coachVoice.SpeakAndWaitAsync("You can use these commands when needed.", token);
                    // The reminder cycle is restarted from index 0, and the timer is stopped
                    // before it is started so it begins afresh.
                    _commandReminderIntroSpoken = true;
                    _commandReminderIndex = 0;
                    UpdateTargetCommandReminder();
                    _commandReminderTimer.Stop();
                    _commandReminderTimer.Start();
                }
            }

            if (_assessmentMode)
            {
                await RunCurrentLessonItemAsync(token);
            }
            else
            {
                await ContinueRestoredNoviceLessonAsync(token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            lblBottomStatus.Text = "TRAINING ERROR — " + ex.Message;
            btnSpeak.Enabled = false;
        }
    }

    /// <summary>
    /// Teaches the current group: each character is spoken, then sent as CW three times, and the
    /// learner is then asked whether to repeat. The group is saved as TEACH resume state first. The
    /// empty-list guard matters because Math.Clamp below would throw when count - 1 is below its
    /// minimum of 0.
    /// </summary>
    private async Task RunBeginnerGroupTeachingAsync(CancellationToken token)
    {
        if (!_sessionActive || _activeLessonItems.Count == 0)
            return;

        SaveNoviceResumeState("TEACH");
        _coachVoice.SpeakTeaching("SENDING MORSE CHARACTERS...");
        _beginnerCopyPhase = false;
        SetTrainingResponseOpen(false);
        btnSpeak.Enabled = false;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        btnNewTarget.Visible = false;
        btnNewTarget.Enabled = false;
        btnNewTarget.Tag = null;
        ShowDecisionZones(false);

        var start = Math.Clamp(_beginnerGroupStart, 0, _activeLessonItems.Count - 1);
        // The end is clamped to at least the start. For example, start 3 and end 1 give a one-item
        // group at index 3.
        var end = Math.Clamp(_beginnerGroupEnd, start, _activeLessonItems.Count - 1);

        lblBottomStatus.Text = "TEACHING — Listen to the complete five-character group.";
        lblResponse.Text = "LISTEN ONLY";
        lblResponse.ForeColor = Color.FromArgb(234, 180, 62);

        for (var index = start; index <= end; index++)
        {
            // The token is checked at each item and each send, so a stop takes effect between
            // characters.
            token.ThrowIfCancellationRequested();
            var item = _activeLessonItems[index];

            // Items that are not characters are skipped in the teaching pass.
            if (item.Kind != LessonMaterialKind.Character)
                continue;

            _currentLessonItem = item;
            _currentTarget = item.Text;
            lblTarget.Text = item.Text;
            lblCoachMessage.Text = "SENDING — " + item.Text;

            await _coachVoice.SpeakAndWaitAsync(item.Text, token);
            SetDisplayedWpm(_wpm);
            await Task.Delay(1283, token);

            for (var repeat = 1; repeat <= 3; repeat++)
            {
                token.ThrowIfCancellationRequested();
                lblCoachMessage.Text = $"LISTEN — {item.Text}   {repeat} / 3";
                await SendCwTeachingRawAsync(item.Text, _wpm, _effectiveWpm, token);
                await Task.Delay(1283, token);
            }

            await Task.Delay(1710, token);
        }

        // The question receives the clamped range, which AskBeginnerGroupRepeatAsync stores back
        // into the group fields.
        await AskBeginnerGroupRepeatAsync(start, end, token);
    }

    /// <summary>
    /// Stores the range, raises the repeat flag and saves REPEAT resume state, so a resumed session
    /// comes back to this question. The target is set to "YES OR NO", and input is opened only
    /// after the prompt and only if the flag is still set.
    /// </summary>
    private async Task AskBeginnerGroupRepeatAsync(int start, int end, CancellationToken token)
    {
        _beginnerGroupStart = start;
        _beginnerGroupEnd = end;
        _awaitingBeginnerRepeatDecision = true;
        SaveNoviceResumeState("REPEAT");
        _beginnerCopyPhase = false;
        _currentTarget = "YES OR NO";
        SetTrainingResponseOpen(false);
        btnSpeak.Enabled = false;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);

        btnNewTarget.Visible = false;
        btnNewTarget.Enabled = false;
        btnNewTarget.Tag = null;

        lblTarget.Text = "REPEAT?";
        lblResponse.Text = "";
        lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
        lblCoachMessage.Text = "Shall I repeat this group?";
        lblBottomStatus.Text = "";

        await Task.Delay(475, token);
        await _coachVoice.SpeakAndWaitAsync("Shall I repeat this group?", token);
        token.ThrowIfCancellationRequested();

        if (_sessionActive && _awaitingBeginnerRepeatDecision)
        {
            SetTrainingResponseOpen(true);
            btnSpeak.Enabled = true;
        }
    }

    /// <summary>
    /// Starts the hidden copy exercise. It sets the copy phase, points _lessonIndex at the group's
    /// first item so RunCurrentLessonItemAsync begins there, and saves RESPONSE resume state. It
    /// also clears the current item and shows the repeat-lesson button, tagged REPEAT_BEGINNER.
    /// </summary>
    private async Task StartBeginnerGroupResponseAsync(int start, int end, CancellationToken token)
    {
        _beginnerGroupStart = start;
        _beginnerGroupEnd = end;
        _awaitingBeginnerRepeatDecision = false;
        _beginnerCopyPhase = true;
        _lessonIndex = start;
        _trainingTalkGreenReminderPending = true;
        SaveNoviceResumeState("RESPONSE");
        _currentLessonItem = null;

        btnSpeak.Enabled = false;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);

        lblTarget.Text = "YOUR RESPONSE";
        var replacedFont = lblTarget.Font;
        lblTarget.Font = new Font(lblTarget.Font.FontFamily, 28f, lblTarget.Font.Style);
        replacedFont.Dispose();
        lblResponse.Text = "COPY THE GROUP";
        lblCoachMessage.Text = "Repeat each character as you hear it.";
        lblBottomStatus.Text = "RESPONSE — CWC sends each character hidden, then asks you to respond.";

        await Task.Delay(1710, token);
        await _coachVoice.SpeakAndWaitAsync("I will now test you, listen.", token);

        btnNewTarget.Text = "REPEAT 5-CHAR LESSON";
        btnNewTarget.Tag = "REPEAT_BEGINNER";
        btnNewTarget.Visible = true;
        btnNewTarget.Enabled = true;

        await Task.Delay(475, token);
        await RunCurrentLessonItemAsync(token);
    }

    /// <summary>
    /// Replays the teaching for the current group on request. It works only on the beginner path,
    /// not during assessment or targeted weak-character practice. CW audio and speech are stopped
    /// and any pending decision is cleared before teaching starts again, and cancellation is
    /// ignored.
    /// </summary>
    private async Task RepeatBeginnerGroupAsync()
    {
        if (!_sessionActive || _assessmentMode || _targetedWeakPractice)
            return;

        try
        {
            btnNewTarget.Enabled = false;
            SetTrainingResponseOpen(false);
            btnSpeak.Enabled = false;

            _cwAudio.Stop();
            CancelActiveSpeech();
            _voiceAttempt = 0;
            _awaitingDecision = false;

            // The running sequence, such as the hidden response exercise, is cancelled so that
            // only the new teaching pass drives the lesson.
            CancelLessonSequence();
            _lessonCancellation = new CancellationTokenSource();

            lblBottomStatus.Text = "REPEAT LESSON — Listen to the five-character group again.";
            await RunBeginnerGroupTeachingAsync(_lessonCancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
