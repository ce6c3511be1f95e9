// WhisperCliStandIn: a stand-in for whisper.cpp's whisper-cli, used by the tests. It is NOT
// whisper.cpp and runs no speech model. It takes the command line the app gives whisper-cli
// (-m MODEL -f AUDIO.wav -nt -np -l LANGUAGE, and -tr, -t N, -ng when set), reads the 16 kHz
// 16-bit PCM WAV and prints one line per segment: each stretch of sound between silences, with a
// text saying it is unrecognised speech of that length, after "[start --> end]" unless -nt is
// given. Every figure comes from the audio; a silent file prints nothing. The model file must
// exist; its content is not read.
using System.Globalization;
using WhisperCliStandIn;

string modelPath = string.Empty, audioPath = string.Empty;
bool noTimestamps = false, noPrints = false;
for (var index = 0; index < args.Length; index++)
{
    switch (args[index])
    {
        case "-nt" or "--no-timestamps":
            noTimestamps = true;
            break;
        case "-np" or "--no-prints":
            noPrints = true;
            break;
        case "-tr" or "--translate" or "-ng" or "--no-gpu":
            break;
        case "-m" or "--model" or "-f" or "--file" or "-l" or "--language" or "-t" or "--threads" when index + 1 < args.Length:
            var flag = args[index];
            var value = args[++index];
            if (flag is "-m" or "--model") modelPath = value;
            if (flag is "-f" or "--file") audioPath = value;
            break;
        default:
            Console.Error.WriteLine($"error: unknown argument or missing value: {args[index]}");
            return 1;
    }
}

if (!File.Exists(modelPath))
{
    Console.Error.WriteLine($"error: failed to open the model '{modelPath}'");
    return 3;
}

Pcm16Wav audio;
try
{
    audio = Pcm16Wav.Read(audioPath);
}
catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
{
    Console.Error.WriteLine($"error: failed to read the audio file '{audioPath}': {exception.Message}");
    return 2;
}

if (audio.SampleRate != 16_000)
{
    Console.Error.WriteLine($"error: the WAV file must be 16 kHz, not {audio.SampleRate} Hz");
    return 2;
}

if (!noPrints)
{
    Console.Error.WriteLine(string.Create(CultureInfo.InvariantCulture,
        $"processing '{audioPath}' ({audio.Samples.Length} samples, {audio.Samples.Length / (double)audio.SampleRate:0.000} sec), stand-in: no model, sound stretches only"));
}

foreach (var stretch in SoundStretchFinder.Find(audio.Samples, audio.SampleRate))
{
    var text = string.Create(CultureInfo.InvariantCulture, $"(unrecognised speech, {stretch.EndSeconds - stretch.StartSeconds:0.00} s)");
    Console.WriteLine(noTimestamps ? text : $"[{Timestamp(stretch.StartSeconds)} --> {Timestamp(stretch.EndSeconds)}]  {text}");
}

return 0;

static string Timestamp(double seconds) => TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
