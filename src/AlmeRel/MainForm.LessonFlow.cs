/*
 * Drives the coaching flow of a lesson, one item at a time, from sending Morse audio through the
 * student's spoken answer to the next item. RunCurrentLessonItemAsync chooses how to present the
 * current item: guided teaching, word copy or independent recognition. Each path ends in
 * PromptForStudentResponseAsync, and the evaluated answer returns through
 * HandleTrainingPreviewEvaluationAsync. A pass calls AdvanceTrainingPreviewAsync. After repeated
 * misses the student decides whether the coach or the student was wrong, and
 * ResolveTrainingPreviewDecision handles that choice. The advance step keeps the beginner state
 * fields in step with each other: the group bounds, inserted word tests and the
 * experienced-operator assessment. It also guards against running twice at once with
 * _lessonAdvanceInProgress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlmeRel.Evaluation;
using AlmeRel.Training;
using AlmeRel.UI;

namespace AlmeRel
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Entry point for presenting whatever item _lessonIndex points at; it is re-entered after
        /// every advance, so it must tolerate an index at or past the end of the list, which it
        /// treats as the end of the current phase.
        /// </summary>
        private async Task RunCurrentLessonItemAsync(CancellationToken token)
        {
            if (!_sessionActive)
                return;

            // Running off the end of an untargeted assessment finishes the assessment phase; that
            // phase may switch on _targetedWeakPractice and re-enter here, so the second time the
            // list runs out the session finishes normally.
            if (_lessonIndex >= _activeLessonItems.Count)
            {
                if (_assessmentMode && !_targetedWeakPractice)
                {
                    await FinishAssessmentPhaseAsync(token);
                    return;
                }

                await FinishTrainingPreviewAsync(token);
                return;
            }

            _currentLessonItem = _activeLessonItems[_lessonIndex];
            _currentTarget = _currentLessonItem.Text;
            // Only novice lessons save a resume point, tagged WORD for word items, RESPONSE during
            // the beginner copy phase and TEACH otherwise.
            if (!_assessmentMode && !_targetedWeakPractice)
                SaveNoviceResumeState(_currentLessonItem.Kind == LessonMaterialKind.Word ? "WORD" : (_beginnerCopyPhase ? "RESPONSE" : "TEACH"));
            // Per-item counters are reset here, so the two-resend limit in
            // HandleTrainingPreviewEvaluationAsync counts failures for this item only.
            _voiceAttempt = 0;
            _lessonFailures = 0;
            _awaitingDecision = false;
            ShowDecisionZones(false);
            SetTrainingResponseOpen(false);
            btnSpeak.Enabled = false;

            // Stays false when no operator is signed in or the item is a word, so only stored
            // character progress can skip guided teaching.
            bool alreadyIntroduced = false;
            if (_currentOperator is not null && _currentLessonItem.Kind == LessonMaterialKind.Character)
            {
                var progress = _database.GetCharacterProgress(
                    _currentOperator.Id,
                    _currentLessonItem.Text);
                alreadyIntroduced = progress.IsIntroduced;
            }

            // Novice word items always use the word-copy path, regardless of the copy phase or
            // introduction state checked below.
            if (!_assessmentMode
                && !_targetedWeakPractice
                && _currentLessonItem.Kind == LessonMaterialKind.Word)
            {
                await RunWordRecognitionAsync(token);
                return;
            }

            // Independent recognition applies to assessment, targeted practice, the beginner copy
            // phase or a character already introduced; only a new character in an ordinary novice
            // lesson gets the guided cycle.
            if (_assessmentMode || _targetedWeakPractice || _beginnerCopyPhase || alreadyIntroduced)
            {
                await RunIndependentRecognitionAsync(token);
            }
            else
            {
                await RunGuidedTeachingCycleAsync(token);
            }
        }

        /// <summary>
        /// Shows the character, speaks it, then sends it five times at the student's speeds. With
        /// permission it sends it five more times at a fixed 20 WPM, then asks for an answer.
        /// </summary>
        private async Task RunGuidedTeachingCycleAsync(CancellationToken token)
        {
            if (_currentLessonItem is null)
                return;

            var item = _currentLessonItem;

            lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
            lblResponse.Text = "LISTEN";
            lblTarget.Text = item.Text;
            lblCoachMessage.Text = "Watch the character and listen five times.";
            lblBottomStatus.Text = "TEACHING — Guided introduction.";

            // The character is spoken aloud before any Morse is sent, so the student hears its
            // name before hearing its sound.
            await _coachVoice.SpeakAndWaitAsync(item.Text, token);
            SetDisplayedWpm(_wpm);
            await Task.Delay(700, token);

            for (int cycle = 1; cycle <= 5; cycle++)
            {
                token.ThrowIfCancellationRequested();

                lblCoachMessage.Text = $"GUIDED — {item.Text}   {cycle} / 5";

                // The final argument of 1.0 leaves spacing unscaled for single characters, unlike
                // the reduced multiplier used for words.
                await SendCwTeachingRawAsync(
                    item.Text,
                    _wpm,
                    _effectiveWpm,
                    token,
                    1.0);

                await Task.Delay(250, token);
            }

            // The faster round is optional. It forces both character and effective speed to 20, so
            // Farnsworth-style spacing is dropped for those five sends.
            if (await AskFasterPermissionAsync(token))
            {
                await _coachVoice.SpeakAndWaitAsync("Faster.", token);
                SetDisplayedWpm(20);
                await Task.Delay(300, token);

                for (int cycle = 1; cycle <= 5; cycle++)
                {
                    token.ThrowIfCancellationRequested();
                    lblCoachMessage.Text = $"FASTER — {item.Text}   {cycle} / 5";
                    await SendCwTeachingRawAsync(
                        item.Text,
                        20,
                        20.0,
                        token,
                        1.0);
                    await Task.Delay(250, token);
                }

                // Only the displayed speed changes for the faster round; _wpm itself is never
                // altered, so restoring the label is all that is needed.
                SetDisplayedWpm(_wpm);
            }

            await PromptForStudentResponseAsync(token);
        }

        private void SetDisplayedWpm(int wpm)
        {
            lblWpm.Text = wpm.ToString();
            lblTopWpm.Text = wpm.ToString();
        }

        /// <summary>
        /// Word copy hides the target, sends the word three times at learning speed with pauses of
        /// 1283 ms, then asks for the answer.
        /// </summary>
        private async Task RunWordRecognitionAsync(CancellationToken token)
        {
            if (_currentLessonItem is null)
                return;

            var item = _currentLessonItem;

            lblTarget.Text = "WORD COPY";
            lblResponse.Text = "LISTEN";
            lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
            lblCoachMessage.Text = "What is this word?";
            lblBottomStatus.Text = "WORD COPY — Listen for the whole word.";
            SetTrainingResponseOpen(false);
            btnSpeak.Enabled = false;

            await _coachVoice.SpeakAndWaitAsync("What is this word?", token);
            await Task.Delay(650, token);

            // Scales the beginner multiplier by 0.75 × 0.75 × 0.5 = 0.28125. For a starter word
            // this gives 1.75 × 0.28125 ≈ 0.492; from index 28 on it gives 0.28125. The result is
            // passed as the final argument of each send.
            double wordSpacingMultiplier = GetBeginnerWordSpacingMultiplier() * 0.75 * 0.75 * 0.5;

            await _coachVoice.SpeakAndWaitAsync("Sending.", token);
            SetDisplayedWpm(_wpm);
            await Task.Delay(1283, token);

            for (int cycle = 1; cycle <= 3; cycle++)
            {
                token.ThrowIfCancellationRequested();
                lblCoachMessage.Text = $"WORD — LEARNING SPEED   {cycle} / 3";
                await SendCwTeachingRawAsync(item.Text, _wpm, _effectiveWpm, token, wordSpacingMultiplier);
                await Task.Delay(1283, token);
            }

            await PromptForStudentResponseAsync(token);
        }

        /// <summary>
        /// Returns a step-down factor keyed on the position in the lesson. Assessment and targeted
        /// practice always get 1.0. Starter words get 1.75, indices below 18 get 1.50, below 28 get
        /// 1.25, and the rest get 1.0.
        /// </summary>
        private double GetBeginnerWordSpacingMultiplier()
        {
            if (_assessmentMode || _targetedWeakPractice)
                return 1.0;

            // Starter words deliberately get the largest breathing room.
            if (_lessonIndex <= _lessonEngine.LastStarterWordIndex)
                return 1.75;

            // Gradually close the gaps as more vocabulary is introduced.
            if (_lessonIndex < 18)
                return 1.50;

            if (_lessonIndex < 28)
                return 1.25;

            return 1.0;
        }

        /// <summary>
        /// Sends the item once with the meter and asks for an answer, with no name shown or spoken.
        /// The labels depend on whether this is assessment, the strict beginner copy phase or plain
        /// practice.
        /// </summary>
        private async Task RunIndependentRecognitionAsync(CancellationToken token)
        {
            if (_currentLessonItem is null)
                return;

            var item = _currentLessonItem;
            // The strict copy record applies only to novice lessons in the beginner copy phase;
            // the target stays hidden until the student answers.
            bool strictCopyRecord = !_assessmentMode
                && !_targetedWeakPractice
                && _beginnerCopyPhase;

            lblTarget.Text = "LISTEN";
            lblResponse.Text = _assessmentMode ? "COPY" : (strictCopyRecord ? "RESPONSE" : "LISTEN");
            lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
            lblCoachMessage.Text = _assessmentMode
                ? $"ASSESSMENT — {_lessonIndex + 1} / {_activeLessonItems.Count}"
                : (strictCopyRecord ? "Listen. The character is hidden." : "Listen and identify the character.");
            lblBottomStatus.Text = _assessmentMode
                ? $"ASSESSMENT — {_wpm} WPM"
                : (strictCopyRecord ? "RESPONSE — Target hidden until you answer." : "PRACTICE — Known character; no teaching hint.");
            SetTrainingResponseOpen(false);
            btnSpeak.Enabled = false;

            await SendCwWithMeterAsync(item.Text, token);
            await PromptForStudentResponseAsync(token);
        }

        /// <summary>
        /// Ends the sampling part of the experienced assessment. With no misses, the current _wpm
        /// becomes the starting point and the session finishes. Otherwise the active list is
        /// replaced with targeted practice built from the misses.
        /// </summary>
        private async Task FinishAssessmentPhaseAsync(CancellationToken token)
        {
            if (_currentOperator is null)
                return;

            // An empty weak set means every assessed item was eventually passed or blamed on the
            // coach; only student-confirmed misses are added to it.
            if (_assessmentWeakCharacters.Count == 0)
            {
                lblTarget.Text = "ASSESSMENT";
                lblResponse.Text = "STRONG COPY";
                lblCoachMessage.Text =
                    $"No weak characters found in this sample. Starting point: {_wpm} WPM.";
                lblBottomStatus.Text =
                    "ASSESSMENT COMPLETE — Strong character recognition.";

                await _coachVoice.SpeakAndWaitAsync(
                    $"Good copy. I didn't find a weak character in this sample. We'll use {_wpm} words per minute as your starting point.",
                    token);

                await FinishTrainingPreviewAsync(
                    token,
                    "Experienced-CW assessment completed with no weak characters.");
                return;
            }

            // Setting _targetedWeakPractice before re-entering changes every later dispatch: items
            // go to independent recognition, and the end of this new list leads to
            // FinishTrainingPreviewAsync rather than back here.
            _targetedWeakPractice = true;
            _activeLessonItems = _lessonEngine.BuildWeakCharacterPractice(_assessmentWeakCharacters);
            _lessonIndex = 0;

            // The on-screen list is sorted, while the spoken list below keeps the collection's own
            // order.
            string weakList =
                string.Join(", ", _assessmentWeakCharacters.OrderBy(x => x));

            lblTarget.Text = "COACH PLAN";
            lblResponse.Text = "WEAK ITEMS FOUND";
            lblCoachMessage.Text = "We'll reinforce: " + weakList;
            lblBottomStatus.Text =
                "ASSESSMENT COMPLETE — Moving directly into targeted practice.";

            await _coachVoice.SpeakAndWaitAsync(
                "I found a few characters we should work on. " +
                string.Join(", ", _assessmentWeakCharacters) +
                ". Let's reinforce those now.",
                token);

            await RunCurrentLessonItemAsync(token);
        }

        /// <summary>
        /// Handles one evaluated spoken answer. A pass updates counters, the assessment speed
        /// streak and progress, then advances. The first two failures resend the item. The third
        /// failure hands the choice to the coach-or-student decision.
        /// </summary>
        private async Task HandleTrainingPreviewEvaluationAsync(
            EvaluationResult evaluation,
            string rawText,
            string normalizedText)
        {
            if (_currentLessonItem is null || _currentOperator is null)
                return;

            // Falls back to an uncancellable token when no lesson source exists, so speech and
            // resends still complete.
            var lessonToken = _lessonCancellation?.Token ?? CancellationToken.None;

            if (evaluation.Assessment == SpeechAssessmentLevel.Pass)
            {
                _completed++;
                _correct++;

                // _voiceAttempt counts failed tries on this item, so zero means the answer was
                // right the first time.
                if (_voiceAttempt == 0)
                    _firstTryPasses++;
                else
                    _retryPasses++;

                RecordTrainingPreviewPrompt("PASS", rawText, normalizedText, _voiceAttempt > 0);
                RecordCharacterLearningResult(
                    true);

                // During untargeted assessment, three first-try passes in a row raise speed by 2
                // WPM, capped at 40. From 34, the third consecutive pass gives 36. At 40 it stays
                // at 40. Effective speed is set equal to character speed.
                if (_assessmentMode && !_targetedWeakPractice)
                {
                    if (_voiceAttempt == 0)
                    {
                        _assessmentCorrectStreak++;

                        if (_assessmentCorrectStreak >= 3)
                        {
                            _assessmentCorrectStreak = 0;
                            _wpm = Math.Min(40, _wpm + 2);
			    _effectiveWpm = _wpm;
                            SetDisplayedWpm(_wpm);
                            lblTopWpm.Text = _wpm.ToString();
			    lblEffective.Text = _effectiveWpm.ToString("0.0");
			    lblTopEffective.Text = _effectiveWpm.ToString("0.0");
                        }
                    }
                    else
                    {
                        // A pass that needed a retry still counts as correct but breaks the run
                        // toward the next speed step.
                        _assessmentCorrectStreak = 0;
                    }
                }

                lblResponse.Text = "CORRECT!";
                lblResponse.ForeColor = RadioTheme.Green;
                lblCoachMessage.Text =
                    _voiceAttempt == 0
                        ? "Good copy."
                        : "Good recovery.";
                lblBottomStatus.Text = "PASS — Coach is moving to the next lesson item.";
                btnSpeak.Enabled = false;
                UpdateStats();

                await _coachVoice.SpeakAndWaitAsync(
                    _voiceAttempt == 0 ? "Correct. Good copy." : "Correct. Good recovery.",
                    lessonToken);
                // The session may have ended while the coach was speaking, so advancing is skipped
                // if it is no longer active.
                if (!_sessionActive)
                    return;
                await AdvanceTrainingPreviewAsync();
            }
            else
            {
                _voiceAttempt++;
                _lessonFailures++;

                // Failures 1 and 2 resend the item and ask again; on the third, the coach asks
                // whether the error was the coach's or the student's. Nothing is recorded as a
                // miss until that choice is made.
                if (_lessonFailures <= 2)
                {
                    bool wordCopy = _currentLessonItem.Kind == LessonMaterialKind.Word;
                    // For words, the raw and normalized transcripts are shown, so the student can
                    // see what the recognizer actually heard.
                    lblResponse.Text = wordCopy ? "NEGATIVE COPY — HEARD: " + rawText : "NEGATIVE COPY";
                    lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
                    lblTarget.Text = "LISTEN";
                    lblCoachMessage.Text = wordCopy ? "WHISPER: " + rawText + "   |   NORMALIZED: " + normalizedText : "I will resend, then try again.";
                    lblBottomStatus.Text =
                        "RETRY — One extra cue; no score recorded yet.";
                    btnSpeak.Enabled = false;

                    // Do not wipe experienced-assessment progress permanently,
                    // but break the pass streak when a decode actually fails.
                    _assessmentCorrectStreak = 0;

                    await _coachVoice.SpeakAndWaitAsync("Negative copy. I will resend.", lessonToken);
                    await SendCwWithMeterAsync(_currentLessonItem.Text, lessonToken);
                    if (!_sessionActive)
                        return;
                    await PromptForStudentResponseAsync(lessonToken);
                }
                else
                {
                    lblResponse.Text = "";
                    lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
                    lblCoachMessage.Text = "Was the error coach or student?";
                    lblBottomStatus.Text = "";
                    btnSpeak.Enabled = false;
                    // _awaitingDecision is set before speaking and rechecked afterwards, so a
                    // decision given while the prompt is still playing does not reopen the
                    // response input.
                    _awaitingDecision = true;
                    ShowDecisionZones(true);

                    await _coachVoice.SpeakAndWaitAsync("Was the error coach or student?", lessonToken);
                    if (!_sessionActive || !_awaitingDecision)
                        return;
                    SetTrainingResponseOpen(true);
                }
            }
        }

        /// <summary>
        /// Applies the coach-or-student decision after the third failure. Both branches count the
        /// item as completed and close the decision UI. A student error is recorded as a miss. A
        /// coach error is recorded as a correct retry pass, with no learning penalty.
        /// </summary>
        private void ResolveTrainingPreviewDecision(bool studentWrong)
        {
            if (_currentLessonItem is null || _currentOperator is null)
                return;

            _completed++;
            _voiceAttempt = 0;
            _awaitingDecision = false;
            SetTrainingResponseOpen(false);
            ShowDecisionZones(false);
            btnSpeak.Enabled = false;

            // Do not immediately overwrite the visible coach prompt with the
            // correct item for a voice error. The student must see and hear
            // the item they missed first.
            if (!studentWrong)
                lblTarget.Text = _currentLessonItem.Text;

            if (studentWrong)
            {
                _copyErrors++;
                _assessmentCorrectStreak = 0;

                RecordTrainingPreviewPrompt("STUDENT_WRONG", string.Empty, string.Empty, true);
                RecordCharacterLearningResult(
                    false);

                // In the experienced assessment, never send the student back
                // down to 12 WPM. A real miss becomes a recorded weak item.
                if (_assessmentMode && !_targetedWeakPractice)
                {
                    // Only untargeted assessment stores weak items, and FinishAssessmentPhaseAsync
                    // later builds targeted practice from them.
                    _assessmentWeakCharacters.Add(_currentLessonItem.Text);

                    lblResponse.Text = "CORRECT ITEM: " + _currentLessonItem.Text;
                    lblResponse.ForeColor = Color.LightCoral;
                    lblCoachMessage.Text =
                        "Confirmed: " + _currentLessonItem.Text +
                        ". It will come back in targeted practice.";
                    lblBottomStatus.Text =
                        "ASSESSMENT — Weak item stored; continuing the assessment.";
                    UpdateStats();
                    // The announcement and the advance run without being awaited, so this handler
                    // returns while the coach is still speaking.
                    AssessmentWrongAdvanceAsync();
                    return;
                }

                lblResponse.Text = "";
                lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
                lblCoachMessage.Text = "";
                lblBottomStatus.Text = "";
                UpdateStats();
                // Outside assessment, a student miss is followed by the repeat-the-item question
                // rather than an immediate advance.
                BeginStudentErrorRepeatChoiceAsync();
            }
            else
            {
                // A coach error counts toward both _correct and _retryPasses, so the student's
                // accuracy is kept.
                _voiceErrors++;
                _correct++;
                _retryPasses++;

                RecordTrainingPreviewPrompt("COACH_WRONG", string.Empty, string.Empty, true);
                RecordCharacterLearningResult(
                    true);

                lblResponse.Text = "CONFIRMED: " + _currentLessonItem.Text;
                lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
                lblCoachMessage.Text =
                    "Confirmed: " + _currentLessonItem.Text +
                    ". Your copy is protected — no learning penalty.";
                lblBottomStatus.Text = "VOICE ERROR — Student credit preserved.";
                UpdateStats();
                CoachWrongAdvanceAsync();
            }
        }

        /// <summary>
        /// Wraps the repeat question with a lesson token that is still valid, replacing the source
        /// if it is missing or already cancelled. It resets _lessonFailures, and a cancellation
        /// only ends this exchange without raising an error.
        /// </summary>
        private async Task BeginStudentErrorRepeatChoiceAsync()
        {
            try
            {
                _lessonFailures = 0;
                if (_lessonCancellation is null || _lessonCancellation.IsCancellationRequested)
                    _lessonCancellation = new CancellationTokenSource();

                await AskStudentErrorRepeatAsync(_lessonCancellation.Token);
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Sets _awaitingStudentErrorRepeatDecision before speaking and opens the response input
        /// only if the flag is still set afterwards. A reply handled during the prompt therefore
        /// leaves the input closed.
        /// </summary>
        private async Task AskStudentErrorRepeatAsync(CancellationToken token)
        {
            if (!_sessionActive || _currentLessonItem is null)
                return;

            _awaitingStudentErrorRepeatDecision = true;
            bool wordCopy = _currentLessonItem.Kind == LessonMaterialKind.Word;
            string prompt = wordCopy
                ? "Should I repeat the word?"
                : "Should I repeat the character?";

            lblResponse.Text = "";
            lblCoachMessage.Text = prompt;
            lblBottomStatus.Text = "";
            await _coachVoice.SpeakAndWaitAsync(prompt, token);
            if (!_sessionActive || !_awaitingStudentErrorRepeatDecision)
                return;
            SetTrainingResponseOpen(true);
        }

        /// <summary>
        /// Returns true for a speed-check phrase or any of the listed item and session commands.
        /// The speed check parses the raw text, and the phrase matches use the cleaned text.
        /// </summary>
        private bool IsStudentErrorRepeatValidCommand(string rawText)
        {
            string clean = CleanVoiceCommand(rawText);
            return TryParseVoiceCheckSpeed(rawText, out _)
                || HasVoiceCommandPhrase(clean, "repeat item")
                || HasVoiceCommandPhrase(clean, "repeat lesson")
                || HasVoiceCommandPhrase(clean, "repeat session")
                || HasVoiceCommandPhrase(clean, "restart session")
                || HasVoiceCommandPhrase(clean, "pause session")
                || HasVoiceCommandPhrase(clean, "resume session")
                || HasVoiceCommandPhrase(clean, "save session")
                || HasVoiceCommandPhrase(clean, "quit session");
        }

        /// <summary>
        /// Parses a yes or no reply to the repeat question. Any negative word wins, so "yes no"
        /// counts as no. Yes resends the item and asks again, keeping the decision open. No reveals
        /// the answer and advances. Anything else asks for yes or no.
        /// </summary>
        private async Task HandleStudentErrorRepeatDecisionAsync(string rawText)
        {
            if (!_awaitingStudentErrorRepeatDecision || _currentLessonItem is null)
                return;

            string[] tokens = CleanVoiceCommand(rawText).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool negative = tokens.Any(w => w is "no" or "nope" or "negative");
            bool affirmative = !negative && tokens.Any(w => w is "yes" or "yeah" or "yep");

            if (affirmative)
            {
                SetTrainingResponseOpen(false);
                lblResponse.Text = "";
                lblCoachMessage.Text = "";
                lblBottomStatus.Text = "";
                if (_lessonCancellation is null || _lessonCancellation.IsCancellationRequested)
                    _lessonCancellation = new CancellationTokenSource();
                // The confirmation is spoken with an uncancellable token; only the resend and the
                // next question use the lesson token.
                await _coachVoice.SpeakAndWaitAsync("Repeating.", CancellationToken.None);
                if (!_sessionActive) return;
                await SendCwWithMeterAsync(_currentLessonItem.Text, _lessonCancellation.Token);
                if (!_sessionActive) return;
                await AskStudentErrorRepeatAsync(_lessonCancellation.Token);
                return;
            }

            if (negative)
            {
                _awaitingStudentErrorRepeatDecision = false;
                SetTrainingResponseOpen(false);
                lblResponse.Text = "";
                lblCoachMessage.Text = "";
                lblBottomStatus.Text = "";

                // The correct item is shown and spoken only now, after the student has declined
                // further repeats.
                string kind = _currentLessonItem.Kind == LessonMaterialKind.Word ? "word" : "character";
                string correct = _currentLessonItem.Text;
                lblTarget.Text = correct;
                await _coachVoice.SpeakAndWaitAsync($"The {kind} was {correct}.", CancellationToken.None);
                if (!_sessionActive) return;
                await Task.Delay(550);
                if (!_sessionActive) return;
                await _coachVoice.SpeakAndWaitAsync("Let's continue the session.", CancellationToken.None);
                if (!_sessionActive) return;
                // A rejected student response is not additional copy practice.
                // Continue to the next item without interrupting the lesson.
                _lessonAdvanceInProgress = false;
                await AdvanceTrainingPreviewAsync();
                return;
            }

            lblResponse.Text = "";
            lblCoachMessage.Text = "YES OR NO";
            lblBottomStatus.Text = "";
            await _coachVoice.SpeakAndWaitAsync("Yes or no.", CancellationToken.None);
            if (_sessionActive && _awaitingStudentErrorRepeatDecision)
                SetTrainingResponseOpen(true);
        }

        /// <summary>
        /// Builds the spoken reveal of the current item as a word or a character, with a generic
        /// line when there is no current item.
        /// </summary>
        private string BuildRevealedItemAnnouncement()
        {
            if (_currentLessonItem is null)
                return "The correct item is shown on screen.";

            string kind = _currentLessonItem.Kind == LessonMaterialKind.Word
                ? "word"
                : "character";

            return $"The correct {kind} is {_currentLessonItem.Text}.";
        }

        /// <summary>
        /// Reveals the item, takes the blame for the voice error, and advances. It uses an
        /// uncancellable token, so it always runs to the end once started.
        /// </summary>
        private async Task CoachWrongAdvanceAsync()
        {
            await _coachVoice.SpeakAndWaitAsync(
                BuildRevealedItemAnnouncement() +
                " That's on me. Your answer was correct. Let's continue.",
                CancellationToken.None);
            await AdvanceTrainingPreviewAsync();
        }

        private async Task AssessmentWrongAdvanceAsync()
        {
            await _coachVoice.SpeakAndWaitAsync(
                BuildRevealedItemAnnouncement() +
                " I'll bring that item back for extra practice. Let's continue.",
                CancellationToken.None);
            await AdvanceTrainingPreviewAsync();
        }

        /// <summary>
        /// Moves past a finished item. _lessonAdvanceInProgress blocks overlapping calls, and the
        /// finally block clears it on every exit, including early returns and exceptions. Depending
        /// on the position just finished, it may offer to repeat a group, move into word copy,
        /// insert follow-on words, ask about the next group or finish the session.
        /// </summary>
        private async Task AdvanceTrainingPreviewAsync()
        {
            if (!_sessionActive || _currentLessonItem is null || _lessonAdvanceInProgress)
                return;

            _lessonAdvanceInProgress = true;
            SetTrainingResponseOpen(false);

            try
            {
                // finishedIndex records the item just completed, before _lessonIndex moves, so
                // each boundary check below compares against it.
                int finishedIndex = _lessonIndex;

                // Novice character phase gets one positive, optional reset after each
                // five-character group. We prompt BEFORE _lessonIndex advances, so
                // "No" continues normally and "Yes" truly begins the same group again.
                if (!_assessmentMode
                    && !_targetedWeakPractice
                    && _beginnerCopyPhase
                    && finishedIndex == _beginnerGroupEnd
                    && !_skipCompletedGroupRepeatPromptOnce)
                {
                    // Returns without advancing and leaves the decision open. Whatever handles the
                    // reply must either set _skipCompletedGroupRepeatPromptOnce and call this
                    // again, or restart the group.
                    _awaitingCompletedGroupRepeatDecision = true;
                    lblTarget.Text = "GROUP COMPLETE";
                    lblResponse.Text = "";
                    lblCoachMessage.Text = "Would you like to repeat this group?";
                    lblBottomStatus.Text = "";
                    await _coachVoice.SpeakAndWaitAsync("Would you like to repeat this group?", CancellationToken.None);
                    if (_sessionActive && _awaitingCompletedGroupRepeatDecision)
                        SetTrainingResponseOpen(true);
                    return;
                }

                // The skip flag is one-shot: it suppresses the repeat prompt for a single pass
                // through the group boundary, then clears.
                if (_skipCompletedGroupRepeatPromptOnce)
                    _skipCompletedGroupRepeatPromptOnce = false;

                _lessonIndex++;

                // Beginner mode: teach the first five actual characters in CW first.
                // Only after that five-character group is correct do we begin word copy.
                if (!_assessmentMode
                    && !_targetedWeakPractice
                    && _beginnerCopyPhase
                    && finishedIndex == _beginnerGroupEnd)
                {
                    // Finishing a group ends the beginner copy phase. Only the fourth completed
                    // group test sets the character speed multiplier to 1.02; later groups leave
                    // it unchanged.
                    _beginnerCopyPhase = false;
                    _noviceCompletedGroupTests++;

                    if (_noviceCompletedGroupTests == 4)
                    {
                        _noviceCharacterSpeedMultiplier = 1.02;
                        lblBottomStatus.Text = "PROGRESS — CW character speed eased up 2%.";
                    }

                    btnNewTarget.Visible = false;
                    btnNewTarget.Enabled = false;
                    btnNewTarget.Tag = null;
                    btnNewTarget.Text = "NEW RANDOM TARGET";

                    // After the very first group, if starter words lie ahead, the index jumps past
                    // every character item to the first starter word, at LastCharacterIndex + 1.
                    if (_beginnerGroupStart == 0 && _lessonEngine.LastStarterWordIndex >= _lessonIndex)
                    {
                        lblTarget.Text = "WORD COPY";
                        lblResponse.Text = "READY";
                        lblCoachMessage.Text = "Now let's try words made from the characters you learned.";
                        lblBottomStatus.Text = "GROUP COMPLETE — Moving to word copy.";

                        await _coachVoice.SpeakAndWaitAsync(
                            "Good job. Now let's try some words using the characters you just learned.",
                            CancellationToken.None);

                        _lessonIndex = _lessonEngine.LastCharacterIndex + 1;
                    }
                    else
                    {
                        // As the lesson grows, insert a few
                        // words using characters from the groups already
                        // completed before the character teaching continues.
                        int nextGroupStart = _beginnerGroupEnd + 1;
                        // Follow-on words are spliced into a copy of the active list at the new
                        // index. For example, with _lessonIndex at 10 and three words, they fill
                        // indices 10 to 12, the test ends at 12 and the next group starts at 13.
                        IReadOnlyList<LessonMaterial> followUpWords = BuildFollowOnWordPractice();

                        if (followUpWords.Count > 0)
                        {
                            List<LessonMaterial> updated = _activeLessonItems.ToList();
                            updated.InsertRange(_lessonIndex, followUpWords);
                            _activeLessonItems = updated;

                            _followOnWordTestActive = true;
                            _followOnWordTestEndIndex = _lessonIndex + followUpWords.Count - 1;
                            _nextBeginnerGroupStartAfterWordTest = _followOnWordTestEndIndex + 1;

                            lblTarget.Text = "WORD COPY";
                            lblResponse.Text = "READY";
                            lblCoachMessage.Text = "Now let's try a few words using characters you already know.";
                            lblBottomStatus.Text = "GROUP COMPLETE — Moving to word copy.";

                            await _coachVoice.SpeakAndWaitAsync(
                                "Good job. Now let's try a few words using characters you already know.",
                                CancellationToken.None);

                            // The inserted words are presented straight away; the group decision
                            // waits until finishedIndex reaches _followOnWordTestEndIndex.
                            await RunCurrentLessonItemAsync(_lessonCancellation?.Token ?? CancellationToken.None);
                            return;
                        }

                        // Short lessons can complete before we have accumulated
                        // enough distinct characters for word copy. In that case
                        // the next groups follow immediately.
                        if (nextGroupStart >= _activeLessonItems.Count)
                        {
                            await FinishTrainingPreviewAsync(_lessonCancellation?.Token ?? CancellationToken.None);
                            return;
                        }

                        _beginnerGroupStart = nextGroupStart;
                        // A group covers five items, or fewer at the end of the list. Starting at
                        // 10 in a 12-item list gives an end of min(14, 11) = 11.
                        _beginnerGroupEnd = Math.Min(nextGroupStart + 4, _activeLessonItems.Count - 1);

                        await _coachVoice.SpeakAndWaitAsync(
                            "Good work. Let's learn the next group of characters.",
                            CancellationToken.None);

                        await RunBeginnerGroupTeachingAsync(_lessonCancellation?.Token ?? CancellationToken.None);
                        return;
                    }
                }

                // If this beginner word test followed a completed character group
            // and the lesson still has more character groups, ask once whether
            // to test the next group. No second prompt is created.
            if (!_assessmentMode
                    && !_targetedWeakPractice
                    && _followOnWordTestActive
                    && finishedIndex == _followOnWordTestEndIndex)
                {
                    // Both sentinel fields are reset to -1 before asking, so this branch fires
                    // only once per inserted word test.
                    _followOnWordTestActive = false;
                    int nextGroupStart = _nextBeginnerGroupStartAfterWordTest;
                    _followOnWordTestEndIndex = -1;
                    _nextBeginnerGroupStartAfterWordTest = -1;

                    if (nextGroupStart >= _activeLessonItems.Count)
                    {
                        await FinishTrainingPreviewAsync(_lessonCancellation?.Token ?? CancellationToken.None);
                        return;
                    }

                    await AskNextCharacterGroupDecisionAsync(nextGroupStart);
                    return;
                }

                // The last starter word marks the move from starter words back to character
                // teaching at the item that follows.
                if (!_assessmentMode
                    && !_targetedWeakPractice
                    && finishedIndex == _lessonEngine.LastStarterWordIndex)
                {
                    int nextGroupStart = _lessonEngine.LastStarterWordIndex + 1;

                    if (nextGroupStart >= _activeLessonItems.Count)
                    {
                        await FinishTrainingPreviewAsync(_lessonCancellation?.Token ?? CancellationToken.None);
                        return;
                    }

                    await AskNextCharacterGroupDecisionAsync(nextGroupStart);
                    return;
                }

                // A short pause separates the previous feedback from the next item; a lesson token
                // is created if none exists, so the next item can still be cancelled.
                await Task.Delay(350);

                if (_lessonCancellation is null)
                    _lessonCancellation = new CancellationTokenSource();

                await RunCurrentLessonItemAsync(_lessonCancellation.Token);
            }
            finally
            {
                _lessonAdvanceInProgress = false;
            }
        }
    }
}
