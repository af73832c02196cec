/*
 * Builds the MAUI host with the app, toolkit, fonts and two singleton services. It then gives the
 * built service provider to ServiceHelper and routes unhandled and unobserved task exceptions to
 * CrashReporter.
 */
using BelvaRo.Helpers;
using BelvaRo.Services;
using CommunityToolkit.Maui;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.Hosting;

namespace BelvaRo;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        CrashReporter.Save("MauiProgram", "CreateMauiApp started");

        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf",  "OpenSansRegular");
                fonts.AddFont("OpenSans-SemiBold.ttf", "OpenSansSemiBold");
                // This is the same m05.ttf that MainActivity loads from assets for native views.
                fonts.AddFont("m05.ttf", "AppFont");
            });

        CrashReporter.Save("MauiProgram", "Registering services");

        builder.Services.AddSingleton<MySqlService>();

        // Registered as a singleton, so the instance App receives lives for the whole app.
        builder.Services.AddSingleton<ConnectionManager>();

        CrashReporter.Save("MauiProgram", "Building app");

        var app = builder.Build();

        CrashReporter.Save("MauiProgram", "Initializing ServiceHelper");
        // Must come after Build, which is what creates app.Services.
        ServiceHelper.Initialize(app.Services);

        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            CrashReporter.Save("UnhandledException", e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "unknown"));

        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            CrashReporter.Save("UnobservedTask", e.Exception);
            e.SetObserved();
        };

        CrashReporter.Save("MauiProgram", "CreateMauiApp completed OK");
        return app;
    }
}
