/*
 * Handles what happens after a microphone recording stops. The recording is recognized with local
 * Whisper, and the text is then routed through a fixed order of pending prompts: faster-speed
 * permission, student-error repeat, novice voice commands, then repeat and group decisions. Only
 * after that is it graded as an answer. Spoken commands are reduced by CleanVoiceCommand to
 * lowercase letter words and matched two adjacent words at a time by HasVoiceCommandPhrase, which
 * accepts listed mishearings and one-letter slips through CommandWordMatches and
 * LevenshteinDistance. Pause, save and quit share _novicePaused, _savedSessionParked,
 * _novicePauseContext and _quitReturnContext, which record where the learner was so a resume can
 * re-ask the repeat question or replay the item.
 */
using AlmeRel.HamRadio;
using AlmeRel.Evaluation;
using AlmeRel.Speech;
using AlmeRel.Training;
using AlmeRel.UI;

namespace AlmeRel;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Ends a recording, recognizes it and dispatches the text. Each branch in character-training
    /// preview returns as soon as one handler claims the text, so the order of the checks is the
    /// priority order. Text that no prompt or command claims in preview mode goes to
    /// HandleTrainingPreviewEvaluationAsync. In voice-check mode it is graded here instead, with
    /// retry and decision handling.
    /// </summary>
    private async Task StopSpeechAndProcessAsync()
    {
        // A second stop while one is already being processed finds _speechRecording false and does
        // nothing.
        if (!_speechRecording || _activeSpeechEngine == null)
        {
            return;
        }

        _speechSafetyTimer.Stop();
        _speechRecording = false;
        // Read before SetTrainingResponseOpen(false) closes the window, because
        // HandleNoviceVoiceCommandAsync accepts SET SPEED and REPEAT ITEM only if the window was
        // open when the learner spoke.
        bool noviceResponseWindowWasOpen = _trainerMode == TrainerMode.CharacterTrainingPreview &&
            _trainingResponseOpen;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        if (_trainerMode == TrainerMode.CharacterTrainingPreview)
        {
            SetTrainingResponseOpen(false);
        }
        btnSpeak.Enabled = false;
        lblResponse.Text = "PROCESSING...";
        lblCoachMessage.Text = "Checking your answer now.";
        lblBottomStatus.Text = "PROCESSING — Local Whisper recognition.";

        RecognitionResult speechResult;
        try
        {
            // The field is cleared before the await so no other path can reuse or stop this engine
            // while recognition runs; the local copy is disposed once recognition ends, even when
            // it fails.
            WhisperSpeechEngine engine = _activeSpeechEngine;
            _activeSpeechEngine = null;
            try { speechResult = await engine.StopAndRecognizeAsync(CancellationToken.None); }
            finally { engine.Dispose(); }
            // On a failed recognition the response window is reopened so the learner can simply
            // speak again, and nothing is graded.
            if (!speechResult.Success)
            {
                lblResponse.Text = "VOICE ERROR";
                lblResponse.ForeColor = Color.OrangeRed;
                lblCoachMessage.Text = "No clear result received.";
                lblBottomStatus.Text = speechResult.ErrorMessage ?? "Recognition failed.";
                SetTrainingResponseOpen(true);
                return;
            }

            // While the faster-speed question is pending, every utterance goes to it: an answer it
            // accepts ends here, anything else re-asks the question.
            if (_trainerMode == TrainerMode.CharacterTrainingPreview &&
                _awaitingFasterPermissionDecision)
            {
                if (TryResolveFasterPermission(speechResult.RawText))
                {
                    return;
                }

                await ReopenFasterPermissionPromptAsync();
                return;
            }

            // A pending student-error repeat question takes any text except a command that
            // IsStudentErrorRepeatValidCommand accepts; those fall through so novice commands such
            // as pause still work.
            if (_trainerMode == TrainerMode.CharacterTrainingPreview &&
                _awaitingStudentErrorRepeatDecision &&
                !IsStudentErrorRepeatValidCommand(speechResult.RawText))
            {
                await HandleStudentErrorRepeatDecisionAsync(speechResult.RawText);
                return;
            }

            if (_trainerMode == TrainerMode.CharacterTrainingPreview &&
                await HandleNoviceVoiceCommandAsync(
                    speechResult.RawText,
                    noviceResponseWindowWasOpen))
            {
                return;
            }

            // Reached when a valid command was heard but no novice command handled it; the repeat
            // question stays pending and the window reopens if the session is still running.
            if (_trainerMode == TrainerMode.CharacterTrainingPreview &&
                _awaitingStudentErrorRepeatDecision)
            {
                if (_sessionActive)
                {
                    SetTrainingResponseOpen(true);
                }

                return;
            }

            if (_trainerMode == TrainerMode.CharacterTrainingPreview &&
                _awaitingBeginnerRepeatDecision)
            {
                await HandleBeginnerRepeatDecisionAsync(
                    speechResult.RawText);
                return;
            }

            if (_trainerMode == TrainerMode.CharacterTrainingPreview &&
                _awaitingCompletedGroupRepeatDecision)
            {
                await HandleCompletedGroupRepeatDecisionAsync(
                    speechResult.RawText);
                return;
            }

            if (_trainerMode == TrainerMode.CharacterTrainingPreview &&
                _awaitingNextCharacterGroupDecision)
            {
                await HandleNextCharacterGroupDecisionAsync(
                    speechResult.RawText);
                return;
            }

            if (_trainerMode == TrainerMode.CharacterTrainingPreview &&
                !_awaitingBeginnerRepeatDecision &&
                HasVoiceCommandPhrase(
                    CleanVoiceCommand(speechResult.RawText),
                    "repeat item"))
            {
                await RepeatLastCwAsync();
                return;
            }

            // The raw text is normalized against the current target before comparison, and the
            // comparer also gets Whisper's confidence and alternatives.
            string normalized = HamNormalizer.NormalizeForExpectedTarget(
                speechResult.RawText,
                _currentTarget);

            EvaluationResult result = ResponseComparer.Evaluate(
                _currentTarget,
                normalized,
                speechResult.Confidence,
                speechResult.Alternatives);

            // Preview mode has its own grading flow; the code below applies only to the
            // voice-check mode.
            if (_trainerMode == TrainerMode.CharacterTrainingPreview)
            {
                await HandleTrainingPreviewEvaluationAsync(
                    result,
                    speechResult.RawText,
                    normalized);
                return;
            }

            // A correct answer counts toward _completed and _correct, and also toward first-try or
            // retry passes depending on how many misses came before it on this target.
            if (result.Assessment == SpeechAssessmentLevel.Pass)
            {
                _completed++;
                _correct++;
                if (_voiceAttempt == 0)
                {
                    _firstTryPasses++;
                }
                else
                {
                    _retryPasses++;
                }

                lblResponse.Text = "Correct!";
                lblResponse.ForeColor = RadioTheme.Green;
                // Without a current operator, fixed feedback is used; otherwise the coach engine
                // records the success for that operator and target, flagging whether a retry was
                // needed.
                CoachFeedback coachFeedback = _currentOperator is null
                    ? new CoachFeedback(_voiceAttempt == 0 ? "Great copy, OM!" : "Nice recovery, OM!")
                    : _coachEngine.RecordCorrect(
                        _currentOperator.Id,
                        _currentTarget,
                        wasRetry: _voiceAttempt > 0);
                lblCoachMessage.Text = coachFeedback.DisplayText;
                lblBottomStatus.Text = "PASS — Coach is preparing the next target.";
                btnSpeak.Text = "MIC OFF";
                btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
                btnSpeak.Enabled = false;
                _voiceAttempt = 0;
                _awaitingDecision = false;
                ShowDecisionZones(false);
                UpdateStats();
                CoachFeedback? momentumFeedback = GetVoiceCheckMomentum();
                // Momentum feedback replaces the message only when the coach feedback has nothing
                // to speak; otherwise the coach's spoken text wins, and the generic positive
                // phrase is the fallback.
                if (momentumFeedback is not null &&
                    string.IsNullOrWhiteSpace(coachFeedback.SpokenText))
                {
                    lblCoachMessage.Text = momentumFeedback.DisplayText;
                    if (!string.IsNullOrWhiteSpace(momentumFeedback.SpokenText))
                    {
                        _coachVoice.SpeakTeaching(momentumFeedback.SpokenText);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(coachFeedback.SpokenText))
                {
                    _coachVoice.SpeakTeaching(coachFeedback.SpokenText);
                }
                else
                {
                    _coachVoice.SpeakPositive(_correct, _completed);
                }
                // After the 900 ms pause the state is checked again, since the learner may have
                // stopped the session, switched mode or opened a decision during the wait.
                await Task.Delay(900);
                if (_sessionActive && _trainerMode == TrainerMode.VoiceCheck && !_awaitingDecision)
                {
                    NextTarget();
                }

                return;
            }

            // Misses count up per target. The first miss (attempt 1) offers a free retry; the
            // second and any later miss (attempt 2 and up) ask the learner to decide who was
            // wrong.
            _voiceAttempt++;

            if (_voiceAttempt == 1)
            {
                lblResponse.Text = "PLEASE TRY AGAIN";
                lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
                lblCoachMessage.Text = "No penalty. Give that one another try.";
                lblBottomStatus.Text = "I didn't catch that clearly. No penalty — press TRY AGAIN.";
                btnSpeak.Text = "MIC ON";
                btnSpeak.Enabled = true;
                _coachVoice.SpeakTryAgain();
                return;
            }

            lblResponse.Text = "YOU DECIDE";
            lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
            lblCoachMessage.Text = "Choose STUDENT WRONG or COACH WRONG";
            lblBottomStatus.Text = "Still uncertain — choose what happened.";
            btnSpeak.Text = "MIC ON";
            btnSpeak.Enabled = true;
            _awaitingDecision = true;
            ShowDecisionZones(true);
        }
        catch (OperationCanceledException)
        {
            // A lesson part started by this answer was cancelled by STOP, a drill or REPEAT
            // LESSON, which have already set the screen.
        }
        catch (Exception ex)
        {
            // Any exception restores a usable speak button, labelled TRY AGAIN if this target
            // already had a miss, and shows the exception message in the status bar.
            btnSpeak.Text = _voiceAttempt > 0 ? "TRY AGAIN" : "SPEAK";
            btnSpeak.Enabled = true;
            lblResponse.Text = "ERROR";
            lblResponse.ForeColor = Color.OrangeRed;
            lblCoachMessage.Text = "";
            lblBottomStatus.Text = ex.Message;
        }
    }

    /// <summary>
    /// Shows one command hint per call, cycling through the list: with nine commands, the tenth
    /// call shows REPEAT ITEM again.
    /// </summary>
    private void UpdateTargetCommandReminder()
    {
        string[] commands = ["REPEAT ITEM", "REPEAT LESSON", "REPEAT SESSION", "RESTART SESSION", "SET SPEED x", "PAUSE SESSION", "RESUME SESSION", "SAVE SESSION", "QUIT SESSION"];

        // Post-increment means the index stored in the field is always one ahead of the hint now
        // shown.
        lblTargetCommandHint.Text = commands[_commandReminderIndex++ % commands.Length];
    }

    /// <summary>
    /// Same rotation as the target reminder, with its own index, over the callsign-mode commands.
    /// </summary>
    private void UpdateCallsignCommandReminder()
    {
        string[] commands =
        [
            "REPEAT ITEM",
            "SET SPEED x",
            "QUIT CALLSIGN"
        ];

        lblTargetCommandHint.Text = commands[
            _callsignCommandReminderIndex++ % commands.Length];
    }

    /// <summary>
    /// Rotates the QSO-mode hints using a separate index, so switching modes does not disturb
    /// another mode's position.
    /// </summary>
    private void UpdateQsoCommandReminder()
    {
        string[] commands =
        [
            "REPEAT ITEM",
            "SET SPEED x",
            "QUIT QSO"
        ];

        lblTargetCommandHint.Text = commands[
            _qsoCommandReminderIndex++ % commands.Length];
    }

    /// <summary>
    /// Rotates the work-me hints with its own index, written straight into the hint label.
    /// </summary>
    private void UpdateWorkMeCommandReminder()
    {
        string[] commands =
        [
            "REPEAT ITEM",
            "SET SPEED x",
            "QUIT WORK ME"
        ];

        lblTargetCommandHint.Text = commands[
            _workMeCommandReminderIndex++ % commands.Length];
    }

    /// <summary>
    /// Returns true when the text was consumed as a command or prompt answer, including cases where
    /// it was heard but ignored or re-prompted. False means the caller should treat it as an
    /// answer. While a decision, quit confirmation or pause is pending, every utterance is
    /// consumed.
    /// </summary>
    private async Task<bool> HandleNoviceVoiceCommandAsync(
        string rawText,
        bool responseWindowWasOpen)
    {
        string spoken = CleanVoiceCommand(rawText);

        // During a coach-or-student decision only those answers count; "student" or "coach" must
        // be the whole utterance, or the word must be followed by error or wrong. Anything else
        // re-asks the question.
        if (_awaitingDecision)
        {
            bool studentCommand = spoken.Equals("student", StringComparison.Ordinal) ||
                HasVoiceCommandPhrase(spoken, "student error") ||
                HasVoiceCommandPhrase(spoken, "student wrong");
            bool coachCommand = spoken.Equals("coach", StringComparison.Ordinal) ||
                HasVoiceCommandPhrase(spoken, "coach error") ||
                HasVoiceCommandPhrase(spoken, "coach wrong");

            if (studentCommand)
            {
                ResolveTrainingPreviewDecision(true);
                return true;
            }

            if (coachCommand)
            {
                ResolveTrainingPreviewDecision(false);
                return true;
            }

            lblResponse.Text = "";
            lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
            lblCoachMessage.Text = "Was the error coach or student?";
            lblBottomStatus.Text = "";
            SetTrainingResponseOpen(true);
            return true;
        }

        // The raw text is passed rather than the cleaned one, because cleaning turns digits into
        // spaces and would remove the spoken speed number.
        if (responseWindowWasOpen &&
            TryParseVoiceCheckSpeed(rawText, out int updatedWpm))
        {
            _wpm = updatedWpm;
            // Effective speed never exceeds character speed. Example: at 20 WPM with 15 effective,
            // SET SPEED 12 lowers both to 12, while SET SPEED 25 leaves effective at 15.
            if (_effectiveWpm > _wpm)
            {
                _effectiveWpm = _wpm;
            }

            SetDisplayedWpm(_wpm);
            lblTopWpm.Text = _wpm.ToString();
            lblEffective.Text = _effectiveWpm.ToString("0.0");
            lblTopEffective.Text = _effectiveWpm.ToString("0.0");

            if (_currentOperator is not null)
            {
                _currentOperator.CurrentCharacterWpm = _wpm;
                _currentOperator.CurrentEffectiveWpm = _effectiveWpm;
            }

            lblResponse.Text = $"SET SPEED {_wpm}";
            lblResponse.ForeColor = RadioTheme.Green;
            lblCoachMessage.Text = $"Current CW speed set to {_wpm} WPM.";
            lblBottomStatus.Text = $"SET SPEED {_wpm} — Adaptive training remains active.";
            await _coachVoice.SpeakAndWaitAsync($"Speed set to {_wpm} words per minute.", CancellationToken.None);
            SetTrainingResponseOpen(true);
            return true;
        }

        // While the quit question is open, answers are judged word by word. "know" is accepted as
        // a mishearing of "no".
        if (_awaitingQuitConfirmation)
        {
            string[] responseWords = spoken.Split(
                ' ',
                StringSplitOptions.RemoveEmptyEntries);
            // Declining is checked first, so an utterance holding both yes and no counts as no.
            // "yes please" quits with a save, "no thanks" resumes, and "maybe" asks again.
            bool declined = responseWords.Any(w => w is "no" or "nope" or "negative" or "know") ||
                spoken.Contains("do not", StringComparison.Ordinal) ||
                spoken.Contains("dont", StringComparison.Ordinal);

            if (!declined && responseWords.Any(w => w is "yes" or "yeah" or "yep" or "sure" or "okay" or "ok"))
            {
                _awaitingQuitConfirmation = false;
                await SaveAndQuitNoviceSessionAsync();
                return true;
            }

            // On NO, the context saved by AskQuitConfirmationAsync decides the return path: re-ask
            // the repeat question, replay the current item, or just reopen the window. A quit
            // asked from a pause resumes the session, so the pause is cleared as well.
            if (declined)
            {
                NovicePauseContext returnContext = _quitReturnContext;
                _awaitingQuitConfirmation = false;
                _quitReturnContext = NovicePauseContext.None;
                _novicePaused = false;
                _savedSessionParked = false;
                _novicePauseContext = NovicePauseContext.None;
                SetTrainingResponseOpen(false);
                lblCoachMessage.Text = "Let's continue.";
                await _coachVoice.SpeakAndWaitAsync("Resuming session.", CancellationToken.None);
                if (returnContext == NovicePauseContext.AwaitingRepeatDecision)
                {
                    _awaitingBeginnerRepeatDecision = true;
                    lblTarget.Text = "REPEAT?";
                    lblResponse.Text = "";
                    lblCoachMessage.Text = "Shall I repeat? Say YES or NO.";
                    lblBottomStatus.Text = "REPEAT LESSON? — MIC ON • Say YES or NO.";
                    SetTrainingResponseOpen(true);
                }
                else if (_currentLessonItem is not null)
                {
                    await RepeatLastCwAsync();
                }
                else
                {
                    SetTrainingResponseOpen(true);
                }
                return true;
            }

            lblResponse.Text = "";
            lblCoachMessage.Text = "Do you want to quit?";
            await _coachVoice.SpeakAndWaitAsync("Do you want to quit?", CancellationToken.None);
            SetTrainingResponseOpen(true);
            return true;
        }

        // While paused or parked, only resume, continue, save, quit and stop are acted on;
        // everything else gets a reminder of the valid commands.
        if (_novicePaused)
        {
            if (HasVoiceCommandPhrase(spoken, "resume session") ||
                HasVoiceCommandPhrase(spoken, "continue session"))
            {
                NovicePauseContext returnContext = _novicePauseContext;
                _novicePaused = false;
                _savedSessionParked = false;
                _novicePauseContext = NovicePauseContext.None;
                SetTrainingResponseOpen(false);
                lblResponse.Text = "RESUMING";
                lblCoachMessage.Text = "Let's continue.";
                await _coachVoice.SpeakAndWaitAsync("Let's continue.", CancellationToken.None);

                // Resuming restores what the learner was doing at pause time. A pending repeat
                // question is asked again, and an awaited answer replays the item's CW. The item
                // is replayed only if an item is still set.
                if (returnContext == NovicePauseContext.AwaitingRepeatDecision)
                {
                    _awaitingBeginnerRepeatDecision = true;
                    lblTarget.Text = "REPEAT?";
                    lblResponse.Text = "";
                    lblCoachMessage.Text = "Shall I repeat? Say YES or NO.";
                    lblBottomStatus.Text = "REPEAT LESSON? — MIC ON • Say YES or NO.";
                    SetTrainingResponseOpen(true);
                }
                else if (returnContext == NovicePauseContext.AwaitingAnswer &&
                    _currentLessonItem is not null)
                {
                    await RepeatLastCwAsync();
                }
                else
                {
                    SetTrainingResponseOpen(true);
                }
                return true;
            }

            if (HasVoiceCommandPhrase(spoken, "save session"))
            {
                await SaveAndParkNoviceSessionAsync();
                return true;
            }

            if (HasVoiceCommandPhrase(spoken, "quit session"))
            {
                await AskQuitConfirmationAsync();
                return true;
            }

            // Stopping from a pause clears the pause state first, so the next session does not
            // start paused.
            if (HasVoiceCommandPhrase(spoken, "stop session"))
            {
                _novicePaused = false;
                _novicePauseContext = NovicePauseContext.None;
                StopSession();
                return true;
            }

            // The reminder depends on whether the session was only paused or saved and parked.
            lblBottomStatus.Text = _savedSessionParked
                ? "SAVED — MIC ON • Say CONTINUE SESSION or RESUME SESSION when you return."
                : "PAUSED — MIC ON • Say RESUME SESSION or STOP SESSION.";
            SetTrainingResponseOpen(true);

            return true;
        }

        // The pause context records whether a repeat question or an answer was pending, so resume
        // can return to the same point.
        if (HasVoiceCommandPhrase(spoken, "pause session"))
        {
            _novicePauseContext = _awaitingBeginnerRepeatDecision
                ? NovicePauseContext.AwaitingRepeatDecision
                : NovicePauseContext.AwaitingAnswer;
            _novicePaused = true;
            _savedSessionParked = false;
            lblTarget.Text = "PAUSED";
            lblResponse.Text = "SESSION PAUSED";
            lblCoachMessage.Text = "Say RESUME SESSION when you're ready, or STOP SESSION to end the session.";
            lblBottomStatus.Text = "PAUSED — MIC ON • Say RESUME SESSION or STOP SESSION.";
            await _coachVoice.SpeakAndWaitAsync(InputModePrompt(
                "Session paused. When talk is green, say resume session when you're ready.",
                "Session paused. Type RESUME SESSION when ready."), CancellationToken.None);
            SetTrainingResponseOpen(true);
            return true;
        }

        if (HasVoiceCommandPhrase(spoken, "save session"))
        {
            await SaveAndParkNoviceSessionAsync();
            return true;
        }

        if (HasVoiceCommandPhrase(spoken, "quit session"))
        {
            await AskQuitConfirmationAsync();
            return true;
        }

        if (HasVoiceCommandPhrase(spoken, "stop session"))
        {
            StopSession();
            return true;
        }

        // REPEAT ITEM is always consumed, but the item replays only if the window was open when
        // spoken, no repeat question or pause is pending, and an item exists.
        if (HasVoiceCommandPhrase(spoken, "repeat item"))
        {
            if (responseWindowWasOpen &&
                !_awaitingBeginnerRepeatDecision &&
                !_novicePaused &&
                _currentLessonItem is not null)
            {
                await _coachVoice.SpeakAndWaitAsync("Repeating item.", CancellationToken.None);
                await RepeatLastCwAsync();
            }

            return true;
        }

        // Restarting or repeating a session applies only to a running regular lesson with items;
        // assessment and targeted weak practice ignore these commands while still consuming them.
        bool lessonSessionCommand = _sessionActive &&
            !_assessmentMode &&
            !_targetedWeakPractice &&
            _activeLessonItems.Count > 0;

        // Restart stops CW audio and any active speech, resets counters and flags, and teaches
        // again from the first group.
        if (HasVoiceCommandPhrase(spoken, "restart session"))
        {
            if (lessonSessionCommand)
            {
                SetTrainingResponseOpen(false);
                _cwAudio.Stop();
                CancelActiveSpeech();
                _voiceAttempt = 0;
                _lessonFailures = 0;
                _awaitingDecision = false;
                _awaitingBeginnerRepeatDecision = false;
                _lessonIndex = 0;
                _beginnerGroupStart = 0;
                // The first group covers up to five items, indices 0 to 4. With 3 items the end is
                // 2. The Count > 0 check above keeps the end from going negative.
                _beginnerGroupEnd = Math.Min(4, _activeLessonItems.Count - 1);
                _beginnerCopyPhase = false;
                lblResponse.Text = "RESTART SESSION";
                lblBottomStatus.Text = "RESTART SESSION — Starting this session over from the beginning.";
                // A cancelled token source cannot be reused, so a fresh one is made when the old
                // one was cancelled or never created.
                if (_lessonCancellation is null || _lessonCancellation.IsCancellationRequested)
                {
                    _lessonCancellation = new CancellationTokenSource();
                }
                await _coachVoice.SpeakAndWaitAsync("Starting session.", CancellationToken.None);
                await RunBeginnerGroupTeachingAsync(_lessonCancellation.Token);
            }

            return true;
        }

        // Does the same reset as restart, and additionally clears the completed-group repeat
        // prompt flags.
        if (HasVoiceCommandPhrase(spoken, "repeat session"))
        {
            if (lessonSessionCommand)
            {
                SetTrainingResponseOpen(false);
                _cwAudio.Stop();
                CancelActiveSpeech();
                _voiceAttempt = 0;
                _lessonFailures = 0;
                _awaitingDecision = false;
                _awaitingBeginnerRepeatDecision = false;
                _awaitingCompletedGroupRepeatDecision = false;
                _skipCompletedGroupRepeatPromptOnce = false;
                _lessonIndex = 0;
                _beginnerGroupStart = 0;
                _beginnerGroupEnd = Math.Min(4, _activeLessonItems.Count - 1);
                _beginnerCopyPhase = false;
                lblResponse.Text = "REPEAT SESSION";
                lblBottomStatus.Text = "REPEAT SESSION — Restarting this session from the beginning.";
                if (_lessonCancellation is null || _lessonCancellation.IsCancellationRequested)
                {
                    _lessonCancellation = new CancellationTokenSource();
                }
                await _coachVoice.SpeakAndWaitAsync("Starting session.", CancellationToken.None);
                await RunBeginnerGroupTeachingAsync(_lessonCancellation.Token);
            }

            return true;
        }

        // Repeats the current group only during a running session on a character item when no
        // repeat question is pending.
        if (HasVoiceCommandPhrase(spoken, "repeat lesson"))
        {
            if (_sessionActive &&
                !_awaitingBeginnerRepeatDecision &&
                _currentLessonItem?.Kind == LessonMaterialKind.Character)
            {
                await _coachVoice.SpeakAndWaitAsync("Repeating lesson.", CancellationToken.None);
                await RepeatBeginnerGroupAsync();
            }

            return true;
        }

        // No command matched, so the caller treats the text as an answer.
        return false;
    }

    /// <summary>
    /// Saves resume data and keeps the session active but parked, with the mic listening for
    /// CONTINUE SESSION or RESUME SESSION. It does nothing if no session is running.
    /// </summary>
    private async Task SaveAndParkNoviceSessionAsync()
    {
        if (!_sessionActive)
        {
            return;
        }

        NovicePauseContext context = _awaitingBeginnerRepeatDecision
            ? NovicePauseContext.AwaitingRepeatDecision
            : NovicePauseContext.AwaitingAnswer;

        // The phase string stored with the resume state is REPEAT for a pending repeat question,
        // WORD for a word item, and otherwise RESPONSE or TEACH depending on the copy phase.
        string phase;
        if (context == NovicePauseContext.AwaitingRepeatDecision)
        {
            phase = "REPEAT";
        }
        else if (_currentLessonItem?.Kind == LessonMaterialKind.Word)
        {
            phase = "WORD";
        }
        else
        {
            phase = _beginnerCopyPhase ? "RESPONSE" : "TEACH";
        }

        // Pause flags are set and the window closed before saving, so the saved state and the
        // screen agree. The window reopens only after the spoken confirmation ends.
        _novicePauseContext = context;
        _novicePaused = true;
        _savedSessionParked = true;
        SetTrainingResponseOpen(false);
        SaveNoviceResumeState(phase);

        lblTarget.Text = "SAVED";
        lblResponse.Text = "SESSION PARKED";
        lblCoachMessage.Text = InputModePrompt(
            "Your progress has been saved. When talk is green, say continue session when you are ready.",
            "Your progress has been saved. Type CONTINUE SESSION when ready.");
        lblBottomStatus.Text = "SAVED — CWC will keep listening for CONTINUE SESSION or RESUME SESSION.";

        await _coachVoice.SpeakAndWaitAsync(
            InputModePrompt(
                "Your progress has been saved. When talk is green, say continue session when you are ready.",
                "Your progress has been saved. Type CONTINUE SESSION when ready."),
            CancellationToken.None);

        SetTrainingResponseOpen(true);
    }

    /// <summary>
    /// Remembers what was pending before asking, so a NO answer can return to the same point. The
    /// window stays closed while the question is spoken.
    /// </summary>
    private async Task AskQuitConfirmationAsync()
    {
        _quitReturnContext = _awaitingBeginnerRepeatDecision
            ? NovicePauseContext.AwaitingRepeatDecision
            : NovicePauseContext.AwaitingAnswer;
        _awaitingQuitConfirmation = true;
        SetTrainingResponseOpen(false);
        lblTarget.Text = "QUIT SESSION?";
        lblResponse.Text = "";
        lblCoachMessage.Text = "Do you want to quit?";
        lblBottomStatus.Text = "QUIT CONFIRMATION — CWC is asking for YES or NO.";
        await _coachVoice.SpeakAndWaitAsync("Do you want to quit?", CancellationToken.None);
        SetTrainingResponseOpen(true);
    }

    /// <summary>
    /// Saves resume data and ends the session, unlike the park path, which keeps listening.
    /// </summary>
    private async Task SaveAndQuitNoviceSessionAsync()
    {
        if (!_sessionActive)
        {
            return;
        }

        string phase = GetCurrentNoviceResumePhase();
        // When paused, the recorded pause context decides the phase instead of
        // GetCurrentNoviceResumePhase, using the same REPEAT, WORD, RESPONSE or TEACH rule as the
        // park path.
        if (_novicePaused)
        {
            if (_novicePauseContext == NovicePauseContext.AwaitingRepeatDecision)
            {
                phase = "REPEAT";
            }
            else if (_novicePauseContext == NovicePauseContext.AwaitingAnswer)
            {
                phase = _currentLessonItem?.Kind == LessonMaterialKind.Word
                    ? "WORD"
                    : _beginnerCopyPhase ? "RESPONSE" : "TEACH";
            }
        }

        SetTrainingResponseOpen(false);
        SaveNoviceResumeState(phase);
        lblResponse.Text = "SAVED";
        lblCoachMessage.Text = "Your progress has been saved.";
        lblBottomStatus.Text = "SESSION SAVED — Ending training session.";
        await _coachVoice.SpeakAndWaitAsync("Your progress has been saved. See you next time.", CancellationToken.None);

        // Pause state is cleared before StopSession so a later start is not paused.
        _novicePaused = false;
        _savedSessionParked = false;
        _novicePauseContext = NovicePauseContext.None;
        StopSession();
        // Written after StopSession so these are the final texts shown.
        lblResponse.Text = "SESSION SAVED";
        lblCoachMessage.Text = "Your progress is saved. Press START SESSION when ready.";
        lblBottomStatus.Text = "SESSION SAVED — START SESSION is available when you are ready.";
    }

    /// <summary>
    /// Lowercases the text, turns every character that is not a letter or whitespace into a space,
    /// and collapses runs of spaces. Example: "Repeat, item!" becomes "repeat item", and "set speed
    /// 20" becomes "set speed". Empty or whitespace input gives an empty string.
    /// </summary>
    private static string CleanVoiceCommand(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return string.Empty;
        }

        string cleaned = new(rawText.ToLowerInvariant()
            .Select(ch => char.IsLetter(ch) || char.IsWhiteSpace(ch) ? ch : ' ')
            .ToArray());
        return string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Decides whether a cleaned utterance names the student (true) or the coach (false). It
    /// accepts listed mishearings, any word of four or more letters within one edit of the owner
    /// word, or an owner-plus-error or owner-plus-wrong phrase.
    /// </summary>
    private static bool MatchesDecisionOwner(string cleanedCommand, bool studentOwner)
    {
        if (string.IsNullOrWhiteSpace(cleanedCommand))
        {
            return false;
        }

        string[] tokens = cleanedCommand.Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries);
        // Exact alias check first, such as "couch" or "coke" for coach.
        string[] aliases = studentOwner
            ? ["student", "students", "studant", "studend"]
            : ["coach", "coaches", "couch", "coached", "coats", "coke"];

        foreach (string token in tokens)
        {
            if (aliases.Any(owner =>
                    token.Equals(owner, StringComparison.Ordinal)))
            {
                return true;
            }

            string wanted = studentOwner ? "student" : "coach";
            // Example: "studen" is one deletion from "student", so it matches. "cach" is one
            // substitution from "coach" and matches too. Three-letter words never match this way.
            if (token.Length >= 4 &&
                LevenshteinDistance(token, wanted) <= 1)
            {
                return true;
            }
        }

        return studentOwner
            ? HasVoiceCommandPhrase(cleanedCommand, "student error") ||
              HasVoiceCommandPhrase(cleanedCommand, "student wrong")
            : HasVoiceCommandPhrase(cleanedCommand, "coach error") ||
              HasVoiceCommandPhrase(cleanedCommand, "coach wrong");
    }

    /// <summary>
    /// Matches a two-word phrase against any two adjacent words. "please repeat item" matches
    /// "repeat item", but "repeat the item" does not. Phrases that are not exactly two words always
    /// return false.
    /// </summary>
    private static bool HasVoiceCommandPhrase(
        string cleanedCommand,
        string phrase)
    {
        if (string.IsNullOrWhiteSpace(cleanedCommand) ||
            string.IsNullOrWhiteSpace(phrase))
        {
            return false;
        }

        string[] tokens = cleanedCommand.Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries);
        string[] phraseTokens = phrase.Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries);
        if (phraseTokens.Length != 2 || tokens.Length < 2)
        {
            return false;
        }

        // Scans each adjacent pair; the loop stops one short of the end because it reads tokens[i
        // + 1].
        for (int i = 0; i < tokens.Length - 1; i++)
        {
            if (CommandWordMatches(tokens[i], phraseTokens[0]) &&
                CommandWordMatches(tokens[i + 1], phraseTokens[1]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Compares one heard word with one command word: exact match first, then a fixed list of known
    /// mishearings for that command word, then a one-edit tolerance.
    /// </summary>
    private static bool CommandWordMatches(string heard, string wanted)
    {
        if (heard.Equals(wanted, StringComparison.Ordinal))
        {
            return true;
        }

        string[] aliases = wanted switch
        {
            "save" => ["safe", "saved", "saves"],
            "continue" => ["continued", "continuing", "continues"],
            "pause" => ["paws", "paused", "cause"],
            "resume" => ["resumed", "resuming", "presume"],
            "quit" => ["quite", "quits", "quick"],
            "repeat" => ["repeats", "repeated"],
            "session" => ["section", "sessions", "cession"],
            "item" => ["items", "idem", "adam"],
            "lesson" => ["lessen", "lessons"],
            "student" => ["students"],
            "coach" => ["couch", "coaches"],
            "wrong" => ["wrongly"],
            "error" => ["errors", "err", "era"],
            _ => []
        };

        if (aliases.Any(a => heard.Equals(a, StringComparison.Ordinal)))
        {
            return true;
        }

        // The edit tolerance applies only when the wanted word has at least five letters and the
        // heard word at least four. So "sesion" matches session, while four-letter words like quit
        // or item rely on their alias lists.
        return wanted.Length >= 5 &&
            heard.Length >= 4 &&
            LevenshteinDistance(heard, wanted) <= 1;
    }

    /// <summary>
    /// Edit distance counting single-character insertions, deletions and substitutions, computed
    /// row by row with two arrays. Example: "couch" to "coach" is 1, one substitution.
    /// </summary>
    private static int LevenshteinDistance(string a, string b)
    {
        // The first row is the distance from an empty prefix of a to each prefix of b, which is
        // just the prefix length.
        var previous = Enumerable.Range(0, b.Length + 1).ToArray();
        var current = new int[b.Length + 1];

        for (int row = 1; row <= a.Length; row++)
        {
            current[0] = row;
            for (int column = 1; column <= b.Length; column++)
            {
                // Each cell takes the cheapest of an insertion (left + 1), a deletion (above + 1),
                // or a match or substitution (diagonal plus 0 or 1).
                int substitution = a[row - 1] == b[column - 1] ? 0 : 1;
                current[column] = Math.Min(
                    Math.Min(current[column - 1] + 1, previous[column] + 1),
                    previous[column - 1] + substitution);
            }

            (previous, current) = (current, previous);
        }

        // After the final swap, previous holds the last computed row, so its last cell is the full
        // distance. With an empty a the loop never runs and the result is b's length.
        return previous[b.Length];
    }
}
