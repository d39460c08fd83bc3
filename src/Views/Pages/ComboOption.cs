/*
 * Display entry for combo boxes whose shown text is Text and whose stored value is Value.
 */
namespace EBD_Ixvito.Views.Pages;

public sealed record ComboOption(string Text, string Value)
{
    public override string ToString() => Text;
}
