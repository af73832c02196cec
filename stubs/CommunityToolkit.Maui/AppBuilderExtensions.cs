// Stand-in for the CommunityToolkit.Maui package, which is not served here: only the one call that
// MauiProgram makes. The Android build uses the real package instead.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
