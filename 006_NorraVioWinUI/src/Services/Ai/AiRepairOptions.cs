namespace NorraVio.WinUI.Services.Ai;

public static class AiRepairOptions
{
    /// <summary>Localized patch repair is disabled until repair proves it cannot regress valid work.</summary>
    public static bool EnableLocalizedPatchRepair => false;

    /// <summary>
    /// This is a constant reason code, so it stays stable for diagnostics while the flag above is
    /// off.
    /// </summary>
    public const string PatchRepairDisabledReason = "DisabledAfterRegression";
}
