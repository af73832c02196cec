/*
 * Creates the app and its window and ties the shared ConnectionManager to the lifecycle: connect
 * once the window exists, close on sleep, reopen on resume. On window creation, any text returned
 * by CrashReporter.PopLastCrash is first shown in an alert.
 */
using BelvaRo.Helpers;
using BelvaRo.Services;
using BelvaRo.Views;

namespace BelvaRo;

public partial class App : Application
{
    /// <summary>
    /// Injected singleton; the window, sleep and resume handlers all use this one instance.
    /// </summary>
    private readonly ConnectionManager _connMgr;

    public App(ConnectionManager connMgr)
    {
        CrashReporter.Save("App", "Constructor started");
        try
        {
            InitializeComponent();
            _connMgr = connMgr;
            Current!.UserAppTheme = AppTheme.Unspecified;
            CrashReporter.Save("App", "Applying settings");
            SettingsPage.ApplyToAppSettings();
            CrashReporter.Save("App", "Constructor completed OK");
        }
        catch (Exception ex)
        {
            CrashReporter.Save("App.Constructor", ex);
            throw;
        }
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        CrashReporter.Save("App", "CreateWindow started");
        try
        {
            var shell  = new AppShell();
            var window = new Window(shell);

            window.Created += async (s, e) =>
            {
                var crash = CrashReporter.PopLastCrash();
                if (crash is not null)
                {
                    // Waits 800 ms after the Created event, then raises the alert on the main
                    // thread, where UI calls must run.
                    await Task.Delay(800);
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                        await shell.DisplayAlert("⚠ Previous session crashed", crash, "OK"));
                }

                // If an alert was shown, this line and the preconnect below wait until the user
                // dismisses it; the preconnect is not awaited and swallows any error.
                CrashReporter.Save("App", "Window created OK — app is running");

                // Preconnect DB
                _ = Task.Run(async () => { try { await _connMgr.GetConnectionAsync(); } catch { } });
            };

            CrashReporter.Save("App", "CreateWindow completed");
            return window;
        }
        catch (Exception ex)
        {
            CrashReporter.Save("App.CreateWindow", ex);
            throw;
        }
    }

    protected override void OnStart()
    {
        CrashReporter.Save("App", "OnStart");
        base.OnStart();
    }

    protected override void OnSleep()
    {
        CrashReporter.Save("App", "OnSleep");
        // The close runs on the thread pool without being awaited, so OnSleep returns at once; its
        // exceptions are discarded.
        base.OnSleep();

        // Close DB connection when app goes to background
        _ = Task.Run(async () => { try { await _connMgr.CloseAsync(); } catch { } });
    }

    protected override void OnResume()
    {
        CrashReporter.Save("App", "OnResume");
        // Reopen runs the same way, unawaited and with errors discarded.
        base.OnResume();

        // Re-open DB connection when app comes back to foreground
        _ = Task.Run(async () => { try { await _connMgr.ReopenAsync(); } catch { } });
    }
}
