using Android.App;
using Android.Runtime;

namespace BelvaRo;

/// <summary>
/// The Android start: MAUI builds the app here and then launches MainActivity, the main launcher.
/// </summary>
[Application]
public class MainApplication : MauiApplication
{
    public MainApplication(IntPtr handle, JniHandleOwnership ownership)
        : base(handle, ownership)
    {
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
