/*
 * What ResponseComparer.Evaluate returns for one answer: its assessment.
 */
namespace AlmeRel.Evaluation;

public sealed class EvaluationResult
{
    public SpeechAssessmentLevel Assessment { get; }

    public EvaluationResult(SpeechAssessmentLevel assessment)
    {
        Assessment = assessment;
    }
}
