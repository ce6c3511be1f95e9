/*
 * Pairs a stored variation kind with its label; ToString returns the label for display.
 */
namespace NorraVio.Models;

public sealed record MaterialVariationKindOption(string Kind, string Label)
{
    public override string ToString() => Label;
}
