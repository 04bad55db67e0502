/*
 * Switches the main window between the home dashboard, the stats summary and the training screens,
 * and runs startup and session control. On first show the code makes sure a student profile
 * exists, waits for the speech model, opens HOME, asks whether to use a microphone or the
 * keyboard, offers a starting speed, and may then resume a saved lesson. The current student, _wpm
 * and _effectiveWpm are shared state: whenever they change, the speed labels are rewritten and the
 * values are saved to the database so the profile and the display agree. The dashboard panel sits
 * over the target, response and coach labels, so the two are always shown as opposites. Voice
 * answers take two presses of the speak button: the first starts recording and the second stops it
 * and processes the audio.
 */
using AlmeRel.HamRadio;
using AlmeRel.Models;
using AlmeRel.Speech;
using AlmeRel.Training;
using AlmeRel.UI;

namespace AlmeRel;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Fills the labels for a mode that has only its shell and disables START SESSION, so no
    /// session can be started from it. The response label always gets the same fixed ready text,
    /// whatever mode is passed in.
    /// </summary>
    private void ShowModeShell(string mode, string target, string coach, string status)
    {
        lblMode.Text = mode;
        lblTarget.Text = target;
        lblResponse.Text = "TRAINER SHELL READY";
        lblCoachMessage.Text = coach;
        lblBottomStatus.Text = status;
        btnStartSession.Enabled = false;
    }


    /// <summary>
    /// This is the only view here that enables START SESSION. The dashboard text itself comes from
    /// RefreshHomeDashboard, which reads the current student's summary from the database.
    /// </summary>
    private void ShowHomeDashboard()
    {
        lblMode.Text = "HOME";
        lblBottomStatus.Text = "HOME — Student profile, progress and Coach recommendation.";
        btnStartSession.Enabled = true;
        RefreshHomeDashboard();
    }

    private void ShowStatsSummary()
    {
        lblMode.Text = "STATS";
        if (_currentOperator == null)
        {
            lblTarget.Text = "NO STUDENT";
            lblResponse.Text = "--";
            lblCoachMessage.Text = "Select a student profile first.";
        }
        else
        {
            // One database lookup is made for each of the 36 letters and digits. A character
            // counts as weak once it has at least two attempts and at least one miss. For example,
            // 5 attempts with 4 correct is weak, while 1 attempt with 0 correct is not yet
            // counted.
            var introduced = 0;
            var mastered = 0;
            var weak = 0;
            const string characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            foreach (var character in characters)
            {
                var row = _database.GetCharacterProgress(_currentOperator.Id, character.ToString());
                if (row.IsIntroduced) introduced++;
                if (row.IsMastered) mastered++;
                if (row.Attempts >= 2 && row.Correct < row.Attempts) weak++;
            }
            // The "/36" total assumes exactly the character set looped over above, which matches
            // the dashboard's "/ 36".
            lblTarget.Text = $"{mastered} MASTERED";
            lblResponse.Text = $"{introduced}/36 INTRODUCED";
            lblCoachMessage.Text = weak == 0 ? "No persistent weak characters identified yet." : $"Coach is tracking {weak} character(s) needing reinforcement.";
        }
        lblBottomStatus.Text = "STATS / HISTORY — Student learning memory summary.";
        btnStartSession.Enabled = false;
    }

    /// <summary>
    /// Builds the overlay panel once and adds it hidden, with fixed pixel bounds in the form's
    /// client area. BringToFront lifts it above controls that were added earlier.
    /// </summary>
    private void BuildHomeDashboard()
    {
        _homeDashboardPanel.Bounds = new Rectangle(20, 164, 590, 370);
        _homeDashboardPanel.BackColor = Color.FromArgb(1, 7, 9);
        _homeDashboardPanel.Visible = false;
        foreach (var control in new Control[] { _homeWelcome, _homeIdentity, _homeLeft, _homeRight, _homeRecommendation })
        {
            _homeDashboardPanel.Controls.Add(control);
        }
        Controls.Add(_homeDashboardPanel);
        _homeDashboardPanel.BringToFront();
    }

    /// <summary>
    /// Creates a transparent, top-left label for the dashboard. AutoEllipsis trims text that
    /// overflows, such as a long weak-character list, with an ellipsis. Each call creates a new
    /// Font.
    /// </summary>
    private static Label DashboardLabel(int x, int y, int w, int h, float size, Color color, FontStyle style)
        => new()
        {
            Bounds = new Rectangle(x, y, w, h),
            BackColor = Color.Transparent,
            ForeColor = color,
            Font = new Font("Segoe UI", size, style),
            TextAlign = ContentAlignment.TopLeft,
            AutoEllipsis = true
        };

    /// <summary>
    /// The panel and the three main labels take up the same screen area, so showing one hides the
    /// others. The panel is brought forward only when it is shown, which keeps it above any
    /// controls added since.
    /// </summary>
    private void SetHomeDashboardVisible(bool visible)
    {
        _homeDashboardPanel.Visible = visible;
        lblTarget.Visible = !visible;
        lblResponse.Visible = !visible;
        lblCoachMessage.Visible = !visible;
        if (visible) _homeDashboardPanel.BringToFront();
    }

    private void RefreshHomeDashboard()
    {
        // With no student there is no summary to read, so placeholder text is shown and the right
        // column is cleared.
        if (_currentOperator == null)
        {
            _homeWelcome.Text = "WELCOME";
            _homeIdentity.Text = "No student profile selected.";
            _homeLeft.Text = "STUDENT PROFILE\n\nSelect or create a student in SETTINGS.";
            _homeRight.Text = string.Empty;
            _homeRecommendation.Text = "COACH RECOMMENDS  •  Create or select a student profile to begin.";
            return;
        }

        var summary = _database.GetStudentDashboardSummary(_currentOperator.Id);
        var student = _currentOperator.DisplayName.ToUpperInvariant();
        var callsign = string.IsNullOrWhiteSpace(_currentOperator.Callsign) ? "Callsign not entered" : _currentOperator.Callsign.ToUpperInvariant();

        // Shows at most eight weak characters, joined by bullets. With eleven weak characters, for
        // example, the first eight are listed and a trailing bullet with "..." stands for the
        // other three.
        var weakList = summary.WeakCharacters.Count == 0
            ? "None identified"
            : string.Join("  •  ", summary.WeakCharacters.Take(8));
        if (summary.WeakCharacters.Count > 8) weakList += "  •  ...";

        // A null accuracy means there are no scored sessions yet. The "0" format rounds, so 87.6
        // is shown as 88%.
        var accuracy = summary.AccuracyPercent.HasValue ? $"{summary.AccuracyPercent.Value:0}%" : "No scored sessions yet";
        // The last training time is stored in UTC and converted to local time only for display.
        var last = summary.LastTrainingUtc.HasValue ? summary.LastTrainingUtc.Value.ToLocalTime().ToString("MMM d, yyyy h:mm tt") : "No training yet";
        var mode = string.IsNullOrWhiteSpace(summary.LastMode) ? "--" : summary.LastMode.ToUpperInvariant();
        var level = GetDashboardLevel(summary);
        var recommendation = GetDashboardRecommendation(summary);

        // "WELCOME BACK" is chosen only when the summary has a last training time.
        _homeWelcome.Text = summary.LastTrainingUtc == null ? $"WELCOME, {student}" : $"WELCOME BACK, {student}";
        _homeIdentity.Text = $"STUDENT PROFILE  •  {callsign}";
        // Both speeds come from the form's fields, not from the summary, so the dashboard shows
        // the current in-memory settings.
        _homeLeft.Text =
            $"CURRENT LEVEL\n{level}\n\n" +
            $"CHARACTER SPEED\n{_wpm} WPM\n\n" +
            $"EFFECTIVE SPEED\n{_effectiveWpm:0.0} WPM\n\n" +
            $"CHARACTERS MASTERED\n{summary.MasteredCharacters} / 36";
        _homeRight.Text =
            $"WEAK CHARACTERS\n{weakList}\n\n" +
            $"SESSIONS COMPLETED\n{summary.SessionsCompleted}\n\n" +
            $"OVERALL ACCURACY\n{accuracy}\n\n" +
            $"LAST TRAINING\n{mode}  •  {last}";
        _homeRecommendation.Text = "COACH RECOMMENDS\n" + recommendation;
    }

    /// <summary>
    /// The tests run in order: no introduced characters first, then fewer than 10 mastered, then
    /// fewer than 36 mastered. For example, 12 introduced with 4 mastered gives CW FOUNDATION, and
    /// 36 mastered gives CHARACTER SET MASTERED.
    /// </summary>
    private static string GetDashboardLevel(StudentDashboardSummary summary)
    {
        if (summary.IntroducedCharacters == 0) return "NEW / NOT YET ASSESSED";
        if (summary.MasteredCharacters < 10) return "CW FOUNDATION";
        if (summary.MasteredCharacters < 36) return "DEVELOPING OPERATOR";
        return "CHARACTER SET MASTERED";
    }

    /// <summary>
    /// Checks the same way round: unassessed first, then weak characters (at most five are named),
    /// then an incomplete set, and otherwise WORDS. A student with all 36 mastered and one weak
    /// character still gets the reinforcement message. StartRecommendedTrainingFromHome makes the
    /// same test to choose a mode.
    /// </summary>
    private string GetDashboardRecommendation(StudentDashboardSummary summary)
    {
        if (summary.IntroducedCharacters == 0)
            return "Start CHARACTERS and choose NEW TO CW or I KNOW SOME CW.";
        if (summary.WeakCharacters.Count > 0)
            return $"Continue CHARACTERS at {_wpm} WPM with reinforcement of {string.Join(", ", summary.WeakCharacters.Take(5))}.";
        if (summary.MasteredCharacters < 36)
            return $"Continue CHARACTERS at {_wpm} WPM and build the remaining character set.";
        return "Character foundation is strong. WORDS is the recommended next training mode.";
    }

    private void UpdateModeSelectionFrame(TrainerMode mode)
    {
        // Each mode maps to a fixed zone on the button strip at y=556 with a height of 72. Modes
        // without their own zone fall back to the HOME zone.
        var zone = mode switch
        {
            TrainerMode.Home => new Rectangle(132, 556, 126, 72),
            TrainerMode.VoiceCheck => new Rectangle(262, 556, 126, 72),
            TrainerMode.CharacterTrainingPreview => new Rectangle(392, 556, 126, 72),
            TrainerMode.Words => new Rectangle(522, 556, 126, 72),
            TrainerMode.Callsigns => new Rectangle(652, 556, 126, 72),
            TrainerMode.QsoCopy => new Rectangle(782, 556, 127, 72),
            TrainerMode.WorkMe => new Rectangle(913, 556, 128, 72),
            TrainerMode.StatsHistory => new Rectangle(1045, 556, 130, 72),
            _ => new Rectangle(132, 556, 126, 72)
        };
        _modeSelectionFrame.Bounds = zone;
        _modeSelectionFrame.Visible = true;
        _modeSelectionFrame.BringToFront();
        // Forces the frame to repaint at its new bounds.
        _modeSelectionFrame.Invalidate();
    }

    /// <summary>
    /// During a plain character session, this moves the frame between CHARACTERS and WORDS
    /// depending on whether the current lesson item is a word.
    /// </summary>
    private void RefreshTrainingMaterialHighlight()
    {
        if (_voiceCheckActive || _callsignPracticeActive || _qsoPracticeActive || _workMeActive ||
            !_sessionActive || _trainerMode != TrainerMode.CharacterTrainingPreview)
        {
            // Clearing the remembered mode makes the next qualifying call redraw the frame, even
            // if the mode is the same as before.
            _lastTrainingMaterialFrameMode = null;
            return;
        }

        var mode = _currentLessonItem?.Kind == LessonMaterialKind.Word ? TrainerMode.Words : TrainerMode.CharacterTrainingPreview;
        // Skips a redraw when the kind of lesson item has not changed since the last call.
        if (_lastTrainingMaterialFrameMode == mode) return;
        _lastTrainingMaterialFrameMode = mode;
        UpdateModeSelectionFrame(mode);
    }

    private void OpenSettings()
    {
        // The settings dialog needs a current student, so it does not open without one.
        if (_currentOperator == null) return;
        var currentOperatorId = _currentOperator.Id;
        using var form = new SettingsForm(_wpm, _effectiveWpm, _toneHz, _cwVolume, chkCoachVoice.Checked, _coachVoiceVolume, _database, _currentOperator);
        var result = form.ShowDialog(this);
        // The dialog can switch students even when it is cancelled, so a student change is applied
        // before the result is checked. The id saved before the dialog opened is what detects the
        // change.
        if (form.CurrentOperatorId != currentOperatorId)
        {
            // If the new profile cannot be loaded, _currentOperator becomes null and only the
            // operator label is refreshed.
            _currentOperator = _database.GetOperatorProfile(form.CurrentOperatorId);
            RefreshOperatorDisplay();
            if (_currentOperator != null)
            {
                _wpm = _currentOperator.CurrentCharacterWpm;
                _effectiveWpm = _currentOperator.CurrentEffectiveWpm;
                SetDisplayedWpm(_wpm);
                lblTopWpm.Text = _wpm.ToString();
                lblEffective.Text = _effectiveWpm.ToString("0.0");
                lblTopEffective.Text = _effectiveWpm.ToString("0.0");
                lblBottomStatus.Text = "STUDENT CHANGED — " + _currentOperator.DisplayName + ".";
                if (_trainerMode == TrainerMode.Home) RefreshHomeDashboard();
            }
        }

        // Only OK copies the speed, tone and volume values back. They overwrite any speeds just
        // loaded from a newly selected student.
        if (result != DialogResult.OK) return;
        _wpm = form.Wpm;
        _effectiveWpm = form.EffectiveWpm;
        _toneHz = form.ToneHz;
        _cwVolume = form.CwVolume;
        _coachVoiceVolume = form.CoachVoiceVolume;
        // The volume is pushed onto the coach voice so it takes effect at once.
        _coachVoice.Volume = _coachVoiceVolume;
        chkCoachVoice.Checked = form.CoachVoiceEnabled;
        SetDisplayedWpm(_wpm);
        lblTopWpm.Text = _wpm.ToString();
        lblTopEffective.Text = _effectiveWpm.ToString("0.0");
        lblEffective.Text = _effectiveWpm.ToString("0.0");
        if (_currentOperator != null)
        {
            // Saves the speeds along with the student's existing mode and resume state, then
            // copies them onto the in-memory profile so later saves and the dashboard agree.
            _database.SaveResumeState(_currentOperator.Id, _currentOperator.CurrentMode, _currentOperator.ResumeState, _wpm, _effectiveWpm);
            _currentOperator.CurrentCharacterWpm = _wpm;
            _currentOperator.CurrentEffectiveWpm = _effectiveWpm;
        }
        lblBottomStatus.Text = "SETTINGS SAVED — Trainer settings updated.";
        if (_trainerMode == TrainerMode.Home) RefreshHomeDashboard();
    }

    private void OpenHelp()
    {
        using var form = new HelpForm();
        form.ShowDialog(this);
    }

    private void OpenAbout()
    {
        using var form = new AboutForm();
        form.ShowDialog(this);
    }

    /// <summary>
    /// Creates a bold, right-aligned label with an opaque dark background.
    /// </summary>
    private static Label LiveLabel(int x, int y, int w, int h, float size, Color color) => new()
    {
        Bounds = new Rectangle(x, y, w, h),
        BackColor = RadioTheme.Display,
        ForeColor = color,
        Font = new Font("Segoe UI", size, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleRight
    };

    /// <summary>
    /// Returns false only when there is no current profile and first-run registration is cancelled,
    /// or when the new profile cannot be read back. MainForm_Shown then closes the form.
    /// </summary>
    private bool EnsureStudentProfile()
    {
        _currentOperator = _database.GetCurrentOperatorProfile();
        if (_currentOperator == null)
        {
            using var registration = new StudentRegistrationForm(isFirstRun: true);
            if (registration.ShowDialog(this) != DialogResult.OK) return false;
            // A new student starts with the form's current speeds and CHARACTERS mode. The student
            // is then made the current operator and read back from the database.
            var student = new OperatorProfile
            {
                DisplayName = registration.StudentName,
                CurrentCharacterWpm = _wpm,
                CurrentEffectiveWpm = _effectiveWpm,
                CurrentMode = "CHARACTERS",
                IsActive = true
            };
            var id = _database.AddOperatorProfile(student);
            _database.SetCurrentOperator(id);
            _currentOperator = _database.GetOperatorProfile(id);
        }
        if (_currentOperator != null)
        {
            // The loaded profile's speeds replace the form's speeds, and every speed label is
            // rewritten to match.
            _wpm = _currentOperator.CurrentCharacterWpm;
            _effectiveWpm = _currentOperator.CurrentEffectiveWpm;
            SetDisplayedWpm(_wpm);
            lblTopWpm.Text = _wpm.ToString();
            lblEffective.Text = _effectiveWpm.ToString("0.0");
            lblTopEffective.Text = _effectiveWpm.ToString("0.0");
        }
        RefreshOperatorDisplay();
        return _currentOperator != null;
    }

    private void RefreshOperatorDisplay()
    {
        var full = _currentOperator?.DisplayName ?? "--";
        // Cuts the label to 16 characters, so a 20-character name shows only its first 16. The
        // tooltip keeps the full name.
        var shown = full.Length > 16 ? full[..16] : full;
        lblOperator.Text = "STUDENT: " + shown.ToUpperInvariant();
        _toolTip.SetToolTip(lblOperator, _currentOperator == null ? "No student selected." : $"Current student: {full}. Use SETTINGS to change or add a student.");
    }

    private void UpdateClock()
    {
        // Uses local time and upper-cases the whole string, including the month abbreviation.
        lblDateTime.Text = DateTime.Now.ToString("MMM dd  h:mm tt").ToUpperInvariant();
    }

    /// <summary>
    /// This async event handler catches every failure in the startup sequence and reports it on the
    /// status bar and in a message box. The finally block always clears the busy state.
    /// </summary>
    private async void MainForm_Shown(object? sender, EventArgs e)
    {
        try
        {
            // Closing the form when no student exists stops the rest of startup from running.
            if (!EnsureStudentProfile())
            {
                Close();
                return;
            }
            SetBusy(true);
            // Waits until the speech model is available and shows its progress messages on the
            // status bar. Because the Progress object is created on the UI thread, the label
            // updates are posted back to that thread.
            await WhisperModelManager.EnsureModelAsync(new Progress<string>(message => lblBottomStatus.Text = message), CancellationToken.None);
            SelectTrainerMode(TrainerMode.Home);
            lblBottomStatus.Text = "HOME — Student profile, progress and Coach recommendation.";
            btnSpeak.Text = "MIC OFF";
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            btnSpeak.Enabled = true;
            var microphoneAnswer = MessageBox.Show(this, "DO YOU WANT TO USE A MICROPHONE?", "MELDANIX CW Coach — Input Method", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // The answer to the prompt fixes whether answers come by voice or from the keyboard
            // only.
            SetStudentInputMode(microphoneAnswer == DialogResult.Yes ? StudentInputMode.Voice : StudentInputMode.Keyboard);

            // CW speed is the key timing decision. Offer it before any
            // resume prompt so the tutorial starts with correctly spaced
            // dots, dashes and character gaps.
            using (var startupSpeed = new StartupSpeedForm(_wpm))
            {
                if (startupSpeed.ShowDialog(this) == DialogResult.OK)
                {
                    _wpm = startupSpeed.Wpm;
                    // The effective speed is capped at the new character speed. For example, an
                    // effective speed of 20 with a chosen speed of 15 becomes 15.
                    if (_effectiveWpm > _wpm) _effectiveWpm = _wpm;
                    SetDisplayedWpm(_wpm);
                    lblTopWpm.Text = _wpm.ToString();
                    lblEffective.Text = _effectiveWpm.ToString("0.0");
                    lblTopEffective.Text = _effectiveWpm.ToString("0.0");
                    if (_currentOperator != null)
                    {
                        _currentOperator.CurrentCharacterWpm = _wpm;
                        _currentOperator.CurrentEffectiveWpm = _effectiveWpm;
                        _database.SaveResumeState(_currentOperator.Id, _currentOperator.CurrentMode, _currentOperator.ResumeState, _wpm, _effectiveWpm);
                    }
                    lblBottomStatus.Text = $"SET SPEED {_wpm} — Starting CW speed selected.";
                    // HOME is already on show, so its speeds and recommendation follow the choice.
                    RefreshHomeDashboard();
                }
            }

            // The returning-student conversation runs only when a saved novice state loads.
            if (TryLoadNoviceResumeState(out var savedState))
                await RunReturningStudentLoginConversationAsync(savedState);
        }
        catch (Exception ex)
        {
            lblBottomStatus.Text = "MODEL ERROR — " + ex.Message;
            MessageBox.Show(this, ex.Message, "MELDANIX CW Coach", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The same action toggles the session: it stops an active one and starts one otherwise.
    /// </summary>
    private void RestartOrStartSession()
    {
        if (_sessionActive)
            StopSession();
        else
            StartSession();
    }

    /// <summary>
    /// Starts the session of the selected mode. HOME runs the coach's recommendation; CHARACTERS
    /// first asks whether to learn from the beginning or to assess existing CW. The drills start
    /// from their own tiles, so the other modes have no session here.
    /// </summary>
    private async void StartSession()
    {
        if (_trainerMode == TrainerMode.Home)
        {
            StartRecommendedTrainingFromHome();
            return;
        }
        if (_trainerMode != TrainerMode.CharacterTrainingPreview)
            return;
        var assess = MessageBox.Show(this, "DO YOU WANT TO ASSESS YOUR EXISTING CW SKILLS?\r\n\r\nChoose No to learn from the beginning.", "CW Coach — Characters", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        _trainingEntryChoice = assess == DialogResult.Yes ? TrainingEntryChoice.AssessMyCw : TrainingEntryChoice.NewToCw;
        await StartCharacterTrainingPreviewAsync();
    }

    private void StartRecommendedTrainingFromHome()
    {
        if (_currentOperator == null) return;
        var summary = _database.GetStudentDashboardSummary(_currentOperator.Id);
        // Uses the same thresholds as the recommendation. An incomplete or weak set starts a
        // character session at once; otherwise WORDS is only selected and no session is started.
        if (summary.MasteredCharacters < 36 || summary.WeakCharacters.Count > 0)
        {
            SelectTrainerMode(TrainerMode.CharacterTrainingPreview);
            StartSession();
        }
        else
        {
            SelectTrainerMode(TrainerMode.Words);
            lblBottomStatus.Text = "WORDS — Coach-recommended next mode selected.";
        }
    }

    /// <summary>
    /// Saves the resume state first, while the session fields still describe the current phase. It
    /// then cancels speech and the lesson sequence before closing the session record.
    /// </summary>
    private void StopSession()
    {
        if (!_sessionActive) return;
        SaveNoviceResumeState(GetCurrentNoviceResumePhase());
        CancelActiveSpeech();
        CancelLessonSequence();
        CompleteActiveTrainingSession("Session stopped by student.");
        _sessionActive = false;
        btnStartSession.Text = "START SESSION";
        // Clears every pending decision, and -1 marks that no next group is waiting, so a later
        // session does not start with stale prompts.
        _awaitingDecision = false;
        _awaitingBeginnerRepeatDecision = false;
        _awaitingCompletedGroupRepeatDecision = false;
        _skipCompletedGroupRepeatPromptOnce = false;
        _awaitingNextCharacterGroupDecision = false;
        _pendingNextCharacterGroupStart = -1;
        lblTarget.Text = "STANDBY";
        lblResponse.Text = "SESSION STOPPED";
        // The score is shown only when at least one item has been completed.
        lblCoachMessage.Text = _completed == 0 ? "Press START SESSION when ready." : $"Score {_correct} out of {_completed}.";
        lblBottomStatus.Text = "SESSION STOPPED — Press START SESSION when ready.";
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        btnSpeak.Enabled = false;
        ShowDecisionZones(false);
    }

    /// <summary>
    /// Works only in voice-check mode. Without a student, the target is drawn at random from a
    /// fixed list; otherwise the coach engine chooses it, given the current target.
    /// </summary>
    private void NextTarget()
    {
        if (!_sessionActive || _trainerMode != TrainerMode.VoiceCheck) return;
        CancelActiveSpeech();

        var target = _currentOperator == null
            ? HamVocabulary.VoiceCheckTargets[_random.Next(HamVocabulary.VoiceCheckTargets.Length)]
            : _coachEngine.SelectNextVoiceCheckTarget(_currentOperator.Id, _random, _currentTarget);
        _currentTarget = target;
        // Resets the attempt count for the new target; StartSpeechAsync reads this count when it
        // chooses its retry text.
        _voiceAttempt = 0;
        _awaitingDecision = false;
        lblTarget.Text = target;
        lblResponse.Text = "READY TO COPY";
        lblResponse.ForeColor = Color.WhiteSmoke;
        lblCoachMessage.Text = "Press SPEAK and answer naturally.";
        lblBottomStatus.Text = "READY — Press SPEAK.";
        btnSpeak.Text = "MIC OFF";
        btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
        btnSpeak.Enabled = true;
        ShowDecisionZones(false);
    }

    /// <summary>
    /// In character training the button is ignored unless a response window is open or a recording
    /// is already running, so a running recording can always be stopped.
    /// </summary>
    private async Task HandleSpeakButtonAsync()
    {
        if (_trainerMode == TrainerMode.CharacterTrainingPreview && !_trainingResponseOpen && !_speechRecording)
            return;
        // Recording also needs an active session, a target and a ready speech model.
        if (!_sessionActive || string.IsNullOrWhiteSpace(_currentTarget) || !WhisperModelManager.IsModelReady)
            return;

        if (_speechRecording)
            await StopSpeechAndProcessAsync();
        else
            await StartSpeechAsync();
    }

    private async Task StartSpeechAsync()
    {
        try
        {
            // Any earlier engine is cancelled before a new one is created, so only one recorder
            // runs at a time.
            CancelActiveSpeech();
            _activeSpeechEngine = new WhisperSpeechEngine(WhisperModelManager.ModelPath);
            await _activeSpeechEngine.StartRecordingAsync(CancellationToken.None);
            // The recording flag is set only after recording has actually started, and the safety
            // timer starts with it.
            _speechRecording = true;
            _speechSafetyTimer.Start();
            btnSpeak.Text = "OVER";
            btnSpeak.Enabled = true;
            lblResponse.Text = "LISTENING...";
            lblResponse.ForeColor = Color.FromArgb(234, 180, 62);
            lblCoachMessage.Text = "Speak, then press OVER when finished.";
            lblBottomStatus.Text = "LISTENING — Press OVER when you finish speaking.";
        }
        catch (Exception ex)
        {
            // On failure the engine is cancelled, the button reads TRY AGAIN if an attempt has
            // already been made, and the exception message is shown on the status bar.
            CancelActiveSpeech();
            btnSpeak.Text = _voiceAttempt > 0 ? "TRY AGAIN" : "SPEAK";
            btnSpeak.Enabled = true;
            lblResponse.Text = "ERROR";
            lblResponse.ForeColor = Color.OrangeRed;
            lblCoachMessage.Text = "";
            lblBottomStatus.Text = ex.Message;
        }
    }
}
