/*
 * Keeps a beginner's character lesson going across sessions and records its results.
 * SaveNoviceResumeState turns the lesson position, group bounds, flags, counters and item list
 * into JSON, which goes to the database and onto _currentOperator. TryLoadNoviceResumeState reads
 * that JSON back. RestoreNoviceResumeState clamps it into the live fields and sets
 * _restoredResumePhase, which ContinueRestoredNoviceLessonAsync uses once to pick where to
 * re-enter. The returning-student prompt asks YES or NO by keyboard or Whisper speech, then
 * resumes, starts fresh, or returns home. The rest builds word practice from learned letters and
 * writes per-character progress, prompt outcomes and session totals.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using AlmeRel.Models;
using AlmeRel.Speech;
using AlmeRel.Training;

namespace AlmeRel;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns up to six word items built only from letters learned so far. The fixed starter words
    /// come first, then up to three random words that use a letter from the current group, then
    /// random learned-only words until there are six. For example, with A, T, E, N learned and E, N
    /// in the current group, AT, TEN and ANT pass, three words such as NET, TEA and TENT follow,
    /// and no top-up is needed. The list can be shorter, or empty, when too few candidates qualify.
    /// </summary>
    private IReadOnlyList<LessonMaterial> BuildFollowOnWordPractice()
    {
        // Learned letters are all character items from the start of the lesson through
        // _beginnerGroupEnd, capped at the list length. SelectMany splits each item's text into
        // single uppercase characters.
        var learned = _activeLessonItems
            .Take(Math.Min(_beginnerGroupEnd + 1, _activeLessonItems.Count))
            .Where(item => item.Kind == LessonMaterialKind.Character)
            .SelectMany(item => item.Text.ToUpperInvariant())
            .ToHashSet();
        // The current group is the inclusive range _beginnerGroupStart.._beginnerGroupEnd. If the
        // end is before the start, Take(0) leaves this set empty, so no current-group words
        // qualify and the top-up fills the list.
        var currentGroup = _activeLessonItems
            .Skip(Math.Max(0, _beginnerGroupStart))
            .Take(Math.Max(0, _beginnerGroupEnd - _beginnerGroupStart + 1))
            .Where(item => item.Kind == LessonMaterialKind.Character)
            .SelectMany(item => item.Text.ToUpperInvariant())
            .ToHashSet();
        // Candidates are uppercase, so they match the uppercased letter sets directly. A word is
        // used only when every one of its letters has been learned.
        var candidates = new[]
        {
            "AT","TEN","ANT","TIN","TAN","NET","TEA","EAT","ATE","TIE","TENT","TINT","NINE","INN","TINE",
            "IT","IN","AN","NEAT","ANTI","CAT","CAN","MAN","MAT","MEN","MET","MEAN","TEAM","MEAT","TIME",
            "MINE","MAIN","NAME","ITEM","LINE","LATE","LEAN","LANE","TALE","TALL","CALL","CELL","NICE",
            "ICE","RICE","RAIN","TRAIN","RATE","TIRE","TIER","FINE","FIRE","FAIR","FAN","FAT","FIT","PIN",
            "PAN","PEN","PET","PAIN","PINE","PLAIN","PLANE","PLAN","PART","PAIR","RAN","RAT","RANT","CAR",
            "CARE","CART","CARD","DEAR","DEER","DATE","DATA","EDIT","IDEA","SIDE","SITE","SIT","SAT","SEA",
            "SEAT","SET","SENT","SAND","HAND","HAT","HIT","HEAT","HINT","HIRE","HAIR","BAT","BAN","BIT",
            "BET","BEAT","BEAN","BOAT","BAND","GAIN","GAME","GATE","GET","GENT","GOAT","VAN","VET","VIA",
            "VINE","VITAL","JAM","JET","JIN","JIVE","QUIT","QUIET","QUITE","WET","WIN","WAIT","WANT","WENT",
            "YET","YEA","YEAR","ZIT","ZONE","ZERO","FOX","FIX","TAX","BOX","SIX","MIX"
        };
        var result = new List<string>();
        // The starter words keep their fixed order and open the list whenever all their letters
        // are learned.
        result.AddRange(new[] { "AT", "TEN", "ANT" }
            .Where(word => word.All(learned.Contains))
            .Distinct(StringComparer.OrdinalIgnoreCase));

        // Ordering by _random.Next() shuffles the qualifying words, so each call can choose a
        // different three. Words already in the result are skipped so nothing repeats.
        var currentGroupWords = candidates
            .Where(word => word.All(learned.Contains))
            .Where(word => word.Any(currentGroup.Contains))
            .Where(word => !result.Contains(word, StringComparer.OrdinalIgnoreCase))
            .OrderBy(_ => _random.Next())
            .Take(3)
            .ToList();
        result.AddRange(currentGroupWords);

        // The top-up drops the current-group requirement and takes only as many words as are
        // needed to reach six.
        if (result.Count < 6)
        {
            result.AddRange(candidates
                .Where(word => word.All(learned.Contains))
                .Where(word => !result.Contains(word, StringComparer.OrdinalIgnoreCase))
                .OrderBy(_ => _random.Next())
                .Take(6 - result.Count));
        }

        return result
            .Select(word => new LessonMaterial(word, LessonMaterialKind.Word))
            .ToList();
    }
    /// <summary>
    /// Ends a finished lesson. It shows one of three completion messages (assessment with targeted
    /// practice, assessment only, or beginner cycle), closes input, closes the session record, and
    /// stores a final resume marker. It then marks the session inactive and speaks a closing line.
    /// </summary>
    private async Task FinishTrainingPreviewAsync(CancellationToken token, string? completionNotes = null)
    {
        lblTarget.Text = "COMPLETE";
        lblResponse.Text = "GREAT JOB";
        lblResponse.ForeColor = ColorTranslator.FromHtml("#70E23C");
        if (_assessmentMode && _targetedWeakPractice)
        {
            // Weak characters are sorted only for this label. The default notes list them in
            // stored order.
            var reinforced = string.Join(", ", _assessmentWeakCharacters.OrderBy(x => x));
            lblCoachMessage.Text = $"Assessment complete • reinforced: {reinforced}";
            lblBottomStatus.Text = "TRAINING COMPLETE — Assessment and targeted practice finished.";
        }
        else if (_assessmentMode)
        {
            lblCoachMessage.Text = $"Assessment complete • starting point {_wpm} WPM";
            lblBottomStatus.Text = "ASSESSMENT COMPLETE — Starting profile established.";
        }
        else
        {
            lblCoachMessage.Text = "Starter teaching cycle complete.";
            lblBottomStatus.Text = "TRAINING COMPLETE — Great work.";
        }
        SetTrainingResponseOpen(false);
        btnSpeak.Enabled = false;
        btnNewTarget.Visible = false;
        // Caller-supplied notes replace the default text.
        var endNotes = completionNotes ??
            (_assessmentMode
            ? $"Experienced-CW assessment completed. Weak characters: {string.Join(",", _assessmentWeakCharacters)}. Final simulated assessment WPM: {_wpm}."
            : "Coach-led beginner character training session completed.");
        // This clears _activeTrainingSessionId, so prompt recording after this point does nothing.
        CompleteActiveTrainingSession(endNotes);

        // The stored value is an empty string or an "ASSESSED:" marker, never JSON.
        // TryLoadNoviceResumeState therefore rejects it, and the next login does not offer to
        // continue this lesson.
        if (_currentOperator is not null)
        {
            // Preserve final simulated progress when the lesson ends naturally.
            _database.SaveResumeState(
                _currentOperator.Id,
                _assessmentMode ? "ASSESSMENT" : "CHARACTERS",
                _assessmentMode ? $"ASSESSED:{_wpm}" : string.Empty,
                _wpm,
                _effectiveWpm);
        }

        // Clearing the flag before the final speech means closing the form during that speech does
        // not overwrite the completion marker with a JSON resume point.
        _sessionActive = false;
        btnStartSession.Text = "START SESSION";
        UpdateStats();
        await _coachVoice.SpeakAndWaitAsync(_assessmentMode
            ? "Excellent. I have enough information to guide your next training session."
            : "Excellent work. You completed this training group.", token);
    }

    /// <summary>
    /// Saves a resume point only during novice character training, with an operator and lesson
    /// items present, and outside assessment or targeted practice. Otherwise it returns without
    /// writing. The state is also copied onto _currentOperator, so TryLoadNoviceResumeState sees it
    /// without reloading the operator.
    /// </summary>
    private void SaveNoviceResumeState(string phase)
    {
        if (_currentOperator is null || _assessmentMode || _targetedWeakPractice || _activeLessonItems.Count == 0 || _trainerMode != TrainerMode.CharacterTrainingPreview)
        {
            return;
        }

        // Any serialization or database error is swallowed, so nothing is saved on failure and the
        // lesson continues.
        try
        {
            // A blank phase is stored as TEACH, and negative positions are raised to 0. Item kinds
            // are stored as enum names, which RestoreNoviceResumeState parses back
            // case-insensitively.
            var state = new NoviceResumeState
            {
                Version = 1,
                Phase = string.IsNullOrWhiteSpace(phase) ? "TEACH" : phase,
                LessonIndex = Math.Max(0, _lessonIndex),
                BeginnerGroupStart = Math.Max(0, _beginnerGroupStart),
                BeginnerGroupEnd = Math.Max(0, _beginnerGroupEnd),
                BeginnerCopyPhase = _beginnerCopyPhase,
                AwaitingRepeatDecision = _awaitingBeginnerRepeatDecision,
                FollowOnWordTestActive = _followOnWordTestActive,
                FollowOnWordTestEndIndex = _followOnWordTestEndIndex,
                NextBeginnerGroupStartAfterWordTest = _nextBeginnerGroupStartAfterWordTest,
                CompletedGroupTests = _noviceCompletedGroupTests,
                CharacterSpeedMultiplier = _noviceCharacterSpeedMultiplier,
                Completed = _completed,
                Correct = _correct,
                FirstTryPasses = _firstTryPasses,
                RetryPasses = _retryPasses,
                VoiceErrors = _voiceErrors,
                CopyErrors = _copyErrors,
                Items = _activeLessonItems.Select(x => new NoviceResumeItem
                {
                    Text = x.Text,
                    Kind = x.Kind.ToString()
                }).ToList()
            };

            var json = JsonSerializer.Serialize(state);
            _database.SaveResumeState(_currentOperator.Id, "CHARACTERS", json, _wpm, _effectiveWpm);
            _currentOperator.ResumeState = json;
            _currentOperator.CurrentMode = "CHARACTERS";
            _currentOperator.CurrentCharacterWpm = _wpm;
            _currentOperator.CurrentEffectiveWpm = _effectiveWpm;
        }
        catch
        {
            // Resume support should never disrupt live Morse playback.
        }
    }

    /// <summary>
    /// Picks the phase to resume, in priority order: REPEAT, then WORD, then RESPONSE, then TEACH.
    /// For example, a copy phase on a word item reports WORD. The bounds check on _lessonIndex
    /// keeps the list lookup in range.
    /// </summary>
    private string GetCurrentNoviceResumePhase()
    {
        if (_awaitingBeginnerRepeatDecision)
        {
            return "REPEAT";
        }

        if (_followOnWordTestActive || _currentLessonItem?.Kind == LessonMaterialKind.Word || (_lessonIndex >= 0 && _lessonIndex < _activeLessonItems.Count && _activeLessonItems[_lessonIndex].Kind == LessonMaterialKind.Word))
        {
            return "WORD";
        }

        if (_beginnerCopyPhase)
        {
            return "RESPONSE";
        }

        return "TEACH";
    }

    /// <summary>
    /// Succeeds only when the operator has trained before, is in CHARACTERS mode, and holds
    /// non-blank state that begins with "{". This rejects empty and "ASSESSED:" markers.
    /// </summary>
    private bool TryLoadNoviceResumeState(out NoviceResumeState? state)
    {
        state = null;
        var lastTrainingUtc = _currentOperator?.LastTrainingUtc;
        if (!lastTrainingUtc.HasValue)
        {
            return false;
        }

        if (!string.Equals(_currentOperator?.CurrentMode, "CHARACTERS", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(_currentOperator?.ResumeState))
        {
            return false;
        }

        // To reach this line, _currentOperator must be non-null. With no operator, CurrentMode is
        // null and the mode check above already returned false.
        var raw = _currentOperator!.ResumeState.Trim();
        if (!raw.StartsWith("{", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            // A state whose item list is empty is left assigned but reported as false, so callers
            // should rely on the return value. A parse error sets it to null.
            state = JsonSerializer.Deserialize<NoviceResumeState>(raw);
            return state is not null && state.Items.Count > 0;
        }
        catch
        {
            state = null;
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the item list and lesson position from saved state. Items with blank text are
    /// dropped, text is trimmed and uppercased, and an unknown kind becomes Character. If nothing
    /// survives, a new beginner lesson is built. The speed multiplier snaps to 1.02 or 1.00, so
    /// 1.05 becomes 1.02 and 1.01 becomes 1.00.
    /// </summary>
    private void RestoreNoviceResumeState(NoviceResumeState state)
    {
        var restored = new List<LessonMaterial>();
        foreach (var item in state.Items)
        {
            var kind = Enum.TryParse<LessonMaterialKind>(item.Kind, true, out var parsed)
                ? parsed
                : LessonMaterialKind.Character;
            if (!string.IsNullOrWhiteSpace(item.Text))
            {
                restored.Add(new LessonMaterial(item.Text.Trim().ToUpperInvariant(), kind));
            }
        }

        if (restored.Count == 0)
        {
            restored.AddRange(_lessonEngine.BuildBeginnerItems(_random));
        }

        _activeLessonItems = restored;
        // Positions are clamped to valid indices. With 10 items, a saved LessonIndex of 15 becomes
        // 9. A saved group end of 4 with a start of 9 is raised to 9, so the end is never before
        // the start.
        _lessonIndex = Math.Clamp(state.LessonIndex, 0, Math.Max(0, _activeLessonItems.Count - 1));
        _beginnerGroupStart = Math.Clamp(state.BeginnerGroupStart, 0, Math.Max(0, _activeLessonItems.Count - 1));
        _beginnerGroupEnd = Math.Clamp(state.BeginnerGroupEnd, _beginnerGroupStart, Math.Max(_beginnerGroupStart, _activeLessonItems.Count - 1));
        _beginnerCopyPhase = state.BeginnerCopyPhase;
        _awaitingBeginnerRepeatDecision = state.AwaitingRepeatDecision;
        _followOnWordTestActive = state.FollowOnWordTestActive;
        _followOnWordTestEndIndex = state.FollowOnWordTestEndIndex;
        _nextBeginnerGroupStartAfterWordTest = state.NextBeginnerGroupStartAfterWordTest;
        _noviceCompletedGroupTests = Math.Max(0, state.CompletedGroupTests);
        // Do not keep a legacy micro-nudge accumulating.
        _noviceCharacterSpeedMultiplier = state.CharacterSpeedMultiplier >= 1.02 ? 1.02 : 1.00;
        _completed = Math.Max(0, state.Completed);
        // Correct cannot exceed Completed. A saved 7 correct out of 5 completed becomes 5.
        _correct = Math.Clamp(state.Correct, 0, _completed);
        _firstTryPasses = Math.Max(0, state.FirstTryPasses);
        _retryPasses = Math.Max(0, state.RetryPasses);
        _voiceErrors = Math.Max(0, state.VoiceErrors);
        _copyErrors = Math.Max(0, state.CopyErrors);
        // The phase is uppercased because ContinueRestoredNoviceLessonAsync compares it exactly.
        // Unknown phases fall through to teaching there.
        _restoredResumePhase = string.IsNullOrWhiteSpace(state.Phase) ? "TEACH" : state.Phase.ToUpperInvariant();
    }

    private async Task ContinueRestoredNoviceLessonAsync(CancellationToken token)
    {
        // The phase is read and cleared before any await, so it is used only once and a later
        // start does not re-enter the same point.
        var phase = _restoredResumePhase;
        _restoredResumePhase = string.Empty;
        _startingFromSavedResume = false;

        if (phase == "REPEAT")
        {
            await AskBeginnerGroupRepeatAsync(_beginnerGroupStart, _beginnerGroupEnd, token);
            return;
        }

        if (phase == "RESPONSE")
        {
            // RESPONSE re-runs the current item as a copy test.
            _beginnerCopyPhase = true;
            await RunCurrentLessonItemAsync(token);
            return;
        }

        if (phase == "WORD")
        {
            // WORD clears the copy flag before replaying the current word item.
            _beginnerCopyPhase = false;
            await RunCurrentLessonItemAsync(token);
            return;
        }

        await RunBeginnerGroupTeachingAsync(token);
    }

    /// <summary>
    /// Does nothing unless the returning-student prompt is running. Cancelling its token lets that
    /// conversation's catch and finally blocks reset the flags. Errors from Cancel, such as on an
    /// already disposed source, are ignored.
    /// </summary>
    private void CancelReturningStudentPromptForIsolatedMode()
    {
        if (!_returningStudentPromptActive)
        {
            return;
        }

        try { _returningStudentCancellation?.Cancel(); } catch { }
        SetLoginMicState(false);
    }

    private async Task RunReturningStudentLoginConversationAsync(NoviceResumeState resumeState)
    {
        // The prompt needs the Whisper model to be ready even in keyboard mode. The active flag
        // stops a second prompt from overlapping the first.
        if (_currentOperator is null || _returningStudentPromptActive || !WhisperModelManager.IsModelReady)
        {
            return;
        }

        _returningStudentPromptActive = true;
        // Any earlier source is cancelled and disposed before the new one is stored. Storing it in
        // the field lets CancelReturningStudentPromptForIsolatedMode interrupt this prompt.
        _returningStudentCancellation?.Cancel();
        _returningStudentCancellation?.Dispose();
        _returningStudentCancellation = new CancellationTokenSource();
        var token = _returningStudentCancellation.Token;

        try
        {
            lblTarget.Text = "CURRENT SESSION";
            lblResponse.Text = string.Empty;
            lblCoachMessage.Text = "Continue current session?";
            lblBottomStatus.Text = _studentInputMode == StudentInputMode.Keyboard
                ? "SAVED SESSION — Type YES to continue or NO for a new session."
                : "SAVED SESSION — Say YES to continue or NO for a new session.";

            await _coachVoice.SpeakAndWaitAsync("Continue current session.", token);

            var answer = await ListenForLoginYesNoAsync("Continue current session.", token);
            if (answer == true)
            {
                // The acknowledgement uses CancellationToken.None so it always finishes. The token
                // check after it keeps a cancelled prompt from starting training.
                await _coachVoice.SpeakAndWaitAsync("Continuing session.", CancellationToken.None);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // The saved state and the resume choice are stored in fields before training
                // starts.
                _pendingResumeState = resumeState;
                _returningStudentWantsResume = true;
                // A previous saved lesson exists; resume it directly.
                // Do not ask the student to repeat the intake here.
                SelectTrainerMode(TrainerMode.CharacterTrainingPreview);
                _trainingEntryChoice = TrainingEntryChoice.NewToCw;
                // Training is awaited inside the try block, so the finally block runs only after
                // it returns. Its _sessionActive check then leaves the mic alone while a session
                // is running.
                await StartCharacterTrainingPreviewAsync();
                return;
            }

            if (answer == false)
            {
                SetLoginMicState(false);
                _pendingResumeState = null;
                _returningStudentWantsResume = false;
                // Clearing the saved state in memory and in the database makes
                // TryLoadNoviceResumeState return false on the next login.
                _currentOperator.ResumeState = string.Empty;
                _database.SaveResumeState(_currentOperator.Id, "CHARACTERS", string.Empty, _wpm, _effectiveWpm);

                lblTarget.Text = "NEW SESSION";
                lblResponse.Text = "STARTING";
                lblCoachMessage.Text = "Starting new session.";
                lblBottomStatus.Text = "NEW SESSION — Building a new randomized lesson.";
                await _coachVoice.SpeakAndWaitAsync("Starting new session.", CancellationToken.None);

                // A returning student pressing NO is choosing a fresh randomized
                // session; launch it directly.
                SelectTrainerMode(TrainerMode.CharacterTrainingPreview);
                _trainingEntryChoice = TrainingEntryChoice.NewToCw;
                await StartCharacterTrainingPreviewAsync();
                return;
            }

            // No valid YES/NO was heard.  Do not dead-end the home screen.
            SetLoginMicState(false);
            // ListenForLoginYesNoAsync returns null only once its token is cancelled, so a
            // cancelled prompt leaves through the catch below and does not take the screen back
            // from the mode that cancelled it. The saved progress stays untouched.
            token.ThrowIfCancellationRequested();
            SelectTrainerMode(TrainerMode.Home);
            btnStartSession.Enabled = true;
            lblTarget.Text = "READY";
            lblResponse.Text = "Press START SESSION";
            lblCoachMessage.Text = "Your saved progress is still available.";
            lblBottomStatus.Text = "HOME — START SESSION is available when you are ready.";
            return;
        }
        catch (OperationCanceledException)
        {
            // Mode isolation or user action interrupted the prompt.
            return;
        }
        finally
        {
            // The login mic is switched off only when no other activity may be using it. The
            // prompt flag and token source are always cleared, so a later prompt can start.
            if (!_sessionActive && !_voiceCheckActive && !_callsignPracticeActive && !_qsoPracticeActive && !_workMeActive)
            {
                SetLoginMicState(false);
            }
            _returningStudentPromptActive = false;
            _returningStudentCancellation?.Dispose();
            _returningStudentCancellation = null;
        }
    }

    /// <summary>
    /// Loops until it gets a clear YES or NO, and returns null only on cancellation. A NO word or
    /// phrase always wins over YES: "yes, don't" gives false, "okay" gives true, and "maybe"
    /// re-prompts. The word "know" also counts as NO.
    /// </summary>
    private async Task<bool?> ListenForLoginYesNoAsync(string prompt, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            if (_studentInputMode == StudentInputMode.Keyboard)
            {
                string typed;
                try
                {
                    // Cancelling while waiting for typed input returns null instead of throwing.
                    typed = await WaitForKeyboardInputAsync("TYPE — Answer YES or NO, then press ENTER.", token);
                }
                catch (OperationCanceledException)
                {
                    return null;
                }

                // Words are matched against lowercase literals after cleaning. The phrase checks
                // look for the text anywhere in the cleaned string.
                var typedClean = CleanVoiceCommand(typed);
                var typedParts = typedClean.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var typedNo = typedParts.Any(w => w is "no" or "nope" or "negative" or "know") ||
                              typedClean.Contains("do not", StringComparison.Ordinal) ||
                              typedClean.Contains("don't", StringComparison.Ordinal) ||
                              typedClean.Contains("dont", StringComparison.Ordinal);
                var typedYes = typedParts.Any(w => w is "yes" or "yeah" or "yep" or "sure" or "okay" or "ok");

                if (!typedNo && typedYes)
                {
                    return true;
                }

                if (typedNo)
                {
                    return false;
                }

                lblResponse.Text = string.Empty;
                lblCoachMessage.Text = "YES OR NO";
                lblBottomStatus.Text = string.Empty;
                await _coachVoice.SpeakAndWaitAsync("Yes or no.", CancellationToken.None);
                continue;
            }

            SetLoginMicPreparing();
            // The using declaration disposes this engine at the end of each loop pass, so every
            // retry records with a fresh engine.
            using var engine = new WhisperSpeechEngine(WhisperModelManager.ModelPath);
            await engine.StartRecordingAsync(CancellationToken.None);

            // A login prompt may be started minutes after the app opens.
            // Require a genuinely fresh quiet period and ignore sounds that
            // occurred before the actual response window.
            await engine.WaitForQuietAsync(token, 350, 900);
            // The gate is reset only after the quiet wait, so sounds from before the response
            // window do not count as an utterance.
            engine.ResetUtteranceDetectionGate();

            // The button turns green only after the quiet period, when speech will be accepted.
            SetLoginMicState(true);

            await engine.WaitForUtteranceEndAsync(token, null, 3, 850);

            SetLoginMicState(false);
            // Recognition runs with CancellationToken.None so the recording is always stopped and
            // processed once it has started.
            var result = await engine.StopAndRecognizeAsync(CancellationToken.None);

            // A failed recognition, or text with neither YES nor NO, falls through to the spoken
            // re-prompt.
            if (result.Success)
            {
                var clean = CleanVoiceCommand(result.RawText);
                var parts = clean.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var no = parts.Any(w => w is "no" or "nope" or "negative" or "know") ||
                         clean.Contains("do not", StringComparison.Ordinal) ||
                         clean.Contains("don't", StringComparison.Ordinal) ||
                         clean.Contains("dont", StringComparison.Ordinal);
                var yes = parts.Any(w => w is "yes" or "yeah" or "yep" or "sure" or "okay" or "ok");

                if (!no && yes)
                {
                    return true;
                }

                if (no)
                {
                    return false;
                }
            }

            lblResponse.Text = string.Empty;
            lblCoachMessage.Text = prompt;
            lblBottomStatus.Text = "RETURNING STUDENT — Please answer YES or NO.";
            await _coachVoice.SpeakAndWaitAsync("Please say yes or no.", CancellationToken.None);
        }

        return null;
    }

    /// <summary>
    /// Shows a disabled amber WAIT button while the microphone starts. In keyboard mode it always
    /// shows a disabled MIC OFF instead.
    /// </summary>
    private void SetLoginMicPreparing()
    {
        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            btnSpeak.Text = "MIC OFF";
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            btnSpeak.Enabled = false;
            return;
        }

        btnSpeak.Text = "WAIT";
        btnSpeak.BackColor = Color.FromArgb(210, 160, 20);
        btnSpeak.Enabled = false;
        lblBottomStatus.Text = "WAIT — Microphone is preparing. Please wait for GREEN / TALK.";
    }

    /// <summary>
    /// In voice mode, the button shows green TALK while listening and red MIC OFF otherwise. It is
    /// disabled while listening and enabled when off. The status line changes only when the mic
    /// turns on, and keyboard mode always shows a disabled MIC OFF.
    /// </summary>
    private void SetLoginMicState(bool on)
    {
        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            btnSpeak.Text = "MIC OFF";
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            btnSpeak.Enabled = false;
            return;
        }

        btnSpeak.Text = on ? "TALK" : "MIC OFF";
        btnSpeak.BackColor = on ? Color.FromArgb(18, 104, 24) : Color.FromArgb(150, 24, 20);
        btnSpeak.Enabled = !on;

        if (on)
        {
            lblBottomStatus.Text = "TALK — CWC is listening for YES or NO.";
        }
    }

    /// <summary>
    /// Only a running session saves a resume point on close. SaveNoviceResumeState still does
    /// nothing outside novice character training.
    /// </summary>
    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // If closed during a live novice lesson, do not log this as a completed
        // session.  Save the resume point so the next login can continue.
        if (_sessionActive)
        {
            SaveNoviceResumeState(GetCurrentNoviceResumePhase());
        }
    }

    /// <summary>
    /// Updates stored progress for the current character item only. Word items and sessions without
    /// an operator are skipped.
    /// </summary>
    private void RecordCharacterLearningResult(bool correct)
    {
        if (_currentOperator is null || _currentLessonItem is not { Kind: LessonMaterialKind.Character })
        {
            return;
        }

        var previous = _database.GetCharacterProgress(_currentOperator.Id, _currentLessonItem.Text);
        // Attempts rise by one on every call, so the zero-attempt branch below never runs. A wrong
        // answer resets the consecutive count to 0.
        var attempts = previous.Attempts + 1;
        var successes = previous.Correct + (correct ? 1 : 0);
        var consecutive = correct ? previous.ConsecutiveCorrect + 1 : 0;
        var accuracy = attempts == 0 ? 0 : successes * 100d / attempts;
        // A character counts as mastered after three correct in a row with at least 80% accuracy.
        // For example, 3 correct out of 4 with 2 in a row, then a correct answer, gives 4 of 5
        // (80%) and 3 in a row, which is mastered.
        var mastered = consecutive >= 3 && accuracy >= 80;
        _database.SaveCharacterProgress(_currentOperator.Id, _currentLessonItem.Text, accuracy, attempts, successes, consecutive, true, mastered);
    }

    /// <summary>
    /// Logs one prompt outcome with its raw and normalized text. It does nothing without an active
    /// session record or a current item.
    /// </summary>
    private void RecordTrainingPreviewPrompt(
        string outcome,
        string? rawText,
        string? normalizedText,
        bool wasRetry)
    {
        if (_activeTrainingSessionId is null || _currentLessonItem is null)
        {
            return;
        }

        // Any item kind other than Character is logged as WORD.
        var promptType = _currentLessonItem.Kind == LessonMaterialKind.Character
            ? "CHARACTER"
            : "WORD";

        _database.SavePromptResult(
            _activeTrainingSessionId.Value,
            promptType,
            _currentLessonItem.Text,
            rawText,
            normalizedText,
            outcome,
            wasRetry);
    }

    /// <summary>
    /// Closes the open session record with the end time in UTC, the speeds and the counters. It
    /// does nothing when no session is open.
    /// </summary>
    private void CompleteActiveTrainingSession(string? notes)
    {
        if (_activeTrainingSessionId is null)
        {
            return;
        }

        _database.CompleteTrainingSession(new TrainingSessionRecord
        {
            Id = _activeTrainingSessionId.Value,
            EndedUtc = DateTime.UtcNow,
            CharacterWpm = _wpm,
            EffectiveWpm = _effectiveWpm,
            TotalPrompts = _completed,
            CorrectPrompts = _correct,
            CopyErrors = _copyErrors,
            VoiceErrors = _voiceErrors,
            Notes = notes
        });

        // Clearing the id makes repeat calls, and any prompt logging afterwards, do nothing.
        _activeTrainingSessionId = null;
    }

    /// <summary>
    /// Stops the running lesson by cancelling its token and stopping tone playback, ignoring errors
    /// from either. The source is then disposed and cleared, so the next lesson must create a new
    /// one.
    /// </summary>
    private void CancelLessonSequence()
    {
        try
        {
            _lessonCancellation?.Cancel();
            _cwAudio.Stop();
        }
        catch
        {
        }
        _lessonCancellation?.Dispose();
        _lessonCancellation = null;
    }
}
