/*
 * Android launcher activity that keeps the screen on and forces right-to-left layout. It applies
 * the m05.ttf asset font to native text views in a delayed pass after create and after each
 * resume.
 */
using Android.App;
using Android.Content.PM;

namespace BelvaRo;

/// <summary>
/// The listed configuration changes are handled by the running activity instead of recreating it,
/// so OnCreate does not rerun for them.
/// </summary>
[Activity(
    Theme = "@style/Maui.SplashTheme",
    MainLauncher = true,
    LaunchMode = LaunchMode.SingleTop,
    ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation
        | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize
        | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    private Android.Graphics.Typeface? _appFont;

    protected override void OnCreate(Android.OS.Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        Window?.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);

        if (Window != null)
        {
            Window.DecorView.LayoutDirection = Android.Views.LayoutDirection.Rtl;
        }

        // تحميل الخط
        try
        {
            // A missing asset is swallowed, leaving _appFont null so every later pass does
            // nothing.
            _appFont = Android.Graphics.Typeface.CreateFromAsset(
                Assets, "Fonts/m05.ttf");
        }
        catch { }

        // تطبيق الخط على كل الـ Views
        Window?.DecorView.PostDelayed(() => ApplyFontToAll(), 200);
    }

    protected override void OnResume()
    {
        base.OnResume();
        // تطبيق الخط مرة أخرى بعد أي تغيير في الـ UI
        Window?.DecorView.PostDelayed(() => ApplyFontToAll(), 150);
    }

    private void ApplyFontToAll()
    {
        if (_appFont == null || Window?.DecorView == null) return;
        try
        {
            SetTypeface(Window.DecorView, _appFont);
        }
        catch { }
    }

    /// <summary>
    /// Walks the tree depth-first: a TextView, including Button and EditText, gets the font, and a
    /// ViewGroup passes each non-null child down. Views added later keep their own font until the
    /// next pass.
    /// </summary>
    private static void SetTypeface(Android.Views.View view, Android.Graphics.Typeface font)
    {
        if (view is Android.Widget.TextView tv)
            tv.Typeface = font;

        else if (view is Android.Views.ViewGroup vg)
            for (int i = 0; i < vg.ChildCount; i++)
            {
                var child = vg.GetChildAt(i);
                if (child != null) SetTypeface(child, font);
            }
    }
}
