/*
 * One training session, as stored in the TrainingSessions table: its mode, start and end times,
 * speeds and prompt counters. EndedUtc stays null while the session is open.
 */
namespace AlmeRel.Models;

internal sealed class TrainingSessionRecord
{
    public long Id { get; set; }
    public long OperatorProfileId { get; set; }
    public string Mode { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public int CharacterWpm { get; set; }
    public double EffectiveWpm { get; set; }
    public int TotalPrompts { get; set; }
    public int CorrectPrompts { get; set; }
    public int CopyErrors { get; set; }
    public int VoiceErrors { get; set; }
    public string? Notes { get; set; }
}
