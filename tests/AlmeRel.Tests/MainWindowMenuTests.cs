/*
 * The main window's shell work, driven as a student uses it: the WORDS tile and STATS / HISTORY,
 * the SETTINGS dialog, the application menu with HELP and ABOUT, and spoken answers through the
 * stand-in microphone. The tiles and the header areas are transparent click zones; a test clicks
 * them by raising the zone's OnClick, as a mouse click does.
 */
using System.Data;
using System.Reflection;
using AlmeRel.Data;

namespace AlmeRel.Tests;

/// <summary>
/// Each test calls MainWindow.Prepare and MainWindow.Start. It then drives the window through click
/// zones, menu items and the Dialogs helper, which answers each dialog by its title. The dialog
/// handlers run inside the call that opened the dialog, so the assertions after that call can read
/// what the handlers recorded.
/// </summary>
public sealed class MainWindowMenuTests
{
    /// <summary>
    /// These are window coordinates of the transparent tile zones, all on one row. ClickZone raises
    /// OnClick on the zone at that point.
    /// </summary>
    private static readonly Point WordsTile = new(585, 590), CharactersTile = new(455, 590), StatsTile = new(1110, 590);
    /// <summary>
    /// These are the header zones along the top of the window, clicked the same way as the tiles.
    /// </summary>
    private static readonly Point SettingsArea = new(894, 40), HelpArea = new(1010, 40), AboutArea = new(1120, 40);

    [Fact]
    public void WordsShowsItsShell_StatsHistoryListsTheStudentsRecords_RefreshReloadsThem() => UiThread.Run(() =>
    {
        MainWindow.Prepare();
        using var window = MainWindow.Start();
        window.ClickZone(WordsTile);
        Assert.Equal("WORDS", window.Text("lblMode"));
        Assert.Equal("WORD COPY", window.Text("lblTarget"));

        // A separate DatabaseManager reaches the same store as the window, so sessions and
        // progress written here show up in the dialog.
        var database = new DatabaseManager();
        var student = database.GetCurrentOperatorProfile()!;
        // This one CHARACTERS session gives the first grid one row before the dialog opens. The
        // WORDS session started inside the handler is the second row, which REFRESH must pick up.
        database.StartTrainingSession(student.Id, "CHARACTERS", 20, 20);
        // This stores progress for K so the test can read its STATE in the third grid. These
        // figures are expected to show LEARNING.
        database.SaveCharacterProgress(student.Id, "K", 50, 2, 1, 1, true, false);
        var rows = new List<int>();
        string kState = "";
        using var dialogs = new Dialogs().On("Stats / History", f =>
        {
            var grids = Ui.All(f).OfType<DataGridView>().Select(g => (DataTable)g.DataSource).ToArray();
            // The test reads row 10 of the third grid as the row where K's saved STATE appears.
            kState = grids[2].Rows[10]["STATE"].ToString()!;
            // This first count is taken before REFRESH, when only the CHARACTERS session exists.
            rows.Add(grids[0].Rows.Count);
            database.StartTrainingSession(student.Id, "WORDS", 20, 20);
            Ui.Click(f, "REFRESH");
            // The grids are fetched again after REFRESH instead of reusing the DataTables read
            // before it.
            grids = Ui.All(f).OfType<DataGridView>().Select(g => (DataTable)g.DataSource).ToArray();
            rows.Add(grids[0].Rows.Count);
            // The expected { 1, 2, 2 } is the first grid before the refresh, then the first grid
            // after it, then the second grid after it.
            rows.Add(grids[1].Rows.Count);
            Ui.Click(f, "CLOSE");
        });
        // This opens the Stats / History dialog. The handler above runs inside this call, so
        // kState and rows are filled when it returns.
        window.ClickZone(StatsTile);

        Assert.Equal("LEARNING", kState);
        Assert.Equal(new[] { 1, 2, 2 }, rows);
    });

