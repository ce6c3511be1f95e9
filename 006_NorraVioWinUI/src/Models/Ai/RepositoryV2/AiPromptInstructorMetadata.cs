namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>Validated Prompt Instructor format metadata for the assembled instruction.</summary>
public sealed record AiPromptInstructorMetadata(
    string InstructionExportId,
    string Format,
    int TokenBudget,
    int ValidatedTokenCount,
    string CountMethod,
    string TokenizerId);
