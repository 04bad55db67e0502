/*
 * The rules the coaching rests on: HamNormalizer's word mapping and its expected-target variants,
 * LessonEngine's lesson groups, and CoachEngine's weighted target pick and feedback wording.
 */
using AlmeRel.HamRadio;
using AlmeRel.Training;

namespace AlmeRel.Tests;

public sealed class CoachingRulesTests
{
    /// <summary>
    /// Each case gives spoken or typed words and the compact uppercase form they should become,
    /// with spelled call-sign letters joined and spaces and punctuation dropped; a blank input
    /// becomes an empty string.
    /// </summary>
    [Theory]
    [InlineData("Kilo Nine, Alpha!", "K9A")]
    [InlineData("seven three", "73")]
    [InlineData("cq de w1aw", "CQDEW1AW")]
    [InlineData("roger k9-abc", "R")]
    [InlineData("  ", "")]
    public void Normalize_MapsWords(string raw, string expected) =>
        Assert.Equal(expected, HamNormalizer.Normalize(raw));

    [Theory]
    [InlineData("aye", "A", "A")]
    [InlineData("aye", "I", "I")]
    [InlineData("tin", "TIN", "TIN")]
    [InlineData("tin", "TEN", "TEN")]
    [InlineData("Seek-you d x", "cq dx", "CQDX")]
    [InlineData("fifty nine", "59", "59")]
    [InlineData("ant please", "ANT", "ANTPLEASE")]
    [InlineData("golf", "G", "G")]
    [InlineData("eye", "A", "EYE")]
    public void NormalizeForExpectedTarget_AcceptsVariantsOfThatTargetOnly(string raw, string target, string expected) =>
        Assert.Equal(expected, HamNormalizer.NormalizeForExpectedTarget(raw, target));

    /// <summary>
    /// Repeating twenty rounds on one seeded generator lets the check that the starter group
    /// changes each round cover several draws.
    /// </summary>
    [Fact]
    public void BuildBeginnerItems_StarterGroupThenOtherCharacters_NeverSameGroupTwice()
    {
        var engine = new LessonEngine();
        var random = new Random(7);
        string previous = string.Empty;
        for (int round = 0; round < 20; round++)
        {
            var items = engine.BuildBeginnerItems(random);
            var characters = items.Where(i => i.Kind == LessonMaterialKind.Character).Select(i => i.Text).ToList();
            // The first five items are sorted before joining, so two rounds with the same starter
            // characters in a different order still count as the same group.
            string starter = string.Concat(items.Take(5).Select(i => i.Text).OrderBy(c => c));
            // 39 items are 5 starter characters, 3 words and the remaining 31 of the 36 digits and
            // letters.
            Assert.Equal(39, items.Count);
            Assert.All(items.Skip(5).Take(3), i => Assert.Equal(LessonMaterialKind.Word, i.Kind));
            // Sorting with the ordinal comparer puts digits before letters, and the exact match
            // proves every character appears once and only once.
            Assert.Equal("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ", string.Concat(characters.OrderBy(c => c, StringComparer.Ordinal)));
            Assert.NotEqual(previous, starter);
            previous = starter;
        }
    }

    /// <summary>
    /// Indexes 0 to 4 hold the starter group and 5 to 7 the words, so follow-on groups of five
    /// begin at 8, 13, 18 and so on.
    /// </summary>
    [Theory]
    [InlineData(7, false)]
    [InlineData(8, true)]
    [InlineData(12, false)]
    [InlineData(13, true)]
    public void IsBeginningOfFollowOnCharacterGroup_EveryFifthAfterStarterWords(int index, bool expected) =>
        Assert.Equal(expected, new LessonEngine().IsBeginningOfFollowOnCharacterGroup(index));

    /// <summary>
    /// A count of 0 is raised to 5 and 100 is cut to the 36 characters, and every item is a
    /// different character.
    /// </summary>
    [Theory]
    [InlineData(0, 5)]
    [InlineData(12, 12)]
    [InlineData(100, 36)]
    public void BuildAssessmentItems_ClampsToDistinctCharacters(int count, int expected)
    {
        var items = new LessonEngine().BuildAssessmentItems(new Random(1), count);
        Assert.Equal(expected, items.Select(i => i.Text).Distinct().Count());
        Assert.Equal(expected, items.Count);
    }