    [Fact]
    public void Settings_TestCwPlaysTheDialogsValues_AddNewRefusesAKnownName_ChangePicksAStudent_SaveApplies() => UiThread.Run(() =>
    {
        MainWindow.Prepare();
        using var window = MainWindow.Start();
        var student = "";
        bool voiceDone = false;
        using var dialogs = new Dialogs().On("Settings", f =>
        {
            var boxes = Ui.All(f).OfType<NumericUpDown>().ToArray();
            // The five boxes are set by position: two speeds to 40, the tone to 800 Hz, CW volume
            // to 40 and voice volume to 30. The later checks on lblTopWpm, the three private
            // fields and the played tone match these values.
            boxes[0].Value = 40; boxes[1].Value = 40; boxes[2].Value = 800; boxes[3].Value = 40; boxes[4].Value = 30;
            // This turns off the only CheckBox; after SAVE, chkCoachVoice is expected to be
            // unchecked.
            Ui.Find<CheckBox>(f).Checked = false;
            Ui.Click(f, "TEST CW");
            // The button being enabled again counts as TEST CW having finished playing; Ui.Pump
            // keeps the UI running while it waits for that.
            Assert.True(Ui.Pump(() => Ui.Button(f, "TEST CW").Enabled), "TEST CW did not finish");
            Ui.Click(f, "TEST VOICE");
            // This result is stored here and asserted only after the dialog has closed.
            voiceDone = Ui.Pump(() => Ui.Button(f, "TEST VOICE").Enabled);
            Ui.Click(f, "ADD NEW");
            // The second ADD NEW answers with lower-case anna. The refusal box and the final
            // profile list of just ANNA and BOB show that it matched the existing ANNA without
            // regard to case.
            Ui.Click(f, "ADD NEW");
            // CHANGE opens the student list, where ANNA is picked again in place of the newly
            // added BOB.
            Ui.Click(f, "CHANGE");
            Ui.Click(f, "WINDOWS AUDIO");
            // This reads the label that shows the current student, before SAVE; it should say ANNA
            // after Change Student.
            student = Ui.All(f).OfType<Label>().First(l => l.Text is "ANNA" or "BOB").Text;
            Ui.Click(f, "SAVE");
        })
            .On("New Student", f => { Ui.Find<TextBox>(f).Text = "BOB"; Ui.Click(f, "OK"); })
            .On("New Student", f => { Ui.Find<TextBox>(f).Text = "anna"; Ui.Click(f, "OK"); })
            // The refusal's message box, on top of the settings dialog.
            .On("MELDANIX CW Coach", Ui.Close, whole: true)
            .On("Change Student", f => { Ui.Find<ListBox>(f).SelectedItem = "ANNA"; Ui.Click(f, "USE STUDENT"); })
            .On("Windows Audio", f => Ui.Click(f, "CLOSE"));
        window.ClickZone(SettingsArea);

        // Seen holds the titles in the order they opened: 0 Settings, 1 and 2 the two New Student
        // prompts, 3 the refusal box, 4 Change Student, 5 Windows Audio. EndsWith allows the
        // prompt titles to carry a prefix.
        Assert.All(dialogs.Seen.Skip(1).Take(2), title => Assert.EndsWith("New Student", title));
        // Seen[3] is the refusal box, and its title must not contain an em dash.
        Assert.DoesNotContain("—", dialogs.Seen[3]);
        Assert.Equal("Windows Audio", dialogs.Seen[5]);
        // TEST CW must have written exactly one sound file. Measure gives its tone lengths in ms,
        // its frequency and its peak.
        var sound = CwAudioTests.Measure(Assert.Single(window.PlayedFiles()));
        // T E S T at 40 WPM: 30 ms units, dash dot dot-dot-dot dash, at 800 Hz and 40% volume.
        Assert.Equal(new double[] { 3, 1, 1, 1, 1, 3 }, sound.Tones.Select(t => Math.Round(t / 30)));
        Assert.InRange(sound.Hz, 790, 810);
        Assert.InRange(sound.Peak, 0.35, 0.45);
        Assert.True(voiceDone, "TEST VOICE did not finish");
        Assert.Equal("ANNA", student);
        // Each name appears once, so anna was not stored as a second student.
        Assert.Equal(new[] { "ANNA", "BOB" }, new DatabaseManager().GetOperatorProfiles().Select(p => p.DisplayName).OrderBy(n => n));
        // SAVE wrote the speed to the student who is current at the time of saving, which is ANNA.
        Assert.Equal(40, new DatabaseManager().GetCurrentOperatorProfile()!.CurrentCharacterWpm);
        Assert.Equal("40", window.Text("lblTopWpm"));
        // The private fields are read by name through window.Get.
        Assert.Equal(new[] { 800, 40, 30 }, new[] { "_toneHz", "_cwVolume", "_coachVoiceVolume" }.Select(window.Get<int>));
        Assert.False(window.Get<CheckBox>("chkCoachVoice").Checked);
    });

