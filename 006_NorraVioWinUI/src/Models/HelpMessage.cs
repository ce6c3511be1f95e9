/*
 * One message in a help conversation, where only Content can change after creation.
 */
namespace NorraVio.WinUI.Models;

public sealed class HelpMessage
{
    public string Role { get; init; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Any role other than "User" or "Tia" shows as "NorraVio Help", and only "User" gets the first
    /// background.
    /// </summary>
    public string DisplayRole => Role switch
    {
        "User" => "You",
        "Tia" => "Tia",
        _ => "NorraVio Help"
    };

    public string BubbleBackground => Role == "User" ? "#FAF8F7" : "#F8F0FA";
}
