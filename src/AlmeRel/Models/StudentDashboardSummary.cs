/*
 * The figures the home dashboard and the stats screen show for one student: session and prompt
 * totals, the last mode and training time, character counts and the weak characters.
 */
namespace AlmeRel.Models;

internal sealed class StudentDashboardSummary
{
    public int SessionsCompleted { get; set; }
    public int TotalPrompts { get; set; }
    public int CorrectPrompts { get; set; }
    public string LastMode { get; set; } = string.Empty;
    public DateTime? LastTrainingUtc { get; set; }
    public int IntroducedCharacters { get; set; }
    public int MasteredCharacters { get; set; }
    public List<string> WeakCharacters { get; set; } = new();

    /// <summary>
    /// Null when no prompts were recorded; otherwise the share of correct prompts, so 30 of 40
    /// gives 75.
    /// </summary>
    public double? AccuracyPercent => TotalPrompts > 0 ? CorrectPrompts * 100.0 / TotalPrompts : null;
}
