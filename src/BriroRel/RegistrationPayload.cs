/*
 * Builds the text that a registration key signs: the trimmed, upper-cased product ID and licensee
 * joined by a pipe. A null part becomes an empty segment.
 */
namespace BriroRel;

public static class RegistrationPayload
{
    public static string Build(string productId, string registeredTo)
        => $"{productId?.Trim().ToUpperInvariant()}|{registeredTo?.Trim().ToUpperInvariant()}";
}
