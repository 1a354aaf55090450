namespace Airwave.Core;

// Switches used while developing. Each only bites when the environment asks, so the shipped app
// behaves as it always has.
public static class Dev
{
    // AIRWAVE_SIM: run against a simulation instead of the real adapter.
    //   set to anything but 0 ..... the simulation
    //   unset or 0 ................ the real adapter
    public static bool Sim
    {
        get
        {
            var v = Environment.GetEnvironmentVariable("AIRWAVE_SIM");
            // Any value except "0" switches the simulation on, "false" included.
            return v is { Length: > 0 } && v != "0";
        }
    }

    // AIRWAVE_SIM_FILE: the recording the simulation plays back, null when unset.
    public static string? SimFile
    {
        get
        {
            var v = Environment.GetEnvironmentVariable("AIRWAVE_SIM_FILE");
            return v is { Length: > 0 } ? v : null;
        }
    }

    // AIRWAVE_FAST=1: scan faster, so an alert can be watched arriving without waiting for the
    // next pass.
    public static bool Fast => Environment.GetEnvironmentVariable("AIRWAVE_FAST") == "1";
}
