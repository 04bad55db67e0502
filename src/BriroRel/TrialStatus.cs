/*
 * The states that TrialManager.Check reports. Only Active lets the evaluation go on; the others
 * send the launch to the registration dialog.
 */
namespace BriroRel;

public enum TrialStatus
{
    Active,
    Expired,
    Tampered,
    ClockRollbackDetected,
    UnsupportedPlatform
}
