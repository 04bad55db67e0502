/*
 * One seeded practice station, as stored in the PracticeContacts table, used to build callsign and
 * QSO copy drills.
 */
namespace AlmeRel.Models;

internal sealed class PracticeContact
{
    public long Id { get; set; }
    public string Callsign { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Qth { get; set; } = string.Empty;
    public string Rst { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string Rig { get; set; } = string.Empty;
    public string Antenna { get; set; } = string.Empty;
    public string Power { get; set; } = string.Empty;
    public string Weather { get; set; } = string.Empty;
}
