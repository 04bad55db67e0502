/*
 * Shows the answer prompt after an item has played, and holds plain data for parking the trainer
 * screen and resuming a novice session. PromptForStudentResponseAsync first closes the response box and the
 * speak button. It then writes the prompt text and may pause or speak a prompt through the coach
 * voice. Input is reopened only after that and a cancellation check, and only if the session is
 * still active and no decision is pending. The method reads and clears the shared
 * _trainingTalkGreenReminderPending flag. The state classes carry no logic, and their property
 * defaults describe a fresh state.
 */
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using AlmeRel.Training;

namespace AlmeRel
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Operator-facing prompt while waiting for the student's answer.
        /// </summary>
        private async Task PromptForStudentResponseAsync(CancellationToken token)
        {
            lblTarget.Text      = "YOUR RESPONSE";
            var replacedFont    = lblTarget.Font;
            lblTarget.Font      = new Font(lblTarget.Font.FontFamily, 28f, lblTarget.Font.Style);
            replacedFont.Dispose();
            lblResponse.Text    = "";
            // The caption depends on the attempt count: 0 gives SPEAK, and any later attempt gives
            // TRY AGAIN.
            btnSpeak.Text       = _voiceAttempt == 0 ? "SPEAK" : "TRY AGAIN";

            SetTrainingResponseOpen(false);
            btnSpeak.Enabled    = false;

            // The short reminder path applies only to a character item in the beginner copy phase,
            // outside assessment and targeted weak practice. A word item in the same phase, or a
            // null item, takes the randomised path instead.
            bool useCodeBasedReminder =
                !_assessmentMode      &&
                !_targetedWeakPractice &&
                _beginnerCopyPhase    &&
                _currentLessonItem is not null &&
                _currentLessonItem.Kind == LessonMaterialKind.Character;

            if (useCodeBasedReminder)
            {
                bool keyboardReminder = _studentInputMode == StudentInputMode.Keyboard;
                lblCoachMessage.Text = keyboardReminder
                    ? "TYPE YOUR RESPONSE"
                    : "What character did you hear?";
                lblBottomStatus.Text =
                    keyboardReminder
                        ? "TYPE YOUR RESPONSE — Enter the character, then press ENTER."
                        : "YOUR RESPONSE — Answer, or say REPEAT ITEM to hear it again.";
                // If the token is cancelled, the delay throws before the flag is cleared, so a
                // pending reminder stays pending for the next prompt.
                await Task.Delay(900, token);
                _trainingTalkGreenReminderPending = false;
            }
            else
            {
                string[] talkMessages;
                string[] talkSpoken;

                // A null lesson item gives a null Kind, which is not Word, so the general prompts
                // are used.
                if (_currentLessonItem?.Kind == LessonMaterialKind.Word)
                {
                    talkMessages = new[]
                    {
                        "What was the word?",
                        "What was the word?",
                        "Your response — what word did you hear?"
                    };
                    talkSpoken = new[]
                    {
                        "What was the word?",
                        "Say the word when you're ready.",
                        "What word did you hear?"
                    };
                }
                else
                {
                    talkMessages = new[]
                    {
                        "Your response.",
                        "Answer when ready.",
                        "What did you hear?",
                        "Give it a try.",
                        "Your move."
                    };
                    // Each entry must line up with the same index in talkMessages, because one
                    // pick indexes both arrays. The empty last entry means "Your move." is shown
                    // without being spoken.
                    talkSpoken = new[]
                    {
                        "Your response.",
                        "Answer when you're ready.",
                        "What did you hear?",
                        "Give it a try.",
                        ""
                    };
                }

                // A single index keeps the shown text and the spoken text as a matching pair. For
                // example, pick 2 shows and speaks "What did you hear?".
                int pick = _random.Next(talkMessages.Length);
                lblCoachMessage.Text = talkMessages[pick];
                lblBottomStatus.Text =
                    "YOUR RESPONSE — Answer, or say REPEAT ITEM to hear it again.";

                string spokenTalk = talkSpoken[pick];

                // A pending reminder is consumed once. In keyboard mode it replaces the text and
                // speaks nothing. In voice mode something is always spoken, falling back to a
                // fixed phrase when the picked entry is empty.
                if (_trainingTalkGreenReminderPending)
                {
                    _trainingTalkGreenReminderPending = false;
                    if (_studentInputMode == StudentInputMode.Keyboard)
                        lblCoachMessage.Text = "TYPE YOUR RESPONSE";
                    else if (string.IsNullOrWhiteSpace(spokenTalk))
                    {
                        await _coachVoice.SpeakAndWaitAsync(
                            "What did you hear?",
                            token);
                    }
                    else
                    {
                        await _coachVoice.SpeakAndWaitAsync(
                            spokenTalk,
                            token);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(spokenTalk))
                {
                    await _coachVoice.SpeakAndWaitAsync(
                        spokenTalk,
                        token);
                }
            }

            // Stops here if cancelled, so input is never reopened for an abandoned prompt; this
            // matters for paths that awaited nothing that would throw.
            token.ThrowIfCancellationRequested();
            // Reopen the response box only while the session is active
            // and no decision is pending.
            if (_sessionActive && !_awaitingDecision)
            {
                SetTrainingResponseOpen(true);
                btnSpeak.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Plain holder for the trainer mode, session flags, a resume JSON string, and the text, colour
    /// and enabled state of the screen's labels and buttons. Its defaults are empty strings,
    /// WhiteSmoke colours and a START SESSION caption.
    /// </summary>
    internal sealed class VoiceCheckParkState
    {
        public TrainerMode Mode { get; set; }
        public bool SessionActive { get; set; }
        public bool ResumeNoviceSession { get; set; }

        public string ResumeStateJson { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        public string ModeText { get; set; } = string.Empty;
        public string TargetText { get; set; } = string.Empty;
        public string ResponseText { get; set; } = string.Empty;
        public string CoachText { get; set; } = string.Empty;
        public string BottomStatusText { get; set; } = string.Empty;
        public Color ResponseColor { get; set; } = Color.WhiteSmoke;
        public Color TargetColor { get; set; } = Color.WhiteSmoke;
        public string StartButtonText { get; set; } = "START SESSION";
        public bool StartButtonEnabled { get; set; }
        public bool NewTargetVisible { get; set; }
        public bool NewTargetEnabled { get; set; }
    }
    /// <summary>
    /// Flat snapshot of novice lesson progress, counters and item list. Version starts at 1, the
    /// group range defaults to 0–4, the phase defaults to TEACH, the speed multiplier to 1.0, and
    /// the two follow-on word test indexes to -1, which lies outside any list index.
    /// </summary>
    internal sealed class NoviceResumeState
    {
        public int Version { get; set; } = 1;
        public int LessonIndex { get; set; }
        public int BeginnerGroupStart { get; set; }
        public int BeginnerGroupEnd { get; set; } = 4;
        public string Phase { get; set; } = "TEACH";
        public bool BeginnerCopyPhase { get; set; }
        public bool AwaitingRepeatDecision { get; set; }
        public bool FollowOnWordTestActive { get; set; }
        public int FollowOnWordTestEndIndex { get; set; } = -1;
        public int NextBeginnerGroupStartAfterWordTest { get; set; } = -1;
        public int CompletedGroupTests { get; set; }
        public int Completed { get; set; }
        public int Correct { get; set; }
        public int FirstTryPasses { get; set; }
        public int RetryPasses { get; set; }
        public int VoiceErrors { get; set; }
        public int CopyErrors { get; set; }
        public double CharacterSpeedMultiplier { get; set; } = 1.0;
        public List<NoviceResumeItem> Items { get; set; } = new();
    }

    internal sealed class NoviceResumeItem
    {
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// Kind is kept as text, and its default equals the name of LessonMaterialKind.Character.
        /// </summary>
        public string Kind { get; set; } = "Character";
    }


}
