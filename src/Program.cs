using Airwave.Core;

namespace Airwave;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        int i;

        // Entering a key from the command line.
        if ((i = Array.IndexOf(args, "--activate")) >= 0 && i + 1 < args.Length)
        {
            var r = Licensing.Client.ActivateAsync(args[i + 1]).GetAwaiter().GetResult();
            Log.Write("Activate: " + (r.Success ? "ok" : r.Error) + " - " + r.Message);
            return r.Success ? 0 : 1;
        }

        // Cheap, so it can be run before starting the app at all, or by hand to see why it won't open.
        if (args.Contains("--licence"))
        {
            var s = Licensing.Status;
            Log.Write($"Licence: {Licensing.ShortLabel(s)} | may run: {s.CanRun} | {s.Message}");
            // Exit code 2 means the app may not run, the same code the refused commands below
            // return.
            return s.CanRun ? 0 : 2;
        }

        // Pressed on the old PC before it is decommissioned, so the activation is released rather
        // than sitting against it.
        if (args.Contains("--deactivate"))
        {
            bool ok = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
            Log.Write("Deactivate: " + (ok ? "ok" : "the licence server could not be reached"));
            return ok ? 0 : 1;
        }

        // Runs the self test and writes its report to the given file.
        if ((i = Array.IndexOf(args, "--selftest")) >= 0 && i + 1 < args.Length)
        {
            var (ok, report) = SelfTest.Run();
            File.WriteAllLines(args[i + 1], report);
            return ok ? 0 : 1;
        }

        // Builds a review history without Wi-Fi; for screenshots and touring the app.
        if ((i = Array.IndexOf(args, "--seed-demo")) >= 0 && i + 1 < args.Length
            && int.TryParse(args[i + 1], out int days))
        {
            // Demo data is not written without a licence.
            if (!Licensing.Full) return 2;
            using var db = new Db();
            Log.Write("Demo: " + Demo.Seed(db, Math.Clamp(days, 1, 60)));
            return 0;
        }

        // --scan writes what the adapter hears, --export writes the log to CSV; both need a licence.
        if ((args.Contains("--scan") || args.Contains("--export")) && !Licensing.Full)
        {
            Log.Write("Command line: refused, the trial has ended and there is no licence.");
            return 2;
        }

        if ((i = Array.IndexOf(args, "--scan")) >= 0 && i + 1 < args.Length)
        {
            var src = Recorder.Source;
            var (ads, err) = src.Adapters();
            // The connected adapter is preferred, otherwise the first one listed.
            var ad = ads.FirstOrDefault(a => a.Connected) ?? ads.FirstOrDefault();
            object report;
            if (ad == null)
            {
                // An empty error from the adapter list still reports as "adapter", so the file
                // never holds an empty error when no adapter is found.
                report = new { error = err == "" ? Problem.NoAdapter : err };
            }
            else
            {
                src.RequestScan(ad.Id);
                // Simulated data is ready at once, so only a real adapter is waited for.
                if (!src.Simulated) Thread.Sleep(4500);      // let the adapter finish listening
                var r = src.Read(ad.Id);
                report = new
                {
                    simulated = src.Simulated,
                    adapter = ad.Name,
                    error = r.Problem,
                    link = src.Current(ad.Id),
                    networks = r.Networks.OrderByDescending(n => n.Rssi),
                };
            }
            File.WriteAllText(args[i + 1], System.Text.Json.JsonSerializer.Serialize(
                report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }

        if ((i = Array.IndexOf(args, "--export")) >= 0 && i + 1 < args.Length)
        {
            string dir = args[i + 1];
            Directory.CreateDirectory(dir);
            using var db = new Db();
            // Zero to long.MaxValue shifted right by two covers every stored time; the shift
            // leaves headroom for arithmetic on the upper bound without overflow.
            long min = 0, max = long.MaxValue >> 2;
            int a = Export.Samples(db, min, max, Path.Combine(dir, "airwave-connection.csv"));
            int b = Export.Events(db, min, max, Path.Combine(dir, "airwave-events.csv"));
            int c = Export.Outages(db, min, max, Path.Combine(dir, "airwave-dropouts.csv"));
            int d = Export.Measures(db, Path.Combine(dir, "airwave-rooms.csv"));
            Log.Write($"Export: {a} readings, {b} events, {c} drop-outs and {d} room measurements to {dir}.");
            return 0;
        }

        // With no command-line switch handled above, the normal window app starts.
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
