/*
 * Immutable dependency reference pairing a package id with its version; equal pairs compare equal.
 */
namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

public sealed record AiPackageDependency(string PackageId, string PackageVersion);
