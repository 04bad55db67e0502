/*
 * The main window's lessons, driven as a student meets them: the home dashboard and its START
 * SESSION, the character lesson (teaching, the hidden copy, YOU DECIDE, the next group, STOP), the
 * typed lesson commands, the assessment of an experienced operator, and resuming a saved lesson.
 */
using System.Text.Json;
using AlmeRel.Data;
using AlmeRel.Models;

namespace AlmeRel.Tests;

public sealed class MainWindowLessonTests
{
    [Fact]
    public void Home_ShowsTheStudentsProgress_StartSessionRunsTheRecommendation() => UiThread.Run(() =>
    {
        // Prepare must come first: it makes the fresh folder, the model file and the database that
        // Bob then writes the student into.
        MainWindow.Prepare();
        // The callsign is saved in lower case, and the home screen shows it upper-cased as K1ABC.
        var (db, id) = Bob("k1abc");
        // E at 40 percent and not mastered becomes the only weak character, and the recommendation
        // names it.
        db.SaveCharacterProgress(id, "E", 40, 5, 2, 0, true, false);
        db.SaveCharacterProgress(id, "T", 100, 4, 4, 4, true, true);
        var session = db.StartTrainingSession(id, "CHARACTERS", 20, 15);
        // One completed session with 8 of 10 correct gives the 1 session and 80% shown on the
        // right-hand panel.
        db.CompleteTrainingSession(new TrainingSessionRecord { Id = session, TotalPrompts = 10, CorrectPrompts = 8 });

        // The SET SPEED answer of 30 replaces the saved 20 WPM character speed, while the
        // effective speed stays at the saved 15.
        using var window = MainWindow.Start(wpm: 30);
        Assert.Equal("WELCOME BACK, BOB", window.Text("_homeWelcome"));
        Assert.Equal("STUDENT PROFILE  •  K1ABC", window.Text("_homeIdentity"));
        Assert.Contains("CURRENT LEVEL\nCW FOUNDATION", window.Text("_homeLeft"));
        Assert.Contains("CHARACTER SPEED\n30 WPM", window.Text("_homeLeft"));
        Assert.Contains("EFFECTIVE SPEED\n15.0 WPM", window.Text("_homeLeft"));
        Assert.Contains("WEAK CHARACTERS\nE\n\nSESSIONS COMPLETED\n1\n\nOVERALL ACCURACY\n80%", window.Text("_homeRight"));
        Assert.Equal("COACH RECOMMENDS\nContinue CHARACTERS at 30 WPM with reinforcement of E.", window.Text("_homeRecommendation"));

        // START SESSION on HOME: the recommendation is CHARACTERS, which asks how to begin.
        using var ask = new Dialogs().On("Characters", f => Ui.Click(f, "No"));
        // The No answer to the Characters question is queued before the click. The Yes answer, in
        // the assessment test, leads to the assessment instead.
        window.Get<Button>("btnStartSession").PerformClick();
        // A WAV in the audio folder is the sign that CW has been played.
        Assert.True(window.WaitFor(() => window.PlayedFiles().Length > 0), "no CW was played");
        Assert.Equal("CharacterTrainingPreview", window.Get<object>("_trainerMode").ToString());
        Assert.Equal("TRAINING", window.Text("lblMode"));
        // A second click on the same button stops the running session.
        window.Get<Button>("btnStartSession").PerformClick();
        Assert.Equal("SESSION STOPPED", window.Text("lblResponse"));
    });

    [Theory]
    [InlineData(0, "NEW / NOT YET ASSESSED", "Start CHARACTERS and choose NEW TO CW or I KNOW SOME CW.")]
    [InlineData(12, "DEVELOPING OPERATOR", "Continue CHARACTERS at 20 WPM and build the remaining character set.")]
    [InlineData(36, "CHARACTER SET MASTERED", "Character foundation is strong. WORDS is the recommended next training mode.")]
    public void Home_LevelAndRecommendation_FollowTheMasteredCharacters(int mastered, string level, string recommendation) => UiThread.Run(() =>
    {
        MainWindow.Prepare();
        var (db, id) = Bob();
        // Saves the first mastered characters of the 36-character set at 100 percent. For example,
        // 12 marks A to L.
        foreach (var character in "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".Take(mastered))
            db.SaveCharacterProgress(id, character.ToString(), 100, 3, 3, 3, true, true);
        using var window = MainWindow.Start();
        Assert.Contains("CURRENT LEVEL\n" + level, window.Text("_homeLeft"));
        Assert.Equal("COACH RECOMMENDS\n" + recommendation, window.Text("_homeRecommendation"));
        // Only the fully mastered set goes on to START SESSION.
        if (mastered < 36) return;
        // With the whole set mastered, START SESSION only selects WORDS.
        window.Get<Button>("btnStartSession").PerformClick();
        // WORDS becomes the mode, but no session starts.
        Assert.Equal(("WORDS", false), (window.Text("lblMode"), window.Get<bool>("_sessionActive")));
    });

