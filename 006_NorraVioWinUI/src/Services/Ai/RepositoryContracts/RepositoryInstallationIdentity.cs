namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// The public half of this installation's repository key, as an X.509 SubjectPublicKeyInfo in
/// base64. The broker binds credentials to it; the private half never leaves the machine.
/// </summary>
public sealed record RepositoryInstallationIdentity(string PublicKeySpkiBase64);
