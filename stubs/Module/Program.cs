// Runs the module stand-in: dotnet run --project stubs/Module -- PORT NAME [SSID=PASSWORD ...]
using VeldaNo.Module;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: PORT NAME [SSID=PASSWORD ...]");
    return 2;
}

var networks = args.Skip(2).Select(a => a.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv.ElementAtOrDefault(1) ?? "");
using var module = new ModuleServer(args[1], networks, int.Parse(args[0]));
Console.WriteLine($"{module.Name} serves {module.Url}; Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
