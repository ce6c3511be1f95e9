/*
 * Immutable record of a bootstrap state, an optional code and message, and a schema version.
 */
namespace NorraVio.WinUI.Models.Startup;

public sealed record BootstrapStoreInitializationResult(
    BootstrapState State,
    string? Code,
    string? Message,
    int SchemaVersion);
