// LlamaServerStandIn: a stand-in for llama.cpp's llama-server, used by the tests. It is NOT the
// real server and runs no model. It starts the way the app starts llama-server (an executable
// plus --model, --host, --port, --ctx-size and other flags, which it accepts and ignores),
// listens on 127.0.0.1 only, and answers the endpoints the app calls with llama-server's shapes;
// each answer is built from the request's own words (see AnswerBuilder and README.md).
using System.Runtime.InteropServices;
using LlamaServerStandIn;

var options = ServerOptions.Parse(args, out var error);
if (error.Length > 0)
{
    Console.Error.WriteLine(error);
    return 1;
}

if (options.ShowHelp)
{
    Console.WriteLine("usage: LlamaServerStandIn --model FILE [--host 127.0.0.1] [--port N] [--ctx-size N] [--alias NAME] [--mmproj FILE] [other llama-server flags, ignored]");
    Console.WriteLine("A stand-in for llama.cpp's llama-server used by the NorraVio tests; it runs no model.");
    return 0;
}

if (options.ShowVersion)
{
    // llama-server prints its version to stderr in this form.
    Console.Error.WriteLine("version: 0 (stand-in)");
    Console.Error.WriteLine($"built with .NET {Environment.Version} for {RuntimeInformation.RuntimeIdentifier}");
    return 0;
}

if (options.ListDevices)
{
    // No GPU or accelerator: the list is empty, as llama-server prints it on a CPU-only machine.
    Console.WriteLine("Available devices:");
    return 0;
}

if (options.Host is not ("127.0.0.1" or "localhost"))
{
    Console.Error.WriteLine($"error: this stand-in listens on 127.0.0.1 only, not on '{options.Host}'");
    return 1;
}

if (options.ModelPath.Length == 0 || !File.Exists(options.ModelPath))
{
    Console.Error.WriteLine($"llama_model_load: error loading model: failed to open '{options.ModelPath}'");
    Console.Error.WriteLine("main: exiting due to model loading error");
    return 1;
}

var server = new StandInServer(options);
try
{
    server.Start();
}
catch (System.Net.HttpListenerException exception)
{
    Console.Error.WriteLine($"main: couldn't bind HTTP server socket, hostname: 127.0.0.1, port: {options.Port} ({exception.Message})");
    return 1;
}

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, eventArgs) =>
{
    eventArgs.Cancel = true;
    stop.Cancel();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
Console.Error.WriteLine($"main: model loaded (stand-in, no weights): {options.ModelPath}, n_ctx = {options.ContextSize}");
Console.Error.WriteLine($"main: server is listening on http://127.0.0.1:{options.Port} - starting the main loop");
await server.RunAsync(stop.Token);
return 0;
