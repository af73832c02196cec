using Microsoft.Extensions.DependencyInjection;

namespace BelvaRo.Helpers;

/// <summary>
/// Gives pages that are not built through DI the app's services.
/// </summary>
public static class ServiceHelper
{
    private static IServiceProvider? _services;

    public static void Initialize(IServiceProvider services) => _services = services;

    public static T Get<T>() where T : notnull =>
        (_services ?? throw new InvalidOperationException("ServiceHelper.Initialize has not run."))
            .GetRequiredService<T>();
}