    [Fact]
    public void Settings_CancelKeepsTheSpeedsButAStudentAddedInTheDialogStaysCurrent() => UiThread.Run(() =>
    {
        MainWindow.Prepare();
        using var window = MainWindow.Start();
        using var dialogs = new Dialogs().On("Settings", f =>
        {
            // ADD NEW stores the student at once, so the CANCEL below does not undo it.
            Ui.Click(f, "ADD NEW");
            // CANCEL discards this speed change, so lblTopWpm stays at 20.
            Ui.All(f).OfType<NumericUpDown>().First().Value = 40;
            Ui.Click(f, "CANCEL");
        })
            .On("New Student", f => { Ui.Find<TextBox>(f).Text = "BOB"; Ui.Click(f, "OK"); });
        window.ClickZone(SettingsArea);

        Assert.Equal("STUDENT: BOB", window.Text("lblOperator"));
        Assert.Equal("20", window.Text("lblTopWpm"));
    });

    [Fact]
    public void Menu_SwitchesTheInput_OpensKeyboardCw_HelpAndAboutCloseWithEsc_ExitSavesTheLesson() => UiThread.Run(() =>
    {
        MainWindow.Prepare();
        // The window starts at 40 WPM so the KEYBOARD CW dialog's text can be checked for that
        // speed.
        using var window = MainWindow.Start(wpm: 40);
        MenuItem(window, "MICROPHONE").PerformClick();
        // The input mode is kept in a private field and compared by the name its ToString gives.
        Assert.Equal("Voice", window.Get<object>("_studentInputMode").ToString());
        MenuItem(window, "KEYBOARD").PerformClick();
        Assert.Equal("Keyboard", window.Get<object>("_studentInputMode").ToString());

        var keyboardCw = "";
        using var dialogs = new Dialogs()
            .On("KEYBOARD CW", f => { keyboardCw = string.Join(" ", Ui.All(f).Select(c => c.Text)); Ui.Click(f, "CLOSE"); })
            .On("Help", Esc)
            .On("About", Esc)
            .On("Characters", f => Ui.Click(f, "No"));
        MenuItem(window, "KEYBOARD CW").PerformClick();
        window.ClickZone(HelpArea);
        window.ClickZone(AboutArea);
        Assert.Contains("40 WPM", keyboardCw);
        // Exactly three dialogs have opened at this point: KEYBOARD CW, Help and About. The
        // Characters handler has not run yet.
        Assert.Equal(3, dialogs.Seen.Count);

        // The Characters tile asks a question, answered No here and Yes in the other tests. In
        // both cases the lesson is then started with btnStartSession.
        window.ClickZone(CharactersTile);
        window.Get<Button>("btnStartSession").PerformClick();
        // WaitFor waits until the private _sessionActive flag becomes true.
        Assert.True(window.WaitFor(() => window.Get<bool>("_sessionActive")));
        // The lesson saved its state as it began; that is wiped so only EXIT can write it again.
        var database = new DatabaseManager();
        var student = database.GetCurrentOperatorProfile()!;
        // Writing an empty resume state here means any state found afterwards was written by EXIT.
        database.SaveResumeState(student.Id, "CHARACTERS", "", 40, 40);
        // EXIT must save the running lesson and dispose the form.
        MenuItem(window, "EXIT").PerformClick();

        Assert.True(window.Form.IsDisposed);
        // The quoted key and value are matched as raw text in the stored JSON.
        Assert.Contains("\"Phase\":\"TEACH\"", database.GetOperatorProfile(student.Id)!.ResumeState);
    });

