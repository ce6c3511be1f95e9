using System.Globalization;

namespace LlamaServerStandIn;

/// <summary>
/// The llama-server command line as the app passes it. Flags the stand-in has no use for
/// (--n-gpu-layers, --threads, --device, --flash-attn, --jinja, ...) are accepted and ignored: a
/// flag followed by a word that is not itself a flag takes that word as its value.
/// </summary>
public sealed class ServerOptions
{
    public const int DefaultPort = 8080;
    public const int DefaultContextSize = 4096;

    public string ModelPath { get; set; } = string.Empty;
    public string Alias { get; set; } = string.Empty;
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = DefaultPort;
    public int ContextSize { get; set; } = DefaultContextSize;
    public string MmprojPath { get; set; } = string.Empty;
    public bool ShowVersion { get; set; }
    public bool ListDevices { get; set; }
    public bool ShowHelp { get; set; }

    /// <summary>
    /// The id the server reports for its model: the alias when one is given, else the model path
    /// as passed, as llama-server does.
    /// </summary>
    public string ModelId => Alias.Length > 0 ? Alias : ModelPath;

    public static ServerOptions Parse(IReadOnlyList<string> args, out string error)
    {
        var options = new ServerOptions();
        error = string.Empty;
        for (var index = 0; index < args.Count; index++)
        {
            var flag = args[index];
            var hasValue = index + 1 < args.Count && IsValue(args[index + 1]);
            var value = hasValue ? args[index + 1] : string.Empty;
            switch (flag)
            {
                case "--version":
                    options.ShowVersion = true;
                    continue;
                case "--list-devices":
                    options.ListDevices = true;
                    continue;
                case "-h":
                case "--help":
                case "--usage":
                    options.ShowHelp = true;
                    continue;
            }

            if (!flag.StartsWith('-'))
            {
                error = $"error: invalid argument: {flag}";
                return options;
            }

            var takesValue = flag is "-m" or "--model" or "--host" or "--port" or "-c" or "--ctx-size" or "-a" or "--alias" or "-mm" or "--mmproj";
            if (takesValue && !hasValue)
            {
                error = $"error: expected value for argument: {flag}";
                return options;
            }

            switch (flag)
            {
                case "-m":
                case "--model":
                    options.ModelPath = value;
                    break;
                case "--host":
                    options.Host = value;
                    break;
                case "--port":
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
                    {
                        error = $"error: invalid port: {value}";
                        return options;
                    }
                    options.Port = port;
                    break;
                case "-c":
                case "--ctx-size":
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var contextSize) || contextSize < 0)
                    {
                        error = $"error: invalid context size: {value}";
                        return options;
                    }
                    // 0 means "the model's own training context" in llama-server; the stand-in has
                    // no model to read it from and uses the default instead.
                    options.ContextSize = contextSize == 0 ? DefaultContextSize : contextSize;
                    break;
                case "-a":
                case "--alias":
                    options.Alias = value;
                    break;
                case "-mm":
                case "--mmproj":
                    options.MmprojPath = value;
                    break;
            }

            if (hasValue)
            {
                index++;
            }
        }

        return options;
    }

    /// <summary>
    /// Negative numbers ("-ngl -1") are values, not flags.
    /// </summary>
    private static bool IsValue(string argument)
        => !argument.StartsWith('-') || double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
}
