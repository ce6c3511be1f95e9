namespace NorraVio.WinUI.Services.Privacy;

public sealed record StudentVaultAvailability(StudentVaultAvailabilityState State, string SafeMessage)
{
    /// <summary>
    /// A vault just created on first run counts as available too.
    /// </summary>
    public bool IsAvailable => State is StudentVaultAvailabilityState.Available or StudentVaultAvailabilityState.FirstRunCreated;
}
