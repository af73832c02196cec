// Stand-in for the phone: starts the app as MAUI's platform layer would, and shows, taps and types
// on its pages the way a person does. No logic of the app is repeated here.
using System.Reflection;
using System.Text;
using Microsoft.Maui.Animations;

namespace BelvaRo.Host;

public sealed class HeadlessApp
{
    public MauiApp MauiApp { get; }
    public Window Window { get; }
    public Shell Shell => (Shell)Window.Page!;

    private HeadlessApp(MauiApp mauiApp, Window window)
    {
        MauiApp = mauiApp;
        Window = window;
    }

    /// <summary>Builds the app, opens its window, and shows the first tab.</summary>
    public static HeadlessApp Start() => HeadlessPlatform.Ui.Run(() =>
    {
        var mauiApp = MauiProgram.CreateMauiApp();
        var window = (Window)mauiApp.Services.GetRequiredService<IApplication>().CreateWindow(null);
        window.Handler = new WindowHandler(new MauiContext(mauiApp.Services));
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        var host = new HeadlessApp(mauiApp, window);
        host.ShowCurrentTab();
        return host;
    });

    public Page CurrentPage => HeadlessPlatform.Ui.Run(() => Shell.CurrentPage);

    // ── Commands ──────────────────────────────────────────────────────────────

    /// <summary>Runs one command line; false for an unknown command.</summary>
    public bool Execute(string line)
    {
        var command = line.Trim();
        var verb = command.Split(' ')[0];
        var rest = command[verb.Length..].Trim();
        var nameAndText = rest.Split(' ', 2);
        switch (verb)
        {
            case "tab": Tab(rest); break;
            case "tap": Tap(rest); break;
            case "type": Type(nameAndText[0], nameAndText.Length > 1 ? nameAndText[1] : ""); break;
            case "search": Search(); break;
            case "back": Back(); break;
            case "sleep": Sleep(); break;
            case "resume": Resume(); break;
            case "show": break;
            default: return false;
        }
        WaitIdle();
        return true;
    }

    public void Tab(string route) => HeadlessPlatform.Ui.Run(() =>
    {
        if (!Shell.Items.SelectMany(i => i.Items).SelectMany(s => s.Items).Any(c => c.Route == route))
            throw new ArgumentException($"no tab '{route}'");
        _ = Shell.GoToAsync("//" + route);
        ShowCurrentTab();
    });

    public void Tap(string target) => HeadlessPlatform.Ui.Run(() =>
    {
        var element = Find(target) ?? throw new ArgumentException($"nothing visible is called '{target}'");
        if (element is Button button)
        {
            ((IButtonController)button).SendClicked();
            return;
        }
        var (owner, tap) = FindTap(element);
        // The tap goes through TapGestureRecognizer's non-public SendTapped with no position
        // function, so unlike a finger on a phone it carries no tap position.
        typeof(TapGestureRecognizer)
            .GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!
            .CreateDelegate<Action<View, Func<IElement?, Point?>?>>(tap)(owner, null);
    });

    public void Type(string name, string text) => HeadlessPlatform.Ui.Run(() =>
    {
        var input = Find(name) as InputView ?? throw new ArgumentException($"no Entry or SearchBar '{name}'");
        // The whole text is set at once, so TextChanged fires once with the final text, not once
        // for each keystroke as when a person types.
        input.Text = text;
    });

    public void Search() => HeadlessPlatform.Ui.Run(() =>
    {
        var bar = Visible(CurrentPage).OfType<SearchBar>().FirstOrDefault()
                  ?? throw new InvalidOperationException("no search bar is shown");
        ((ISearchBarController)bar).OnSearchButtonPressed();
    });

    public void Back() => HeadlessPlatform.Ui.Run(() =>
    {
        _ = Shell.Navigation.PopAsync();
    });

    public void Sleep() => HeadlessPlatform.Ui.Run(() =>
    {
        ((IWindow)Window).Deactivated();
        ((IWindow)Window).Stopped();
    });

    public void Resume() => HeadlessPlatform.Ui.Run(() =>
    {
        ((IWindow)Window).Resumed();
        ((IWindow)Window).Activated();
    });

    /// <summary>
    /// Waits until no running ActivityIndicator is shown and no animation runs, and at least long
    /// enough for the page's short delays to run; at most 30 s.
    /// </summary>
    public void WaitIdle()
    {
        var animations = Window.Handler!.MauiContext!.Services.GetRequiredService<IAnimationManager>();
        var start = DateTime.UtcNow;
        do Thread.Sleep(100);
        while (DateTime.UtcNow - start < TimeSpan.FromMilliseconds(700)
               || (DateTime.UtcNow - start < TimeSpan.FromSeconds(30)
                   && HeadlessPlatform.Ui.Run(() => animations.Ticker.IsRunning
                       || Visible(CurrentPage).OfType<ActivityIndicator>().Any(a => a.IsRunning))));
    }

