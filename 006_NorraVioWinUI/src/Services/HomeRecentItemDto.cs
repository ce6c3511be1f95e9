namespace NorraVio.WinUI.Services;

public sealed class HomeRecentItemDto
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public DateTime UpdatedAt { get; init; }
}
