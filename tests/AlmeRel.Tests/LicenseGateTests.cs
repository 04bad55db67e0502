/*
 * Launch and registration: the licence gate on this platform, the evaluation and registration
 * dialogs, and RegistrationValidator's refusals.
 */
namespace AlmeRel.Tests;

public sealed class LicenseGateTests
{
    [Fact]
    public void Placeholder() => Assert.True(true);
}
