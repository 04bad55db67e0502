/*
 * The main window's drill tiles driven by keyboard as a student uses them: VOICE CHECK, CALLSIGNS,
 * QSO COPY and WORK ME, each started from its tile's click zone after the first show.
 */
using System.Reflection;
using AlmeRel.Data;
using AlmeRel.Models;
using Microsoft.Data.Sqlite;

namespace AlmeRel.Tests;

public sealed class MainWindowDrillTests
{
    /// <summary>
    /// Starts the window for a returning student saved at 60 WPM character and effective speed, so
    /// the drills' CW plays in a second or two.
    /// </summary>
    private static MainWindow StartFast(string callsign = "")
    {
        MainWindow.Prepare();
        var database = new DatabaseManager();
        database.SetCurrentOperator(database.AddOperatorProfile(new OperatorProfile
            { DisplayName = "ANNA", Callsign = callsign, CurrentCharacterWpm = 60, CurrentEffectiveWpm = 60, CurrentMode = "CHARACTERS", IsActive = true }));
        return MainWindow.Start(wpm: 60);
    }

    /// <summary>
    /// Clicks a mode tile. The tiles are painted on the form, so a click lands on the plain Panel
    /// zone over each one: its OnClick is raised by reflection, as a mouse click would.
    /// </summary>
    private static void ClickTile(MainWindow window, int x) => window.ClickZone(new Point(x + 1, 557));

    private static string Answer(MainWindow window, string text) => Answer(window, () => text);

    /// <summary>
    /// Waits for the answer box to open, types the answer (read only then, as the student reads the
    /// screen) and presses Enter. Returns the coach's message once the drill has taken it: its next
    /// question, or its last word when it ends.
    /// </summary>
    private static string Answer(MainWindow window, Func<string> answer)
    {
        Assert.True(window.WaitFor(() => window.Get<TextBox>("txtKeyboardInput").Visible), "the answer box did not open: " + window.Text("lblCoachMessage"));
        var wait = window.Get<object>("_keyboardInputTcs");
        window.Type(answer());
        window.WaitFor(() => window.Get<object?>("_keyboardInputTcs") is { } next && next != wait || !Active(window));
        return window.Text("lblCoachMessage");
    }

    private static bool Active(MainWindow w) =>
        new[] { "_voiceCheckActive", "_callsignPracticeActive", "_qsoPracticeActive", "_workMeActive" }.Any(w.Get<bool>);

