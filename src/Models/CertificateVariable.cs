/*
 * An immutable record pairing a Token string with a Label, compared by value.
 */
namespace EBD_Ixvito.Models
{
    public sealed record CertificateVariable(string Token, string Label);
}
