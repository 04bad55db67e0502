/*
 * One student's progress on one ham-speak term, as stored in the StudentHamSpeakProgress table.
 */
namespace AlmeRel.Models;

internal sealed class HamSpeakProgress
{
    public string Term { get; set; } = string.Empty;
    public int Attempts { get; set; }
    public int Correct { get; set; }
    public int ConsecutiveCorrect { get; set; }
    /// <summary>
    /// NEW, the column default, until the first answer is recorded; then INTRODUCED, LEARNING,
    /// PROFICIENT or MASTERED.
    /// </summary>
    public string LearningState { get; set; } = "NEW";
}
