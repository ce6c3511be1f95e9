namespace NorraVio.WinUI.Models;

/// <summary>
/// Failed does not hide older usable content; readiness rules still accept it.
/// The app names some states differently; the second names stand for the same values.
/// </summary>
public enum ContextProcessingState
{
    Unprocessed,
    Processing,
    Processed,
    Failed,
    Needed = Unprocessed,
    Ready = Processed
}
