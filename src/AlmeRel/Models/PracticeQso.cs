/*
 * One seeded WORK ME conversation, as stored in the PracticeQsos table: the station's details and
 * the full QSO text, which still holds the {STUDENT} token.
 */
namespace AlmeRel.Models;

internal sealed class PracticeQso
{
    public long Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Callsign { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Qth { get; set; } = string.Empty;
    public string Rst { get; set; } = string.Empty;
    public string Rig { get; set; } = string.Empty;
    public string Antenna { get; set; } = string.Empty;
    public string Power { get; set; } = string.Empty;
    public string Weather { get; set; } = string.Empty;
    /// <summary>
    /// "NONE" when the station runs no amplifier.
    /// </summary>
    public string Amplifier { get; set; } = string.Empty;
    public string QsoText { get; set; } = string.Empty;
}