    /// <summary>
    /// Cuts the seeded WORK ME QSOs to their opening, so each is sent in a few seconds; the
    /// questions and their answers come from the other columns.
    /// </summary>
    private static void ShortenWorkMeQsos()
    {
        using var connection = new SqliteConnection($"Data Source={new DatabaseManager().DatabasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE PracticeQsos SET QsoText = '{STUDENT} DE ' || Callsign || ' 73'";
        command.ExecuteNonQuery();
    }

    [Fact]
    public void VoiceCheck_ParksTheLesson_TypedAnswersRunEveryStep_ThenTheLessonGoesOn() => UiThread.Run(() =>
    {
        using var window = StartFast();
        ClickTile(window, 392);
        using (new Dialogs().On("Characters", f => Ui.Click(f, "No")))
            window.Get<Button>("btnStartSession").PerformClick();
        Assert.True(window.WaitFor(() => window.PlayedFiles().Length > 0), "the lesson played no CW");
        var lesson = window.Get<List<Training.LessonMaterial>>("_activeLessonItems").Select(i => i.Text).ToArray();

        ClickTile(window, 262);
        Answer(window, () => window.Text("lblTarget"));
        Answer(window, () => window.Text("lblTarget"));
        Answer(window, () => window.Text("lblTarget"));
        Answer(window, () => window.Text("lblTarget"));
        Assert.Equal("SET SPEED 5-60", window.Text("lblTarget"));
        var played = window.PlayedFiles().Length;
        Answer(window, "SET SPEED 50");
        Assert.Equal(played + 1, window.PlayedFiles().Length);
        Assert.Equal("50", window.Text("lblTopWpm"));
        Answer(window, "YES");

        // The parked lesson is rebuilt and teaches its group again.
        Assert.True(window.WaitFor(() => window.PlayedFiles().Length > played + 1), "the lesson did not go on");
        Assert.Equal(("TRAINING", true), (window.Text("lblMode"), window.Get<bool>("_sessionActive")));
        Assert.Equal(lesson, window.Get<List<Training.LessonMaterial>>("_activeLessonItems").Select(i => i.Text));
        window.Get<Button>("btnStartSession").PerformClick();
    });

    [Fact]
    public void Callsigns_ThreeTries_RepeatItem_SetSpeed_Quit_SavesTheHistoryRow() => UiThread.Run(() =>
    {
        using var window = StartFast();
        var mode = window.Text("lblMode");
        ClickTile(window, 652);
        Answer(window, "REPEAT ITEM");
        Assert.Equal(2, window.PlayedFiles().Length);
        Answer(window, "X");
        Assert.Equal("TRY 2 OF 3 — WHAT DID YOU COPY?", window.Text("lblCoachMessage"));
        Answer(window, "X");
        Answer(window, "X");
        Answer(window, "SET SPEED 50");
        Answer(window, () => window.Get<string>("_callsignPracticeTarget"));
        Answer(window, "QUIT CALLSIGN");
        Assert.True(window.WaitFor(() => !window.Get<bool>("_callsignPracticeActive") && window.Text("lblMode") == mode));
        Assert.Equal(4, window.PlayedFiles().Length);
        var row = new DatabaseManager().GetTrainingHistory(1).Single();
        Assert.Equal(("CALLSIGN PRACTICE", 3, 1, 1, 50), (row.Mode, row.TotalPrompts, row.CorrectPrompts, row.CopyErrors, row.CharacterWpm));
    });

    [Fact]
    public void QsoCopy_FourQuestions_Reveal_NextQso_RepeatItem_Quit_SavesTheHistoryRow() => UiThread.Run(() =>
    {
        using var window = StartFast();
        var mode = window.Text("lblMode");
        ClickTile(window, 782);
        Assert.True(window.WaitFor(() => window.Text("lblCoachMessage") == "WHAT WAS THE CALLSIGN?"));
        Assert.Equal("WHAT WAS THE CALLSIGN?", Answer(window, "REPEAT ITEM"));
        Assert.Equal(2, window.PlayedFiles().Length);
        Assert.Equal("WHAT WAS THE R S T?", Answer(window, () => window.Get<string>("_qsoPracticeCallsign")));
        Assert.Equal("WHAT WAS THE NAME?", Answer(window, "599"));
        Assert.Equal("WHAT WAS THE Q T H?", Answer(window, "ED"));
        Assert.Equal("CONTINUE QSO COPY?", Answer(window, "PARIS"));
        Assert.Equal("WHAT WAS THE CALLSIGN?", Answer(window, "YES"));
        Assert.Equal(3, window.PlayedFiles().Length);
        Answer(window, "QUIT QSO");
        Assert.True(window.WaitFor(() => !window.Get<bool>("_qsoPracticeActive") && window.Text("lblMode") == mode));
        var row = new DatabaseManager().GetTrainingHistory(1).Single();
        Assert.Equal("QSO COPY", row.Mode);
        Assert.Contains("completed 1 QSO(s)", row.Notes);
    });

    [Fact]
    public void WorkMe_SendsTheQsoToTheStudent_ScoresFiveQuestions_AnotherQso_Quit_SavesTheTotals() => UiThread.Run(() =>
    {
        using var window = StartFast("W1AW");
        ShortenWorkMeQsos();
        var mode = window.Text("lblMode");
        ClickTile(window, 913);
        Assert.True(window.WaitFor(() => window.Text("lblCoachMessage") == "READY TO COPY QSO?"));
        Answer(window, "YES");
        Assert.StartsWith("W1AW DE ", window.Get<string>("_workMeExchange"));
        var questions = window.Get<List<(string Key, string Spoken, string Answer)>>("_workMeQuestions");
        Assert.Equal(5, questions.Count);
        Assert.Equal(questions[1].Spoken, Answer(window, questions[0].Answer));
        for (var i = 1; i < 4; i++) Answer(window, "ZZZZZZ");
        Assert.Equal("ANOTHER QSO?", Answer(window, "ZZZZZZ"));
        Answer(window, "YES");
        Answer(window, "REPEAT ITEM");
        Assert.Equal(3, window.PlayedFiles().Length);
        Answer(window, "QUIT WORK ME");
        Assert.True(window.WaitFor(() => !window.Get<bool>("_workMeActive") && window.Text("lblMode") == mode));
        var row = new DatabaseManager().GetTrainingHistory(1).Single();
        Assert.Equal(("WORK ME", 5, 1, 4), (row.Mode, row.TotalPrompts, row.CorrectPrompts, row.CopyErrors));
        Assert.Contains("QSOs 1", row.Notes);
    });

    [Fact]
    public void WorkMe_StudentWithoutCallsign_IsSentOm() => UiThread.Run(() =>
    {
        using var window = StartFast();
        ShortenWorkMeQsos();
        ClickTile(window, 913);
        Answer(window, "YES");
        Assert.StartsWith("OM DE ", window.Get<string>("_workMeExchange"));
        Answer(window, "QUIT WORK ME");
        Assert.False(window.Get<bool>("_workMeActive"));
    });

    [Fact]
    public void WorkMe_StartedTwiceInItsPause_ReturnsToTheScreenBeforeIt() => UiThread.Run(() =>
    {
        using var window = StartFast();
        var (mode, frame) = (window.Text("lblMode"), window.Get<object>("_trainerMode"));
        ClickTile(window, 913);
        ClickTile(window, 913);
        Assert.True(window.WaitFor(() => window.Text("lblCoachMessage") == "READY TO COPY QSO?"));
        Answer(window, "NO");
        Assert.True(window.WaitFor(() => !window.Get<bool>("_workMeActive") && window.Text("lblMode") == mode));
        Assert.Equal(frame, window.Get<object>("_trainerMode"));
    });

    [Theory]
    [InlineData("RST", "579", "579", true)]
    [InlineData("RST", "NAME BOB", "579", false)]
    [InlineData("NAME", "NAME IS BOB", "BOB", true)]
    [InlineData("CALL", "K1CW", "K1CWA", false)]
    public void WorkMe_AnswerScoring(string key, string heard, string expected, bool correct) =>
        Assert.Equal(correct, typeof(MainForm).GetMethod("WorkMeAnswerMatches", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { key, heard, expected }));
}
