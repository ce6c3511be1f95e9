/*
 * A run of text inside a styled line, carrying bold and italic flags. Because it is a record, two
 * runs compare equal by value.
 */
namespace NorraVio.Models.DocumentOutput;

public sealed record DocumentInlineRun(string Text, bool Bold, bool Italic);
