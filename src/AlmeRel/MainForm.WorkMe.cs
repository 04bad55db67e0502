/*
 * Runs two isolated modes that take over the trainer screen: a voice check and WORK ME, a copy
 * drill that sends a whole hidden QSO in CW and then quizzes the student. Starting WORK ME
 * snapshots the screen into a park record, and may also save a novice resume checkpoint. Ending a
 * voice check reads its own park record back, either repainting the saved screen or rebuilding the
 * novice lesson from JSON and continuing it. Inside WORK ME the loop is: fetch a QSO, send it, ask
 * each question, then listen by keyboard or by Whisper. Every step checks the active flag and a
 * cancellation token before it acts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlmeRel.HamRadio;
using AlmeRel.Models;
using AlmeRel.Speech;

namespace AlmeRel;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Tears down the voice check, then restores whatever was parked before it started. The mode
    /// flag is checked and cleared first, so a second call returns at once and the teardown runs
    /// only once.
    /// </summary>
    private async Task EndIsolatedVoiceCheckAsync()
    {
        if (!_voiceCheckActive) return;
        _voiceCheckActive = false;
        _voiceCheckPhase = VoiceCheckPhase.None;
        _voiceCheckCancellation?.Cancel();
        _voiceCheckCancellation?.Dispose();
        _voiceCheckCancellation = null;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        btnSpeak.Enabled = false;
        SetTrainingResponseOpen(false);
        CancelActiveSpeech();
        // A short pause after the microphone and speech are shut off, before the return prompt is
        // spoken.
        await Task.Delay(350);

        // The park record is taken and cleared in one step, so it can be restored only once; with
        // no park the method stops after the teardown.
        var park = _voiceCheckPark;
        _voiceCheckPark = null;
        if (park is null) return;

        lblCoachMessage.Text = "RETURN TO SESSION";
        lblBottomStatus.Text = "VOICE CHECK COMPLETE — Restoring the saved training checkpoint.";
        // CancellationToken.None is used because the voice-check token was cancelled and disposed
        // above.
        await _coachVoice.SpeakAndWaitAsync("Return to session.", CancellationToken.None);

        // Outside a novice lesson the parked values are written straight back: mode, target,
        // session flag, label texts and colours, and button states. Decision zones stay hidden and
        // the mic stays off.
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

        // Any deserialisation failure is treated the same as missing JSON, so a bad checkpoint
        // never throws out of this method.
        NoviceResumeState? resumeState = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(park.ResumeStateJson))
                resumeState = JsonSerializer.Deserialize<NoviceResumeState>(park.ResumeStateJson);
        }
        catch
        {
            resumeState = null;
        }

        // Without a usable checkpoint, meaning null or zero items, the student is told the session
        // is saved and START SESSION is enabled for a manual restart.
        if (resumeState is null || resumeState.Items.Count == 0)
        {
            lblMode.Text = "TRAINING";
            lblTarget.Text = "SAVED";
            lblResponse.Text = "START SESSION";
            lblCoachMessage.Text = "Voice Check ended, but the saved checkpoint could not be restored automatically.";
            lblBottomStatus.Text = "SESSION SAVED — Press START SESSION to continue.";
            btnStartSession.Text = "START SESSION";
            btnStartSession.Enabled = true;
            return;
        }

        // A valid checkpoint always reopens character training. Every pause and decision flag is
        // reset so the continued lesson starts from a clean prompt state.
        _trainerMode = TrainerMode.CharacterTrainingPreview;
        UpdateModeSelectionFrame(_trainerMode);
        SetHomeDashboardVisible(false);
        RestoreNoviceResumeState(resumeState);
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
        lblBottomStatus.Text = "TRAINING — Saved checkpoint restored.";

        _lessonCancellation?.Dispose();
        // The continued lesson gets a fresh cancellation source of its own.
        _lessonCancellation = new CancellationTokenSource();
        await ContinueRestoredNoviceLessonAsync(_lessonCancellation.Token);
    }

    /// <summary>
    /// Switches into WORK ME. It does nothing while another isolated mode is running, while the
    /// Whisper model is not ready, or when no operator is loaded.
    /// </summary>
    private async Task BeginIsolatedWorkMeAsync()
    {
        if (_workMeActive || _voiceCheckActive || _callsignPracticeActive || _qsoPracticeActive ||
            !WhisperModelManager.IsModelReady || _currentOperator is null)
            return;

        // A resumable novice session needs an active character-training run that is not an
        // assessment or targeted weak practice and that has lesson items.
        bool resumeNoviceSession = _sessionActive &&
                                   _trainerMode == TrainerMode.CharacterTrainingPreview &&
                                   !_assessmentMode &&
                                   !_targetedWeakPractice &&
                                   _activeLessonItems.Count > 0;

        string noviceResumePhase = resumeNoviceSession ? GetCurrentNoviceResumePhase() : string.Empty;
        if (resumeNoviceSession)
        {
            // The checkpoint is saved before the snapshot below reads the operator's ResumeState.
            SaveNoviceResumeState(noviceResumePhase);
        }

        // Snapshot of the screen and session, with the same shape the voice check uses, so the
        // prior state can be put back after WORK ME.
        _workMePark = new VoiceCheckParkState
        {
            Mode = _trainerMode,
            SessionActive = _sessionActive,
            ResumeNoviceSession = resumeNoviceSession,
            ResumeStateJson = resumeNoviceSession ? _currentOperator?.ResumeState ?? string.Empty : string.Empty,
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
        // WORK ME starts with character and effective speed both equal to the current WPM, which
        // SET SPEED can later change.
        _workMeWpm = _wpm;
        _workMeEffectiveWpm = _wpm;
        _trainerMode = TrainerMode.WorkMe;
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
        // Speech, the lesson and decision prompts are cancelled first, then this pause runs before
        // WORK ME takes the screen. The flag is raised before it, so a second start is refused.
        _workMeActive = true;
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

        _workMeStartedUtc = DateTime.UtcNow;
        _workMeQsosCompleted = 0;
        _workMeQuestionsAnswered = 0;
        _workMeAnswersCorrect = 0;
        // Any earlier WORK ME token is cancelled and disposed before a new one is made, so older
        // WORK ME work stops.
        _workMeCancellation?.Cancel();
        _workMeCancellation?.Dispose();
        _workMeCancellation = new CancellationTokenSource();
        UpdateModeSelectionFrame(TrainerMode.WorkMe);
        SetHomeDashboardVisible(false);
        lblMode.Text = "WORK ME";
        btnStartSession.Enabled = false;
        btnNewTarget.Visible = false;
        btnNewTarget.Enabled = false;
        btnSpeak.Visible = true;
        btnSpeak.Enabled = false;
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        // Only voice mode gets the one-time "when talk is green" prefix on the first question.
        _workMeTalkGreenReminderPending = _studentInputMode != StudentInputMode.Keyboard;
        _workMeCommandReminderIndex = 0;
        lblTargetCommandHint.Text = "";
        // Marks that the next answer replies to the ready prompt rather than to a quiz question.
        _workMeAwaitingReady = true;
        lblTarget.Text = "WORK ME";
        lblResponse.Text = "";

        lblCoachMessage.Text = "READY TO COPY QSO?";
        lblBottomStatus.Text = _studentInputMode == StudentInputMode.Keyboard
            ? "WORK ME — YES to begin, NO to return, or SET SPEED first."
            : "WORK ME — Say YES to begin, NO to return, or SET SPEED first.";
        await _coachVoice.SpeakAndWaitAsync(InputModePrompt("Ready to copy Q S O? When talk is green, say yes or no. You may also set speed.", "Ready to copy Q S O?"), _workMeCancellation.Token);
        // Keyboard users also hear that commands work at any time, and the command reminder is
        // shown.
        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            await _coachVoice.SpeakAndWaitAsync("You can use any of the commands at any time.", _workMeCancellation.Token);
            UpdateWorkMeCommandReminder();
        }
        await ListenForWorkMeAnswerAsync(_workMeCancellation.Token);
    }

    /// <summary>
    /// Loads one practice QSO, sends it as CW, then starts the question chain for it.
    /// </summary>
    private async Task RunNextWorkMeQsoAsync(CancellationToken token)
    {
        if (!_workMeActive || token.IsCancellationRequested) return;

        // The previous QSO code is passed in, and the chosen code is stored back.
        var qso = _database.GetRandomPracticeQso(_workMeQsoCode);
        // An empty practice database ends WORK ME instead of looping.
        if (qso is null)
        {
            lblResponse.Text = "QSO DB EMPTY";
            lblCoachMessage.Text = "No WORK ME practice QSOs are available.";
            await EndIsolatedWorkMeAsync();
            return;
        }

        _workMeQso = qso;
        _workMeQsoCode = qso.Code;
        var studentCallsign = HamNormalizer.NormalizeTarget(_currentOperator?.Callsign);
        // A blank or missing callsign falls back to "OM", so {STUDENT} is always replaced with
        // text. For example "{student} DE ..." becomes "OM DE ..." because the match ignores case.
        if (string.IsNullOrWhiteSpace(studentCallsign)) studentCallsign = "OM";
        _workMeExchange = Regex.Replace(qso.QsoText, Regex.Escape("{STUDENT}"), studentCallsign, RegexOptions.IgnoreCase);
        _workMeQuestions = BuildWorkMeQuestionSet(qso);
        _workMeQuestionIndex = 0;
        _workMeCorrect = 0;
        // Per-QSO state is reset: question index 0, score 0, and not yet at the another-QSO
        // prompt.
        _workMeAwaitingContinue = false;

        lblTarget.Text = "FULL QSO";
        lblResponse.Text = "LISTEN";
        lblResponse.ForeColor = Color.WhiteSmoke;
        lblCoachMessage.Text = "SENDING";
        lblBottomStatus.Text = "WORK ME — Full hidden QSO in CW. MIC is OFF.";
        await _coachVoice.SpeakAndWaitAsync("Sending full Q S O.", token);
        // Sends at the WORK ME speeds and the shared tone and volume, with the meter callback
        // driving the CW activity display. The questions follow only after sending completes.
        await SendCwAnnouncedAsync(
            _workMeExchange,
            _workMeWpm,
            _workMeEffectiveWpm,
            _toneHz,
            _cwVolume,
            token,
            1.0,
            1.0,
            SetCwMeterActivity);
        await AskCurrentWorkMeQuestionAsync(token);
    }

    /// <summary>
    /// Picks up to five questions, in random order, from the QSO fields that hold an answer.
    /// </summary>
    private static List<(string Key, string Spoken, string Answer)> BuildWorkMeQuestionSet(PracticeQso qso)
    {
        // An AMP of "NONE" is dropped along with blank fields. For example, a QSO with blank
        // weather and amplifier "none" leaves seven candidates, and five are chosen. A QSO with
        // only three filled fields yields three questions, and one with none yields an empty list.
        return new List<(string Key, string Spoken, string Answer)>
        {
            ("CALL", "WHAT WAS THE CALLSIGN?", qso.Callsign),
            ("RST", "WHAT WAS YOUR R S T?", qso.Rst),
            ("NAME", "WHAT WAS THE OPERATOR NAME?", qso.Name),
            ("QTH", "WHAT WAS THE Q T H?", qso.Qth),
            ("RIG", "WHAT RADIO WAS BEING USED?", qso.Rig),
            ("ANT", "WHAT ANTENNA WAS BEING USED?", qso.Antenna),
            ("PWR", "WHAT POWER WAS BEING RUN?", qso.Power),
            ("WX", "WHAT WAS THE WEATHER?", qso.Weather),
            ("AMP", "WHAT AMPLIFIER WAS BEING USED?", qso.Amplifier)
        }.Where(x => !string.IsNullOrWhiteSpace(x.Answer) &&
                     !(x.Key == "AMP" && x.Answer.Equals("NONE", StringComparison.OrdinalIgnoreCase)))
         .OrderBy(_ => Random.Shared.Next())
         .Take(5)
         .ToList();
    }

    private string CurrentWorkMeQuestion()
    {
        // An index out of range returns the "WORK ME" text instead of throwing; the question list
        // must already be built.
        if (_workMeQuestionIndex < 0 || _workMeQuestionIndex >= _workMeQuestions.Count)
            return "WORK ME";
        return _workMeQuestions[_workMeQuestionIndex].Spoken;
    }

    /// <summary>
    /// Shows and speaks the current question, then waits for the answer. It returns without asking
    /// once the index has passed the last question.
    /// </summary>
    private async Task AskCurrentWorkMeQuestionAsync(CancellationToken token)
    {
        if (!_workMeActive || token.IsCancellationRequested ||
            _workMeQuestionIndex >= _workMeQuestions.Count)
            return;

        var currentQuestion = CurrentWorkMeQuestion();

        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        btnSpeak.Enabled = false;
        // The display number is one-based, so index 1 of five shows "QUESTION 2 OF 5".
        lblTarget.Text = $"QUESTION {_workMeQuestionIndex + 1} OF {_workMeQuestions.Count}";
        lblResponse.Text = _studentInputMode == StudentInputMode.Keyboard ? "" : "WAIT FOR TALK";
        lblCoachMessage.Text = currentQuestion;
        lblBottomStatus.Text = "WORK ME — Give a short answer. REPEAT ITEM, SET SPEED or QUIT WORK ME are available.";
        if (_studentInputMode == StudentInputMode.Keyboard)
            await _coachVoice.SpeakAndWaitAsync(currentQuestion, token);
        else if (_workMeTalkGreenReminderPending)
        {
            // The reminder flag is cleared before speaking, so the prefix is heard only on the
            // first voice question.
            _workMeTalkGreenReminderPending = false;
            await _coachVoice.SpeakAndWaitAsync("When talk is green, " + currentQuestion, token);
        }
        else
        {
            await _coachVoice.SpeakAndWaitAsync(currentQuestion, token);
        }
        await ListenForWorkMeAnswerAsync(token);
    }

    /// <summary>
    /// Gets one answer, typed or spoken, and passes the text to the WORK ME recognition handler.
    /// </summary>
    private async Task ListenForWorkMeAnswerAsync(CancellationToken token)
    {
        if (!_workMeActive || token.IsCancellationRequested) return;

        if (_studentInputMode == StudentInputMode.Keyboard)
        {
            _autoListenGeneration++;
            CancelActiveSpeech();
            btnSpeak.Text = "MIC OFF";
            btnSpeak.Enabled = false;
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            UpdateWorkMeCommandReminder();
            // Stop then Start restarts the reminder timer from zero for each answer.
            _commandReminderTimer.Stop();
            _commandReminderTimer.Start();
            try
            {
                // The prompt depends on whether this answer is the another-QSO yes/no or a quiz
                // answer.
                string manualAnswer = await WaitForKeyboardInputAsync(
                    _workMeAwaitingContinue
                        ? "YES for another QSO or NO to return, then press ENTER."
                        : "Answer or CWC command, then press ENTER.",
                    token);
                // WORK ME can end while the wait is pending, so the mode and token are checked
                // again before handling. A cancelled wait is swallowed.
                if (_workMeActive && !token.IsCancellationRequested)
                    await HandleWorkMeRecognitionAsync(manualAnswer, token);
            }
            catch (OperationCanceledException) { }
            return;
        }

        WhisperSpeechEngine? engine = null;
        try
        {
            btnSpeak.Text = "WAIT";
            btnSpeak.BackColor = Color.FromArgb(210, 160, 20);
            btnSpeak.Enabled = false;
            lblBottomStatus.Text = "WAIT — WORK ME microphone is preparing.";

            // A new engine is created for each answer and disposed after recognition.
            engine = new WhisperSpeechEngine(WhisperModelManager.ModelPath);
            await engine.StartRecordingAsync(token);
            // Recording start is awaited, so the mode can end during it; the method then returns
            // and the finally block disposes the engine.
            if (!_workMeActive || token.IsCancellationRequested) return;

            // Called after recording has started, before TALK is shown.
            engine.ResetUtteranceDetectionGate();

            btnSpeak.Text = "TALK";
            btnSpeak.BackColor = Color.FromArgb(18, 104, 24);
            lblResponse.Text = "TALK";
            lblBottomStatus.Text = _workMeAwaitingContinue
                ? "TALK — Say YES for another QSO or NO to exit WORK ME."
                : "TALK — Give your short answer, REPEAT ITEM, SET SPEED or QUIT WORK ME.";
            await engine.WaitForUtteranceEndAsync(token, null, 3, 1400);

            btnSpeak.Text = "MIC OFF";
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            lblResponse.Text = "PROCESSING...";
            var recognition = await engine.StopAndRecognizeAsync();
            // Disposed here and set to null, so the finally block does not dispose it a second
            // time.
            engine.Dispose();
            engine = null;
            if (!_workMeActive || token.IsCancellationRequested) return;

            // A failed recognition is passed on as an empty string rather than skipped, so the
            // handler still runs.
            string text = recognition.Success ? (recognition.RawText ?? string.Empty).Trim() : string.Empty;
            await HandleWorkMeRecognitionAsync(text, token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Other errors are shown only if WORK ME is still active, and no new listen is started
            // from here.
            if (_workMeActive)
            {
                btnSpeak.Text = "MIC OFF";
                btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
                lblResponse.Text = "VOICE ERROR";
                lblCoachMessage.Text = ex.Message;
                lblBottomStatus.Text = "WORK ME — Microphone error.";
            }
        }
        finally
        {
            engine?.Dispose();
        }
    }

    /// <summary>
    /// Matches quit phrases anywhere in the text, ignoring case.
    /// </summary>
    private static bool IsQuitWorkMeCommand(string cleanedCommand)
    {
        if (string.IsNullOrWhiteSpace(cleanedCommand)) return false;
        // Removing spaces lets "quit workme" and "quit  work me" match through "quitworkme". The
        // spelled form "quit q s o" is listed as well as "quit qso".
        var flat = cleanedCommand.Replace(" ", string.Empty);
        return cleanedCommand.Contains("quit work me", StringComparison.OrdinalIgnoreCase) ||
               flat.Contains("quitworkme", StringComparison.OrdinalIgnoreCase) ||
               cleanedCommand.Contains("quit qso", StringComparison.OrdinalIgnoreCase) ||
               cleanedCommand.Contains("quit q s o", StringComparison.OrdinalIgnoreCase);
    }
}
