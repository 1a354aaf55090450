namespace Airwave.Core;

// Where the database file and the log live.
public static class Paths
{
    // Where the customer's data, the database and the log file, are kept. Left alone, this is
    // the app's own folder for their account. Setting AIRWAVE_DATA_DIR points it somewhere else.
    public static string DataDir
    {
        get
        {
            var over = Environment.GetEnvironmentVariable("AIRWAVE_DATA_DIR");
            // An empty variable counts as unset.
            if (!string.IsNullOrEmpty(over)) return over;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Airwave");
        }
    }
    public static bool Overridden => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AIRWAVE_DATA_DIR"));
    public static string DbFile => Path.Combine(DataDir, "airwave.db");
    public static string LogFile => Path.Combine(DataDir, "airwave.log");

    // Where the licence data is kept, with the rest of the app's data.
    public static string LicenceDir => Path.Combine(DataDir, "Licence");

    public static void EnsureDataDir()
    {
        // Does nothing if the folder is already there.
        Directory.CreateDirectory(DataDir);
    }
}
