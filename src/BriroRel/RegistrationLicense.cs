/*
 * Plain holder for a product ID, licensee name and registration key, each defaulting to an empty
 * string.
 */
namespace BriroRel;

public sealed class RegistrationLicense
{
    public string ProductId { get; set; } = string.Empty;
    public string RegisteredTo { get; set; } = string.Empty;
    public string RegistrationKey { get; set; } = string.Empty;
}
