/*
 * The targets the voice check asks a student to say: the words, reports and single characters
 * for which HamNormalizer.NormalizeForExpectedTarget accepts common transcription variants.
 */
namespace AlmeRel.HamRadio;

internal static class HamVocabulary
{
    internal static readonly string[] VoiceCheckTargets =
    {
        "AT", "ANT", "TIN", "OM", "59", "73", "CQDX", "TEN",
        "A", "I", "B", "L", "8", "C", "3", "D", "Q", "X", "Y"
    };
}
