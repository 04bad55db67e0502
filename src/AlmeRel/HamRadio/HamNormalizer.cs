/*
 * Turns transcribed speech into a compact uppercase string of letters and digits for comparison
 * with drill targets. Normalize lowercases the text, turns punctuation into spaces and splits it
 * into words. Each word is then mapped through phonetic-alphabet, spoken-digit and letter-name
 * tables; other alphanumeric words are kept in upper case and the rest are dropped, and the
 * results are joined with no separators. NormalizeForExpectedTarget first compares the whole
 * utterance with lists of accepted variants for the expected target, and falls back to Normalize.
 * NormalizeTarget strips the target down to the same alphabet so both sides compare alike.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace AlmeRel.HamRadio;

public static class HamNormalizer
{
    /// <summary>
    /// Keys are matched ignoring case against whole words. Ordinary words such as "roger", "how",
    /// "why", "see" and "oh" also become letters or zero wherever they appear.
    /// </summary>
    private static readonly Dictionary<string, string> TokenMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["alpha"] = "A",
        ["alfa"] = "A",
        ["bravo"] = "B",
        ["charlie"] = "C",
        ["delta"] = "D",
        ["echo"] = "E",
        ["foxtrot"] = "F",
        ["golf"] = "G",
        ["hotel"] = "H",
        ["india"] = "I",
        ["juliett"] = "J",
        ["juliet"] = "J",
        ["kilo"] = "K",
        ["lima"] = "L",
        ["mike"] = "M",
        ["november"] = "N",
        ["oscar"] = "O",
        ["papa"] = "P",
        ["quebec"] = "Q",
        ["romeo"] = "R",
        ["sierra"] = "S",
        ["tango"] = "T",
        ["uniform"] = "U",
        ["victor"] = "V",
        ["whisky"] = "W",
        ["whiskey"] = "W",
        ["xray"] = "X",
        ["x-ray"] = "X",
        ["yankee"] = "Y",
        ["zulu"] = "Z",
        ["able"] = "A",
        ["baker"] = "B",
        ["dog"] = "D",
        ["easy"] = "E",
        ["fox"] = "F",
        ["george"] = "G",
        ["how"] = "H",
        ["item"] = "I",
        ["jig"] = "J",
        ["king"] = "K",
        ["london"] = "L",
        ["nan"] = "N",
        ["nancy"] = "N",
        ["oboe"] = "O",
        ["peter"] = "P",
        ["queen"] = "Q",
        ["roger"] = "R",
        ["sugar"] = "S",
        ["tare"] = "T",
        ["uncle"] = "U",
        ["william"] = "W",
        ["yoke"] = "Y",
        ["zebra"] = "Z",
        ["zero"] = "0",
        ["oh"] = "0",
        ["one"] = "1",
        ["two"] = "2",
        ["three"] = "3",
        ["four"] = "4",
        ["five"] = "5",
        ["six"] = "6",
        ["seven"] = "7",
        ["eight"] = "8",
        ["nine"] = "9",
        ["niner"] = "9",
        ["cue"] = "Q",
        ["queue"] = "Q",
        ["bee"] = "B",
        ["see"] = "C",
        ["sea"] = "C",
        ["dee"] = "D",
        ["gee"] = "G",
        ["jay"] = "J",
        ["kay"] = "K",
        ["pee"] = "P",
        ["tee"] = "T",
        ["vee"] = "V",
        ["why"] = "Y",
        ["zed"] = "Z",
        ["zee"] = "Z"
    };

    private static readonly HashSet<string> HamTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "CQ", "DE", "QRZ", "QTH", "RST", "QSL", "QRM", "QRN", "QSB", "73"
    };

    public static string Normalize(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return string.Empty;
        }

        // The hyphen is kept so "x-ray" can match its key. Example: "Kilo Nine, Alpha!" gives the
        // words kilo, nine and alpha, which produce "K9A".
        var clean = Regex.Replace(rawText.ToLowerInvariant(), @"[^a-z0-9\-\s]", " ");
        // Split can yield empty strings at the edges, and these are filtered out.
        var tokens = Regex.Split(clean, @"\s+").Where(t => !string.IsNullOrWhiteSpace(t));
        var sb = new StringBuilder();
        foreach (var token in tokens)
        {
            if (TokenMap.TryGetValue(token, out var mapped))
            {
                sb.Append(mapped);
                continue;
            }

            var upper = token.ToUpperInvariant();
            if (HamTokens.Contains(upper))
            {
                sb.Append(upper);
                continue;
            }

            // Words that are still not pure letters and digits, such as "k9-abc" with its hyphen,
            // are dropped without notice.
            if (Regex.IsMatch(upper, @"^[A-Z0-9]+$"))
            {
                sb.Append(upper);
            }
        }

        // With no separators, "seven three" yields "73", and several spelled words run together
        // into one call-sign-like string.
        return sb.ToString();
    }

    public static string NormalizeForExpectedTarget(string? rawText, string expectedTarget)
    {
        // Null or blank input makes both Normalize and this method return an empty string.
        var normalized = Normalize(rawText);
        var target = NormalizeTarget(expectedTarget);
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return normalized;
        }

        // The whole utterance is matched exactly, after trimming and collapsing spaces, so extra
        // words such as "ant please" miss the variant lists and fall through to the generic
        // result.
        var lower = Regex.Replace(rawText.ToLowerInvariant(), @"[^a-z0-9\-\s]", " ").Trim();
        lower = Regex.Replace(lower, @"\s+", " ");

        // The target is compared in its normalized form, so an expected target written "cq dx" is
        // handled by the CQDX branch.
        if (target == "AT" && new[] { "at", "aha" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "AT";
        }

        if (target == "ANT" && new[] { "ant", "and" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "ANT";
        }

        if (target == "TIN" && new[] { "tin", "king" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "TIN";
        }

        if (target == "OM" && new[] { "om", "o m", "oh m", "oh em", "o-m" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "OM";
        }

        if (target == "59" && new[] { "59", "5 9", "5.9", "five nine", "fifty nine" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "59";
        }

        if (target == "73" && new[] { "73", "7 3", "seven three", "seventy three" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "73";
        }

        if (target == "CQDX")
        {
            // Removing spaces and hyphens lets "seek you d x" and "seek-you dx" both match the
            // compact forms.
            var compact = Regex.Replace(lower, @"[^a-z0-9]", string.Empty);
            if (compact is "cqdx" or "seekyoudx" or "seekyoudex")
            {
                return "CQDX";
            }
        }

        // "tin" is accepted here and also for TIN. The expected target decides which one wins, so
        // the two do not clash.
        if (target == "TEN" && new[] { "ten", "10", "tin", "tenn", "the word ten" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "TEN";
        }

        // Multi-character targets without a special case get only generic normalization.
        if (target.Length != 1)
        {
            return normalized;
        }

        // Single-letter voice-check leniency for common transcription variants.
        if (target == "A" && new[] { "a", "ay", "aye", "hey", "eh", "alpha", "alfa", "letter a", "the letter a" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "A";
        }

        // "aye" is accepted for both A and I, and the expected target decides which letter it
        // becomes.
        if (target == "I" && new[] { "i", "eye", "aye", "india", "letter i", "the letter i" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "I";
        }

        if (target == "B" && new[] { "b", "bee", "be", "bravo", "letter b", "the letter b" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "B";
        }

        if (target == "L" && new[] { "l", "el", "ell", "lima", "letter l", "the letter l" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "L";
        }

        if (target == "8" && new[] { "8", "eight", "ate", "number eight", "the number eight" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "8";
        }

        if (target == "C" && new[] { "c", "see", "sea", "charlie", "letter c", "the letter c" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "C";
        }

        if (target == "3" && new[] { "3", "three", "tree", "number three", "the number three" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "3";
        }

        if (target == "D" && new[] { "d", "dee", "delta", "letter d", "the letter d" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "D";
        }

        if (target == "Q" && new[] { "q", "cue", "queue", "quebec", "letter q", "the letter q" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "Q";
        }

        if (target == "X" && new[] { "x", "ex", "xray", "x ray", "letter x", "the letter x" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "X";
        }

        if (target == "Y" && new[] { "y", "why", "yankee", "letter y", "the letter y" }.Contains(lower, StringComparer.OrdinalIgnoreCase))
        {
            return "Y";
        }

        // Unmatched single-character targets still get the generic result, so a phonetic word such
        // as "golf" still yields "G".
        return normalized;
    }

    /// <summary>
    /// Uppercases the target and keeps only A-Z and 0-9, so "cq dx" becomes "CQDX" and a null or
    /// blank target becomes an empty string.
    /// </summary>
    public static string NormalizeTarget(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return string.Empty;
        }

        return Regex.Replace(target.ToUpperInvariant(), @"[^A-Z0-9]", string.Empty);
    }
}
