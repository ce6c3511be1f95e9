/*
 * Declares no members; SoldeRenExchangeManifest.Privacy starts as a new instance of it.
 */
namespace NorraVio.Models.Exchange;

public sealed class SoldeRenExchangePrivacyState
{
}
