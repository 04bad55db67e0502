/*
 * Spells a callsign in the standard phonetic alphabet, one word per letter or digit, so the voice
 * check can speak the answer: "K1ABC" gives "Kilo One Alpha Bravo Charlie".
 */
namespace AlmeRel.HamRadio;

internal static class HamPhonetics
{
    private static readonly string[] Letters =
    {
        "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India", "Juliett",
        "Kilo", "Lima", "Mike", "November", "Oscar", "Papa", "Quebec", "Romeo", "Sierra", "Tango",
        "Uniform", "Victor", "Whiskey", "X-ray", "Yankee", "Zulu"
    };

    private static readonly string[] Digits =
    {
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine"
    };

    /// <summary>
    /// Letters are matched in either case; characters other than letters and digits are skipped.
    /// </summary>
    internal static string ToStandardPhonetics(string callsign)
    {
        var words = new List<string>();
        foreach (char c in callsign.ToUpperInvariant())
        {
            if (c >= 'A' && c <= 'Z') words.Add(Letters[c - 'A']);
            else if (c >= '0' && c <= '9') words.Add(Digits[c - '0']);
        }

        return string.Join(" ", words);
    }
}
