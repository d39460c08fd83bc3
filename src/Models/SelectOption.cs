/*
 * A text and value record; ToString returns Text, so default display shows it.
 */
namespace EBD_Ixvito.Models
{
    public sealed record SelectOption(string Text, string Value)
    {
        public override string ToString() => Text;
    }
}
