using System.Text.Json;
using NorraVio.Models;

namespace NorraVio.Repositories;

/// <summary>
/// Turns a student profile into the JSON bytes kept in the student vault and back.
/// </summary>
internal static class StudentProfilePayloadMapper
{
    public static byte[] Serialize(StudentProfile profile) => JsonSerializer.SerializeToUtf8Bytes(profile);

    public static StudentProfile Deserialize(byte[] payload) =>
        JsonSerializer.Deserialize<StudentProfile>(payload)
        ?? throw new InvalidOperationException("Encrypted student profile payload is invalid.");
}
