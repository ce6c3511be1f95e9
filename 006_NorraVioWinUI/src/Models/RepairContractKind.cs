/*
 * Repair contract kinds: none, generic, dedicated, or a local stage. None is value 0 and the
 * default.
 */
namespace NorraVio.WinUI.Models;

public enum RepairContractKind
{
    None,
    GenericRepair,
    DedicatedRepair,
    LocalStage
}
