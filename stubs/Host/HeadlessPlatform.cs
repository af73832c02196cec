// Stand-in for MAUI's platform layer, which plain net10.0 lacks: one UI thread with its dispatcher,
// Preferences in memory, and a window handler that carries the app's MauiContext.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace BelvaRo.Host;

/// <summary>
/// The UI thread: work posted to it runs in order on one thread, which is also the
/// SynchronizationContext there, so awaits in the pages come back to it.
/// </summary>
public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public UiThread()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    private void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            // An exception that escapes an event handler would end the app on a phone; here it
            // is reported and the UI thread goes on.
            try { work(); }
            catch (Exception ex) { Console.Error.WriteLine($"unhandled on the UI thread: {ex}"); }
        }
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("No timers in the headless host.");

    public IDispatcher? GetForCurrentThread() => this;

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state) => Run(() => d(state));

    public void Run(Action action) => Run(() => { action(); return 0; });

    /// <summary>Runs the function on the UI thread and waits for its result.</summary>
    public T Run<T>(Func<T> func)
    {
        if (!IsDispatchRequired) return func();
        var done = new TaskCompletionSource<T>();
        Dispatch(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task.GetAwaiter().GetResult();
    }
}

/// <summary>Preferences kept in memory for the life of the process.</summary>
public sealed class MemoryPreferences : IPreferences
{
    private readonly ConcurrentDictionary<(string?, string), object?> _values = new();

    public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey((sharedName, key));

    public void Remove(string key, string? sharedName = null) => _values.TryRemove((sharedName, key), out _);

    public void Clear(string? sharedName = null)
    {
        foreach (var key in _values.Keys.Where(k => k.Item1 == sharedName)) _values.TryRemove(key, out _);
    }

    public void Set<T>(string key, T value, string? sharedName = null) => _values[(sharedName, key)] = value;

    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        _values.TryGetValue((sharedName, key), out var value) && value is T typed ? typed : defaultValue;
}

/// <summary>The window's handler: no platform view, only the MauiContext that pages look up.</summary>
public sealed class WindowHandler : ElementHandler<IElement, object>
{
    public WindowHandler(IMauiContext context) : base(new PropertyMapper<IElement, WindowHandler>())
    {
        SetMauiContext(context);
    }

    protected override object CreatePlatformElement() => new();
}

public static class HeadlessPlatform
{
    public static readonly UiThread Ui = new();
    public static readonly MemoryPreferences Preferences = new();

    static HeadlessPlatform()
    {
        DispatcherProvider.SetCurrent(Ui);
        typeof(Microsoft.Maui.Storage.Preferences)
            .GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object?[] { Preferences });
    }
}
