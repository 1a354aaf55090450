using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mint.Client;

namespace Airwave.Ui;

/// <summary>
/// Where the licence stands, a key to activate, the shop, and an update waiting to be installed. While the trial is
/// over this is the only page the window shows, so everything needed to carry on is here.
/// </summary>
public sealed class LicencePage : PageBase
{
    public override string Title => "Licence";

    private readonly TextBlock _state = Kit.T("", 18, null, bold: true);
    private readonly TextBlock _message = Kit.T("", 13, Kit.Dim, wrap: true);
    private readonly TextBlock _version = Kit.T("", 12, Kit.Faint);
    private readonly TextBox _key = new() { Width = 320 };
    private readonly Button _activate = Kit.Ghost("Activate");
    private readonly TextBlock _result = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly Button _buy = Kit.Ghost("Buy a licence"), _manage = Kit.Ghost("Manage licence");
    private readonly TextBlock _update = Kit.T("", 14, null, bold: true);
    private readonly Button _install = Kit.Ghost("Install");
    private readonly TextBlock _installNote = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly Border _keyCard, _updateCard;

    public LicencePage()
    {
        _activate.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Kit.OpenLink(Licensing.StoreUrl);
        _manage.Click += (_, _) => Kit.OpenLink(Licensing.ManageUrl);
        _install.Click += async (_, _) => await Install();

        _keyCard = Kit.Titled("Licence key", Kit.Stack(10,
            Kit.T("Enter the licence key you were sent after buying Airwave. This PC then keeps scanning, logging and alerting.",
                12.5, Kit.Dim, wrap: true),
            Kit.Across(10, _key, _activate),
            _result));
        _updateCard = Kit.Titled("Update", Kit.Stack(10, _update, Kit.Across(12, _install, _installNote)));
        Content = Kit.Stack(14,
            Kit.Titled("Licence", Kit.Stack(6, _state, _message, _version)),
            _updateCard,
            _keyCard,
            Kit.Across(12, _buy, _manage));

        // An answer from the licence server, or a key entered here, redraws the page at once.
        Licensing.Changed += Redraw;
    }

    public override void Shown() => Redraw();

    public override void Update(LiveData d) => Redraw();

    private void Redraw()
    {
        var s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        _state.Foreground = s.CanRun ? Kit.Good : Kit.Bad;
        _message.Text = s.Message;
        _message.Visibility = s.Message == "" ? Visibility.Collapsed : Visibility.Visible;
        _version.Text = "Airwave " + Licensing.Version;

        // Once licensed there is no key to enter and nothing to buy, only the licence to manage.
        bool licensed = s.State == LicenceState.Licensed;
        _keyCard.Visibility = _buy.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _manage.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;

        var update = Licensing.PendingUpdate;
        _updateCard.Visibility = update == null ? Visibility.Collapsed : Visibility.Visible;
        if (update != null) _update.Text = $"Airwave {update.Version} is available";
    }

    private void Say(TextBlock note, SolidColorBrush colour, string text)
    {
        note.Foreground = colour;
        note.Text = text;
    }

    private async Task Activate()
    {
        // The button is off while a request runs; Enter in the box is turned away the same way.
        if (!_activate.IsEnabled) return;
        var key = _key.Text.Trim();
        if (key == "") { Say(_result, Kit.Bad, "Enter your licence key first."); _key.Focus(); return; }

        _activate.IsEnabled = false;
        Say(_result, Kit.Dim, "Checking the key…");
        try
        {
            var r = await Licensing.Client.ActivateAsync(key);
            // Set raises Changed, and the window unlocks by itself when the trial was over.
            if (r.Success) { Licensing.Set(r.Status); Say(_result, Kit.Good, "Activated. Thank you for buying Airwave."); }
            else Say(_result, Kit.Bad, r.Message);
        }
        catch (MintUnreachableException)
        {
            Say(_result, Kit.Bad, "The licence server could not be reached. Check this PC's internet connection and try again.");
        }
        finally { _activate.IsEnabled = true; }
    }

    private async Task Install()
    {
        if (Licensing.PendingUpdate is not { } update) return;
        _install.IsEnabled = false;
        Say(_installNote, Kit.Dim, "Downloading and installing…");
        try
        {
            await Licensing.Client.InstallUpdateAsync(update);
            // The installed update takes this copy's place once it has closed.
            App.QuitForUpdate();
        }
        catch (Exception ex)
        {
            Say(_installNote, Kit.Bad, "The update could not be installed: " + ex.Message);
            _install.IsEnabled = true;
        }
    }
}
