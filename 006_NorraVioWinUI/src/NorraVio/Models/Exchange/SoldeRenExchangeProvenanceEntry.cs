/*
 * Declares no members; SoldeRenExchangeManifest.Provenance holds a list of these that starts
 * empty.
 */
namespace NorraVio.Models.Exchange;

public sealed class SoldeRenExchangeProvenanceEntry
{
}
