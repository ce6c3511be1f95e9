/*
 * Runs teacher audio through the app's services. The settings screen verifies the configured
 * speech runtime. The Context Manager adds a generated WAV, probes its duration and transcribes it
 * as one whole-file segment, and the transcript is parsed for one length per tone. Files that are
 * not audio, whether by type or by content, are refused with a status message, and the disguised
 * file's transcript ends in the failed state.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NorraVio.Tests.Support;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Audio;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.Services.Audio;

/// <summary>
/// Teacher audio through the app's chain: ffprobe and ffmpeg from PATH, the whisper-cli stand-in
/// named in the speech settings, on a WAV of tones between silences written here.
/// </summary>
public sealed class TeacherAudioTranscriptionTests
{
    [Fact]
    public async Task SettingsAudioRuntimeTest_VerifiesTheConfiguredWhisperCli()
    {
        using var app = new AppServices(withWhisperCli: true);
        var settings = app.Get<SettingsViewModel>();
        await settings.LoadAsync();

        // The settings test must also record the verification, because the probe service's status
        // for the current configuration is checked on its own afterwards.
        var probe = await settings.TestAudioRuntimeAsync();

        Assert.True(probe.Success, probe.UserMessage);
        Assert.True(app.Get<ILocalAudioRuntimeProbeService>().GetSpeechStatusForCurrentConfiguration().IsVerified);
    }

    [Fact]
    public async Task ToneRecording_ProcessedFromContextManager_GivesOneSegmentPerToneForReview()
    {
        using var app = new AppServices(withWhisperCli: true);
        // The audio runtime must probe successfully before any transcription is attempted.
        Assert.True((await app.Get<ILocalAudioRuntimeProbeService>().ProbeAsync()).Success);
        var contextManager = app.Get<ContextManagerViewModel>();
        // Tones of 1.0, 0.5 and 1.5 seconds, with silence between them, so each should come back
        // as its own segment.
        contextManager.AddExternalFileToWorkspace(WriteTones(app.Root, 1.0, 0.5, 1.5));
        var item = contextManager.GetCurrentItems().Single();
        // The probed duration becomes the segment end time, so the selection covers the whole
        // recording.
        var probe = await app.Get<AudioProbeService>().ProbeAsync(item.FilePath);
        Assert.True(probe.Success, probe.Message);

        var processed = await contextManager.ProcessTeacherAudioAsync(item, WholeFile(item, probe.Duration!.Value));

        Assert.True(processed, contextManager.StatusText);
        // Each tone appears in the transcript as an unrecognised-speech entry with its length. The
        // regex expects a dot decimal, so parsing uses the invariant culture to stay independent
        // of the machine's locale.
        var lengths = Regex.Matches(item.TranscriptText, @"unrecognised speech, (\d+\.\d+) s")
            .Select(match => double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(3, lengths.Length);
        // Zip pairs each measured length with its tone in order. The ±0.05 s tolerance allows for
        // segment edges that do not fall exactly on a tone's first or last sample.
        Assert.All(lengths.Zip([1.0, 0.5, 1.5]), pair => Assert.InRange(pair.First, pair.Second - 0.05, pair.Second + 0.05));
        // A freshly generated transcript stays in the needs-review state and is not treated as
        // accepted.
        Assert.Equal(TranscriptLifecycleState.GeneratedNeedsReview, ContextTranscriptTransitionService.ResolveState(item));
    }

    [Fact]
    public async Task NonAudioFiles_AreRefused()
    {
        using var app = new AppServices();
        var contextManager = app.Get<ContextManagerViewModel>();
        var notes = Path.Combine(app.Root, "notes.txt");
        // The copy has the same text bytes under an audio extension, so only a check of its
        // content can refuse it.
        var disguised = Path.Combine(app.Root, "notes.wav");
        File.WriteAllText(notes, "Lesson notes, not a recording.");
        File.Copy(notes, disguised);
        contextManager.AddExternalFilesToWorkspace([notes, disguised]);
        var items = contextManager.GetCurrentItems();

        Assert.False(await contextManager.ProcessTeacherAudioAsync(items[0], WholeFile(items[0], TimeSpan.FromSeconds(1))));
        Assert.StartsWith("This action needs a supported teacher-side audio file.", contextManager.StatusText);
        Assert.False(await contextManager.ProcessTeacherAudioAsync(items[1], WholeFile(items[1], TimeSpan.FromSeconds(1))));
        Assert.StartsWith("The file content does not match its file type.", contextManager.StatusText);
        // The content mismatch leaves the disguised item's transcript in the failed state.
        Assert.Equal(TranscriptLifecycleState.GenerationFailed, ContextTranscriptTransitionService.ResolveState(items[1]));
    }

    /// <summary>The request the audio dialog makes: one segment over the whole file.</summary>
    private static AudioProcessingDialogResult WholeFile(ContextItem item, TimeSpan duration) => new()
    {
        Segments = [new AudioSegmentSelection { ContextItemId = item.Id, DisplayName = item.DisplayName, EndTime = duration }]
    };

    /// <summary>A 22.05 kHz mono recording: 0.5 s of silence, then each 440 Hz tone followed by 0.7 s of silence.</summary>
    private static string WriteTones(string folder, params double[] toneSeconds)
    {
        const int rate = 22_050;
        var samples = new List<short>();
        // Append adds (int)(seconds × rate) samples, either a 440 Hz sine at amplitude 12000 or
        // zeros. For 1.0 s that is 22050 samples.
        void Append(double seconds, bool tone) => samples.AddRange(Enumerable.Range(0, (int)(seconds * rate))
            .Select(index => tone ? (short)(12_000 * Math.Sin(2 * Math.PI * 440 * index / rate)) : (short)0));
        // For tones of 1.0, 0.5 and 1.5 s the total is 0.5 + 3.0 + 3 × 0.7 = 5.6 s, or 123480
        // samples.
        Append(0.5, false);
        foreach (var seconds in toneSeconds)
        {
            Append(seconds, true);
            Append(0.7, false);
        }

        var path = Path.Combine(folder, "lesson-recording.wav");
        using var writer = new BinaryWriter(File.Create(path));
        // u8 literals write the four tag bytes as they are; BinaryWriter.Write(string) would add a
        // length prefix.
        writer.Write("RIFF"u8);
        // RIFF size is the 36 header bytes that follow plus the data bytes: 36 + 123480 × 2 =
        // 246996 for the three-tone file.
        writer.Write(36 + samples.Count * 2);
        writer.Write("WAVEfmt "u8);
        // The fmt chunk is 16 bytes long; format 1 is PCM, followed by a channel count of 1.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        // Byte rate is 22050 × 2 = 44100 for 16-bit mono, and the block align that follows is 2
        // bytes per sample frame.
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Count * 2);
        // BinaryWriter writes each short in little-endian order, as WAV PCM data requires.
        samples.ForEach(writer.Write);
        return path;
    }
}
