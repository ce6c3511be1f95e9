/*
 * Names the points within a repository write where an injected fault can fire.
 */
namespace NorraVio.Persistence.Repositories;

public enum RepositoryStorageFaultPoint
{
    AfterPrimaryWrite,
    BeforeCommit
}