    [Fact]
    public void Characters_StartSessionTeachesAGroup_StopSavesTheResumeState() => UiThread.Run(() =>
    {
        MainWindow.Prepare();
        // 40 WPM keeps the CW short so the lesson plays quickly.
        using var window = MainWindow.Start(wpm: 40);
        // The CHARACTERS tile is a transparent panel: its Click is raised as a mouse click would.
        Zone(window, 392);
        using var ask = new Dialogs().On("Characters", f => Ui.Click(f, "No"));
        window.Get<Button>("btnStartSession").PerformClick();
        Assert.True(window.WaitFor(() => window.PlayedFiles().Length > 0), "no CW was played");
        // LISTEN ONLY means the group is being taught, not yet copied.
        Assert.Equal("LISTEN ONLY", window.Text("lblResponse"));
        var taught = window.Text("lblTarget");

        // The STOP zone lies off the tile row, so y is given as well.
        Zone(window, 904, 370); // STOP
        Assert.Equal("SESSION STOPPED", window.Text("lblResponse"));
        var db = new DatabaseManager();
        var student = db.GetCurrentOperatorProfile()!;
        var saved = JsonSerializer.Deserialize<NoviceResumeState>(student.ResumeState)!;
        // STOP saves the TEACH phase, the first group (indexes 0 to 4) and a LessonIndex that
        // points at the character being taught when it stopped.
        Assert.Equal(("TEACH", 0, 4, taught), (saved.Phase, saved.BeginnerGroupStart, saved.BeginnerGroupEnd, saved.Items[saved.LessonIndex].Text));
        var session = Assert.Single(db.GetTrainingHistory(student.Id));
        // Stopping also closes the session's history row with its note and end time.
        Assert.Equal(("CHARACTERS", "Session stopped by student."), (session.Mode, session.Notes));
        Assert.NotNull(session.EndedUtc);
    });

    [Fact]
    public void Characters_HiddenCopy_PassesMissesYouDecideAndTheNextGroup() => UiThread.Run(() =>
    {
        // A saved lesson stands at "repeat this group?" for K, M, R; S is the next group.
        SavedLesson("REPEAT", 1, 3, "E", "K", "M", "R", "S");
        // YES answers CONTINUE CURRENT SESSION?, so the saved lesson resumes at its REPEAT
        // question.
        using var window = StartOnSavedLesson("YES");
        Assert.Equal("REPEAT?", window.Text("lblTarget"));
        // NO declines the repeat, so the hidden copy of K, M and R begins.
        Answer(window, "NO");

        Answer(window, "K");
        Assert.Equal("CORRECT!", window.Text("lblResponse"));
        // The six readouts joined with spaces. The score label reads "1 / 1", so seven words
        // appear after a first-try pass.
        Assert.Equal("1 0 1 1 / 1 100% 100%", Readouts(window));
        var db = new DatabaseManager();
        var id = db.GetCurrentOperatorProfile()!.Id;
        Assert.Equal((1, 1), (db.GetCharacterProgress(id, "K").Attempts, db.GetCharacterProgress(id, "K").Correct));

        // M: two misses are sent again, the third asks YOU DECIDE; COACH ERROR keeps the credit.
        for (var miss = 1; miss <= 2; miss++)
        {
            // Each of the first two misses must cause a new WAV, meaning M is sent again.
            var played = window.PlayedFiles().Length;
            Answer(window, "E");
            Assert.True(window.WaitFor(() => window.PlayedFiles().Length > played), "a miss was not sent again");
        }
        Answer(window, "E");
        Assert.Equal("Was the error coach or student?", window.Text("lblCoachMessage"));
        Assert.True(window.Get<Button>("btnCopyWrong").Visible);
        // COACH ERROR counts as a pass on a retry: one retry, two total and a score of 2 / 2.
        Answer(window, "COACH ERROR");
        Assert.Equal("1 1 2 2 / 2 100% 100%", Readouts(window));

        // R: STUDENT ERROR is a miss; the student declines a repeat and the group is complete.
        Answer(window, "E"); Answer(window, "E"); Answer(window, "E");
        Answer(window, "STUDENT ERROR");
        // STUDENT ERROR counts as a miss: 2 of 3 is 66.7 percent, which is shown as 67%.
        Assert.Equal("1 1 3 2 / 3 67% 67%", Readouts(window));
        // The three misses of R are stored as one attempt with no correct copy.
        Assert.Equal((1, 0), (db.GetCharacterProgress(id, "R").Attempts, db.GetCharacterProgress(id, "R").Correct));
        Assert.Equal("Should I repeat the character?", window.Text("lblCoachMessage"));
        Answer(window, "NO");
        Assert.True(window.WaitFor(() => window.Text("lblTarget") == "GROUP COMPLETE"));
        // Declining a repeat of the group moves on to S, the next group.
        Answer(window, "NO");
        Assert.True(window.WaitFor(() => window.Text("lblCoachMessage").StartsWith("LISTEN — S")), "the next group was not taught");

        window.Get<Button>("btnStartSession").PerformClick();
        var session = Assert.Single(db.GetTrainingHistory(id));
        // Three prompts with two correct, and one copy error and one voice error, one for each YOU
        // DECIDE answer.
        Assert.Equal((3, 2, 1, 1), (session.TotalPrompts, session.CorrectPrompts, session.CopyErrors, session.VoiceErrors));
    });

