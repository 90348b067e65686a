// Stand-in entry point for the virtual airline web site / SimBrief fetcher stand-in (see SiteServer),
// used because the real services cannot be reached here.
using System.Globalization;

namespace JetTrack.Stubs.Site;

internal static class Program
{
    // Usage: mono Site.exe [--port 8787] [--data path/to/site-data.json]
    private static int Main(string[] args)
    {
        var port = 8787;
        string? dataPath = null;
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i], CultureInfo.InvariantCulture);
            else if (args[i] == "--data") dataPath = args[++i];
        }

        if (dataPath is null)
        {
            // Beside the exe (copied on build), else in the project folder three levels up.
            var exeDir = AppDomain.CurrentDomain.BaseDirectory;
            dataPath = Path.Combine(exeDir, "site-data.json");
            if (!File.Exists(dataPath)) dataPath = Path.GetFullPath(Path.Combine(exeDir, "..", "..", "..", "site-data.json"));
        }

        using var server = new SiteServer(dataPath, port);
        server.Start();
        Console.WriteLine("Site stand-in listening on " + server.BaseUrl + " (data " + dataPath + ")");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
