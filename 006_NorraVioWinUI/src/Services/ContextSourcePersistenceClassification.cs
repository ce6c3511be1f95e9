/*
 * Classifies a context source as transient, whether referenced or not, or as persisted with a
 * worksheet, lesson, sequence or classroom.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public enum ContextSourcePersistenceClassification
{
    TransientUnused,
    TransientReferenced,
    PersistedWorksheetSource,
    PersistedLessonSource,
    PersistedSequenceSource,
    PersistedClassroomSource,
}