    [Fact]
    public void LessonCommands_Typed_RepeatPauseSaveSpeedAndQuit() => UiThread.Run(() =>
    {
        // A saved lesson stands at the hidden copy of K.
        SavedLesson("RESPONSE", 1, 1, "E", "K", "M");
        // The saved RESPONSE phase resumes straight at the hidden copy of K, the group's only
        // item.
        using var window = StartOnSavedLesson("YES");
        // SET SPEED 12 sets both the character and effective readouts to 12.
        Answer(window, "SET SPEED 12");
        Assert.Equal(("SET SPEED 12", "12", "12.0"), (window.Text("lblResponse"), window.Text("lblWpm"), window.Text("lblEffective")));

        // Each command either shows a word on the target label or, where shown is empty, sends the
        // item again as a new WAV.
        foreach (var (command, shown) in new[] { ("REPEAT ITEM", ""), ("PAUSE SESSION", "PAUSED"), ("RESUME SESSION", ""), ("SAVE SESSION", "SAVED"), ("CONTINUE SESSION", ""),
                     ("PAUSE SESSION", "PAUSED"), ("QUIT SESSION", "QUIT SESSION?"), ("NO", "") })
        {
            var played = window.PlayedFiles().Length;
            Answer(window, command);
            if (shown != "")
                Assert.Equal(shown, window.Text("lblTarget"));
            else
                Assert.True(window.WaitFor(() => window.PlayedFiles().Length > played), command + " did not send the item again");
        }
        var db = new DatabaseManager();
        // SAVE SESSION earlier in the list stored the RESPONSE phase.
        Assert.Equal("RESPONSE", JsonSerializer.Deserialize<NoviceResumeState>(db.GetCurrentOperatorProfile()!.ResumeState)!.Phase);

        // REPEAT LESSON teaches the group again, starting with the first of K's three sends.
        Answer(window, "REPEAT LESSON");
        Assert.True(window.WaitFor(() => window.Text("lblCoachMessage") == "LISTEN — K   1 / 3"), "the group was not taught again");
        Answer(window, "QUIT SESSION");
        Assert.Equal("QUIT SESSION?", window.Text("lblTarget"));
        Answer(window, "YES");
        Assert.True(window.WaitFor(() => window.Text("lblResponse") == "SESSION SAVED"));
        var student = db.GetCurrentOperatorProfile()!;
        // After the group is taught again, the lesson stands at its REPEAT question, and that is
        // the phase QUIT SESSION saves.
        Assert.Equal("REPEAT", JsonSerializer.Deserialize<NoviceResumeState>(student.ResumeState)!.Phase);
        Assert.NotNull(Assert.Single(db.GetTrainingHistory(student.Id)).EndedUtc);
    });

