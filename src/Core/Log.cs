namespace Airwave.Core;

// A small file of what went wrong, kept with everything else in the folder the app uses for its
// data on this computer.
public static class Log
{
    static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                // The folder is made on every write, so logging works even if it has been deleted.
                Paths.EnsureDataDir();
                var fi = new FileInfo(Paths.LogFile);
                // Once the file is over about 2 MB it is deleted and started again, instead of
                // being trimmed, so older lines are lost.
                if (fi.Exists && fi.Length > 2_000_000) fi.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
