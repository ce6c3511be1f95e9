/*
 * Checks that the locally configured llama.cpp vision setup can read an image through the normal
 * provider request path, and records the outcome. VerifyAsync checks that the executable, model
 * and projector files exist. It writes a generated PNG carrying a known text marker to a temp
 * file, sends it as an image attachment, and grades the reply. Only successful runs are saved to
 * the store. TryGetVerifiedResultForCurrentConfiguration rebuilds the same configuration
 * fingerprint from current settings and file metadata, so any change to those files or settings
 * stops an earlier success from matching.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Verifies the vision task through the same approved AiProvider request boundary that real teacher
/// AI work uses. The method is selected from the validated contextual capability, not from runtime
/// type or user preference. The saved fingerprint is task-specific and intentionally excludes the
/// machine ID because that value is already stored in the separate machine-identity column.
/// </summary>
public sealed class LocalVisionRuntimeVerificationService : ILocalVisionRuntimeVerificationService
{
    public const string RuntimeKind = "ControlledLlamaCpp";
    public const string TaskModality = "Vision";
    public const string RequestShapeVersion = "vision-openai-image-url-v1";
    public const string ProbeVersion = "synthetic-vision-marker-v1";

    private readonly IMachineAiConfigurationService _configuration;
    private readonly ILocalMachineRuntimeStore _store;
    private readonly IAiProvider _provider;
    private readonly AiProviderOptionsFactory _optionsFactory;

    public LocalVisionRuntimeVerificationService(
        IMachineAiConfigurationService configuration,
        ILocalMachineRuntimeStore store,
        IAiProvider provider,
        AiProviderOptionsFactory optionsFactory)
    {
        _configuration = configuration;
        _store = store;
        _provider = provider;
        _optionsFactory = optionsFactory;
    }

    /// <summary>
    /// Returns false without touching the store when configuration is uninitialized or a required
    /// file is missing. Otherwise it looks up a saved success keyed by machine key, runtime kind,
    /// modality and the freshly computed fingerprint.
    /// </summary>
    public bool TryGetVerifiedResultForCurrentConfiguration(out LocalRuntimeVerificationRecord record)
    {
        record = null;
        if (!_configuration.IsInitialized)
            return false;
        var settings = _configuration.Current.CreateRuntimeProjection().LlamaCppSettings.Normalize();
        if (!IsConfigured(settings, out _))
            return false;
        var fingerprint = BuildConfigurationFingerprint(settings);
        // The fingerprint embeds each file's size and write ticks, so replacing or touching the
        // model file changes it and this lookup returns null.
        record = _store.FindSuccessfulVerification(_store.GetMachineIdentity().MachineKey, RuntimeKind, TaskModality, fingerprint);
        return record is not null;
    }

    /// <summary>
    /// Every outcome returns a record, but only the success path calls SaveVerification. Failures
    /// are handed back to the caller without being persisted.
    /// </summary>
    public async Task<LocalRuntimeVerificationRecord> VerifyAsync(CancellationToken cancellationToken = default)
    {
        // One timestamp is captured up front and used for both VerifiedAtUtc and LastUsedAtUtc on
        // every path, success or failure.
        var now = DateTimeOffset.UtcNow;
        // The record is created before any check, so even an early NotConfigured failure carries
        // the machine key, kinds and version tags.
        var record = NewRecord(now);
        if (!_configuration.IsInitialized)
            return Fail(record, "VisionVerification.NotConfigured", now, 0);
        var settings = _configuration.Current.CreateRuntimeProjection().LlamaCppSettings.Normalize();
        if (!IsConfigured(settings, out var configurationFailure))
            return Fail(record, configurationFailure, now, 0);
        PopulateIdentity(record, settings);

        // Each run gets its own file name from a 32-digit hyphen-free GUID, so concurrent runs do
        // not overwrite one another's probe image.
        var probePath = Path.Combine(Path.GetTempPath(), "NorraVio", "vision-probe-" + Guid.NewGuid().ToString("N") + ".png");
        var timer = Stopwatch.StartNew();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(probePath)!);
            await File.WriteAllBytesAsync(probePath, CreateProbePng(), cancellationToken);
            var options = _optionsFactory.CreateForTeacherContextImageTranscription(NorraVio.Models.VisionTaskKind.ImageDescription);
            options.WorkloadLeaseOwnedByCapabilityBroker = false;
            var prompt = new PromptPackage
            {
                SystemPrompt = "Return plain JSON only.",
                UserPrompt = "Inspect the test image. Return a compact object with visibleText and objects.",
                FullPromptPreview = "[synthetic vision probe; image attachment metadata only]",
                EstimatedInputTokens = 32,
                MaxOutputTokens = Math.Min(256, options.MaxTokens),
                ContainsStudentData = false,
                Attachments = new List<AiInputAttachment>(1)
                {
                    new()
                    {
                        Kind = AiInputAttachmentKind.Image,
                        FilePath = probePath,
                        MimeType = "image/png",
                        DisplayName = "vision-probe.png",
                        RequiresTeacherReview = false
                    }
                }
            };
            // The probe goes through the same provider GenerateAsync call as real work, with
            // MaxOutputTokens capped at 256 or the option's own limit if that is smaller.
            var result = await _provider.GenerateAsync(prompt, options, cancellationToken);
            timer.Stop();
            // A rejected request maps to RequestRejected, and an accepted one with blank output
            // maps to EmptyResponse. Elapsed time is recorded in both cases.
            if (!result.Success || string.IsNullOrWhiteSpace(result.OutputText))
                return Fail(record, result.Success ? "VisionVerification.EmptyResponse" : "VisionVerification.RequestRejected", now, timer.ElapsedMilliseconds);
            record.Success = true;
            record.VerificationState = "Verified";
            record.FailureCategory = string.Empty;
            // The run counts as verified whenever any non-blank text comes back. Echoing the drawn
            // marker text, case-insensitively, only upgrades the quality label from QualityCaution
            // to QualityConfirmed.
            record.QualityResult = result.OutputText.Contains("VISION TEST 42", StringComparison.OrdinalIgnoreCase) ? "QualityConfirmed" : "QualityCaution";
            record.VerifiedAtUtc = now;
            record.LastUsedAtUtc = now;
            record.DurationMs = timer.ElapsedMilliseconds;
            _store.SaveVerification(record);
            return record;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            timer.Stop();
            return Fail(record, "VisionVerification.Canceled", now, timer.ElapsedMilliseconds);
        }
        catch (Exception)
        {
            timer.Stop();
            return Fail(record, "VisionVerification.UnknownFailure", now, timer.ElapsedMilliseconds);
        }
        finally
        {
            // Cleanup runs on every path, and only IOException is swallowed so a locked temp file
            // does not replace the returned record.
            try { if (File.Exists(probePath)) File.Delete(probePath); } catch (IOException) { }
        }
    }

    public void ClearSavedVerification()
        => _store.ClearVerifications(RuntimeKind, TaskModality);

    private LocalRuntimeVerificationRecord NewRecord(DateTimeOffset now)
        => new()
        {
            MachineKey = _store.GetMachineIdentity().MachineKey,
            RuntimeKind = RuntimeKind,
            TaskModality = TaskModality,
            BackendKind = "llama.cpp",
            VerifiedRequestShape = RequestShapeVersion,
            ProbeVersion = ProbeVersion,
            VerifiedAtUtc = now,
            LastUsedAtUtc = now
        };

    private static LocalRuntimeVerificationRecord Fail(LocalRuntimeVerificationRecord record, string failure, DateTimeOffset now, long durationMs)
    {
        record.Success = false;
        record.VerificationState = "Failed";
        record.FailureCategory = failure;
        record.VerifiedAtUtc = now;
        record.LastUsedAtUtc = now;
        record.DurationMs = durationMs;
        return record;
    }

    /// <summary>
    /// The checks run in a fixed order (executable, then vision model, then projector), and the
    /// first missing or blank path decides the failure code.
    /// </summary>
    private static bool IsConfigured(NorraVio.Models.LlamaCppSettings settings, out string failure)
    {
        if (string.IsNullOrWhiteSpace(settings.ExecutablePath) || !File.Exists(settings.ExecutablePath))
        {
            failure = "VisionVerification.ExecutableMissing";
            return false;
        }
        if (string.IsNullOrWhiteSpace(settings.VisionModelPath) || !File.Exists(settings.VisionModelPath))
        {
            failure = "VisionVerification.ModelMissing";
            return false;
        }
        if (string.IsNullOrWhiteSpace(settings.MmprojPath) || !File.Exists(settings.MmprojPath))
        {
            failure = "VisionVerification.ProjectorMissing";
            return false;
        }
        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// Paths are stored as SHA-256 hashes alongside bare file names and size:ticks fingerprints.
    /// </summary>
    private static void PopulateIdentity(LocalRuntimeVerificationRecord record, NorraVio.Models.LlamaCppSettings settings)
    {
        record.ExecutablePathHash = Hash(settings.ExecutablePath);
        record.ExecutableFileName = Path.GetFileName(settings.ExecutablePath);
        record.ExecutableFileFingerprint = FileFingerprint(settings.ExecutablePath);
        record.ModelPathHash = Hash(settings.VisionModelPath);
        record.ModelFileName = Path.GetFileName(settings.VisionModelPath);
        record.ModelFileFingerprint = FileFingerprint(settings.VisionModelPath);
        record.ProjectorPathHash = Hash(settings.MmprojPath);
        record.ProjectorFileName = Path.GetFileName(settings.MmprojPath);
        record.ProjectorFileFingerprint = FileFingerprint(settings.MmprojPath);
        record.ConfigurationFingerprint = BuildConfigurationFingerprint(settings);
        record.SettingsFingerprint = record.ConfigurationFingerprint;
        record.VerifiedDeviceMode = settings.SelectedDeviceId;
        // The flags key is a readable subset. Batch sizes, detail level, profile IDs and extra
        // arguments still feed the configuration fingerprint but do not appear here.
        record.VerifiedFlagsKey = $"port={settings.Port};ctx={settings.VisionContextSize};gpuLayers={settings.GpuLayers};flash={settings.UseFlashAttention};mmap={settings.UseMmap};mlock={settings.UseMlock};noMmprojOffload={settings.NoMmprojOffloadForVision};imageMin={settings.VisionImageMinTokens};imageMax={settings.VisionImageMaxTokens}";
        record.RuntimeIdentitySummary = $"Vision;{record.ModelFileName};{record.ProjectorFileName};{record.VerifiedDeviceMode}";
    }

    /// <summary>
    /// Fields are joined with '|' and hashed. Changing either version constant therefore
    /// invalidates every saved fingerprint, as does changing any listed setting or file metadata.
    /// </summary>
    private static string BuildConfigurationFingerprint(NorraVio.Models.LlamaCppSettings settings)
        => Hash(string.Join("|",
            RequestShapeVersion,
            ProbeVersion,
            FileFingerprint(settings.ExecutablePath),
            FileFingerprint(settings.VisionModelPath),
            FileFingerprint(settings.MmprojPath),
            settings.SelectedDeviceId,
            settings.Port,
            settings.VisionContextSize,
            settings.GpuLayers,
            settings.UseFlashAttention,
            settings.UseMmap,
            settings.UseMlock,
            settings.NoMmprojOffloadForVision,
            settings.VisionImageMinTokens,
            settings.VisionImageMaxTokens,
            settings.VisionBatchSize,
            settings.VisionUBatchSize,
            settings.VisionDetailLevel,
            settings.DefaultImageDescriptionVisionProfileId,
            settings.DefaultOcrVisionProfileId,
            settings.ExtraArguments));

    /// <summary>
    /// Builds an uncompressed 8-bit RGB raster, draws the marker text in blocky black glyphs, then
    /// wraps it in a minimal PNG byte stream.
    /// </summary>
    private static byte[] CreateProbePng()
    {
        const int width = 668;
        const int height = 96;
        // Each row is one filter byte (0 means none) followed by 3 RGB bytes per pixel:
        // (668*3+1)*96 = 192,480 bytes.
        var raw = new byte[(width * 3 + 1) * height];
        for (var y = 0; y < height; y++)
        {
            raw[y * (width * 3 + 1)] = 0;
            for (var x = 0; x < width; x++)
            {
                // Each row stride is 668*3+1 = 2005 bytes. For example, pixel (10,12) starts at
                // 12*2005+1+30 = 24091.
                var index = y * (width * 3 + 1) + 1 + (x * 3);
                // The whole canvas is painted white first, so glyph pixels are the only dark ones.
                raw[index] = raw[index + 1] = raw[index + 2] = 255;
            }
        }
        var font = new Dictionary<char, string[]>
        {
            ['V'] = new[] { "10001", "10001", "10001", "10001", "01010", "01010", "00100" },
            ['I'] = new[] { "11111", "00100", "00100", "00100", "00100", "00100", "11111" },
            ['S'] = new[] { "01111", "10000", "10000", "01110", "00001", "00001", "11110" },
            ['O'] = new[] { "01110", "10001", "10001", "10001", "10001", "10001", "01110" },
            ['N'] = new[] { "10001", "11001", "11001", "10101", "10011", "10011", "10001" },
            ['T'] = new[] { "11111", "00100", "00100", "00100", "00100", "00100", "00100" },
            ['E'] = new[] { "11111", "10000", "10000", "11110", "10000", "10000", "11111" },
            ['4'] = new[] { "10010", "10010", "10010", "11111", "00010", "00010", "00010" },
            ['2'] = new[] { "01110", "10001", "00001", "00010", "00100", "01000", "11111" }
        };
        const string text = "VISION TEST 42";
        var x0 = 10;
        foreach (var character in text)
        {
            if (character == ' ')
            {
                x0 += 24;
                continue;
            }
            // The Select pairs each glyph row with its index, which sets the vertical cell
            // position.
            foreach (var (row, rowIndex) in font[character].Select((r, i) => (r, i)))
            {
                for (var column = 0; column < row.Length; column++)
                {
                    if (row[column] != '1') continue;
                    // Each set cell becomes an 8x8 black block, so a 5x7 glyph covers 40x56
                    // pixels. Drawn from y=12, rows 12 through 67 stay inside the 96-pixel height.
                    for (var yy = 0; yy < 8; yy++)
                    for (var xx = 0; xx < 8; xx++)
                    {
                        var px = x0 + column * 8 + xx;
                        var py = 12 + rowIndex * 8 + yy;
                        var index = py * (width * 3 + 1) + 1 + px * 3;
                        raw[index] = raw[index + 1] = raw[index + 2] = 0;
                    }
                }
            }
            // The advance is 6 cells, which is the 5-cell glyph plus a 1-cell gap: 48 pixels.
            // Twelve glyphs and two spaces end at x=10+12*48+2*24=634, which fits inside the
            // 668-pixel width.
            x0 += 8 * 6;
        }

        using var output = new MemoryStream();
        // The stream starts with the fixed eight-byte PNG signature, followed by IHDR, IDAT and
        // IEND chunks in the order a PNG reader requires.
        output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // The header bytes encode width 668 (2*256+156), height 96, bit depth 8 and colour type 2
        // (RGB); they must match the constants above.
        WriteChunk(output, "IHDR", new byte[] { 0, 0, 2, 156, 0, 0, 0, 96, 8, 2, 0, 0, 0 });
        using var compressed = new MemoryStream();
        // The zlib stream is disposed inside this statement so its final block is flushed before
        // ToArray. leaveOpen keeps the backing buffer readable afterwards.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.SmallestSize, leaveOpen: true)) zlib.Write(raw);
        WriteChunk(output, "IDAT", compressed.ToArray());
        WriteChunk(output, "IEND", Array.Empty<byte>());
        return output.ToArray();
    }

    /// <summary>
    /// Each chunk is written as a big-endian length, the ASCII type, the data, then a CRC covering
    /// type and data but not the length.
    /// </summary>
    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        WriteUInt(stream, (uint)data.Length);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        stream.Write(typeBytes);
        stream.Write(data);
        // This is the standard CRC-32 that PNG uses, computed bit by bit. The register starts at
        // all ones and is inverted before writing.
        var crc = unchecked((uint)-1);
        foreach (var b in typeBytes.Concat(data))
        {
            crc ^= b;
            for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320U ^ (crc >> 1) : crc >> 1;
        }
        WriteUInt(stream, ~crc);
    }

    /// <summary>
    /// Writes most significant byte first, as PNG integers require.
    /// </summary>
    private static void WriteUInt(Stream stream, uint value)
        => stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });

    /// <summary>
    /// The fingerprint is size plus last-write ticks. A 1,048,576-byte file yields "1048576:"
    /// followed by its ticks, and the file's content is not read.
    /// </summary>
    private static string FileFingerprint(string path)
    {
        var info = new FileInfo(path);
        return $"{info.Length}:{info.LastWriteTimeUtc.Ticks}";
    }

    /// <summary>
    /// A null value is hashed as if it were empty. The result is upper-case hex.
    /// </summary>
    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
}
