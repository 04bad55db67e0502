/*
 * One student profile, as stored in the OperatorProfiles table: the name and callsign, the speeds
 * and mode to resume with, the saved resume text and the time of the last training.
 */
namespace AlmeRel.Models;

internal sealed class OperatorProfile
{
    public long Id { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Empty rather than null when no callsign was entered, because AddOperatorProfile trims it.
    /// </summary>
    public string Callsign { get; set; } = string.Empty;
    public int CurrentCharacterWpm { get; set; }
    public double CurrentEffectiveWpm { get; set; }
    public string CurrentMode { get; set; } = string.Empty;
    public string ResumeState { get; set; } = string.Empty;
    public DateTime? LastTrainingUtc { get; set; }
    public bool IsActive { get; set; }
}
