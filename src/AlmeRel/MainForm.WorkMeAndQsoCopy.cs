/*
 * Runs two side drills that are entered from the lesson and then return to it. In the WORK ME
 * drill, each reply is routed by prompt state: quit first, then the ready prompt, then the
 * another-QSO prompt, then the repeat and speed commands, and finally grading of the current
 * question against a loose alphanumeric match. Ending WORK ME cancels its token, records totals
 * for the operator and then restores what was parked, either a snapshot of labels and buttons or a
 * deserialized lesson state that resumes under a new lesson token. QSO COPY builds the same kind
 * of snapshot, clears every lesson decision flag, creates its own cancellation source and loops
 * over contacts: send a random exchange, then ask questions chosen by index.
 */
using System.Drawing;
using System.Text.Json;
using System.Text.RegularExpressions;
using AlmeRel.HamRadio;
using AlmeRel.Speech;
using AlmeRel.UI;

namespace AlmeRel;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Every branch either ends the drill, starts the next QSO, or re-prompts and listens again, so
    /// input is re-armed on each path. The one exception is the guard further down, where no
    /// question remains and nothing is started.
    /// </summary>
    private async Task HandleWorkMeRecognitionAsync(string rawText, CancellationToken token)
    {
        // The cleaned text is used only for command words, while speed parsing and answer grading
        // still receive rawText.
        var cmd = CleanVoiceCommand(rawText);

        if (IsQuitWorkMeCommand(cmd))
        {
            lblResponse.Text = "RETURN TO SESSION";
            lblCoachMessage.Text = "Returning to the parked activity.";
            await EndIsolatedWorkMeAsync();
            return;
        }

        if (_workMeAwaitingReady)
        {
            var words = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A no word wins over a yes word, so "yeah no" sets no true and yes false. "know"
            // counts as no, as it appears in the list beside the other no words.
            bool no = words.Any(w => w == "no" || w == "nope" || w == "negative" || w == "know");
            bool yes = !no && words.Any(w => w == "yes" || w == "yeah" || w == "yep" || w == "sure" || w == "okay" || w == "ok");

            // The speed request is checked before yes and no, so a reply that both parses as a
            // speed and contains a yes word changes the speed and asks again rather than starting
            // the QSO.
            if (TryParseVoiceCheckSpeed(rawText, out int readySpeed))
            {
                _workMeWpm = readySpeed;
                // Character and effective speed get the same number, so any earlier gap between
                // them is dropped for WORK ME. The lesson's _wpm and _effectiveWpm are not
                // touched.
                _workMeEffectiveWpm = readySpeed;
                SetDisplayedWpm(_workMeWpm); lblTopWpm.Text = _workMeWpm.ToString();
                lblEffective.Text = _workMeEffectiveWpm.ToString("0.0"); lblTopEffective.Text = _workMeEffectiveWpm.ToString("0.0");
                lblResponse.Text = $"SET SPEED {readySpeed}";
                lblCoachMessage.Text = $"WORK ME speed is now {readySpeed} WPM.";
                await _coachVoice.SpeakAndWaitAsync($"Set speed {readySpeed}. Ready to copy Q S O?", token);
                lblResponse.Text = "";
                lblCoachMessage.Text = "READY TO COPY QSO?";
                await ListenForWorkMeAnswerAsync(token);
                return;
            }

            if (yes)
            {
                // The flag is cleared before the QSO runs so that the next reply is treated as an
                // answer, not as a ready reply.
                _workMeAwaitingReady = false;
                await RunNextWorkMeQsoAsync(token);
                return;
            }

            if (no)
            {
                _workMeAwaitingReady = false;
                await EndIsolatedWorkMeAsync();
                return;
            }

            // An unrecognized reply leaves _workMeAwaitingReady set and simply asks again.
            lblResponse.Text = "";
            lblCoachMessage.Text = "READY TO COPY QSO?";
            await _coachVoice.SpeakAndWaitAsync(InputModePrompt("Ready to copy Q S O? Please say yes or no, or set speed.", "YES OR NO."), token);
            await ListenForWorkMeAnswerAsync(token);
            return;
        }

        if (_workMeAwaitingContinue)
        {
            var words = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool no = words.Any(w => w == "no" || w == "nope" || w == "negative" || w == "know");
            bool yes = !no && words.Any(w => w == "yes" || w == "yeah" || w == "yep" || w == "sure" || w == "okay" || w == "ok");

            // Repeat replays the last exchange and asks again; _workMeAwaitingContinue stays true,
            // so the next reply is still read as a yes or no.
            if (HasVoiceCommandPhrase(cmd, "repeat item"))
            {
                lblResponse.Text = "REPEAT ITEM";
                lblCoachMessage.Text = "REPEATING QSO";
                await _coachVoice.SpeakAndWaitAsync("Repeating full Q S O.", token);
                await SendCwAnnouncedAsync(_workMeExchange, _workMeWpm, _workMeEffectiveWpm, _toneHz, _cwVolume, token, 1.00, 1.00, SetCwMeterActivity);
                lblTarget.Text = "ANOTHER QSO?";
                lblResponse.Text = "";
                lblCoachMessage.Text = "ANOTHER QSO?";
                await _coachVoice.SpeakAndWaitAsync(InputModePrompt("Another Q S O? When talk is green, say yes or no.", "Another Q S O?"), token);
                await ListenForWorkMeAnswerAsync(token);
                return;
            }

            // A speed change here takes effect on the next QSO only, because no exchange is sent
            // in this branch.
            if (TryParseVoiceCheckSpeed(rawText, out int newSpeed))
            {
                _workMeWpm = newSpeed;
                _workMeEffectiveWpm = newSpeed;
                SetDisplayedWpm(_workMeWpm); lblTopWpm.Text = _workMeWpm.ToString();
                lblEffective.Text = _workMeEffectiveWpm.ToString("0.0"); lblTopEffective.Text = _workMeEffectiveWpm.ToString("0.0");
                lblResponse.Text = $"SET SPEED {newSpeed}";
                lblCoachMessage.Text = $"WORK ME speed is now {newSpeed} WPM.";
                await _coachVoice.SpeakAndWaitAsync($"Set speed {newSpeed}.", token);
                lblTarget.Text = "ANOTHER QSO?";
                lblResponse.Text = "";
                lblCoachMessage.Text = "ANOTHER QSO?";
                await _coachVoice.SpeakAndWaitAsync(InputModePrompt("Another Q S O? When talk is green, say yes or no.", "Another Q S O?"), token);
                await ListenForWorkMeAnswerAsync(token);
                return;
            }

            if (yes)
            {
                _workMeAwaitingContinue = false;
                await RunNextWorkMeQsoAsync(token);
                return;
            }

            // Declining another QSO ends the drill; EndIsolatedWorkMeAsync then records stats and
            // restores the parked activity.
            if (no)
            {
                _workMeAwaitingContinue = false;
                lblResponse.Text = "RETURN TO SESSION";
                lblCoachMessage.Text = "Returning to the parked activity.";
                await EndIsolatedWorkMeAsync();
                return;
            }

            lblTarget.Text = "ANOTHER QSO?";
            lblResponse.Text = "";
            // Keyboard users see a shorter prompt, with no reference to speaking.
            lblCoachMessage.Text = _studentInputMode == StudentInputMode.Keyboard ? "YES OR NO" : "PLEASE SAY YES OR NO";
            await _coachVoice.SpeakAndWaitAsync(InputModePrompt("When talk is green, please say yes or no.", "YES OR NO."), token);
            await ListenForWorkMeAnswerAsync(token);
            return;
        }

        // Outside the two prompts, repeat resends the same exchange and asks the current question
        // again, without advancing the index or counting an answer.
        if (HasVoiceCommandPhrase(cmd, "repeat item"))
        {
            lblResponse.Text = "REPEAT ITEM";
            lblCoachMessage.Text = "REPEATING FULL QSO";
            lblBottomStatus.Text = "WORK ME — Repeating the same full QSO.";
            await _coachVoice.SpeakAndWaitAsync("Repeating full Q S O.", token);
            await SendCwAnnouncedAsync(_workMeExchange, _workMeWpm, _workMeEffectiveWpm, _toneHz, _cwVolume, token, 1.00, 1.00, SetCwMeterActivity);
            await AskCurrentWorkMeQuestionAsync(token);
            return;
        }

        if (TryParseVoiceCheckSpeed(rawText, out int speed))
        {
            _workMeWpm = speed;
            _workMeEffectiveWpm = speed;
            SetDisplayedWpm(_workMeWpm); lblTopWpm.Text = _workMeWpm.ToString();
            lblEffective.Text = _workMeEffectiveWpm.ToString("0.0"); lblTopEffective.Text = _workMeEffectiveWpm.ToString("0.0");
            lblResponse.Text = $"SET SPEED {speed}";
            lblCoachMessage.Text = $"WORK ME speed is now {speed} WPM.";
            await _coachVoice.SpeakAndWaitAsync($"Set speed {speed}.", token);
            await AskCurrentWorkMeQuestionAsync(token);
            return;
        }

        // Nothing is graded once the index has run past the list; this also covers an empty
        // question list.
        if (_workMeQuestionIndex >= _workMeQuestions.Count)
            return;

        var currentQ = _workMeQuestions[_workMeQuestionIndex];
        // The question key selects the matching rule; CALL is stricter than the other keys.
        bool correct = WorkMeAnswerMatches(currentQ.Key, rawText, currentQ.Answer);

        // Both wrong and right answers are counted. _workMeCorrect feeds the per-QSO score shown
        // below, while _workMeQuestionsAnswered and _workMeAnswersCorrect feed the totals recorded
        // when the drill ends.
        _workMeQuestionsAnswered++;

        if (correct)
        {
            _workMeCorrect++;
            _workMeAnswersCorrect++;
            lblResponse.Text = "CORRECT";
            lblResponse.ForeColor = RadioTheme.Green;
            lblCoachMessage.Text = "CORRECT — " + currentQ.Answer;
            await _coachVoice.SpeakAndWaitAsync("Correct.", token);
        }
        else
        {
            lblResponse.Text = "ANSWER: " + currentQ.Answer;
            lblResponse.ForeColor = Color.WhiteSmoke;
            lblCoachMessage.Text = "ANSWER: " + currentQ.Answer;
            await _coachVoice.SpeakAndWaitAsync("The answer was " + SpeakableWorkMeAnswer(currentQ.Key, currentQ.Answer) + ".", token);
        }

        // The index advances whether or not the answer was right, so each question gets one try.
        _workMeQuestionIndex++;

        if (_workMeQuestionIndex < _workMeQuestions.Count)
        {
            await AskCurrentWorkMeQuestionAsync(token);
            return;
        }

        // All questions are answered, so the QSO counts as complete before the score is shown.
        _workMeQsosCompleted++;
        lblTarget.Text = "WORK ME RESULT";
        lblResponse.ForeColor = Color.WhiteSmoke;
        lblResponse.Text = $"{_workMeCorrect} / {_workMeQuestions.Count}";
        lblCoachMessage.Text = $"YOU COPIED {_workMeCorrect} OF {_workMeQuestions.Count}";
        lblBottomStatus.Text = "WORK ME — QSO complete.";
        await _coachVoice.SpeakAndWaitAsync($"You copied {_workMeCorrect} of {_workMeQuestions.Count} correctly.", token);

        // Setting this flag routes the next reply to the another-QSO branch near the top of this
        // method.
        _workMeAwaitingContinue = true;
        lblTarget.Text = "ANOTHER QSO?";
        lblResponse.Text = "";
        lblCoachMessage.Text = "ANOTHER QSO?";
        lblBottomStatus.Text = _studentInputMode == StudentInputMode.Keyboard ? "WORK ME — YES OR NO" : "WORK ME — Say YES for another full QSO or NO to return.";
        await _coachVoice.SpeakAndWaitAsync(InputModePrompt("Another Q S O? When talk is green, say yes or no.", "Another Q S O?"), token);
        await ListenForWorkMeAnswerAsync(token);
    }

    /// <summary>
    /// The match is lenient: each side is reduced to uppercase letters and digits, and either side
    /// containing the other passes. Blank input on either side fails at once.
    /// </summary>
    private static bool WorkMeAnswerMatches(string key, string heard, string expected)
    {
        if (string.IsNullOrWhiteSpace(heard) || string.IsNullOrWhiteSpace(expected))
            return false;

        var norm = HamNormalizer.Normalize(heard);
        var expNorm = HamNormalizer.Normalize(expected);

        var heardAlnum = Regex.Replace(norm.ToUpperInvariant(), "[^A-Z0-9]", "");
        var expectedAlnum = Regex.Replace(expNorm.ToUpperInvariant(), "[^A-Z0-9]", "");

        // If normalization leaves nothing, the raw text stripped to letters and digits is used
        // instead, so a reply is never compared as empty by accident.
        if (string.IsNullOrWhiteSpace(heardAlnum))
            heardAlnum = Regex.Replace(heard.ToUpperInvariant(), "[^A-Z0-9]", "");
        if (string.IsNullOrWhiteSpace(expectedAlnum))
            expectedAlnum = Regex.Replace(expected.ToUpperInvariant(), "[^A-Z0-9]", "");

        // For a callsign the heard text must contain the whole normalized target, so a partial
        // callsign does not pass. The opposite direction used for other keys is not tried.
        if (key == "CALL")
        {
            var expTarget = HamNormalizer.NormalizeTarget(expected);
            return heardAlnum.Contains(expTarget, StringComparison.Ordinal);
        }

        // Example: heardAlnum "NAMEED" contains expectedAlnum "ED" and passes. A heard "AB" also
        // passes against "ABC", because the expected text contains it, so partial answers count.
        if (heardAlnum.Contains(expectedAlnum, StringComparison.Ordinal) || (heardAlnum.Length > 0 && expectedAlnum.Contains(heardAlnum, StringComparison.Ordinal)))
            return true;

        // As a last try, both strings go through CleanVoiceCommand and are compared without regard
        // to case, using the same two-way containment. CleanVoiceCommand keeps letters only, so an
        // all-digit answer such as an RST leaves nothing here and is not matched this way.
        var cleanHeard = Regex.Replace(CleanVoiceCommand(heard), "[^a-z0-9]", "", RegexOptions.IgnoreCase);
        var cleanExpected = Regex.Replace(CleanVoiceCommand(expected), "[^a-z0-9]", "", RegexOptions.IgnoreCase);

        return (cleanExpected.Length > 0 && cleanHeard.Contains(cleanExpected, StringComparison.OrdinalIgnoreCase))
            || (cleanHeard.Length > 0 && cleanExpected.Contains(cleanHeard, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Shapes the answer for speech so that letters and digits are read out one by one where that
    /// helps copy.
    /// </summary>
    private static string SpeakableWorkMeAnswer(string key, string answer)
    {
        // Every character becomes its own word, so "AB12" is spoken as "A B 1 2".
        if (key == "CALL")
            return string.Join(" ", answer.ToCharArray());
        // Letter runs stay whole and digits are split, so "ABC123" becomes "ABC 1 2 3" and "599"
        // becomes "5 9 9".
        if (key == "RST" || key == "RIG" || key == "AMP")
            return string.Join(" ", Regex.Matches(answer, @"[A-Za-z]+|\d").Cast<Match>().Select(m => m.Value));
        return answer;
    }

    /// <summary>
    /// The _workMeActive guard makes a second call return at once. The sign-off uses
    /// CancellationToken.None so it is still spoken when the drill's own token has already been
    /// cancelled.
    /// </summary>
    private async Task EndIsolatedWorkMeAsync()
    {
        if (!_workMeActive)
            return;

        await _coachVoice.SpeakAndWaitAsync("73.", CancellationToken.None);

        _workMeActive = false;
        _commandReminderTimer.Stop();
        lblTargetCommandHint.Text = "";

        // Cancelling the WORK ME source stops awaits that hold its token. Setting the field to
        // null makes later ?. calls skip it.
        _workMeCancellation?.Cancel();
        _workMeCancellation?.Dispose();
        _workMeCancellation = null;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        btnSpeak.Enabled = false;
        
        SetTrainingResponseOpen(false);
        CancelActiveSpeech();

        // A 350 ms pause separates the cancelled speech and listening from the recording and
        // restore steps that follow.
        await Task.Delay(350);

        // Record lifetime stats
        if (_currentOperator is not null)
        {
            // A default start time means no start time was set, so no session is written. The
            // wrong count is clamped at zero.
            if (_workMeStartedUtc != default)
            {
                _database.RecordIsolatedPracticeSession(
                    _currentOperator.Id,
                    "WORK ME",
                    _workMeStartedUtc,
                    DateTime.UtcNow,
                    _workMeWpm,
                    _workMeEffectiveWpm,
                    _workMeQuestionsAnswered,
                    _workMeAnswersCorrect,
                    Math.Max(0, _workMeQuestionsAnswered - _workMeAnswersCorrect),
                    $"WORK ME — QSOs {_workMeQsosCompleted}, questions {_workMeQuestionsAnswered}, correct {_workMeAnswersCorrect}.");
            }
        }

        // The park is taken into a local and the field is cleared first, so any later call cannot
        // restore the same checkpoint twice.
        var park = _workMePark;
        _workMePark = null;
        _workMeQso = null;
        _workMeQuestions.Clear();
        _workMeAwaitingContinue = false;
        _workMeAwaitingReady = false;

        if (park is null)
            return;

        // The lesson speeds are shown again, because WORK ME speed changes only ever wrote to the
        // _workMe fields.
        SetDisplayedWpm(_wpm);
        lblTopWpm.Text = _wpm.ToString();
        lblEffective.Text = _effectiveWpm.ToString("0.0");
        lblTopEffective.Text = _effectiveWpm.ToString("0.0");
        lblCoachMessage.Text = "RETURN TO SESSION";
        lblBottomStatus.Text = "RETURN TO SESSION — Restoring the saved training checkpoint.";
        await _coachVoice.SpeakAndWaitAsync("Return to session.", CancellationToken.None);

        // When no lesson is to be resumed, the saved labels, colours, buttons and mode are written
        // back as they were, and nothing restarts.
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
            return;
        }

        NoviceResumeState? parkedState = null;

        // A malformed or mismatched JSON string is swallowed and treated as having no saved state.
        try
        {
            if (!string.IsNullOrWhiteSpace(park.ResumeStateJson))
            {
                parkedState = JsonSerializer.Deserialize<NoviceResumeState>(park.ResumeStateJson);
            }
        }
        catch
        {
            parkedState = null;
        }

        // Without usable items, the student is asked to press START SESSION instead of the lesson
        // resuming automatically.
        if (parkedState is null || parkedState.Items.Count == 0)
        {
            lblMode.Text = "TRAINING";
            lblTarget.Text = "SAVED";
            lblResponse.Text = "START SESSION";
            lblCoachMessage.Text = "WORK ME ended, but the saved checkpoint could not be restored automatically.";
            lblBottomStatus.Text = "SESSION SAVED — Press START SESSION to continue.";
            btnStartSession.Text = "START SESSION";
            btnStartSession.Enabled = true;
            return;
        }

        // The resume path forces lesson mode, clears the assessment and weak-practice flags and
        // replaces the lesson token before continuing, so no earlier lesson run shares the new
        // token.
        _trainerMode = TrainerMode.CharacterTrainingPreview;
        UpdateModeSelectionFrame(_trainerMode);
        SetHomeDashboardVisible(false);
        RestoreNoviceResumeState(parkedState);
        _sessionActive = true;
        _assessmentMode = false;
        _targetedWeakPractice = false;
        ShowDecisionZones(false);
        _lessonCancellation?.Cancel();
        _lessonCancellation?.Dispose();
        _lessonCancellation = new CancellationTokenSource();
        await ContinueRestoredNoviceLessonAsync(_lessonCancellation.Token);
    }

    private async Task BeginIsolatedQsoPracticeAsync()
    {
        // Returns without doing anything if any isolated drill is already running or the Whisper
        // model is not ready. This check also applies in keyboard mode.
        if (_qsoPracticeActive || _voiceCheckActive || _callsignPracticeActive || !WhisperModelManager.IsModelReady)
            return;

        // Only a running, ordinary lesson with an operator and items is marked for resume. Its
        // phase is saved before the snapshot below copies _currentOperator.ResumeState as its
        // JSON.
        var resumeNovice = _sessionActive && _trainerMode == TrainerMode.CharacterTrainingPreview && !_assessmentMode && !_targetedWeakPractice && _currentOperator is not null && _activeLessonItems.Count > 0;
        var resumePhase = resumeNovice ? GetCurrentNoviceResumePhase() : string.Empty;
        if (resumeNovice)
            SaveNoviceResumeState(resumePhase);

        // The snapshot has the same shape that EndIsolatedWorkMeAsync restores from _workMePark.
        _qsoPracticePark = new VoiceCheckParkState
        {
            Mode = _trainerMode,
            SessionActive = _sessionActive,
            ResumeNoviceSession = resumeNovice,
            ResumeStateJson = resumeNovice ? _currentOperator?.ResumeState ?? string.Empty : string.Empty,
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

        // QSO COPY starts at the lesson's current speeds, and keeps later changes in its own
        // fields.
        _qsoPracticeWpm = _wpm;
        _qsoPracticeEffectiveWpm = _effectiveWpm;
        _trainerMode = TrainerMode.QsoCopy;
        SetTrainingResponseOpen(false);
        CancelActiveSpeech();
        // The lesson sequence is cancelled and every pending decision and pause flag is cleared,
        // so no lesson prompt can take the drill's input.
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

        // A 900 ms pause separates the cancelled lesson from the drill's first announcement. The
        // flag is raised before it, so a second start is refused.
        _qsoPracticeActive = true;
        await Task.Delay(900);

        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            _trainingResponseOpen = false;
            _autoListenGeneration++;
            CancelActiveSpeech();
            btnSpeak.Text = "MIC OFF";
            btnSpeak.Enabled = false;
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        }

        _qsoPracticeStartedUtc = DateTime.UtcNow;
        _qsoPracticeQsosCompleted = 0;
        // Any older source is cancelled and disposed before being replaced, so a leftover run
        // cannot keep using a live token.
        _qsoPracticeCancellation?.Cancel();
        _qsoPracticeCancellation?.Dispose();
        _qsoPracticeCancellation = new CancellationTokenSource();
        UpdateModeSelectionFrame(TrainerMode.QsoCopy);
        SetHomeDashboardVisible(false);
        lblMode.Text = "QSO COPY";
        btnStartSession.Enabled = false;
        btnNewTarget.Visible = false;
        btnNewTarget.Enabled = false;
        btnSpeak.Visible = true;
        btnSpeak.Enabled = false;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        // Voice users get the "when talk is green" reminder once, on the first question only.
        _qsoTalkGreenReminderPending = _studentInputMode != StudentInputMode.Keyboard;
        _qsoCommandReminderIndex = 0;
        lblTargetCommandHint.Text = "";
        lblTarget.Text = "QSO COPY ENTERED";
        lblResponse.Text = "READY";
        lblCoachMessage.Text = "QSO COPY ENTERED";
        lblBottomStatus.Text = "QSO COPY — REPEAT ITEM, SET SPEED or QUIT QSO.";

        await _coachVoice.SpeakAndWaitAsync("Q S O copy.", _qsoPracticeCancellation.Token);
        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            await _coachVoice.SpeakAndWaitAsync("You can use any of the commands at any time.", _qsoPracticeCancellation.Token);
            UpdateQsoCommandReminder();
        }
        // The first contact is sent straight after the entry announcements.
        await RunNextQsoPracticeAsync(_qsoPracticeCancellation.Token);
    }

    private async Task RunNextQsoPracticeAsync(CancellationToken token)
    {
        if (!_qsoPracticeActive || token.IsCancellationRequested)
            return;

        // The previous contact's callsign is passed in with the request. A null result ends the
        // drill instead of sending.
        var contact = _database.GetRandomPracticeContact(_qsoPracticeCallsign);
        if (contact is null)
        {
            lblResponse.Text = "CONTACT DB EMPTY";
            lblCoachMessage.Text = "No QSO practice contacts are available.";
            await EndIsolatedQsoPracticeAsync();
            return;
        }

        _qsoPracticeCallsign = contact.Callsign;
        _qsoPracticeRst = contact.Rst;
        _qsoPracticeName = contact.Name;
        _qsoPracticeQth = contact.Qth;
        // With callsign AB1C, RST 579, name ED and QTH X, the exchange sent is "DE AB1C UR RST 579
        // NAME ED QTH X BK".
        _qsoPracticeExchange = $"DE {_qsoPracticeCallsign} UR RST {_qsoPracticeRst} NAME {_qsoPracticeName} QTH {_qsoPracticeQth} BK";
        // These fields are reset for each contact, so answers and the question index never carry
        // over from the last QSO.
        _qsoPracticeQuestionIndex = 0;
        _qsoPracticeAwaitingContinue = false;
        Array.Clear(_qsoPracticeAnswers, 0, _qsoPracticeAnswers.Length);

        lblTarget.Text = "QSO";
        lblResponse.Text = "LISTEN";
        lblResponse.ForeColor = Color.WhiteSmoke;
        lblCoachMessage.Text = "SENDING";
        lblBottomStatus.Text = "QSO COPY — Sending a short hidden QSO. MIC is OFF.";

        await _coachVoice.SpeakAndWaitAsync("Sending.", token);
        await SendCwAnnouncedAsync(_qsoPracticeExchange, _qsoPracticeWpm, _qsoPracticeEffectiveWpm, _toneHz, _cwVolume, token, 1.00, 1.00, SetCwMeterActivity);
        await AskCurrentQsoPracticeQuestionAsync(token);
    }

    /// <summary>
    /// Indexes 0 to 2 have their own questions. Any other value, including 3 and above, falls
    /// through to the QTH question.
    /// </summary>
    private string CurrentQsoPracticeQuestion() => _qsoPracticeQuestionIndex switch
    {
        0 => "WHAT WAS THE CALLSIGN?",
        1 => "WHAT WAS THE R S T?",
        2 => "WHAT WAS THE NAME?",
        _ => "WHAT WAS THE Q T H?"
    };

    private async Task AskCurrentQsoPracticeQuestionAsync(CancellationToken token)
    {
        if (!_qsoPracticeActive || token.IsCancellationRequested)
            return;

        var question = CurrentQsoPracticeQuestion();
        // The mic button is shown off while the question is spoken; listening is started only
        // after the speech has finished.
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        lblResponse.Text = "";
        lblCoachMessage.Text = question;
        lblBottomStatus.Text = "QSO COPY — " + question;

        // In keyboard mode the button stays disabled and the plain question is spoken, so the
        // green reminder is not used up there.
        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            btnSpeak.Enabled = false;
            await _coachVoice.SpeakAndWaitAsync(question, token);
        }
        else if (_qsoTalkGreenReminderPending)
        {
            _qsoTalkGreenReminderPending = false;
            await _coachVoice.SpeakAndWaitAsync("When talk is green, " + question, token);
        }
        else
        {
            await _coachVoice.SpeakAndWaitAsync(question, token);
        }

        await ListenForQsoPracticeResponseAsync(token);
    }
}
