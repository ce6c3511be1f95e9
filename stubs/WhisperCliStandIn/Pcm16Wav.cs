using System.Text;

namespace WhisperCliStandIn;

/// <summary>
/// The samples of a 16-bit PCM WAV file, channels averaged to one, scaled to -1..1. Chunks other
/// than "fmt " and "data" are skipped; a data size past the end of the file (a streamed WAV) is
/// cut to what the file holds.
/// </summary>
public sealed class Pcm16Wav
{
    public int SampleRate { get; private init; }

    public float[] Samples { get; private init; } = [];

    public static Pcm16Wav Read(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        var stream = reader.BaseStream;
        if (stream.Length < 12 || Tag(reader) != "RIFF" || reader.ReadUInt32() < 4 || Tag(reader) != "WAVE")
        {
            throw new InvalidDataException("not a RIFF WAVE file");
        }

        int format = 0, channels = 0, sampleRate = 0, bits = 0;
        while (stream.Position + 8 <= stream.Length)
        {
            var tag = Tag(reader);
            var size = reader.ReadUInt32();
            var length = (int)Math.Min(size, stream.Length - stream.Position);
            var next = stream.Position + length + (size & 1);
            if (tag == "fmt " && length >= 16)
            {
                format = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                sampleRate = reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadUInt16();
                bits = reader.ReadUInt16();
            }
            else if (tag == "data")
            {
                // whisper-cli also decodes float and other PCM bit depths; this reader throws on
                // anything but 16-bit PCM.
                if (format != 1 || bits != 16 || channels < 1)
                {
                    throw new InvalidDataException("only 16-bit PCM WAV is read");
                }

                var bytes = reader.ReadBytes(length);
                var samples = new float[bytes.Length / (2 * channels)];
                for (var frame = 0; frame < samples.Length; frame++)
                {
                    var sum = 0;
                    for (var channel = 0; channel < channels; channel++)
                    {
                        sum += BitConverter.ToInt16(bytes, (frame * channels + channel) * 2);
                    }

                    samples[frame] = sum / (32768f * channels);
                }

                return new Pcm16Wav { SampleRate = sampleRate, Samples = samples };
            }

            stream.Position = Math.Min(next, stream.Length);
        }

        throw new InvalidDataException("the WAV file has no data chunk");
    }

    private static string Tag(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
}
