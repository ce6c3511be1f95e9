namespace NorraVio.Models.Exchange;

public sealed class SoldeRenExchangeManifest
{
}