    /// <summary>
    /// The blank entry is dropped and " e" and "E" fold into one E, leaving E and K in first-seen
    /// order.
    /// </summary>
    [Fact]
    public void BuildWeakCharacterPractice_TrimsUppercasesAndDeduplicates() =>
        Assert.Equal(new[] { "E", "K" }, new LessonEngine().BuildWeakCharacterPractice(new[] { " e", "E", " ", "k" }).Select(i => i.Text));

    [Fact]
    public void SelectNextVoiceCheckTarget_NeverRepeatsPreviousTarget()
    {
        var database = DataTests.NewDatabase();
        long student = DataTests.AddStudent(database, "Ann");
        var coach = new CoachEngine(database);
        var random = new Random(3);
        string previous = "OM";
        // Two hundred picks from a seeded generator, starting from OM, check that no target
        // follows itself, ignoring case.
        for (int i = 0; i < 200; i++)
        {
            string next = coach.SelectNextVoiceCheckTarget(student, random, previous);
            Assert.Contains(next, HamVocabulary.VoiceCheckTargets);
            Assert.NotEqual(previous, next, StringComparer.OrdinalIgnoreCase);
            previous = next;
        }
    }

    [Fact]
    public void RecordCorrect_ExplainsThenRepeatsMeaningThenAnnouncesPromotion()
    {
        var database = DataTests.NewDatabase();
        long student = DataTests.AddStudent(database, "Ann");
        var coach = new CoachEngine(database);
        var entry = HamSpeakDictionary.Find("73")!;

        // The three calls share the student's record, so their order matters: the first correct
        // answer explains the term, the second repeats its meaning aloud, and the third announces
        // proficiency.
        Assert.Equal(new CoachFeedback($"73 — {entry.Meaning}", $"Good copy. {entry.CoachExplanation}"), coach.RecordCorrect(student, "73", false));
        Assert.Equal($"Correct. 73 means {entry.Meaning.ToLowerInvariant()}.", coach.RecordCorrect(student, "73", false).SpokenText);
        Assert.Equal(new CoachFeedback("73 — PROFICIENT", "Good work. You're becoming proficient with seventy three."), coach.RecordCorrect(student, "73", false));
        // The true flag marks a recovered answer, which gets its own praise with no spoken text.
        Assert.Equal(new CoachFeedback("Nice recovery, OM!", null), coach.RecordCorrect(student, "73", true));
        Assert.Equal(new CoachFeedback("Great copy, OM!", null), coach.RecordCorrect(student, "NOT A TERM", false));
    }

    [Fact]
    public void RecordStudentWrong_ExplainsOnFirstTryThenReinforces()
    {
        var database = DataTests.NewDatabase();
        long student = DataTests.AddStudent(database, "Ann");
        var coach = new CoachEngine(database);
        var entry = HamSpeakDictionary.Find("qth")!;

        // The lowercase "qth" and uppercase "QTH" count as the same term, so the second call is
        // treated as a repeat and only reinforces.
        Assert.Equal(new CoachFeedback("QTH needs another look — I'll bring it back.", $"No problem. {entry.CoachExplanation} We'll try it again later."), coach.RecordStudentWrong(student, "qth"));
        Assert.Equal("No problem. We'll reinforce Q T H again soon.", coach.RecordStudentWrong(student, "QTH").SpokenText);
    }

    /// <summary>
    /// Four scored items give no verdict; at ten, 9 correct is strong, 8 holds and 6 reinforces.
    /// </summary>
    [Theory]
    [InlineData(4, 4, null)]
    [InlineData(10, 9, "COACH: STRONG — moving to fresh material.")]
    [InlineData(10, 8, "COACH: HOLD — reinforcing weak material.")]
    [InlineData(10, 6, "COACH: REINFORCE — weak items will repeat.")]
    public void EvaluateVoiceCheckMomentum_EveryFifthItemByAccuracy(int scored, int correct, string? expected) =>
        Assert.Equal(expected, new CoachEngine(null!).EvaluateVoiceCheckMomentum(scored, correct)?.DisplayText);
}
