/*
 * The grade ResponseComparer gives an answer, spoken or typed: Pass when it matches the target,
 * Fail otherwise.
 */
namespace AlmeRel.Evaluation;

public enum SpeechAssessmentLevel
{
    Pass,
    Fail
}
