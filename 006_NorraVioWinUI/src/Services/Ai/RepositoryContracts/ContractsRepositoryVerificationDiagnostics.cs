/*
 * Holds the observation record for a catalog verification: the parsed catalog, signature, key and
 * key id, plus the raw and canonical bytes. Capture returns one shared scope whose Dispose does
 * nothing, and Record has an empty body.
 */
using SoldeRen.Repository.Contracts.Catalog;
using SoldeRen.Repository.Contracts.Security;
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;
public sealed record ContractsCatalogVerificationObservation(CatalogV1 Catalog,CatalogSignatureV1 Signature,byte[] PublicKey,string SigningKeyId,byte[] RawCatalogBytes,byte[] RawSignatureBytes,byte[] CanonicalCatalogBytes);
public static class ContractsRepositoryVerificationDiagnostics
{
    public static IDisposable Capture(Action<ContractsCatalogVerificationObservation> observer) => EmptyScope.Instance;
    internal static void Record(ContractsCatalogVerificationObservation observation) {}
    private sealed class EmptyScope : IDisposable { public static readonly EmptyScope Instance=new(); public void Dispose() {} }
}
