/*
 * Grades one answer against the drill target. The answer passes when its normalized text, or one
 * of the recognizer's alternative readings normalized the same way by HamNormalizer, equals the
 * target reduced by HamNormalizer.NormalizeTarget; anything else fails.
 */
using AlmeRel.HamRadio;

namespace AlmeRel.Evaluation;

public static class ResponseComparer
{
    /// <summary>
    /// normalizedResponse is expected to come from HamNormalizer.NormalizeForExpectedTarget, as
    /// every caller does. The confidence is taken as the callers pass it but does not change the
    /// grade. For example, the target "k1abc" passes "K1ABC" and fails "K1ABD".
    /// </summary>
    public static EvaluationResult Evaluate(
        string target,
        string normalizedResponse,
        double confidence = 1.0,
        IReadOnlyList<string>? alternatives = null)
    {
        var expected = HamNormalizer.NormalizeTarget(target);
        if (string.Equals(normalizedResponse, expected, StringComparison.Ordinal))
        {
            return new EvaluationResult(SpeechAssessmentLevel.Pass);
        }

        // An alternative reading is raw recognizer text, so it goes through the same
        // target-aware normalization as the main response did.
        foreach (var alternative in alternatives ?? Array.Empty<string>())
        {
            if (string.Equals(HamNormalizer.NormalizeForExpectedTarget(alternative, target), expected, StringComparison.Ordinal))
            {
                return new EvaluationResult(SpeechAssessmentLevel.Pass);
            }
        }

        return new EvaluationResult(SpeechAssessmentLevel.Fail);
    }
}