    private void ShowCurrentTab()
    {
        var content = Shell.CurrentItem.CurrentItem.CurrentItem;
        ((IShellContentController)content).GetOrCreateContent();
    }

    // ── Finding elements ──────────────────────────────────────────────────────

    /// <summary>The visible elements of the page in order, a parent before its children.</summary>
    private static IEnumerable<Element> Visible(Element element)
    {
        if (element is VisualElement { IsVisible: false }) yield break;
        yield return element;
        foreach (var child in Children(element))
            foreach (var e in Visible(child))
                yield return e;
    }

    private static IEnumerable<Element> Children(Element element) => element switch
    {
        ContentPage page => page.Content is { } c ? new[] { c } : [],
        ContentView view => view.Content is { } c ? new[] { c } : [],
        ScrollView scroll => scroll.Content is { } c ? new[] { c } : [],
        Layout layout => layout.Children.OfType<Element>(),
        _ => [],
    };

    /// <summary>The x:Name of each named element of the page, from its generated fields.</summary>
    private static Dictionary<Element, string> Names(Page page) =>
        page.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Select(f => (Field: f, Value: f.GetValue(page) as Element))
            .Where(x => x.Value is not null)
            .GroupBy(x => x.Value!)
            .ToDictionary(g => g.Key, g => g.First().Field.Name);

    private Element? Find(string target)
    {
        var page = CurrentPage;
        var named = Names(page).FirstOrDefault(n => n.Value == target).Key;
        if (named is not null) return named;
        return Visible(page).FirstOrDefault(e =>
            (e is Label l && l.Text?.Trim() == target) || (e is Button b && b.Text?.Trim() == target));
    }

    private static (View Owner, TapGestureRecognizer Tap) FindTap(Element element)
    {
        foreach (var e in Visible(element).Concat(Ancestors(element)))
            if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
                return (view, tap);
        throw new InvalidOperationException("nothing there can be tapped");
    }

    private static IEnumerable<Element> Ancestors(Element element)
    {
        for (var e = element.Parent; e is not null; e = e.Parent) yield return e;
    }

    // ── The page as text ──────────────────────────────────────────────────────

    public string Render() => HeadlessPlatform.Ui.Run(() =>
    {
        var page = CurrentPage;
        var text = new StringBuilder();
        var tabs = Shell.Items.SelectMany(i => i.Items).Select(s =>
            s == Shell.CurrentItem.CurrentItem ? $"[{s.Title}]" : s.Title);
        text.AppendLine("tabs: " + string.Join("  ", tabs));
        text.AppendLine($"== {page.Title} ==");
        Write(page, Names(page), text);
        return text.ToString();
    });

    private static void Write(Element element, Dictionary<Element, string> names, StringBuilder text)
    {
        if (element is VisualElement { IsVisible: false }) return;
        switch (element)
        {
            case Label label:
                if (!string.IsNullOrEmpty(label.Text)) text.AppendLine(OneLine(label.Text));
                return;
            case Button button:
                text.AppendLine($"[{OneLine(button.Text)}]");
                return;
            case InputView input:
                var name = names.TryGetValue(input, out var n) ? n : input.GetType().Name;
                var shown = string.IsNullOrEmpty(input.Text) ? $"({input.Placeholder})"
                    : input is Entry { IsPassword: true } ? new string('•', input.Text.Length) : input.Text;
                text.AppendLine($"{name}: {shown}");
                return;
            case Grid grid when grid.ColumnDefinitions.Count > 1:
                foreach (var row in grid.Children.OfType<View>().Where(v => v.IsVisible)
                             .GroupBy(Grid.GetRow).OrderBy(g => g.Key))
                    text.AppendLine(string.Join(" | ", row.OrderBy(Grid.GetColumn).Select(CellText)));
                return;
            case CollectionView list:
                var items = (list.ItemsSource as System.Collections.IEnumerable)?.Cast<object>().ToList() ?? [];
                if (items.Count == 0 && list.EmptyView is Element empty) Write(empty, names, text);
                foreach (var item in items)
                {
                    var row = (View)list.ItemTemplate.CreateContent();
                    row.BindingContext = item;
                    Write(row, names, text);
                }
                return;
        }
        foreach (var child in Children(element)) Write(child, names, text);
    }

    private static string CellText(View cell) => string.Join(" ", Visible(cell).Select(e => e switch
    {
        Label l => OneLine(l.Text),
        Button b => $"[{OneLine(b.Text)}]",
        Image { Source: UriImageSource s } => s.Uri?.ToString() ?? "",
        _ => null,
    }).Where(t => !string.IsNullOrEmpty(t)));

    private static string OneLine(string? text) => (text ?? "").Replace("\n", " ⏎ ");
}