    [Fact]
    public void Menu_InputSwitchIsRefusedWhileTheAnswerBoxIsOpen() => UiThread.Run(() =>
    {
        MainWindow.Prepare();
        using var window = MainWindow.Start(wpm: 40);
        using var dialogs = new Dialogs().On("Characters", f => Ui.Click(f, "Yes"));
        window.ClickZone(CharactersTile);
        window.Get<Button>("btnStartSession").PerformClick();
        // Once the answer box is visible, the lesson is waiting for a typed answer.
        Assert.True(window.WaitFor(() => window.Get<TextBox>("txtKeyboardInput").Visible));

        // Asking for the microphone at this point must leave the input mode unchanged.
        MenuItem(window, "MICROPHONE").PerformClick();

        Assert.Equal("Keyboard", window.Get<object>("_studentInputMode").ToString());
    });

    [Fact]
    public void Microphone_ALessonTurnTalksGreen_RecognitionFailsWithItsMessage_AndTheTurnListensAgain() => UiThread.Run(() =>
    {
        MainWindow.Prepare();
        SpeechTests.UseMicrophoneWav(toneMs: 500, amplitude: 0.5);
        try
        {
            using var window = MainWindow.Start(microphone: true, wpm: 40);
            var speak = window.Get<Button>("btnSpeak");
            var status = window.Get<Label>("lblBottomStatus");
            // Each status line with the talk button's caption and whether it is green.
            var log = new List<string>();
            // Every status change is logged. The last part of each entry is True only when the
            // talk button's BackColor is exactly this RGB value.
            status.TextChanged += (_, _) => log.Add($"{status.Text} | {speak.Text} {speak.BackColor == Color.FromArgb(18, 104, 24)}");
            using var dialogs = new Dialogs().On("Characters", f => Ui.Click(f, "Yes"));
            window.ClickZone(CharactersTile);
            window.Get<Button>("btnStartSession").PerformClick();

            // This listening line, with the button green, must appear twice: once when the turn
            // starts and once when it listens again after the failure.
            var talk = "TALK — CWC is listening for your answer or command. | TALK True";
            Assert.True(window.WaitFor(() => log.Count(l => l == talk) >= 2), string.Join("\n", log));
            var response = window.Text("lblResponse");
            // From the first listening line the expected order is: listening, PROCESSING,
            // RECOGNITION FAILED, WAIT, then listening again.
            var turn = log.SkipWhile(l => l != talk).ToList();
            Assert.StartsWith("PROCESSING", turn[1]);
            // lblResponse is read after the second listening line has appeared.
            Assert.Equal("VOICE ERROR", response);
            Assert.StartsWith("RECOGNITION FAILED", turn[2]);
            Assert.StartsWith("WAIT", turn[3]);
            Assert.Equal(talk, turn[4]);
        }
        finally
        {
            // Clearing the variable stops later tests from hearing this WAV.
            Environment.SetEnvironmentVariable("CWC_MIC_IN", null);
        }
    });

    /// <summary>An item of the application menu; EXIT's caption goes on with the program's name.</summary>
    private static ToolStripMenuItem MenuItem(MainWindow window, string text) =>
        window.Get<ContextMenuStrip>("_appMenu").Items.OfType<ToolStripMenuItem>().First(i => i.Text == text || i.Text.StartsWith(text + " "));

    /// <summary>Presses Esc in a dialog: the form's own dialog-key handling, which runs its CancelButton.</summary>
    private static void Esc(Form form) =>
        typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { Keys.Escape });
}
