/*
 * Checks a registration key as a Base64 RSA signature, using SHA-256 and PKCS#1 v1.5 padding, over
 * the normalized product ID and licensee text, with a PEM public key. A blank input, bad Base64,
 * unreadable PEM or failed verification all give false, never an exception.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace BriroRel;

public static class RegistrationValidator
{
    public static bool IsValid(
        string productId,
        string registeredTo,
        string registrationKey,
        string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(productId) ||
            string.IsNullOrWhiteSpace(registeredTo) ||
            string.IsNullOrWhiteSpace(registrationKey) ||
            string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return false;
        }

        try
        {
            // Because the payload is normalized, differences in case or in surrounding spaces in
            // the entered name do not change the result.
            var payload = RegistrationPayload.Build(productId, registeredTo);
            var data = Encoding.UTF8.GetBytes(payload);
            var signature = Convert.FromBase64String(registrationKey.Trim());

            using var rsa = RSA.Create();
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaKeyParameters)new PemReader(new StringReader(publicKeyPem)).ReadObject()));

            return rsa.VerifyData(
                data,
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }
}
