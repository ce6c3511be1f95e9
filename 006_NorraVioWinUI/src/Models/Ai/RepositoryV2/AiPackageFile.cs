namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>One file inside a V2 package.</summary>
public sealed record AiPackageFile(string Path, long SizeBytes, string Sha256, bool Executable);