    [Fact]
    public void Assessment_RaisesTheSpeed_KeepsMissesAsWeakCharacters() => UiThread.Run(() =>
    {
        MainWindow.Prepare();
        using var window = MainWindow.Start(wpm: 30);
        Zone(window, 392);
        using var ask = new Dialogs().On("Characters", f => Ui.Click(f, "Yes"));
        window.Get<Button>("btnStartSession").PerformClick();

        var speeds = new List<string>();
        var weak = "";
        // Twelve items are copied. Item 4 is missed three times and marked STUDENT ERROR, and
        // every other item is typed correctly at once.
        for (var item = 1; item <= 12; item++)
        {
            Assert.True(window.WaitFor(() => window.Get<TextBox>("txtKeyboardInput").Visible), "item " + item + " was not asked");
            // The target is read from the form, because the student copies it rather than reading
            // it from the screen.
            var target = window.Get<string>("_currentTarget");
            if (item == 4)
            {
                weak = target;
                foreach (var answer in new[] { "?", "?", "?", "STUDENT ERROR" })
                    Answer(window, answer);
            }
            else
                window.Type(target);
            speeds.Add(window.Text("lblWpm"));
        }
        // The speed rises by 2 WPM at items 3, 7 and 10, each the third correct item since the
        // previous rise. The final speed is 36.
        Assert.Equal(new[] { "30", "30", "32", "32", "32", "32", "34", "34", "34", "36", "36", "36" }, speeds);

        // The miss comes back in targeted practice, then the assessment is saved.
        Assert.True(window.WaitFor(() => window.Get<bool>("_targetedWeakPractice") && window.Get<TextBox>("txtKeyboardInput").Visible));
        // Targeted practice brings back the character missed at item 4.
        Assert.Equal(weak, window.Get<string>("_currentTarget"));
        Answer(window, weak);
        Assert.True(window.WaitFor(() => window.Text("lblTarget") == "COMPLETE"));
        var db = new DatabaseManager();
        var student = db.GetCurrentOperatorProfile()!;
        // The assessment saves its final speed, 36, in the resume state.
        Assert.Equal("ASSESSED:36", student.ResumeState);
        Assert.Equal(new[] { weak }, db.GetStudentDashboardSummary(student.Id).WeakCharacters);
        Assert.Contains("Weak characters: " + weak + ".", Assert.Single(db.GetTrainingHistory(student.Id)).Notes);
    });

    [Fact]
    public void RepeatLessonButton_DuringTheHiddenCopy_TeachesTheGroupAlone() => UiThread.Run(() =>
    {
        SavedLesson("REPEAT", 1, 1, "E", "K", "M");
        using var window = StartOnSavedLesson("YES");
        // NO at the REPEAT question starts the hidden copy, and the repeat button is offered
        // during it.
        Answer(window, "NO");
        var repeat = window.Get<Button>("btnNewTarget");
        Assert.True(window.WaitFor(() => repeat.Visible && repeat.Enabled), "the repeat button was not offered");
        // The repeat replaces the copy exercise, so the form returns to the REPEAT question
        // without asking for a copy.
        repeat.PerformClick();
        Assert.True(window.WaitFor(() => window.Text("lblTarget") == "REPEAT?"), "the group was not taught again");
        // K is sent three times, and the copy exercise it replaced sends nothing.
        Assert.Equal(3, window.PlayedFiles().Length);
    });

    [Fact]
    public void SavedLesson_ADrillChosenAtTheQuestion_KeepsItsScreen() => UiThread.Run(() =>
    {
        SavedLesson("REPEAT", 1, 1, "E", "K");
        // At the question, clicks the CALLSIGNS tile zone instead of answering.
        using var window = StartOnSavedLesson(form => MainWindow.ClickZone(form, new Point(653, 557)));
        // The cancelled question leaves the screen to CALLSIGNS, which takes it after its pause.
        Assert.Equal("CURRENT SESSION", window.Text("lblTarget"));
        Assert.True(window.WaitFor(() => window.Text("lblMode") == "CALLSIGNS" && window.Get<bool>("_callsignPracticeActive")));
    });

    [Theory]
    [InlineData("YES", 5)]
    [InlineData("NO", 39)]
    public void SavedLesson_YesResumesIt_NoStartsAfresh(string answer, int items) => UiThread.Run(() =>
    {
        SavedLesson("REPEAT", 1, 3, "E", "K", "M", "R", "S");
        // With stop set, the resumed or new lesson is stopped as soon as its STOP SESSION button
        // appears, which saves its items.
        using var window = StartOnSavedLesson(answer, stop: true);
        Assert.Equal("SESSION STOPPED", window.Text("lblResponse"));
        var saved = JsonSerializer.Deserialize<NoviceResumeState>(new DatabaseManager().GetCurrentOperatorProfile()!.ResumeState)!;
        // YES keeps the five saved items. NO builds a new lesson, and the test pins its item count
        // at 39.
        Assert.Equal(items, saved.Items.Count);
    });

