/*
 * Loads the MySQL connection fields and the sync interval from device preferences into the page,
 * falling back to the current AppSettings values when nothing has been saved. Save validates the
 * host and port, writes every field to preferences, then copies those preferences into the static
 * AppSettings. Test Connection writes the unsaved field text into AppSettings just for the probe,
 * then restores the earlier values. Because the AppSettings copy step is static, it can run
 * without a page instance.
 */
using BelvaRo.Config;
using BelvaRo.Helpers;
using BelvaRo.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace BelvaRo.Views;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Resolved once in the constructor and used only by the connection test.
    /// </summary>
    private readonly MySqlService _mysql;

    // ── Preference keys ──────────────────────────────────────
    private const string KeyHost     = "db_host";
    /// <summary>
    /// These keys are shared by loading, saving and ApplyToAppSettings, so renaming one orphans the
    /// stored value and falls back to defaults.
    /// </summary>
    private const string KeyPort     = "db_port";
    private const string KeyDatabase = "db_name";
    private const string KeyUser     = "db_user";
    private const string KeyPassword = "db_password";
    private const string KeySync     = "sync_interval";

    public SettingsPage()
    {
        InitializeComponent();
        _mysql = ServiceHelper.Get<MySqlService>();

        // Fields are filled once, at construction, so preferences changed later are not shown
        // until a new page is created.
        LoadSavedSettings();
    }

    // ═══════════════════════════════════════════════════════════
    //  ── Load saved values into fields ───────────────────────
    // ═══════════════════════════════════════════════════════════

    private void LoadSavedSettings()
    {
        // Preferences.Get returns the fallback when the key is absent, so on first run the fields
        // show the AppSettings values; port and interval are stored as strings, hence the ToString
        // calls.
        HostEntry.Text         = Preferences.Get(KeyHost,     AppSettings.MySqlHost);
        PortEntry.Text         = Preferences.Get(KeyPort,     AppSettings.MySqlPort.ToString());
        DatabaseEntry.Text     = Preferences.Get(KeyDatabase, AppSettings.MySqlDatabase);
        UserEntry.Text         = Preferences.Get(KeyUser,     AppSettings.MySqlUser);
        PasswordEntry.Text     = Preferences.Get(KeyPassword, AppSettings.MySqlPassword);
        SyncIntervalEntry.Text = Preferences.Get(KeySync,     AppSettings.SyncIntervalSeconds.ToString());
    }

    // ═══════════════════════════════════════════════════════════
    //  ── Save ─────────────────────────────────────────────────
    // ═══════════════════════════════════════════════════════════

    private async void Save_Clicked(object sender, EventArgs e)
    {
        // Only host and port are checked; database, user, password and sync interval are saved as
        // typed.
        if (string.IsNullOrWhiteSpace(HostEntry.Text))
        {
            await DisplayAlert("Validation", "Host / IP cannot be empty.", "OK");
            return;
        }

        // An empty or non-numeric entry fails TryParse, and the range test rejects values such as
        // 0 or 70000, while "3306" passes.
        if (!int.TryParse(PortEntry.Text, out int port) || port is < 1 or > 65535)
        {
            await DisplayAlert("Validation", "Port must be 1–65535.", "OK");
            return;
        }

        // Persist to device storage
        Preferences.Set(KeyHost,     HostEntry.Text.Trim());
        // int.TryParse accepts surrounding whitespace, so " 3306 " passes validation and is stored
        // trimmed as "3306".
        Preferences.Set(KeyPort,     PortEntry.Text.Trim());
        Preferences.Set(KeyDatabase, DatabaseEntry.Text?.Trim() ?? "");
        Preferences.Set(KeyUser,     UserEntry.Text?.Trim() ?? "");
        Preferences.Set(KeyPassword, PasswordEntry.Text ?? "");
        // The interval is not validated; text like "abc" is saved, and ApplyToAppSettings later
        // turns it into 30.
        Preferences.Set(KeySync,     SyncIntervalEntry.Text?.Trim() ?? "30");

        // Apply immediately to AppSettings
        ApplyToAppSettings();

        await DisplayAlert("Saved", "Settings saved. Takes effect on next sync.", "OK");
        HideStatus();
    }

    // ═══════════════════════════════════════════════════════════
    //  ── Test Connection ──────────────────────────────────────
    // ═══════════════════════════════════════════════════════════

    private async void TestConnection_Clicked(object sender, EventArgs e)
    {
        SetLoading(true);
        HideStatus();

        // Temporarily apply fields so test uses current text box values
        var prev = (AppSettings.MySqlHost, AppSettings.MySqlPort,
                    AppSettings.MySqlDatabase, AppSettings.MySqlUser,
                    AppSettings.MySqlPassword);

        // The earlier values were captured in prev; an unparsable port is tested as 3306 instead
        // of blocking the probe.
        AppSettings.MySqlHost     = HostEntry.Text?.Trim() ?? "";
        AppSettings.MySqlPort     = int.TryParse(PortEntry.Text, out var p) ? p : 3306;
        AppSettings.MySqlDatabase = DatabaseEntry.Text?.Trim() ?? "";
        AppSettings.MySqlUser     = UserEntry.Text?.Trim() ?? "";
        AppSettings.MySqlPassword = PasswordEntry.Text ?? "";

        bool ok = await _mysql.TestConnectionAsync();

        // Restore the previous values after the probe
        (AppSettings.MySqlHost, AppSettings.MySqlPort,
         AppSettings.MySqlDatabase, AppSettings.MySqlUser,
         AppSettings.MySqlPassword) = prev;

        SetLoading(false);
        // The tuple carries both the message and its colour into ShowStatus.
        ShowStatus(ok
            ? ("✓ Connected successfully!", Colors.Green)
            : ("✕ Cannot connect. Check IP and credentials.", Colors.Red));
    }

    // ═══════════════════════════════════════════════════════════
    //  ── Static helper: push saved prefs into AppSettings ────
    // ═══════════════════════════════════════════════════════════

    public static void ApplyToAppSettings()
    {
        AppSettings.MySqlHost     = Preferences.Get(KeyHost,     AppSettings.MySqlHost);
        // Unlike the string settings, port and interval do not keep the current AppSettings value:
        // a missing or unparsable entry resets them to 3306 and 30.
        AppSettings.MySqlPort     = int.TryParse(Preferences.Get(KeyPort, "3306"), out var p) ? p : 3306;
        AppSettings.MySqlDatabase = Preferences.Get(KeyDatabase, AppSettings.MySqlDatabase);
        AppSettings.MySqlUser     = Preferences.Get(KeyUser,     AppSettings.MySqlUser);
        AppSettings.MySqlPassword = Preferences.Get(KeyPassword, AppSettings.MySqlPassword);
        // For example, a stored "45" gives 45, and an empty string gives 30.
        AppSettings.SyncIntervalSeconds =
            int.TryParse(Preferences.Get(KeySync, "30"), out var s) ? s : 30;
    }

    // ═══════════════════════════════════════════════════════════
    //  ── Status helpers ────────────────────────────────────────
    // ═══════════════════════════════════════════════════════════

    private void SetLoading(bool loading)
    {
        Spinner.IsRunning = loading;
        Spinner.IsVisible = loading;
    }

    private void ShowStatus((string msg, Color color) s)
    {
        StatusLabel.Text       = s.msg;
        StatusLabel.TextColor  = s.color;
        // The frame uses the same colour at 10% alpha, tinting its background green or red to
        // match the text.
        StatusFrame.BackgroundColor = s.color.WithAlpha(0.1f);
        StatusFrame.IsVisible  = true;
    }

    /// <summary>
    /// Called after saving and before each test, so an old test result does not stay on screen.
    /// </summary>
    private void HideStatus() => StatusFrame.IsVisible = false;
}
