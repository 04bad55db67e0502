/*
 * What the student picked in the evaluation dialog. Quit stands for closing the dialog without an
 * explicit choice, which LicenseGate treats the same as Exit.
 */
namespace AlmeRel;

internal enum EvaluationChoice
{
    ContinueEvaluation,
    RegisterNow,
    Exit,
    Quit
}
