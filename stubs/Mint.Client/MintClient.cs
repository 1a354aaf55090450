// A STAND-IN for the maker's licence client and its licence server, which can't be had here.
// It is written from Airwave's calls alone and holds only what they use. The trial is counted
// for real; the server part refuses every key, holds no licence for this PC and offers no update,
// so nothing here ever makes the app Licensed.
using System.Globalization;
using Microsoft.Win32;

namespace Mint.Client;

public enum LicenceState { Unknown, Trial, Licensed, Expired, Revoked, Unverifiable, Superseded }

/// <summary>What the app may do. Only a licence, or a trial with days left, lets it run.</summary>
public sealed record LicenceStatus(LicenceState State, string Message, int TrialDaysLeft = 0)
{
    public bool CanRun => State == LicenceState.Licensed || (State == LicenceState.Trial && TrialDaysLeft > 0);
}

public sealed record UpdateInfo(string Version);

public sealed record ActivationResult(bool Success, string Error, string Message, LicenceStatus Status);

public sealed record RefreshResult(LicenceStatus Status);

public sealed record UpdateCheck(UpdateInfo? Update);

public sealed class MintUnreachableException(string message) : Exception(message);

public sealed class MintOptions
{
    public string ServerUrl { get; set; } = "";
    public string Product { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public DateOnly ReleasedOn { get; set; }
    public string LicencePublicKey { get; set; } = "";
    public string ReleasePublicKey { get; set; } = "";
    public int TrialDays { get; set; }
    public string DataDirectory { get; set; } = "";
    public string TrialRegistryKey { get; set; } = "";
    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
}

public sealed class MintClient(MintOptions options)
{
    const string StartValue = "TrialStarted";

    /// <summary>The trial, counted from its first day. The start lives in the registry, not the
    /// data folder, so a new data folder does not start the trial again.</summary>
    public LicenceStatus GetStatus()
    {
        var now = options.Clock();
        using var key = Registry.CurrentUser.CreateSubKey(options.TrialRegistryKey);
        if (key.GetValue(StartValue) is not string saved
            || !DateTimeOffset.TryParse(saved, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var start))
        {
            start = now;
            key.SetValue(StartValue, now.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        }
        int left = options.TrialDays - Math.Max(0, (int)Math.Floor((now - start).TotalDays));
        return left > 0
            ? new LicenceStatus(LicenceState.Trial, $"The free trial has {left} day{(left == 1 ? "" : "s")} left.", left)
            : new LicenceStatus(LicenceState.Expired, "The free trial has ended.");
    }

    /// <summary>The stand-in server refuses every key.</summary>
    public Task<ActivationResult> ActivateAsync(string key) => Task.FromResult(new ActivationResult(false, "refused",
        "The licence server did not accept this key.", GetStatus()));

    /// <summary>Nothing is activated on this PC, so there is nothing to release.</summary>
    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    /// <summary>The server holds no licence for this PC, so the trial is the answer.</summary>
    public Task<RefreshResult> RefreshAsync() => Task.FromResult(new RefreshResult(GetStatus()));

    /// <summary>The stand-in server offers no update.</summary>
    public Task<UpdateCheck> CheckForUpdateAsync() => Task.FromResult(new UpdateCheck(null));

    /// <summary>There is no update server to download from.</summary>
    public Task InstallUpdateAsync(UpdateInfo update) =>
        Task.FromException(new MintUnreachableException("There is no update server to download Airwave " + update.Version + " from."));
}
