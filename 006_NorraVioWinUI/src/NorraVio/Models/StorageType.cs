/*
 * Storage types; DefaultDocuments is the only declared value and the default.
 */
namespace NorraVio.Models;

public enum StorageType
{
    DefaultDocuments
}
