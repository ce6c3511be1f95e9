namespace NorraVio.WinUI.Models;

/// <summary>
/// Failed does not hide older usable content; readiness rules still accept it.
/// </summary>
public enum ContextProcessingState
{
    Unprocessed,
    Processing,
    Processed,
    Failed
}
