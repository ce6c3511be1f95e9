namespace NorraVio.WinUI.Services.Audio;

/// <summary>Metadata ffprobe reported for an audio file; Duration stays null when unknown.</summary>
public sealed class AudioProbeResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Format { get; set; }
    public TimeSpan? Duration { get; set; }
    public int? SampleRate { get; set; }
    public string? CodecName { get; set; }
    public int? ChannelCount { get; set; }
    public List<string> Warnings { get; set; } = new();
}
