/*
 * The data layer through DatabaseManager as the program uses it, each test on a new database in a
 * temporary folder: start and seeding, student profiles, training records and practice data.
 */
using AlmeRel.Data;
using AlmeRel.HamRadio;
using AlmeRel.Models;
using Microsoft.Data.Sqlite;

namespace AlmeRel.Tests;

public sealed class DataTests
{
    /// <summary>
    /// Points the data folder at a new temporary folder before the manager is built, so each test
    /// starts on an empty database and sees no rows left by another test.
    /// </summary>
    internal static DatabaseManager NewDatabase()
    {
        TestData.UseFreshDataFolder();
        var database = new DatabaseManager();
        database.InitializeDatabase();
        return database;
    }

    internal static long AddStudent(DatabaseManager database, string name) =>
        database.AddOperatorProfile(new OperatorProfile { DisplayName = name, CurrentCharacterWpm = 20, CurrentEffectiveWpm = 8, CurrentMode = "CHARACTERS", IsActive = true });

    private static long Scalar(DatabaseManager database, string sql)
    {
        // Opens a separate SQLite connection on the manager's file, so the checks read the tables
        // directly instead of going through DatabaseManager.
        using var connection = new SqliteConnection($"Data Source={database.DatabasePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // ExecuteScalar returns the first column of the first row, so a command that only runs
        // UPDATE statements must end with SELECT 0 to give it a row.
        return Convert.ToInt64(command.ExecuteScalar());
    }

    [Fact]
    public void InitializeDatabase_CreatesAndSeedsOnce()
    {
        var database = NewDatabase();
        // A second start on the same database must not seed again, so the counts below must match
        // a single start.
        database.InitializeDatabase();

        Assert.Equal(DatabasePaths.DatabaseFile, database.DatabasePath);
        Assert.True(File.Exists(database.DatabasePath));
        Assert.Equal(HamSpeakDictionary.Entries.Count, Scalar(database, "SELECT COUNT(*) FROM HamSpeakDictionary"));
        Assert.Equal(60, Scalar(database, "SELECT COUNT(*) FROM PracticeContacts"));
        Assert.Equal(24, Scalar(database, "SELECT COUNT(*) FROM PracticeQsos"));
    }

    [Fact]
    public void StudentProfiles_RoundTripAndResume()
    {
        var database = NewDatabase();
        // The name and callsign arrive padded and in lower case. The test expects the name trimmed
        // with its case kept, and the callsign trimmed and upper-cased.
        long zoe = database.AddOperatorProfile(new OperatorProfile { DisplayName = " zoe ", Callsign = " k1abc ", CurrentCharacterWpm = 18, CurrentEffectiveWpm = 6, CurrentMode = "CHARACTERS", IsActive = true });
        long adam = AddStudent(database, "Adam");

        // Adam is added second but listed first, so the list is not in insertion order.
        Assert.Equal(new[] { "Adam", "zoe" }, database.GetOperatorProfiles().Select(p => p.DisplayName));
        // Before any SetCurrentOperator call, the test expects the profile added last to be
        // current.
        Assert.Equal(adam, database.GetCurrentOperatorProfile()!.Id);
        database.SetCurrentOperator(zoe);
        OperatorProfile current = database.GetCurrentOperatorProfile()!;
        Assert.Equal(zoe, current.Id);
        Assert.Equal("K1ABC", current.Callsign);

        database.SaveResumeState(zoe, "WORDS", "{\"LessonIndex\":9}", 22, 11.5);
        OperatorProfile resumed = database.GetOperatorProfile(zoe)!;
        Assert.Equal(("WORDS", "{\"LessonIndex\":9}", 22, 11.5), (resumed.CurrentMode, resumed.ResumeState, resumed.CurrentCharacterWpm, resumed.CurrentEffectiveWpm));
    }

    [Fact]
    public void TrainingRecords_FeedDashboardHistoryAndProgress()
    {
        var database = NewDatabase();
        long student = AddStudent(database, "Ann");
        long session = database.StartTrainingSession(student, "CHARACTERS", 20, 8);
        database.SavePromptResult(session, "CHARACTER", "E", "echo", "E", "PASS", false, 900);
        // The lower-case e is read back as E, as the ordered list at the end shows.
        database.SaveCharacterProgress(student, "e", 100, 10, 10, 5, true, true);
        database.SaveCharacterProgress(student, "K", 30, 5, 2, 0, true, false);
        // T has one attempt and no correct copy. The test still expects K alone as weak, so T is
        // not listed.
        database.SaveCharacterProgress(student, "T", 0, 1, 0, 0, true, false);
        database.CompleteTrainingSession(new TrainingSessionRecord { Id = session, CharacterWpm = 20, EffectiveWpm = 8, TotalPrompts = 10, CorrectPrompts = 7, Notes = "done" });

        StudentDashboardSummary summary = database.GetStudentDashboardSummary(student);
        // 7 correct prompts out of 10 gives 70.0 percent.
        Assert.Equal((1, 70.0, "CHARACTERS"), (summary.SessionsCompleted, summary.AccuracyPercent, summary.LastMode));
        // E, K and T count as introduced, and only E was saved as mastered.
        Assert.Equal((3, 1), (summary.IntroducedCharacters, summary.MasteredCharacters));
        Assert.Equal(new[] { "K" }, summary.WeakCharacters);

        TrainingSessionRecord record = Assert.Single(database.GetTrainingHistory(student));
        Assert.True(record.EndedUtc.HasValue);
        Assert.Equal((10, 7, "done"), (record.TotalPrompts, record.CorrectPrompts, record.Notes));
        List<CharacterLearningProgress> progress = database.GetAllCharacterProgress(student);
        Assert.Equal(new[] { "E", "K", "T" }, progress.Select(p => p.CharacterText));
        Assert.True(progress[0].IsMastered);
    }

    [Fact]
    public void PracticeData_HonoursExclusionAndHamSpeakStates()
    {
        var database = NewDatabase();
        // Deactivates every contact and QSO except two of each, so excluding one leaves only the
        // other to pick.
        Scalar(database, "UPDATE PracticeContacts SET IsActive = 0 WHERE Callsign NOT IN ('K1CWA', 'N2MOR'); UPDATE PracticeQsos SET IsActive = 0 WHERE Code NOT IN ('WM001', 'WM002'); SELECT 0");
        for (int i = 0; i < 10; i++)
        {
            // The excluded callsign is padded and in lower case and still matches K1CWA. Ten draws
            // make it likely that a pick ignoring the exclusion would show up.
            Assert.Equal("N2MOR", database.GetRandomPracticeContact(" k1cwa ")!.Callsign);
            Assert.Equal("WM002", database.GetRandomPracticeQso("wm001")!.Code);
        }

        long student = AddStudent(database, "Ann");
        // The padded lower-case " qth" is the same entry as QTH, as the later calls show.
        var states = Enumerable.Range(0, 5).Select(_ => database.RecordHamSpeakResult(student, " qth", true).LearningState).ToList();
        // Five correct results step the word through INTRODUCED, LEARNING and PROFICIENT (twice),
        // then MASTERED.
        Assert.Equal(new[] { "INTRODUCED", "LEARNING", "PROFICIENT", "PROFICIENT", "MASTERED" }, states);
        // One miss after MASTERED drops the state back to LEARNING.
        Assert.Equal("LEARNING", database.RecordHamSpeakResult(student, "QTH", false).LearningState);
        // The next start reloads the dictionary and keeps the student's progress on its terms.
        database.InitializeDatabase();
        // Six attempts, the five passes and the miss, survive the reload.
        Assert.Equal(6, database.GetHamSpeakProgress(student, "QTH").Attempts);
    }
}
