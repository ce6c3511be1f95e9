using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public static class MaterialProductionPolicy
{
    /// <summary>
    /// Records a failure instead of throwing, so every rule can be checked and all failures
    /// reported together.
    /// </summary>
    private static void Require(bool condition, string message, ICollection<string> failures)
    {
        if (!condition)
        {
            failures.Add(message);
        }
    }

}
