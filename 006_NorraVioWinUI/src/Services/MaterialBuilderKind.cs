/*
 * Lists the four builder kinds, worksheet, differentiation, board note and image prompt, numbered
 * 0 to 3.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public enum MaterialBuilderKind
{
    WorksheetBuilder,
    DifferentiationBuilder,
    BoardNoteBuilder,
    ImagePromptBuilder
}
