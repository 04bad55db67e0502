/*
 * One student's progress on one character, as stored in the CharacterProgress table: mastery score,
 * counters, the introduced and mastered flags and the time it was last practised.
 */
namespace AlmeRel.Models;

internal sealed class CharacterLearningProgress
{
    public string CharacterText { get; set; } = string.Empty;
    public double MasteryScore { get; set; }
    public int Attempts { get; set; }
    public int Correct { get; set; }
    public int ConsecutiveCorrect { get; set; }
    public bool IsIntroduced { get; set; }
    public bool IsMastered { get; set; }
    public DateTime? LastPracticedUtc { get; set; }
}
