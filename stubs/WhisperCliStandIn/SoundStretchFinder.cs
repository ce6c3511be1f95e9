namespace WhisperCliStandIn;

/// <summary>
/// Finds the stretches of sound between silences. The audio is measured in 10 ms frames; a frame
/// is sound when its RMS level is above -35 dBFS, the level below which the app's ffmpeg
/// silencedetect calls it silence. Only a silence of at least 0.3 s parts two stretches, so short
/// dips inside a sound do not split it.
/// </summary>
public static class SoundStretchFinder
{
    private const double FrameSeconds = 0.01;
    private const double SilenceLevelDb = -35;
    private const double MinimumSilenceSeconds = 0.3;

    public static IReadOnlyList<SoundStretch> Find(float[] samples, int sampleRate)
    {
        var frameLength = Math.Max(1, (int)(sampleRate * FrameSeconds));
        var minimumSilence = (int)(sampleRate * MinimumSilenceSeconds);
        var threshold = Math.Pow(10, SilenceLevelDb / 20);
        var stretches = new List<SoundStretch>();
        int? start = null;
        var soundEnd = 0;
        for (var offset = 0; offset < samples.Length; offset += frameLength)
        {
            var end = Math.Min(samples.Length, offset + frameLength);
            var energy = 0d;
            for (var index = offset; index < end; index++)
            {
                energy += samples[index] * samples[index];
            }

            if (Math.Sqrt(energy / (end - offset)) <= threshold)
            {
                continue;
            }

            if (start is { } open && offset - soundEnd >= minimumSilence)
            {
                stretches.Add(new SoundStretch(open / (double)sampleRate, soundEnd / (double)sampleRate));
                start = null;
            }

            start ??= offset;
            soundEnd = end;
        }

        if (start is { } last)
        {
            stretches.Add(new SoundStretch(last / (double)sampleRate, soundEnd / (double)sampleRate));
        }

        return stretches;
    }
}

public readonly record struct SoundStretch(double StartSeconds, double EndSeconds);
