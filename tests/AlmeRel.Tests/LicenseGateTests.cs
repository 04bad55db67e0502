/*
 * Launch and registration: the licence gate on this platform, the evaluation and registration
 * dialogs, and RegistrationValidator's refusals.
 */
using BriroRel;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System.Security.Cryptography;
using System.Text;

namespace AlmeRel.Tests;

public sealed class LicenseGateTests
{
    [Fact]
    public void Launch_WithoutRegistration_OnLinux_ShowsRegistrationAndExitEndsIt() => UiThread.Run(() =>
    {
        var folder = TestData.UseFreshDataFolder();
        // On this platform TrialManager reports UnsupportedPlatform, so there is no evaluation
        // period and the gate goes straight to registration.
        Assert.Equal(TrialStatus.UnsupportedPlatform, TrialManager.Check(LicenseGate.ProductId, 30).Status);

        // Queues a handler that clicks EXIT when the registration dialog appears.
        using var dialogs = new Dialogs().On("Registration", f => Ui.Click(f, "EXIT"));
        Assert.False(LicenseGate.AllowStartup());
        Assert.True(dialogs.Done);
        // EXIT must leave no registration file behind.
        Assert.False(File.Exists(Path.Combine(folder, "MELDANIX Software Works", "MELDANIX CW Coach", "registration.json")));
    });

    [Theory]
    [InlineData("CONTINUE EVALUATION", "ContinueEvaluation", DialogResult.OK)]
    [InlineData("REGISTER NOW", "RegisterNow", DialogResult.OK)]
    [InlineData("EXIT", "Exit", DialogResult.Cancel)]
    public void EvaluationDialog_RecordsTheChoice(string button, string choice, DialogResult result) => UiThread.Run(() =>
    {
        // An active evaluation with 12 days left. Each button sets Choice and closes the form with
        // its DialogResult, and EXIT closes it with Cancel.
        using var form = new EvaluationForm("Coach", new TrialResult { Status = TrialStatus.Active, DaysRemaining = 12 });
        using var dialogs = new Dialogs().On("Evaluation", f => Ui.Click(f, button));
        Assert.Equal(result, form.ShowDialog());
        Assert.Equal(choice, form.Choice.ToString());
    });

    [Fact]
    public void Register_RefusesEmptyEntriesAndABadKey_KeepsTheDialogAndSavesNothing() => UiThread.Run(() =>
    {
        var folder = TestData.UseFreshDataFolder();
        using var form = new ProductRegistrationForm("Coach", trialExpired: false);
        // The form's text boxes in control order: the first is filled with K1ABC, the second with
        // the key.
        var boxes = Ui.All(form).OfType<TextBox>().ToArray();
        // Three refusals in turn: a key with no name, a name with no key, then a Base64 key the
        // validator rejects. Each refusal's message is closed, then EXIT ends the form.
        using var dialogs = new Dialogs()
            .On("Registration", f => { boxes[1].Text = "KEY"; Ui.Click(f, "REGISTER CWC"); })
            .On("Registration", Ui.Close)
            .On("Registration", f => { boxes[0].Text = "K1ABC"; boxes[1].Text = ""; Ui.Click(f, "REGISTER CWC"); })
            .On("Registration", Ui.Close)
            .On("Registration", f => { boxes[1].Text = Convert.ToBase64String(new byte[64]); Ui.Click(f, "REGISTER CWC"); })
            .On("Not Accepted", Ui.Close)
            .On("Registration", f => Ui.Click(f, "EXIT"));

        Assert.Equal(DialogResult.Cancel, form.ShowDialog());
        Assert.True(dialogs.Done);
        // Seen lists every dialog title in order, and the registration form comes back after each
        // refusal message.
        Assert.Equal(new[] { "Coach — Registration", "MELDANIX CW Coach Registration", "Coach — Registration",
            "MELDANIX CW Coach Registration", "Coach — Registration", "Registration Not Accepted", "Coach — Registration" }, dialogs.Seen);
        Assert.Equal("K1ABC", boxes[0].Text);
        // No refusal creates the vendor folder, so nothing was saved.
        Assert.False(Directory.Exists(Path.Combine(folder, "MELDANIX Software Works")));
    });

    [Fact]
    public void Validator_AcceptsOnlyAGoodSignatureOverTheNormalizedPayload()
    {
        // A new RSA key pair for each run, with the public key written out as PEM.
        using var rsa = new RSACryptoServiceProvider(2048);
        var pem = new StringWriter();
        new PemWriter(pem).WriteObject(DotNetUtilities.GetRsaPublicKey(rsa));
        // Signs the UTF-8 bytes of CWC|K1ABC with SHA-256 and PKCS#1 v1.5 padding.
        var key = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes("CWC|K1ABC"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        // A lower-case product id and a padded lower-case callsign still verify, so both are
        // trimmed and upper-cased into the signed payload.
        Assert.True(RegistrationValidator.IsValid("cwc", " k1abc ", key, pem.ToString()));
        Assert.False(RegistrationValidator.IsValid("CWC", "K1ABD", key, pem.ToString()));
        Assert.False(RegistrationValidator.IsValid("CWC", " ", key, pem.ToString()));
        // A bad Base64 key and a PEM with a broken body both return false rather than throwing.
        Assert.False(RegistrationValidator.IsValid("CWC", "K1ABC", "not base64!", pem.ToString()));
        Assert.False(RegistrationValidator.IsValid("CWC", "K1ABC", key, "-----BEGIN PUBLIC KEY-----\nAAAA\n-----END PUBLIC KEY-----"));
    }
}
