/*
 * Result records that carry either a value or a failure made of an error code, a safe message and
 * an optional field name.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV1;
namespace NorraVio.WinUI.Services.Ai.RepositoryV1;
public sealed record AiPackageManifestV1Failure(AiPackageManifestV1Error Code,string SafeMessage,string? Field=null);
/// <summary>
/// Success needs a non-null value and no failure, so Ok with a null value still reports failure.
/// </summary>
public sealed record AiPackageManifestV1Result<T>(T? Value,AiPackageManifestV1Failure? Failure){public bool Success=>Value is not null&&Failure is null;public static AiPackageManifestV1Result<T> Ok(T value)=>new(value,null);public static AiPackageManifestV1Result<T> Fail(AiPackageManifestV1Error code,string message,string? field=null)=>new(default,new(code,message,field));}
