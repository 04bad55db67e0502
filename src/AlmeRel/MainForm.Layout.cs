/*
 * Builds the live training screen in code and routes tile clicks to the trainer modes: labels,
 * gauges, buttons, the keyboard entry box, timers and tooltips are placed at fixed coordinates,
 * and transparent click zones sit over the painted background for settings, help, about, stop and
 * the mode tiles. BuildLiveOverlays drives the layout and calls BuildHomeDashboard and
 * BuildApplicationMenu, while the menu and the tiles feed SetStudentInputMode and
 * SelectTrainerMode. SelectTrainerMode reads the shared flags _voiceCheckActive,
 * _callsignPracticeActive, _qsoPracticeActive, _workMeActive and _sessionActive. It starts an
 * isolated practice flow only when none is running, or else stops any session and resets the
 * shared labels for the chosen mode.
 */
using AlmeRel.UI;

#pragma warning disable CS8602
#pragma warning disable CS8604
namespace AlmeRel
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Control order matters here because later controls are brought to front over earlier
        /// ones. Labels go in first, then the dashboard, menu and gauges, then the buttons, and
        /// last the click zones, so each zone stays clickable over the painted artwork.
        /// </summary>
        private void BuildLiveOverlays()
        {
            lblSession.TextAlign = ContentAlignment.MiddleCenter;
            lblTopWpm.TextAlign = ContentAlignment.MiddleCenter;
            lblTopEffective.TextAlign = ContentAlignment.MiddleCenter;
            lblSpeakerHint.TextAlign = ContentAlignment.MiddleLeft;
            lblTarget.TextAlign = ContentAlignment.MiddleCenter;
            lblTargetCommandHint.TextAlign = ContentAlignment.MiddleCenter;
            lblTargetCommandHint.BackColor = Color.Transparent; lblTargetCommandHint.Text = "";
            // The reminder timer is only wired here and is not started. In voice input it
            // refreshes just the character-training reminder, and only when no callsign, QSO or
            // Work Me flow is active. In keyboard input the first matching flow with an open
            // response wins, checked as callsign, then QSO, then Work Me, then the ordinary
            // training session.
            _commandReminderTimer.Tick += (_, _) =>
            {
                if (_studentInputMode == StudentInputMode.Voice)
                {
                    if (_sessionActive && _trainerMode == TrainerMode.CharacterTrainingPreview && !_callsignPracticeActive && !_qsoPracticeActive && !_workMeActive) UpdateTargetCommandReminder();
                    return;
                }
                if (_callsignPracticeActive && _keyboardResponseOpen) UpdateCallsignCommandReminder();
                else if (_qsoPracticeActive && _keyboardResponseOpen) UpdateQsoCommandReminder();
                else if (_workMeActive && _keyboardResponseOpen) UpdateWorkMeCommandReminder();
                else if (_sessionActive && _trainingResponseOpen) UpdateTargetCommandReminder();
            };
            lblResponse.TextAlign = ContentAlignment.MiddleCenter;
            lblCoachMessage.TextAlign = ContentAlignment.MiddleCenter;

            // These labels are added before the needle and signal meter. Because the gauges are
            // brought to front afterwards, a gauge covers any overlapping label unless that label
            // is raised again later, as lblGaugeValue is.
            foreach (var label in new[] { lblSession, lblMode, lblTarget, lblTargetCommandHint, lblResponse,
                lblCoachMessage, lblWpm, lblTopWpm, lblTopEffective, lblEffective, lblAccuracy, lblFirstTry, lblRetry,
                lblTotal, lblGaugeValue, lblScore, lblBottomStatus, lblBuild, lblOperator, lblDateTime })
                Controls.Add(label);
            // The dashboard and menu controls are created before the gauges and buttons. Anything
            // added after them and brought to front can overlap them.
            BuildHomeDashboard();
            BuildApplicationMenu();
            accuracyNeedle.Bounds = new Rectangle(642, 337, 218, 88);
            accuracyNeedle.Value = 0; Controls.Add(accuracyNeedle); accuracyNeedle.BringToFront();
            signalMeter.Bounds = new Rectangle(898, 126, 272, 127);
            signalMeter.Value = 0; Controls.Add(signalMeter); signalMeter.BringToFront();

            lblSession.Text = "0"; lblMode.Text = "TRAINING"; lblTarget.Text = "READY";
            lblResponse.Text = "Press START SESSION"; lblCoachMessage.Text = "";
            // The top-bar speed labels mirror _wpm and _effectiveWpm, and effective speed always
            // shows one decimal. For example, 12 gives "12.0" and 12.5 gives "12.5".
            SetDisplayedWpm(_wpm); lblTopWpm.Text = _wpm.ToString();
            lblTopEffective.Text = _effectiveWpm.ToString("0.0"); lblEffective.Text = _effectiveWpm.ToString("0.0");
            lblAccuracy.Text = "--"; lblFirstTry.Text = "0"; lblRetry.Text = "0"; lblTotal.Text = "0";
            // Raising the gauge value label after accuracyNeedle.BringToFront keeps the percentage
            // text drawn on top of the needle.
            lblGaugeValue.Text = "0%"; lblGaugeValue.BringToFront(); lblScore.Text = "0 / 0";
            // The speak button starts disabled. Nothing in this method enables it, and
            // SelectTrainerMode disables it again.
            lblBottomStatus.Text = "READY — Local speech engine starting..."; btnSpeak.Enabled = false;
            lblBuild.Text = "RELEASE v1.00"; lblOperator.Text = "STUDENT: --"; lblDateTime.Text = "--";
            lblOperator.TextAlign = ContentAlignment.MiddleCenter; lblDateTime.TextAlign = ContentAlignment.MiddleCenter;
            chkCoachVoice.Location = new Point(910, 264); chkCoachVoice.Size = new Size(22, 22);
            chkCoachVoice.Checked = true;
            // The coach voice volume is set once from _coachVoiceVolume. The checkbox below only
            // toggles Enabled, so a mute and unmute keeps the same volume.
            _coachVoice.Volume = _coachVoiceVolume;
            chkCoachVoice.BackColor = Color.Transparent;
            chkCoachVoice.ForeColor = Color.White;
            chkCoachVoice.CheckedChanged += (_, _) =>
            {
                _coachVoice.Enabled = chkCoachVoice.Checked;
            };
            Controls.Add(chkCoachVoice);
            lblSpeakerHint.Text = "Disable/enable speaker"; Controls.Add(lblSpeakerHint); lblSpeakerHint.BringToFront();

            btnStartSession.Bounds = new Rectangle(904, 322, 270, 43);
            btnStartSession.FlatStyle = FlatStyle.Flat;
            btnStartSession.FlatAppearance.BorderSize = 1;
            btnStartSession.FlatAppearance.BorderColor = Color.WhiteSmoke;
            btnStartSession.BackColor = Color.FromArgb(18, 104, 24);
            btnStartSession.ForeColor = Color.White;
            btnStartSession.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            btnStartSession.Text = "START SESSION";
            btnStartSession.Cursor = Cursors.Hand;
            btnStartSession.UseVisualStyleBackColor = false;
            // Start reuses RestartOrStartSession, and SelectTrainerMode resets this button's text
            // to "START SESSION" and re-enables it on every normal mode change.
            btnStartSession.Click += (_, _) => RestartOrStartSession();
            Controls.Add(btnStartSession); btnStartSession.BringToFront();

            btnNewTarget.Bounds = new Rectangle(904, 418, 270, 44);
            btnNewTarget.FlatStyle = FlatStyle.Flat;
            btnNewTarget.FlatAppearance.BorderSize = 1;
            btnNewTarget.FlatAppearance.BorderColor = Color.WhiteSmoke;
            btnNewTarget.BackColor = Color.FromArgb(18, 104, 24);
            btnNewTarget.ForeColor = Color.White;
            btnNewTarget.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            btnNewTarget.Text = "NEW RANDOM TARGET";
            btnNewTarget.Cursor = Cursors.Hand;
            btnNewTarget.UseVisualStyleBackColor = false;
            // This button also serves as the beginner repeat control. Only the string tag
            // "REPEAT_BEGINNER" awaits the group repeat. Any other tag, including null or a
            // non-string, which the as cast turns into null, draws a new target instead.
            btnNewTarget.Click += async (_, _) =>
            {
                if (btnNewTarget.Tag as string == "REPEAT_BEGINNER")
                    await RepeatBeginnerGroupAsync();
                else
                    NextTarget();
            };
            Controls.Add(btnNewTarget);
            // The button starts hidden and disabled. The VoiceCheck branch of SelectTrainerMode and
            // the beginner group lesson show and enable it again.
            btnNewTarget.Visible = false; btnNewTarget.Enabled = false;
            btnNewTarget.BringToFront();

            // The keyboard answer box starts hidden. CharacterCasing.Upper makes typed answers
            // arrive in upper case, and key handling is left to KeyboardInput_KeyDown.
            txtKeyboardInput.Bounds = new Rectangle(120, 390, 365, 58);
            txtKeyboardInput.BackColor = Color.FromArgb(10, 18, 22);
            txtKeyboardInput.ForeColor = Color.FromArgb(234, 180, 62);
            txtKeyboardInput.BorderStyle = BorderStyle.FixedSingle;
            txtKeyboardInput.Font = new Font("Consolas", 20F, FontStyle.Bold);
            txtKeyboardInput.TextAlign = HorizontalAlignment.Center;
            txtKeyboardInput.CharacterCasing = CharacterCasing.Upper;
            txtKeyboardInput.Visible = false;
            txtKeyboardInput.KeyDown += KeyboardInput_KeyDown;
            Controls.Add(txtKeyboardInput);

            // The speak button takes almost the same space as the COACH ERROR button, and the
            // new-target button takes exactly the space of STUDENT ERROR. The decision pair starts
            // hidden so only one set shows at a time.
            btnSpeak.Bounds = new Rectangle(904, 467, 270, 44);
            btnSpeak.FlatStyle = FlatStyle.Flat;
            btnSpeak.FlatAppearance.BorderSize = 1;
            btnSpeak.FlatAppearance.BorderColor = Color.WhiteSmoke;
            btnSpeak.BackColor = Color.FromArgb(150, 24, 20);
            btnSpeak.ForeColor = Color.White;
            btnSpeak.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            btnSpeak.Text = "MIC OFF";
            btnSpeak.Cursor = Cursors.Hand;
            btnSpeak.UseVisualStyleBackColor = false;
            btnSpeak.Click += (_, _) => { };
            _toolTip.SetToolTip(btnSpeak, "Student microphone status. Choose MICROPHONE or KEYBOARD from the floating MENU.");
            Controls.Add(btnSpeak); btnSpeak.BringToFront();

            // STUDENT ERROR and COACH ERROR both go to ResolveDecision: true marks the student's
            // copy as wrong, and false marks the speech recognition as wrong.
            ConfigureDecisionButton(btnCopyWrong, new Rectangle(904, 418, 270, 44), "STUDENT ERROR", Color.FromArgb(108, 24, 20));
            ConfigureDecisionButton(btnVoiceWrong, new Rectangle(904, 463, 270, 44), "COACH ERROR", Color.FromArgb(122, 82, 8));
            btnCopyWrong.Click += StudentWrong_Click;
            btnVoiceWrong.Click += CoachWrong_Click;
            btnCopyWrong.Visible = false; btnVoiceWrong.Visible = false;
            Controls.Add(btnCopyWrong); Controls.Add(btnVoiceWrong);
            // The safety timer stops itself before anything else, so each start gives at most one
            // forced stop. The stop also keeps a second tick from re-entering while
            // StopSpeechAndProcessAsync is awaited. It only acts if recording is still running
            // when it fires.
            _speechSafetyTimer.Tick += async (_, _) =>
            {
                _speechSafetyTimer.Stop();
                if (_speechRecording) await StopSpeechAndProcessAsync();
            };
            // The clock, training-material highlight and speak-pulse timers start here and are
            // never stopped in this method. Each pulse tick clears _speakPulseBright, so a bright
            // pulse set elsewhere lasts at most one interval.
            _clockTimer.Tick += (_, _) => UpdateClock();
            _clockTimer.Start();
            _trainingMaterialUiTimer.Tick += (_, _) => RefreshTrainingMaterialHighlight();
            _trainingMaterialUiTimer.Start();
            _speakPulseTimer.Tick += (_, _) => _speakPulseBright = false;
            _speakPulseTimer.Start();
            // Calling UpdateClock once straight away fills the date label without waiting for the
            // first tick.
            UpdateClock();
            _toolTip.SetToolTip(lblOperator, "Current student/operator. Use SETTINGS to change or add a student.");
            _toolTip.SetToolTip(lblDateTime, "Current local date and time.");
            // The header zones are added after all buttons and labels, so they sit in front and
            // catch clicks over the painted SETTINGS, HELP and ABOUT areas.
            var settings = AddHitZone(new Rectangle(834, 19, 120, 47), OpenSettings);
            var help = AddHitZone(new Rectangle(961, 19, 99, 47), OpenHelp);
            var about = AddHitZone(new Rectangle(1067, 19, 108, 47), OpenAbout);
            _toolTip.SetToolTip(settings, "Trainer settings: WPM, effective speed, tone, volume and Coach Voice.");
            _toolTip.SetToolTip(help, "Open MELDANIX CW Coach Help.");
            _toolTip.SetToolTip(about, "About MELDANIX CW Coach and MELDANIX Software Works.");
            _toolTip.SetToolTip(chkCoachVoice, "Friendly OM spoken feedback on or off.");
            _toolTip.SetToolTip(lblWpm, "Character speed in words per minute.");
            _toolTip.SetToolTip(lblEffective, "Overall CW speed including extra character and word spacing.");
            _toolTip.SetToolTip(lblAccuracy, "Percentage of completed responses scored correct.");
            _toolTip.SetToolTip(lblScore, "Correct responses / completed responses.");
            // The selection frame starts on the Home tile's rectangle. It is added before the tile
            // zones, so the zones stay on top and keep getting hover and click events.
            _modeSelectionFrame.Bounds = new Rectangle(132, 556, 126, 72);
            Controls.Add(_modeSelectionFrame);
            Controls.Add(_modeBalloon);
            // Tiles sit in one row at y 556 with a height of 72, starting every 130 pixels. Their
            // widths range from 126 to 130, so the last tile ends at x 1175.
            AddModeTip(new Rectangle(132, 556, 126, 72), TrainerMode.Home, "HOME — TRAINING DASHBOARD", "View your student profile, current CW speed, mastered and weak characters, session history, and the Coach's recommended next training step.");
            AddModeTip(new Rectangle(262, 556, 126, 72), TrainerMode.VoiceCheck, "VOICE CHECK — SPEECH CALIBRATION", "Test the microphone and speech recognition with letters and numbers. This verifies that CWC understands your voice and never changes your CW training score.");
            AddModeTip(new Rectangle(392, 556, 126, 72), TrainerMode.CharacterTrainingPreview, "CHARACTERS — CW FOUNDATION", "New students learn characters step-by-step. Experienced operators are assessed, weak characters are identified, and practice adapts as recognition improves.");
            AddModeTip(new Rectangle(522, 556, 126, 72), TrainerMode.Words, "WORDS — WORD RECOGNITION", "Train the ear to recognize complete words instead of isolated letters. CWC builds from known characters, then increases word length, speed, and challenge.");
            AddModeTip(new Rectangle(652, 556, 126, 72), TrainerMode.Callsigns, "CALLSIGNS — ON-AIR IDENTIFICATION", "Practice realistic amateur-radio callsigns where word context cannot help. CWC varies prefixes, numbers, suffixes, speed, and weak-character combinations.");
            AddModeTip(new Rectangle(782, 556, 127, 72), TrainerMode.QsoCopy, "QSO COPY — REAL CONTACT MATERIAL", "Copy realistic QSO content: callsigns, RST, names, QTH, station information, abbreviations, and common exchanges at an adaptive training pace.");
            AddModeTip(new Rectangle(913, 556, 128, 72), TrainerMode.WorkMe, "WORK ME — FULL QSO COPY", "CWC sends a realistic full CW QSO, then quizzes you on callsign, RST, name, QTH, radio, antenna, power, weather or amplifier details.");
            AddModeTip(new Rectangle(1045, 556, 130, 72), TrainerMode.StatsHistory, "STATS / HISTORY — YOUR PROGRESS", "Review sessions, accuracy, CW speeds, mastered material, weak areas, and long-term improvement. This learning memory helps CWC personalize future training.");
            // The stop zone fills the gap between START SESSION, which ends at y 365, and the
            // new-target button, which starts at y 418. Because it is added last among these, it
            // lies in front of them.
            AddHitZone(new Rectangle(904, 370, 270, 43), StopSession);
            DoubleBuffered = true;
        }

        /// <summary>
        /// The menu button sits just left of the settings zone at x 834. Its menu items change the
        /// input mode, open the Morse keyboard practice, or close the form.
        /// </summary>
        private void BuildApplicationMenu()
        {
            _appMenuButton.Bounds = new Rectangle(804, 19, 24, 32);
            _appMenuButton.Text = "☰";
            _appMenuButton.FlatStyle = FlatStyle.Flat;
            _appMenuButton.FlatAppearance.BorderSize = 1;
            _appMenuButton.FlatAppearance.BorderColor = Color.FromArgb(185, 132, 35);
            _appMenuButton.BackColor = Color.FromArgb(18, 20, 21);
            _appMenuButton.ForeColor = Color.FromArgb(234, 180, 62);
            _appMenuButton.Font = new Font("Segoe UI Symbol", 13, FontStyle.Bold);
            _appMenuButton.Cursor = Cursors.Hand;
            _appMenuButton.TabStop = false;
            _appMenuButton.UseVisualStyleBackColor = false;
            var microphone = new ToolStripMenuItem("MICROPHONE");
            var keyboard = new ToolStripMenuItem("KEYBOARD");
            var keyboardCw = new ToolStripMenuItem("KEYBOARD CW");
            microphone.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            keyboard.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            keyboardCw.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            microphone.Click += (_, _) => SetStudentInputMode(StudentInputMode.Voice);
            keyboard.Click += (_, _) => SetStudentInputMode(StudentInputMode.Keyboard);
            // KEYBOARD CW opens its own modal practice window and does not call
            // SetStudentInputMode, so the current input mode stays as it was.
            keyboardCw.Click += (_, _) => OpenKeyboardCwPractice();
            var exit = new ToolStripMenuItem("EXIT MELDANIX CW COACH"); exit.Font = new Font("Segoe UI", 9, FontStyle.Bold); exit.Click += (_,_)=>Close();
            _appMenu.Items.AddRange(new ToolStripItem[] { microphone, keyboard, keyboardCw, new ToolStripSeparator(), exit });
            _appMenu.ShowImageMargin = false; _appMenu.BackColor = Color.FromArgb(24, 26, 27); _appMenu.ForeColor = Color.WhiteSmoke;
            // The menu opens under the button with its right edge lined up with the button's right
            // edge. The x offset is button width minus menu width, so a 24-pixel button and a
            // 180-pixel menu give x = -156.
            _appMenuButton.Click += (_, _) => _appMenu.Show(_appMenuButton, new Point(_appMenuButton.Width - _appMenu.Width, _appMenuButton.Height));
            _toolTip.SetToolTip(_appMenuButton, "Application menu — choose MICROPHONE or KEYBOARD input, or exit MELDANIX CW Coach.");
            Controls.Add(_appMenuButton); _appMenuButton.BringToFront();
        }
        /// <summary>
        /// Opens a modal window with the current speed, tone and CW volume, and blocks until it
        /// closes. The using declaration disposes the window when the method returns.
        /// </summary>
        private void OpenKeyboardCwPractice()
        {
            using var form = new KeyboardCwForm(_wpm, _toneHz, _cwVolume);
            form.ShowDialog(this);
        }
        /// <summary>
        /// This shared style sets decision buttons apart from the other buttons with a 2-pixel gold
        /// border instead of the 1-pixel WhiteSmoke one. It also keeps them in the tab order.
        /// </summary>
        private static void ConfigureDecisionButton(Button button, Rectangle bounds, string text, Color backColor)
        {
            button.Bounds = bounds;
            button.Text = text;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 2;
            button.FlatAppearance.BorderColor = Color.FromArgb(234, 180, 62);
            button.BackColor = backColor;
            button.ForeColor = Color.White;
            button.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
            button.UseVisualStyleBackColor = false;
            button.TabStop = true;
        }
        private void StudentWrong_Click(object? sender, EventArgs e) => ResolveDecision(true);
        private void CoachWrong_Click(object? sender, EventArgs e) => ResolveDecision(false);

        /// <summary>
        /// Adds a transparent panel that runs the action on click. The panel is brought to front
        /// when created, so it covers controls added before it but not those added and raised
        /// later. The panel is returned so callers can attach tooltips or hover handlers.
        /// </summary>
        private Panel AddHitZone(Rectangle bounds, Action action)
        {
            var zone = new Panel { Bounds = bounds, BackColor = Color.Transparent, Cursor = Cursors.Hand };
            zone.Click += (_, _) => action();
            Controls.Add(zone);
            zone.BringToFront();
            return zone;
        }
        /// <summary>
        /// Each tile zone selects its mode on click. It shows the balloon anchored to the tile's
        /// own rectangle on hover and hides it when the pointer leaves.
        /// </summary>
        private void AddModeTip(Rectangle bounds, TrainerMode mode, string title, string tip)
        {
            var zone = AddHitZone(bounds, () => SelectTrainerMode(mode));
            zone.MouseEnter += (_, _) => _modeBalloon.ShowFor(this, bounds, title, tip);
            zone.MouseLeave += (_, _) => _modeBalloon.HideTip();
        }

        /// <summary>
        /// Voice check, callsigns, QSO copy and Work Me are handled first as isolated flows. Each
        /// flow starts only when none of these flows is running, and a click during a running flow
        /// does nothing. These branches return without changing _trainerMode, the selection frame
        /// or the dashboard.
        /// </summary>
        private void SelectTrainerMode(TrainerMode mode)
        {
            if (mode == TrainerMode.VoiceCheck)
            {
                if (!_voiceCheckActive && !_callsignPracticeActive && !_qsoPracticeActive && !_workMeActive)
                {
                    // Any returning-student prompt is cancelled before the isolated flow begins.
                    // The Begin call is not awaited, so this method returns while the flow keeps
                    // going.
                    CancelReturningStudentPromptForIsolatedMode();
                    BeginIsolatedVoiceCheckAsync();
                }
                return;
            }
            if (mode == TrainerMode.Callsigns)
            {
                if (!_callsignPracticeActive && !_voiceCheckActive && !_qsoPracticeActive && !_workMeActive)
                {
                    CancelReturningStudentPromptForIsolatedMode();
                    BeginIsolatedCallsignPracticeAsync();
                }
                return;
            }
            if (mode == TrainerMode.QsoCopy)
            {
                if (!_qsoPracticeActive && !_voiceCheckActive && !_callsignPracticeActive && !_workMeActive)
                {
                    CancelReturningStudentPromptForIsolatedMode();
                    BeginIsolatedQsoPracticeAsync();
                }
                return;
            }
            if (mode == TrainerMode.WorkMe)
            {
                if (!_workMeActive && !_voiceCheckActive && !_callsignPracticeActive && !_qsoPracticeActive)
                {
                    CancelReturningStudentPromptForIsolatedMode();
                    BeginIsolatedWorkMeAsync();
                }
                return;
            }
            // While any isolated flow is active, the Home, Characters, Words and Stats tiles are
            // ignored, so the running flow keeps the screen.
            if (_voiceCheckActive || _callsignPracticeActive || _qsoPracticeActive || _workMeActive)
                return;
            // Stats opens as a modal window and needs a selected student. It does not stop the
            // session or change _trainerMode, so training state is the same after the window
            // closes.
            if (mode == TrainerMode.StatsHistory)
            {
                _modeBalloon.HideTip();
                if (_currentOperator == null)
                {
                    MessageBox.Show(this, "Select a student profile first.", "MELDANIX CW Coach", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                using var stats = new StatsHistoryForm(_database, _currentOperator);
                stats.ShowDialog(this);
                return;
            }
            // A running session is stopped before the mode changes. The shared display is then
            // reset: the start button is re-armed, any pending decision is dropped, the decision
            // buttons are hidden, and the target and response colours return to WhiteSmoke.
            if (_sessionActive) StopSession();
            _trainerMode = mode;
            _modeBalloon.HideTip();
            UpdateModeSelectionFrame(mode);
            SetHomeDashboardVisible(mode == TrainerMode.Home);
            btnStartSession.Text = "START SESSION";
            btnStartSession.Enabled = true;
            _awaitingDecision = false;
            ShowDecisionZones(false);
            btnNewTarget.Visible = false; btnNewTarget.Enabled = false; btnSpeak.Enabled = false;
            lblTarget.ForeColor = Color.WhiteSmoke; lblResponse.ForeColor = Color.WhiteSmoke;
            switch (mode)
            {
                // Home shows the dashboard, which SetHomeDashboardVisible has just made visible,
                // while every other mode hides it.
                case TrainerMode.Home:
                    ShowHomeDashboard();
                    break;
                case TrainerMode.VoiceCheck:
                    lblMode.Text = "VOICE CHECK"; lblTarget.Text = "READY"; lblResponse.Text = "Press START SESSION";
                    lblCoachMessage.Text = "Microphone and speech-recognition calibration.";
                    lblBottomStatus.Text = "VOICE CHECK — Results do not affect CW training progress.";
                    btnNewTarget.Visible = true; btnNewTarget.Enabled = true;
                    break;
                // Characters sets its labels directly rather than through ShowModeShell. The
                // target reads READY until a session starts.
                case TrainerMode.CharacterTrainingPreview:
                    lblMode.Text = "CHARACTERS"; lblTarget.Text = "READY"; lblResponse.Text = "Press START SESSION";
                    lblCoachMessage.Text = "Learn from the beginning or assess your existing CW skills.";
                    lblBottomStatus.Text = "CHARACTERS — Coach-led adaptive character training.";
                    break;
                // Words passes the mode label, target text, coach message and status line to
                // ShowModeShell in that order.
                case TrainerMode.Words:
                    ShowModeShell("WORDS", "WORD COPY",
                        "Build whole-word recognition from characters you know.",
                        "WORDS — Adaptive word training ready for simulated-CW integration.");
                    break;
                case TrainerMode.Callsigns:
                    ShowModeShell("CALLSIGNS", "CALLSIGN COPY",
                        "Practice realistic amateur-radio callsigns without word-context clues.",
                        "CALLSIGNS — Callsign training workflow selected.");
                    break;
                case TrainerMode.QsoCopy:
                    ShowModeShell("QSO COPY", "QSO PRACTICE",
                        "Copy realistic callsigns, reports and station-information exchanges.",
                        "QSO COPY — Realistic contact-copy workflow selected.");
                    break;
                case TrainerMode.WorkMe:
                    ShowModeShell("WORK ME", "FULL QSO COPY",
                        "CWC sends a realistic hidden CW QSO and then asks what you copied.",
                        "WORK ME — Full QSO copy quiz selected.");
                    break;
                case TrainerMode.StatsHistory:
                    ShowStatsSummary();
                    break;
            }
        }
    }
}
