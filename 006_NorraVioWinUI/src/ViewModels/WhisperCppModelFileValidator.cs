/*
 * Checks a chosen model path by opening the file and comparing only its first four bytes with two
 * signatures. Every expected failure becomes an invalid result carrying a user-facing reason
 * instead of an exception.
 */
using System.IO;

namespace NorraVio.WinUI.ViewModels;

/// <summary>
/// Checks that a file looks like a whisper.cpp model: a legacy ggml file (magic 0x67676d6c,
/// little-endian) or a GGUF file. The content is not loaded.
/// </summary>
public static class WhisperCppModelFileValidator
{
    /// <summary>
    /// The ggml magic in on-disk byte order, which is how the little-endian number appears in the
    /// file.
    /// </summary>
    private static readonly byte[] GgmlMagic = [0x6c, 0x6d, 0x67, 0x67];
    private static readonly byte[] GgufMagic = "GGUF"u8.ToArray();

    public static WhisperCppModelFileValidation Validate(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return WhisperCppModelFileValidation.Invalid("Select an existing Whisper model file.");
        }

        try
        {
            using var stream = File.OpenRead(path);
            var header = new byte[4];
            // Fewer than four bytes read is reported as an empty or too-small file.
            if (stream.Read(header, 0, header.Length) < header.Length)
            {
                return WhisperCppModelFileValidation.Invalid("The selected Whisper model file is empty or too small.");
            }

            // Any other four-byte start fails.
            return header.AsSpan().SequenceEqual(GgmlMagic) || header.AsSpan().SequenceEqual(GgufMagic)
                ? new WhisperCppModelFileValidation(true, string.Empty)
                : WhisperCppModelFileValidation.Invalid("The selected file is not a whisper.cpp model (ggml or GGUF).");
        }
        catch (IOException error)
        {
            return WhisperCppModelFileValidation.Invalid("The selected Whisper model file could not be read: " + error.Message);
        }
        catch (UnauthorizedAccessException)
        {
            // Access failures give a fixed reason without the exception message.
            return WhisperCppModelFileValidation.Invalid("The selected Whisper model file could not be read: access denied.");
        }
    }
}
