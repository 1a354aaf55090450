using System.Globalization;
using Airwave.Core;
using Xunit;

// Environment variables, Licensing and Recorder's static Source are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Airwave.Tests;

/// <summary>Each test gets its own data folder and simulation control file, and the simulation is on before
/// Recorder is first touched.</summary>
public abstract class TestEnv : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "airwave-test-" + Guid.NewGuid().ToString("N"));
    protected string ControlFile => Path.Combine(Dir, "sim.txt");

    protected TestEnv()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("AIRWAVE_DATA_DIR", Dir);
        Environment.SetEnvironmentVariable("AIRWAVE_SIM", "1");
        Environment.SetEnvironmentVariable("AIRWAVE_SIM_FILE", ControlFile);
        Environment.SetEnvironmentVariable("AIRWAVE_FAST", null);
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    }

    /// <summary>Steers the simulation: key=value lines.</summary>
    protected void Control(params string[] lines) => File.WriteAllLines(ControlFile, lines);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("AIRWAVE_DATA_DIR", null);
        Environment.SetEnvironmentVariable("AIRWAVE_SIM_FILE", null);
        Environment.SetEnvironmentVariable("AIRWAVE_FAST", null);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    protected const long All = long.MaxValue >> 2;
}