    private static (DatabaseManager, long) Bob(string callsign = "")
    {
        var db = new DatabaseManager();
        var id = db.AddOperatorProfile(new OperatorProfile { DisplayName = "Bob", Callsign = callsign, CurrentCharacterWpm = 20, CurrentEffectiveWpm = 15, CurrentMode = "CHARACTERS", IsActive = true });
        // With a current operator already set, Start skips the Welcome dialog.
        db.SetCurrentOperator(id);
        return (db, id);
    }

    /// <summary>Saves a lesson for a student who trained before, as STOP or SAVE SESSION leaves it.</summary>
    private static void SavedLesson(string phase, int start, int end, params string[] items)
    {
        // Prepare resets the folder, so each saved lesson stands alone in a new database.
        MainWindow.Prepare();
        // LessonIndex starts at the group's first item, and the copy and repeat flags follow the
        // phase given.
        var state = new NoviceResumeState
        {
            Phase = phase, LessonIndex = start, BeginnerGroupStart = start, BeginnerGroupEnd = end,
            BeginnerCopyPhase = phase == "RESPONSE", AwaitingRepeatDecision = phase == "REPEAT",
            Items = items.Select(text => new NoviceResumeItem { Text = text }).ToList()
        };
        var db = new DatabaseManager();
        db.SetCurrentOperator(db.AddOperatorProfile(new OperatorProfile
        {
            DisplayName = "Ann", CurrentCharacterWpm = 40, CurrentEffectiveWpm = 40, CurrentMode = "CHARACTERS",
            ResumeState = JsonSerializer.Serialize(state), LastTrainingUtc = DateTime.UtcNow, IsActive = true
        }));
    }

    /// <summary>
    /// Starts the window over a saved lesson and types the answer to CONTINUE CURRENT SESSION? when
    /// the answer box opens. The first show waits on the lesson that follows until it asks for
    /// input, so with stop the lesson is stopped as soon as it runs.
    /// </summary>
    private static MainWindow StartOnSavedLesson(string answer, bool stop = false) =>
        StartOnSavedLesson(form => Ui.Type(Ui.Find<TextBox>(form), answer), stop);

    /// <summary>Starts the window over a saved lesson and acts on the form once the question is asked.</summary>
    private static MainWindow StartOnSavedLesson(Action<Form> atQuestion, bool stop = false)
    {
        // Start pumps messages until the first show ends, so this timer is what acts on the
        // question asked during it.
        var typed = false;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The window may not be open yet on an early tick.
            if (Application.OpenForms.OfType<MainForm>().FirstOrDefault() is not { } form) return;
            var box = Ui.Find<TextBox>(form);
            // The typed flag makes the action run once, on the first tick where the answer box is
            // visible.
            if (!typed && box.Visible)
            {
                typed = true;
                atQuestion(form);
            }
            else if (typed && stop && Ui.All(form).OfType<Button>().FirstOrDefault(b => b.Text == "STOP SESSION") is { } button)
            {
                // Clearing stop makes the STOP SESSION click happen only once.
                stop = false;
                button.PerformClick();
            }
        };
        // The timer starts before Start, whose message pump raises its ticks, and it is disposed
        // when Start returns.
        timer.Start();
        return MainWindow.Start(wpm: 40);
    }

    /// <summary>Types into the answer box once the window opens it.</summary>
    private static void Answer(MainWindow window, string text)
    {
        // Commands are typed only once the box opens, because typing earlier would reach no
        // waiting question.
        Assert.True(window.WaitFor(() => window.Get<TextBox>("txtKeyboardInput").Visible), "the answer box did not open for " + text);
        window.Type(text);
    }

    /// <summary>Raises Click on the transparent click zone at x (and y, for zones off the tile row).</summary>
    private static void Zone(MainWindow window, int x, int y = 556) => window.ClickZone(new Point(x + 1, y + 1));

    /// <summary>
    /// The six copy readouts joined by spaces, in a fixed order the expected strings rely on.
    /// </summary>
    private static string Readouts(MainWindow window) => string.Join(" ", new[] { "lblFirstTry", "lblRetry", "lblTotal", "lblScore", "lblAccuracy", "lblGaugeValue" }.Select(window.Text));
}
