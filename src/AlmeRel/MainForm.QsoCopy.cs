/*
 * Runs two isolated practice drills, QSO copy and callsign copy, which interrupt and park whatever
 * the trainer was doing. Student replies come from typed input or a Whisper microphone recording.
 * Each reply is checked against commands (quit, repeat item, set speed) before it is taken as an
 * answer. A QSO round takes four answers, reveals the true exchange and asks whether to continue.
 * Ending the drill logs the session and restores the parked screen, or rebuilds a novice lesson
 * from its JSON checkpoint. The drills share the practice fields, their own cancellation sources
 * and a VoiceCheckParkState snapshot that must be taken before any state is cleared.
 */
using System;

using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlmeRel.Speech;
using AlmeRel.UI;

namespace AlmeRel;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Gets one QSO copy reply, typed or spoken, and passes it to
    /// HandleQsoPracticeRecognitionAsync, which in turn calls back here for the next reply. The
    /// async chain therefore deepens with every reply until the drill ends or the token is
    /// cancelled.
    /// </summary>
    private async Task ListenForQsoPracticeResponseAsync(CancellationToken token)
    {
        // A drill that has ended or been cancelled gets no further listening.
        if (!_qsoPracticeActive || token.IsCancellationRequested)
            return;

        // In keyboard mode the microphone button is shown off and disabled, and no Whisper engine
        // is created.
        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            _autoListenGeneration++;
            CancelActiveSpeech();
            btnSpeak.Text = "MIC OFF";
            btnSpeak.Enabled = false;
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            UpdateQsoCommandReminder();
            // Stopping and then starting restarts the reminder timer's interval from zero for each
            // new prompt.
            _commandReminderTimer.Stop();
            _commandReminderTimer.Start();

            // If the wait is cancelled, the listen ends with no change to the screen.
            try
            {
                string typed = await WaitForKeyboardInputAsync(
                    "QSO COPY answer or command, then press ENTER.",
                    token);

                // The drill may have ended while the student was typing, so it is checked again
                // before the reply is handled.
                if (_qsoPracticeActive && !token.IsCancellationRequested)
                    await HandleQsoPracticeRecognitionAsync(typed, token);
            }
            catch (OperationCanceledException)
            {
            }

            return;
        }

        // The engine is nullable so that the finally block can dispose it if an exception escapes
        // before the explicit dispose.
        WhisperSpeechEngine? engine = null;

        try
        {
            // Amber WAIT is shown while the recorder starts, and TALK turns green only after
            // recording is running.
            btnSpeak.Text = "WAIT";
            btnSpeak.BackColor = Color.FromArgb(210, 160, 20);
            btnSpeak.Enabled = false;
            lblBottomStatus.Text = "WAIT — QSO COPY microphone is preparing.";

            engine = new WhisperSpeechEngine(WhisperModelManager.ModelPath);
            await engine.StartRecordingAsync(token);

            // Starting the recorder is awaited, so the drill is checked again before the student
            // is invited to talk.
            if (!_qsoPracticeActive || token.IsCancellationRequested)
                return;

            // The gate is reset only after recording has started and before TALK is shown.
            engine.ResetUtteranceDetectionGate();

            btnSpeak.Text = "TALK";
            btnSpeak.BackColor = Color.FromArgb(18, 104, 24);
            lblResponse.Text = "TALK";
            lblBottomStatus.Text = "TALK — Answer, REPEAT ITEM, SET SPEED, or QUIT QSO.";

            // Returns when the utterance ends under the given silence threshold and 850 ms
            // detection grace, or throws when the token is cancelled.
            await engine.WaitForUtteranceEndAsync(
                token,
                silenceThreshold: 3,
                detectionGraceMilliseconds: 850);

            btnSpeak.Text = "MIC OFF";
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            lblResponse.Text = "PROCESSING...";

            RecognitionResult recognition = await engine.StopAndRecognizeAsync();

            // The engine is released and nulled before the reply is handled, so the finally block
            // does not dispose it twice and the microphone is closed while the reply is processed.
            engine.Dispose();
            engine = null;

            if (!_qsoPracticeActive || token.IsCancellationRequested)
                return;

            // A failed recognition becomes an empty string. That is never a quit command, and at
            // the continue prompt it matches neither yes nor no, so the question is asked again.
            string rawText = recognition.Success
                ? (recognition.RawText ?? string.Empty).Trim()
                : string.Empty;

            await HandleQsoPracticeRecognitionAsync(rawText, token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors that arrive after the drill has ended are swallowed without touching the
            // screen.
            if (_qsoPracticeActive)
            {
                btnSpeak.Text = "MIC OFF";
                btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
                lblResponse.Text = "VOICE ERROR";
                lblCoachMessage.Text = ex.Message;
                lblBottomStatus.Text = "QSO COPY — Microphone error.";
            }
        }
        finally
        {
            engine?.Dispose();
        }
    }

    /// <summary>
    /// Matches QUIT QSO in several transcriptions. Because of the compact form, "please quit q s o
    /// now" becomes "pleasequitqsonow", which contains "quitqso", so the result is true. Null or
    /// whitespace input is false.
    /// </summary>
    private static bool IsQuitQsoCommand(string cleanedCommand)
    {
        if (string.IsNullOrWhiteSpace(cleanedCommand))
            return false;

        string compact = cleanedCommand.Replace(" ", string.Empty);

        return cleanedCommand.Contains("quit qso", StringComparison.OrdinalIgnoreCase)
            || cleanedCommand.Contains("quit q s o", StringComparison.OrdinalIgnoreCase)
            || compact.Contains("quitqso", StringComparison.OrdinalIgnoreCase)
            || cleanedCommand.Contains("quit cue ess oh", StringComparison.OrdinalIgnoreCase)
            || cleanedCommand.Contains("quit queue ess oh", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the reply in a fixed order: quit, which works in every state, then the continue gate,
    /// then repeat item, then set speed, and only after those does it record an answer. Moving a
    /// check changes which meaning wins. For example, an answer containing "quit qso" always ends
    /// the drill.
    /// </summary>
    private async Task HandleQsoPracticeRecognitionAsync(string rawText, CancellationToken token)
    {
        string cleaned = CleanVoiceCommand(rawText);

        if (IsQuitQsoCommand(cleaned))
        {
            lblResponse.Text = "QSO COPY COMPLETE";
            lblCoachMessage.Text = "Returning to the parked activity.";
            await _coachVoice.SpeakAndWaitAsync("Q S O copy complete.", token);
            await EndIsolatedQsoPracticeAsync();
            return;
        }

        if (_qsoPracticeAwaitingContinue)
        {
            // Words are split on single spaces and compared case-sensitively, so only exact
            // lowercase words count.
            string[] responseWords = cleaned
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // A no outranks a yes: with "yes no", negative is true and positive is forced false.
            bool negative = responseWords.Any(word =>
                word == "no" ||
                word == "nope" ||
                word == "negative" ||
                word == "know"); // Common Whisper mishearing of "no".

            bool positive = !negative && responseWords.Any(word =>
                word == "yes" ||
                word == "yeah" ||
                word == "yep" ||
                word == "sure" ||
                word == "okay" ||
                word == "ok");

            // Repeat item is checked before the yes/no result is used, so "no repeat item" still
            // replays the exchange. At this prompt the whole exchange is sent again and the
            // continue question is asked again, not a copy question.
            if (HasVoiceCommandPhrase(cleaned, "repeat item"))
            {
                lblResponse.Text = "REPEAT ITEM";
                lblCoachMessage.Text = "REPEATING";
                lblBottomStatus.Text = "QSO COPY — Repeating the same QSO.";

                await _coachVoice.SpeakAndWaitAsync("Repeating.", token);

                await SendCwAnnouncedAsync(
                    _qsoPracticeExchange,
                    _qsoPracticeWpm,
                    _qsoPracticeEffectiveWpm,
                    _toneHz,
                    _cwVolume,
                    token,
                    spacingMultiplier: 1.0,
                    speedMultiplier: 1.0,
                    meterActivity: SetCwMeterActivity);

                lblTarget.Text = "CONTINUE QSO COPY?";
                lblResponse.Text = "";
                lblCoachMessage.Text = "CONTINUE QSO COPY?";

                await _coachVoice.SpeakAndWaitAsync(
                    InputModePrompt(
                        "Continue Q S O copy? When talk is green, please say yes or no.",
                        "Continue Q S O copy?"),
                    token);

                await ListenForQsoPracticeResponseAsync(token);
                return;
            }

            // No leaves the drill through the same path as the quit command.
            if (negative)
            {
                _qsoPracticeAwaitingContinue = false;

                lblResponse.Text = "QSO COPY COMPLETE";
                lblCoachMessage.Text = "Returning to the parked activity.";

                await _coachVoice.SpeakAndWaitAsync(
                    "Q S O copy complete.",
                    token);

                await EndIsolatedQsoPracticeAsync();
                return;
            }

            // Yes clears the gate before the next QSO starts, so the replies after that are
            // treated as copy answers again.
            if (positive)
            {
                _qsoPracticeAwaitingContinue = false;

                lblResponse.Text = "CONTINUING";
                lblCoachMessage.Text = "Preparing another QSO.";

                await RunNextQsoPracticeAsync(token);
                return;
            }

            // Anything that is neither yes, no nor repeat gets the yes-or-no prompt again, and the
            // drill keeps waiting at the gate.
            lblTarget.Text = "CONTINUE QSO COPY?";
            lblResponse.Text = "";
            lblCoachMessage.Text =
                _studentInputMode == StudentInputMode.Keyboard
                    ? "YES OR NO"
                    : "Please answer YES or NO.";

            lblBottomStatus.Text =
                _studentInputMode == StudentInputMode.Keyboard
                    ? "QSO COPY — YES OR NO"
                    : "QSO COPY — Say YES for another QSO or NO to return.";

            await _coachVoice.SpeakAndWaitAsync(
                InputModePrompt(
                    "When talk is green, please say yes or no.",
                    "YES OR NO."),
                token);

            await ListenForQsoPracticeResponseAsync(token);
            return;
        }

        // During questioning, repeat item sends the same exchange again and then asks the current
        // question again; the question index does not change.
        if (HasVoiceCommandPhrase(cleaned, "repeat item"))
        {
            lblResponse.Text = "REPEAT ITEM";
            lblCoachMessage.Text = "REPEATING";
            lblBottomStatus.Text = "QSO COPY — Repeating the same QSO.";

            await _coachVoice.SpeakAndWaitAsync("Repeating.", token);

            await SendCwAnnouncedAsync(
                _qsoPracticeExchange,
                _qsoPracticeWpm,
                _qsoPracticeEffectiveWpm,
                _toneHz,
                _cwVolume,
                token,
                spacingMultiplier: 1.0,
                speedMultiplier: 1.0,
                meterActivity: SetCwMeterActivity);

            await AskCurrentQsoPracticeQuestionAsync(token);
            return;
        }

        // Parsed from rawText, not the cleaned text. Only the character speed is set, and the
        // effective speed is lowered to match it only if it is higher. With 20 WPM and 15
        // effective, SET SPEED 12 gives 12 and 12, while SET SPEED 25 gives 25 with 15 kept.
        if (TryParseVoiceCheckSpeed(rawText, out int setSpeed))
        {
            _qsoPracticeWpm = setSpeed;

            if (_qsoPracticeEffectiveWpm > _qsoPracticeWpm)
                _qsoPracticeEffectiveWpm = _qsoPracticeWpm;

            SetDisplayedWpm(_qsoPracticeWpm);

            lblTopWpm.Text = _qsoPracticeWpm.ToString();
            lblEffective.Text = _qsoPracticeEffectiveWpm.ToString("0.0");
            lblTopEffective.Text = _qsoPracticeEffectiveWpm.ToString("0.0");

            lblResponse.Text = $"SET SPEED {setSpeed}";
            lblCoachMessage.Text = $"QSO COPY speed is now {setSpeed} WPM.";

            await _coachVoice.SpeakAndWaitAsync(
                $"Set speed {setSpeed}.",
                token);

            await AskCurrentQsoPracticeQuestionAsync(token);
            return;
        }

        // Any other reply, including an empty one, is stored for the current question and advances
        // the index. Answers are not graded. An answer given at index 3 moves the index to 4, and
        // the true exchange is then revealed.
        _qsoPracticeAnswers[_qsoPracticeQuestionIndex] = rawText;
        _qsoPracticeQuestionIndex++;

        if (_qsoPracticeQuestionIndex < 4)
        {
            await AskCurrentQsoPracticeQuestionAsync(token);
            return;
        }

        _qsoPracticeQsosCompleted++;

        string truth =
            $"CALLSIGN: {_qsoPracticeCallsign}   RST: {_qsoPracticeRst}   NAME: {_qsoPracticeName}   QTH: {_qsoPracticeQth}";

        lblTarget.Text = "QSO COPY";
        lblTarget.ForeColor = RadioTheme.Green;
        lblResponse.Text = truth;
        lblResponse.ForeColor = Color.WhiteSmoke;
        lblCoachMessage.Text = truth;
        lblBottomStatus.Text = "QSO COPY — Compare your copy.";

        // The callsign is spelled out character by character for speech, so "AB1CD" is spoken as
        // "A B 1 C D".
        string spokenCall = string.Join(" ", _qsoPracticeCallsign.ToCharArray());

        await _coachVoice.SpeakAndWaitAsync(
            $"The Q S O was. Callsign {spokenCall}. R S T {_qsoPracticeRst}. Name {_qsoPracticeName}. Q T H {_qsoPracticeQth}.",
            token);

        // The flag is set before the prompt so that the next reply goes to the yes/no branch.
        _qsoPracticeAwaitingContinue = true;

        lblTarget.Text = "CONTINUE QSO COPY?";
        lblResponse.Text = "";
        lblCoachMessage.Text = "CONTINUE QSO COPY?";
        lblBottomStatus.Text =
            _studentInputMode == StudentInputMode.Keyboard
                ? "QSO COPY — YES OR NO"
                : "QSO COPY — Say YES for another QSO or NO to return.";

        await _coachVoice.SpeakAndWaitAsync(
            InputModePrompt(
                "Continue Q S O copy? When talk is green, please say yes or no.",
                "Continue Q S O copy?"),
            token);

        await ListenForQsoPracticeResponseAsync(token);
    }

    /// <summary>
    /// Ends QSO copy, logs it and restores the parked activity. The guard makes a second call
    /// return at once. The drill token is cancelled first so that a pending listen or prompt stops.
    /// </summary>
    private async Task EndIsolatedQsoPracticeAsync()
    {
        if (!_qsoPracticeActive)
            return;

        _qsoPracticeActive = false;
        _commandReminderTimer.Stop();
        lblTargetCommandHint.Text = "";
        _qsoPracticeCancellation?.Cancel();
        _qsoPracticeCancellation?.Dispose();
        _qsoPracticeCancellation = null;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        btnSpeak.Enabled = false;
        SetTrainingResponseOpen(false);
        CancelActiveSpeech();

        await Task.Delay(350);

        // A start time of DateTime.MinValue marks a drill that never started, and that drill is
        // not logged. The zero counts reflect that QSO copy is not scored.
        if (_currentOperator != null && _qsoPracticeStartedUtc != DateTime.MinValue)
        {
            _database.RecordIsolatedPracticeSession(
                _currentOperator.Id,
                "QSO COPY",
                _qsoPracticeStartedUtc,
                DateTime.UtcNow,
                _qsoPracticeWpm,
                _qsoPracticeEffectiveWpm,
                0,
                0,
                0,
                $"QSO COPY — completed {_qsoPracticeQsosCompleted} QSO(s); copy was revealed for self-check.");
        }

        // The park is taken and its field cleared so that the restore can run only once.
        VoiceCheckParkState? park = _qsoPracticePark;
        _qsoPracticePark = null;

        if (park == null)
            return;

        // The main trainer speeds come back into view; the QSO speeds changed by SET SPEED never
        // touched _wpm or _effectiveWpm.
        SetDisplayedWpm(_wpm);

        lblTopWpm.Text = _wpm.ToString();
        lblEffective.Text = _effectiveWpm.ToString("0.0");
        lblTopEffective.Text = _effectiveWpm.ToString("0.0");
        lblCoachMessage.Text = "RETURN TO SESSION";
        lblBottomStatus.Text =
            "QSO COPY COMPLETE — Restoring the saved training checkpoint.";

        // CancellationToken.None is used because the drill's own token was cancelled and disposed
        // above.
        await _coachVoice.SpeakAndWaitAsync("Return to session.", CancellationToken.None);

        // For anything other than a resumable novice lesson, the saved mode, target, session flag,
        // label texts and colours, and button states are copied back from the snapshot.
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

        // A checkpoint that is empty or malformed is treated the same as a missing one; a JSON
        // error leaves saved as null.
        NoviceResumeState? saved = null;

        try
        {
            if (!string.IsNullOrWhiteSpace(park.ResumeStateJson))
            {
                saved = JsonSerializer.Deserialize<NoviceResumeState>(park.ResumeStateJson);
            }
        }
        catch
        {
            saved = null;
        }

        // A checkpoint with no lesson items cannot resume a lesson, so the screen asks the student
        // to press START SESSION instead of continuing automatically.
        if (saved == null || saved.Items.Count == 0)
        {
            lblMode.Text = "TRAINING";
            lblTarget.Text = "SAVED";
            lblResponse.Text = "START SESSION";
            lblCoachMessage.Text =
                "QSO COPY ended, but the saved checkpoint could not be restored automatically.";
            lblBottomStatus.Text =
                "SESSION SAVED — Press START SESSION to continue.";
            btnStartSession.Text = "START SESSION";
            btnStartSession.Enabled = true;
            return;
        }

        // Restores character training from the checkpoint, then clears every pause and decision
        // flag so that the lesson loop starts in a running state.
        _trainerMode = TrainerMode.CharacterTrainingPreview;

        UpdateModeSelectionFrame(_trainerMode);
        SetHomeDashboardVisible(false);
        RestoreNoviceResumeState(saved);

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
        lblBottomStatus.Text =
            "TRAINING — Saved checkpoint restored after QSO COPY.";

        // A fresh lesson token replaces the old one, which is disposed without being cancelled.
        _lessonCancellation?.Dispose();
        _lessonCancellation = new CancellationTokenSource();

        await ContinueRestoredNoviceLessonAsync(_lessonCancellation.Token);
    }

    /// <summary>
    /// Parks the current activity and starts callsign copy. Only one isolated drill may run at a
    /// time, and the Whisper model must be ready even in keyboard mode.
    /// </summary>
    private async Task BeginIsolatedCallsignPracticeAsync()
    {
        if (_callsignPracticeActive ||  _voiceCheckActive || _qsoPracticeActive || !WhisperModelManager.IsModelReady)
            return;

        // Only an ordinary character-training session with an operator and lesson items is marked
        // for resume after the drill; assessment and weak-item practice are not.
        bool resumeNovice = _sessionActive
                            && _trainerMode == TrainerMode.CharacterTrainingPreview
                            && !_assessmentMode
                            && !_targetedWeakPractice
                            && _currentOperator != null
                            && _activeLessonItems.Count > 0;

        string resumePhase = resumeNovice
            ? GetCurrentNoviceResumePhase()
            : string.Empty;

        // The checkpoint is saved before the park snapshot below reads the operator's ResumeState
        // into ResumeStateJson.
        if (resumeNovice)
            SaveNoviceResumeState(resumePhase);

        // The screen is captured before anything below changes it, so the snapshot holds the
        // pre-drill labels, colours and button states.
        _callsignPracticePark = new VoiceCheckParkState
        {
            Mode = _trainerMode,
            SessionActive = _sessionActive,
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
            NewTargetEnabled = btnNewTarget.Enabled,
           
            ResumeNoviceSession = resumeNovice,
            ResumeStateJson =
            resumeNovice
                ? _currentOperator?.ResumeState ?? string.Empty
                : string.Empty
        };

        // The drill gets its own copy of the speeds, so SET SPEED during the drill leaves the main
        // trainer speeds unchanged.
        _callsignPracticeWpm = _wpm;
        _callsignPracticeEffectiveWpm = _effectiveWpm;

        _trainerMode = TrainerMode.Callsigns;

        SetTrainingResponseOpen(false);
        CancelActiveSpeech();
        // The running lesson and speech are cancelled before the session and decision flags are
        // cleared.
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

        // The flag is raised before the pause, so a second start during it is refused.
        _callsignPracticeActive = true;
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
        // Any earlier drill token is cancelled and disposed before the new one is created.
        _callsignPracticeCancellation?.Cancel();
        _callsignPracticeCancellation?.Dispose();
        _callsignPracticeCancellation = new CancellationTokenSource();

        UpdateModeSelectionFrame(TrainerMode.Callsigns);
        SetHomeDashboardVisible(false);

        lblMode.Text = "CALLSIGNS";

        btnStartSession.Enabled = false;
        btnNewTarget.Visible = false;
        btnNewTarget.Enabled = false;
        btnSpeak.Visible = true;
        btnSpeak.Enabled = false;
        btnSpeak.Text = "MIC OFF";

        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        lblBottomStatus.Text =
            "CALLSIGNS — Isolated practice. Commands: REPEAT ITEM, SET SPEED or QUIT CALLSIGN.";

        _callsignPracticeStartedUtc = DateTime.UtcNow;
        _callsignPracticeItemsAttempted = 0;
        _callsignPracticeCorrect = 0;
        _callsignPracticeFails = 0;
        _callsignPracticeTryNumber = 0;
        _callsignCommandReminderIndex = 0;
        lblTargetCommandHint.Text = "";
        // The reminder to wait for green TALK is spoken once, on the first callsign, and only for
        // voice input.
        _callsignTalkGreenReminderPending = _studentInputMode != StudentInputMode.Keyboard;
        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            btnSpeak.Text = "MIC OFF";
            btnSpeak.Enabled = false;
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        }

        lblTarget.Text = "CALLSIGN ENTERED";
        lblTarget.ForeColor = Color.WhiteSmoke;
        lblCoachMessage.Text = "CALLSIGN ENTERED";

        await _coachVoice.SpeakAndWaitAsync(
            "Callsign entered.",
            _callsignPracticeCancellation.Token);
        // Clearing the previous target lets the first callsign be any generated value.
        _callsignPracticePreviousTarget = string.Empty;

        await _coachVoice.SpeakAndWaitAsync(
            "You can use any of the commands at any time.",
            _callsignPracticeCancellation.Token);

        UpdateCallsignCommandReminder();

        await RunNextCallsignPracticeAsync(_callsignPracticeCancellation.Token);
    }

    /// <summary>
    /// Sends one new random callsign, prompts for the copy, and then waits for the student's reply.
    /// </summary>
    private async Task RunNextCallsignPracticeAsync(CancellationToken token)
    {
        if (!_callsignPracticeActive || token.IsCancellationRequested)
            return;

        string candidate;

        // Callsigns are generated again until one differs from the last one sent, ignoring case,
        // so the same callsign never comes twice in a row; "ab1cd" is rejected after "AB1CD".
        do
        {
            candidate = GenerateVoiceCheckCallsign();
        }
        while (string.Equals(
            candidate,
            _callsignPracticePreviousTarget,
            StringComparison.OrdinalIgnoreCase));
        _callsignPracticeTarget = candidate;
        _callsignPracticePreviousTarget = candidate;
        // The try count restarts for each callsign, and an item is counted as attempted when it is
        // sent, not when it is answered.
        _callsignPracticeTryNumber = 0;
        _callsignPracticeItemsAttempted++;

        lblTarget.Text = "CALLSIGN";
        lblTarget.ForeColor = Color.WhiteSmoke;
        lblResponse.Text = "LISTEN";
        lblResponse.ForeColor = Color.WhiteSmoke;
        lblCoachMessage.Text = "LISTEN";

        lblBottomStatus.Text =
            _studentInputMode == StudentInputMode.Keyboard
                ? "CALLSIGNS — Sending a random callsign. Keyboard input only."
                : "CALLSIGNS — Sending a random callsign. MIC is OFF.";

        await SendCwAnnouncedAsync(
            _callsignPracticeTarget,
            _callsignPracticeWpm,
            _callsignPracticeEffectiveWpm,
            _toneHz,
            _cwVolume,
            token,
            spacingMultiplier: 1.0,
            speedMultiplier: 1.0,
            meterActivity: SetCwMeterActivity);

        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        lblCoachMessage.Text = "WHAT DID YOU COPY?";

        // Keyboard mode asks the question with the microphone disabled. Voice mode shows WAIT FOR
        // TALK until the listener turns TALK green.
        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            btnSpeak.Enabled = false;
            lblResponse.Text = "";
            lblBottomStatus.Text = "CALLSIGNS — WHAT DID YOU COPY?";
            await _coachVoice.SpeakAndWaitAsync("What did you copy?", token);
        }
        else
        {
            lblResponse.Text = "WAIT FOR TALK";
            lblBottomStatus.Text = "CALLSIGNS — WHAT DID YOU COPY?";

            if (_callsignTalkGreenReminderPending)
            {
                _callsignTalkGreenReminderPending = false;

                await _coachVoice.SpeakAndWaitAsync(
                    "When talk is green, what did you copy?",
                    token);
            }
            else
            {
                await _coachVoice.SpeakAndWaitAsync(
                    "What did you copy?",
                    token);
            }
        }
        // The listener is started only after the spoken prompt has finished.
        await ListenForCallsignPracticeResponseAsync(token);
    }
}
