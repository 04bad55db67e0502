/*
 * One term of the ham-speak dictionary: the term, its category, a plain meaning, the sentence the
 * coach speaks to explain it and its training level. DatabaseManager copies these into the
 * HamSpeakDictionary table.
 */
namespace AlmeRel.Models;

internal sealed record HamSpeakEntry(string Term, string Category, string Meaning, string CoachExplanation, int Level);
