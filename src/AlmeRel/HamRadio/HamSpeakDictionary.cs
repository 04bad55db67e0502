/*
 * The fixed ham-speak dictionary: the 36 single characters A–Z and 0–9, then the ham terms the
 * trainer drills (the tokens and voice-check targets HamNormalizer knows and the reports the coach
 * speaks as numbers), each with a category, a plain meaning, the one sentence the coach speaks to
 * explain it and a training level. DatabaseManager seeds this list into the HamSpeakDictionary
 * table on every start, and CoachEngine looks targets up here.
 */
using AlmeRel.Models;

namespace AlmeRel.HamRadio;

/// <summary>
/// Holds one fixed table of 55 entries, built once when the class is first used and never changed
/// afterwards. Find answers lookups by scanning that table from the start on every call. The
/// comparison ignores case but needs the whole term, so "cq" finds CQ while "CQ" does not find
/// CQDX. If two entries ever shared a term, only the earlier one could be found. A null term
/// matches no entry, so Find returns null for it.
/// </summary>
internal static class HamSpeakDictionary
{
    /// <summary>
    /// Each constructor call passes the term first, then a category, meaning, spoken sentence and
    /// training level. Levels run from 1 to 3: 1 for the single characters and the practice words
    /// AT, TEN and TIN, and 2 or 3 for the others. The array order, single characters first and
    /// then the terms, is the order Find scans. Numeric reports such as 59 and 599 are kept as text
    /// terms, so Find matches them as strings.
    /// </summary>
    internal static IReadOnlyList<HamSpeakEntry> Entries { get; } = new HamSpeakEntry[]
    {
        new("A", "LETTER", "The letter A, Alpha", "A sounds di-dah and is spoken Alpha.", 1),
        new("B", "LETTER", "The letter B, Bravo", "B sounds dah-di-di-dit and is spoken Bravo.", 1),
        new("C", "LETTER", "The letter C, Charlie", "C sounds dah-di-dah-dit and is spoken Charlie.", 1),
        new("D", "LETTER", "The letter D, Delta", "D sounds dah-di-dit and is spoken Delta.", 1),
        new("E", "LETTER", "The letter E, Echo", "E sounds dit and is spoken Echo.", 1),
        new("F", "LETTER", "The letter F, Foxtrot", "F sounds di-di-dah-dit and is spoken Foxtrot.", 1),
        new("G", "LETTER", "The letter G, Golf", "G sounds dah-dah-dit and is spoken Golf.", 1),
        new("H", "LETTER", "The letter H, Hotel", "H sounds di-di-di-dit and is spoken Hotel.", 1),
        new("I", "LETTER", "The letter I, India", "I sounds di-dit and is spoken India.", 1),
        new("J", "LETTER", "The letter J, Juliett", "J sounds di-dah-dah-dah and is spoken Juliett.", 1),
        new("K", "LETTER", "The letter K, Kilo", "K sounds dah-di-dah and is spoken Kilo.", 1),
        new("L", "LETTER", "The letter L, Lima", "L sounds di-dah-di-dit and is spoken Lima.", 1),
        new("M", "LETTER", "The letter M, Mike", "M sounds dah-dah and is spoken Mike.", 1),
        new("N", "LETTER", "The letter N, November", "N sounds dah-dit and is spoken November.", 1),
        new("O", "LETTER", "The letter O, Oscar", "O sounds dah-dah-dah and is spoken Oscar.", 1),
        new("P", "LETTER", "The letter P, Papa", "P sounds di-dah-dah-dit and is spoken Papa.", 1),
        new("Q", "LETTER", "The letter Q, Quebec", "Q sounds dah-dah-di-dah and is spoken Quebec.", 1),
        new("R", "LETTER", "The letter R, Romeo", "R sounds di-dah-dit and is spoken Romeo.", 1),
        new("S", "LETTER", "The letter S, Sierra", "S sounds di-di-dit and is spoken Sierra.", 1),
        new("T", "LETTER", "The letter T, Tango", "T sounds dah and is spoken Tango.", 1),
        new("U", "LETTER", "The letter U, Uniform", "U sounds di-di-dah and is spoken Uniform.", 1),
        new("V", "LETTER", "The letter V, Victor", "V sounds di-di-di-dah and is spoken Victor.", 1),
        new("W", "LETTER", "The letter W, Whiskey", "W sounds di-dah-dah and is spoken Whiskey.", 1),
        new("X", "LETTER", "The letter X, X-ray", "X sounds dah-di-di-dah and is spoken X-ray.", 1),
        new("Y", "LETTER", "The letter Y, Yankee", "Y sounds dah-di-dah-dah and is spoken Yankee.", 1),
        new("Z", "LETTER", "The letter Z, Zulu", "Z sounds dah-dah-di-dit and is spoken Zulu.", 1),
        new("0", "NUMBER", "The number zero", "0 sounds dah-dah-dah-dah-dah and is spoken zero.", 1),
        new("1", "NUMBER", "The number one", "1 sounds di-dah-dah-dah-dah and is spoken one.", 1),
        new("2", "NUMBER", "The number two", "2 sounds di-di-dah-dah-dah and is spoken two.", 1),
        new("3", "NUMBER", "The number three", "3 sounds di-di-di-dah-dah and is spoken three.", 1),
        new("4", "NUMBER", "The number four", "4 sounds di-di-di-di-dah and is spoken four.", 1),
        new("5", "NUMBER", "The number five", "5 sounds di-di-di-di-dit and is spoken five.", 1),
        new("6", "NUMBER", "The number six", "6 sounds dah-di-di-di-dit and is spoken six.", 1),
        new("7", "NUMBER", "The number seven", "7 sounds dah-dah-di-di-dit and is spoken seven.", 1),
        new("8", "NUMBER", "The number eight", "8 sounds dah-dah-dah-di-dit and is spoken eight.", 1),
        new("9", "NUMBER", "The number nine", "9 sounds dah-dah-dah-dah-dit and is spoken nine.", 1),
        new("CQ", "PROCEDURE", "Calling any station", "CQ is a general call that invites any station to answer.", 2),
        new("CQDX", "PROCEDURE", "Calling distant stations", "CQ DX is a general call that asks only for long-distance stations to answer.", 3),
        new("DE", "PROCEDURE", "From, this is", "DE goes before your own callsign, so W1AW DE K1ABC means K1ABC calling W1AW.", 2),
        new("73", "PROCEDURE", "Best regards", "73 is the friendly sign-off that means best regards.", 2),
        new("OM", "ABBREVIATION", "Old man, any male operator", "OM is the friendly name hams use for any male operator, whatever his age.", 2),
        new("ANT", "ABBREVIATION", "Antenna", "ANT is short for antenna, as in ANT DIPOLE.", 2),
        new("QTH", "Q CODE", "My location", "QTH is the Q code for location, so QTH BOSTON means I am in Boston.", 3),
        new("QRZ", "Q CODE", "Who is calling me", "QRZ asks who is calling me when you heard a call but not the callsign.", 3),
        new("QSL", "Q CODE", "I confirm receipt", "QSL means I received your message and confirm it.", 3),
        new("QRM", "Q CODE", "Interference from other stations", "QRM is interference from other stations on or near your frequency.", 3),
        new("QRN", "Q CODE", "Static and natural noise", "QRN is static and noise from nature, such as lightning.", 3),
        new("QSB", "Q CODE", "Fading signals", "QSB means the signal is fading up and down.", 3),
        new("RST", "SIGNAL REPORT", "Readability, strength and tone", "RST is the signal report: readability from 1 to 5, strength from 1 to 9 and tone from 1 to 9.", 3),
        new("59", "SIGNAL REPORT", "Fully readable and very strong", "59 is the report for a perfectly readable, very strong signal, without the tone figure used on CW.", 2),
        new("599", "SIGNAL REPORT", "Fully readable, very strong, pure tone", "599 is the best CW report: perfectly readable, very strong and a pure tone.", 3),
        new("579", "SIGNAL REPORT", "Fully readable, fairly strong, pure tone", "579 is a CW report for a perfectly readable, fairly strong signal with a pure tone.", 3),
        new("AT", "WORD", "The word at", "AT is a short practice word made of the letters A and T.", 1),
        new("TEN", "WORD", "The number ten as a word", "TEN is a practice word made of T, E and N, and hams also use it for the ten metre band.", 1),
        new("TIN", "WORD", "The word tin", "TIN is a short practice word made of the letters T, I and N.", 1)
    };

    /// <summary>
    /// Matches the whole term, ignoring case; returns null when the term is not in the dictionary.
    /// </summary>
    internal static HamSpeakEntry? Find(string term)
        => Entries.FirstOrDefault(entry => string.Equals(entry.Term, term, StringComparison.OrdinalIgnoreCase));
}
