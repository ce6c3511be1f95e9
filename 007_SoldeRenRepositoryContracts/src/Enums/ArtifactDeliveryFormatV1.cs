/*
 * Two delivery formats; File is zero, so an unset value means File.
 */
namespace SoldeRen.Repository.Contracts.Enums;

public enum ArtifactDeliveryFormatV1
{
    File,

    Zip
}
