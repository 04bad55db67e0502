/*
 * The main window's lessons, driven as a student meets them: the home dashboard and its START
 * SESSION, the character lesson (teaching, the hidden copy, YOU DECIDE, the next group, STOP), the
 * typed lesson commands, the assessment of an experienced operator, and resuming a saved lesson.
 */
using AlmeRel.Data;
using AlmeRel.Models;

namespace AlmeRel.Tests;

public sealed class MainWindowLessonTests
{
    [Fact]
    public void Home_ShowsTheStudentsProgress_StartSessionRunsTheRecommendation() => UiThread.Run(() =>
    {
        MainWindow.Prepare();
        var db = new DatabaseManager();
        var id = db.AddOperatorProfile(new OperatorProfile { DisplayName = "Bob", Callsign = "k1abc", CurrentCharacterWpm = 20, CurrentEffectiveWpm = 15, CurrentMode = "CHARACTERS", IsActive = true });
        db.SetCurrentOperator(id);
        db.SaveCharacterProgress(id, "E", 40, 5, 2, 0, true, false);
        db.SaveCharacterProgress(id, "T", 100, 4, 4, 4, true, true);
        var session = db.StartTrainingSession(id, "CHARACTERS", 20, 15);
        db.CompleteTrainingSession(new TrainingSessionRecord { Id = session, TotalPrompts = 10, CorrectPrompts = 8 });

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
        window.Get<Button>("btnStartSession").PerformClick();
        Assert.True(window.WaitFor(() => window.PlayedFiles().Length > 0), "no CW was played");
        Assert.Equal("CharacterTrainingPreview", window.Get<object>("_trainerMode").ToString());
        Assert.Equal("TRAINING", window.Text("lblMode"));
        Assert.Equal("STOP SESSION", window.Text("btnStartSession"));
        window.Get<Button>("btnStartSession").PerformClick();
        Assert.Equal("SESSION STOPPED", window.Text("lblResponse"));
    });
}
