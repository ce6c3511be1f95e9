namespace NorraVio.WinUI.Views;

/// <summary>
/// Has a single member, which is also the enum's default value of 0.
/// </summary>
public enum LlamaCppManagedComponent
{
    LlmModelLibrary
}
