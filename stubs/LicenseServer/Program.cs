/* Stand-in for the licence server, for use where the real one cannot be had: it ALWAYS refuses
   every licence, trial and device call, and only answers the app-version query for real.
   Usage: dotnet run --project stubs/LicenseServer -- [prefix] [version installer-file]
   (prefix defaults to http://127.0.0.1:5080/). Stops on Ctrl+C. */
namespace LicenseServer;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        using var server = LicenseStandIn.Start(prefix, args.ElementAtOrDefault(1), args.ElementAtOrDefault(2));
        Console.WriteLine($"Stand-in do servidor de licenças (recusa tudo) em {server.Prefix} — Ctrl+C para parar.");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }
}
