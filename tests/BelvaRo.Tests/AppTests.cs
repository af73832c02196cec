/*
 * Runs the app headless against a real database and drives its pages through the same commands a
 * person would use. The results are checked on the page as rendered text. xUnit builds a new
 * AppTests for each test, so the constructor resets the three tables before every test. StartApp
 * then saves connection preferences into the in-memory store before starting the app, so the app
 * picks them up at start as it would on a phone. Tests that change settings rely on that reset and
 * on the preferences being cleared at each start.
 */
using BelvaRo.Config;
using BelvaRo.Helpers;
using BelvaRo.Host;
using BelvaRo.Services;
using BelvaRo.Views;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Xunit;

// AppSettings, Preferences and Application.Current are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvaRo.Tests;

/// <summary>
/// Each test starts the app as MauiProgram joins it, on the MariaDB that .ci/run starts, and uses
/// its pages as a person would.
/// </summary>
public class AppTests
{
    /// <summary>
    /// The same name goes into the reset connection here and into the db_name preference in
    /// StartApp, so the app reads the rows seeded below.
    /// </summary>
    private const string TestDatabase = "belvaro_test";

    public AppTests()
    {
        // This uses a fixed connection string rather than AppSettings, so the reset works whatever
        // settings an earlier test saved.
        using var conn = new MySqlConnection(
            $"Server=127.0.0.1;Port=3306;Database={TestDatabase};User ID=belvaro;Password=belvaro");
        conn.Open();
        // A single command deletes and reinserts every row, so each test sees exactly these rows.
        // The sums the tests expect come from them: item 007 has 5 + 2.5 = 7.5, and C1 gets 4 ×
        // 2.5 × 3 = 30 through its part K1.
        using var cmd = new MySqlCommand("""
            DELETE FROM items; DELETE FROM invoicesdet; DELETE FROM ordersdet;
            INSERT INTO items VALUES
                ('007', '0815', '111', NULL, 'a_al', NULL, NULL),
                ('A2', 'Nut', '222', NULL, 'a_al', NULL, NULL),
                ('A3', NULL, '333', NULL, 'a_al', NULL, NULL),
                ('A4', 'Washer', '444', NULL, 'a_al', NULL, NULL),
                ('A5', 'Screw', '555', NULL, 'a_al', NULL, NULL),
                ('C1', 'Box', 'X$$$1', NULL, 'c_cont', NULL, NULL),
                ('K1', 'Small box', 'K1BC', 'C1', 'part', 3, 2.5),
                ('2000', 'Crate', 'Y', NULL, 'c_cont', NULL, NULL),
                ('K2', 'Crate lid', 'B1█B2', '2000', 'part', 1, 2),
                ('K3', 'Crate side', 'K3BC', '2000', 'part', 1, 1);
            INSERT INTO invoicesdet VALUES
                ('007', 5), ('007', 2.5), ('A2', 0.05), ('A3', 3), ('A4', 0.1), ('A5', 1234),
                ('K1', 4), ('K2', 10), ('K3', 1.5);
            INSERT INTO ordersdet VALUES ('K2', -3), ('K2', -2), ('K2', 7);
            """, conn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Starts the app with these connection settings saved, as on a phone that has them.</summary>
    private static HeadlessApp StartApp(string password = "belvaro")
    {
        // Clear with no shared name removes only keys stored under the default name, which are the
        // ones set below. Without it, a port or user saved by an earlier settings test would carry
        // over.
        HeadlessPlatform.Preferences.Clear();
        // The port is saved as the string "3306", while the first test expects
        // AppSettings.MySqlPort to hold the int 3306, so the app converts it at start.
        HeadlessPlatform.Preferences.Set("db_host", "127.0.0.1");
        HeadlessPlatform.Preferences.Set("db_port", "3306");
        HeadlessPlatform.Preferences.Set("db_name", TestDatabase);
        HeadlessPlatform.Preferences.Set("db_user", "belvaro");
        HeadlessPlatform.Preferences.Set("db_password", password);
        var app = HeadlessApp.Start();
        // WaitIdle waits at least 700 ms, and longer while an ActivityIndicator runs or an
        // animation ticks, so the first page has settled before a test acts.
        app.WaitIdle();
        return app;
    }

    /// <summary>
    /// The second tap finds a label whose trimmed text equals the item name. Tap then uses the
    /// first tap recognizer in that label or one of its ancestors, which opens the detail of that
    /// report row.
    /// </summary>
    private static HeadlessApp OpenDetail(string itemName)
    {
        var app = StartApp();
        app.Execute("tap RunButton");
        app.Execute($"tap {itemName}");
        return app;
    }

    /// <summary>Whether the condition holds within the time, for work that the app does in the background.</summary>
    private static bool Within(double seconds, Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until) Thread.Sleep(20);
        // The condition is checked once more after the deadline, so one that became true during
        // the last 20 ms sleep still counts.
        return condition();
    }

    [Fact]
    public void Start_AppliesSavedSettings_OpensBothTabs_AndPopsThePreviousCrashOnce()
    {
        // This writes a crash file as if an earlier run had crashed. The final assertion expects
        // the start to have popped it already, so a second pop finds nothing.
        CrashReporter.Save("Test", new Exception("previous run"));

        var app = StartApp();

        Assert.Equal(("127.0.0.1", 3306, TestDatabase), (AppSettings.MySqlHost, AppSettings.MySqlPort, AppSettings.MySqlDatabase));
        Assert.IsType<AppShell>(app.Shell);
        // Render puts the current tab's title in brackets, so this shows the report tab as the
        // selected one.
        Assert.Contains("tabs: [التقارير]  الاعدادات", app.Render());
        Assert.IsType<ReportPage>(app.CurrentPage);
        Assert.Null(CrashReporter.PopLastCrash());
    }

    [Fact]
    public void Report_FillsTheThreeTables()
    {
        var app = StartApp();

        app.Execute("tap RunButton");

        // Render joins a grid row's cells with " | " and puts each row on its own line, so the
        // expected strings also fix the order of the rows.
        var text = app.Render();
        // Table 1 by quantity: 0.05 and 0.1 are cut, the codes 007 and 0815 keep their zeros, NULL is a dash.
        Assert.Contains("A5 | Screw | 1,234\n007 | 0815 | 7.5\nA3 | — | 3\n٢", text);
        Assert.DoesNotContain("Nut", text);
        Assert.DoesNotContain("Washer", text);
        // Table 2 holds the $$$ container (4 × 2.5 × 3), table 3 the other (10 × 2 × 1 + 1.5 × 1 × 1),
        // whose id 2000 is shown, and handed to its detail page, as it is.
        Assert.Contains("[تحتوي $$$]\nرقم الصنف | اسم الصنف | المجموع\nC1 | Box | 30\n", text);
        Assert.Contains("[بدون $$$]\nرقم الصنف | اسم الصنف | المجموع\n2000 | Crate | 21.5\n", text);
        // Table 1 keeps A5, 007 and A3, which gives 3.
        Assert.Contains("جدول ١: 3  |  جدول ٢: 1  |  جدول ٣: 1", text);
    }

    [Fact]
    public void Report_WithAWrongPassword_ShowsTheErrorAndEnablesTheButtonAgain()
    {
        var app = StartApp(password: "wrong");

        app.Execute("tap RunButton");

        Assert.Contains("خطأ: Access denied", app.Render());
        // The page's elements belong to the UI thread, so the button is read through Ui.Run.
        Assert.True(HeadlessPlatform.Ui.Run(() => app.CurrentPage.FindByName<Button>("RunButton").IsEnabled));
    }

    [Fact]
    public void TappingAReportCell_OpensTheItemsChildren()
    {
        var app = OpenDetail("Crate");

        Assert.IsType<ItemDetailPage>(app.CurrentPage);
        var text = app.Render();
        Assert.Contains("== Crate ==", text);
        // The seeded barcode of K2 holds a separator that the app turns into a line break, and
        // Render shows a line break as ⏎.
        Assert.Contains("B1 ⏎ B2 | http://203.0.113.10:8887/Items/K2_0.png | Crate lid | 10 | 5 | 7\n", text);
        Assert.Contains("K3BC | http://203.0.113.10:8887/Items/K3_0.png | Crate side | 2 | 0 | 0\n", text);
        Assert.Contains("2 صنف", text);

        // back pops the detail page off the Shell's navigation stack, which leaves the report page
        // current.
        app.Execute("back");
        Assert.IsType<ReportPage>(app.CurrentPage);
    }

    [Fact]
    public void Search_FiltersAfterTheDelay_AtOnceOnTheSearchKey_AndShowsAllWhenClearedOrClosed()
    {
        var app = OpenDetail("Crate");
        // The first tap on FabContainer shows the search bar, and an empty input renders as its
        // placeholder in parentheses. The second tap further down hides it again.
        app.Execute("tap FabContainer");
        Assert.Contains("SearchBar: (", app.Render());

        // Type is called directly rather than through Execute, so there is no WaitIdle. After 200
        // ms the list must still be unfiltered, and within 5 s it must be filtered.
        app.Type("SearchBar", "lid");
        Thread.Sleep(200);
        Assert.Contains("Crate side", app.Render());
        Assert.True(Within(5, () => !app.Render().Contains("Crate side")));
        Assert.Contains("1 نتيجة", app.Render());

        // With no text after the name, Execute types "", which clears the filter and brings back
        // both items.
        app.Execute("type SearchBar");
        Assert.Contains("Crate side", app.Render());
        Assert.Contains("2 صنف", app.Render());

        app.Type("SearchBar", "k3b");
        // Search presses the bar's search button, which must filter at once and not wait for the
        // typing delay.
        app.Search();
        // Well before the typing delay of 500 ms would filter.
        Assert.True(Within(0.4, () => !app.Render().Contains("Crate lid")));

        app.Execute("tap FabContainer");
        var text = app.Render();
        Assert.DoesNotContain("SearchBar:", text);
        Assert.Contains("Crate lid", text);
        Assert.Contains("2 صنف", text);
    }

    [Fact]
    public void Settings_SaveStoresAndAppliesValidValues()
    {
        var app = StartApp();
        app.Execute("tab settings");
        // Execute treats the first word after the verb as the field name and the rest as the text.
        // tap takes everything after the verb, so "Save Settings" matches the button text with its
        // space.
        app.Execute("type PortEntry 3307");
        app.Execute("type UserEntry someone");

        app.Execute("tap Save Settings");

        // Preferences here is MAUI's static class, which HeadlessPlatform points at its in-memory
        // store, so it reads what the page saved.
        Assert.Equal(("3307", "someone"), (Preferences.Get("db_port", ""), Preferences.Get("db_user", "")));
        Assert.Equal((3307, "someone"), (AppSettings.MySqlPort, AppSettings.MySqlUser));
        // A second Start in the same process reads the same stored preferences, as an app
        // restarted on the phone would.
        var again = HeadlessApp.Start();
        again.Execute("tab settings");
        var text = again.Render();
        Assert.Contains("PortEntry: 3307\n", text);
        Assert.Contains("UserEntry: someone\n", text);
    }

    [Fact]
    public void Settings_WithAnEmptyHostOrAPortOutside1To65535_SavesNothing()
    {
        var app = StartApp();
        app.Execute("tab settings");
        app.Execute("type UserEntry someone");

        // The three cases are an empty host, port 0 and port 65536. In each one the user changed
        // to "someone" must not be stored or applied, so the value "belvaro" from StartApp stays.
        foreach (var (host, port) in new[] { ("", "3306"), ("127.0.0.1", "0"), ("127.0.0.1", "65536") })
        {
            // With an empty host the trimmed command is "type HostEntry", so the field gets "".
            app.Execute($"type HostEntry {host}");
            app.Execute($"type PortEntry {port}");
            app.Execute("tap Save Settings");
            Assert.Equal("belvaro", Preferences.Get("db_user", ""));
            Assert.Equal("belvaro", AppSettings.MySqlUser);
        }
    }

    [Fact]
    public void TestConnection_ShowsTheResult_AndKeepsTheSavedSettings()
    {
        var app = StartApp();
        app.Execute("tab settings");

        app.Execute("tap Test Connection");
        Assert.Contains("✓ Connected successfully!", app.Render());

        // Port 1 is only typed, not saved. The failed test must leave the applied port at 3306.
        app.Execute("type PortEntry 1");
        app.Execute("tap Test Connection");
        Assert.Contains("✕ Cannot connect.", app.Render());
        Assert.Equal(3306, AppSettings.MySqlPort);
    }

    [Fact]
    public async Task Lifecycle_ClosesTheSharedConnectionInTheBackground_AndReopensItOnResume()
    {
        var app = StartApp();
        // The test expects this to be the same manager the app closes and reopens on the window's
        // lifecycle events.
        var manager = app.MauiApp.Services.GetRequiredService<ConnectionManager>();
        // This opens the shared connection so that the sleep below has an open connection to
        // close.
        var shared = await manager.GetConnectionAsync();

        app.Execute("sleep");
        // The closing happens in the background after the window is stopped, so the state is
        // polled rather than read once.
        Assert.True(Within(5, () => shared.State == System.Data.ConnectionState.Closed));

        app.Execute("resume");
        // Read without asking for it, since asking would open the connection by itself.
        var field = typeof(ConnectionManager).GetField("_conn",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        Assert.True(Within(5, () => (field.GetValue(manager) as MySqlConnection)?.State == System.Data.ConnectionState.Open));
    }

    [Fact]
    public void SavedSettings_TakeEffectOnTheSharedConnection()
    {
        // Opening the detail first opens the shared connection with the right password. After the
        // wrong password is saved, the next query must fail. That only happens because
        // OpenSharedAsync sees a changed connection string and opens the connection again.
        var app = OpenDetail("Crate");
        app.Execute("back");
        app.Execute("tab settings");
        app.Execute("type PasswordEntry wrong");
        app.Execute("tap Save Settings");
        app.Execute("tab report");

        app.Execute("tap Crate");

        Assert.Contains("خطأ: Access denied", app.Render());
    }

    [Fact]
    public void CrashReporter_KeepsTheLastStepWithTheCrash_AndPopsItOnce()
    {
        // This overload only keeps the breadcrumb in memory. The Exception overload then writes it
        // into the file as "Last step: [Report] Running".
        CrashReporter.Save("Report", "Running");
        CrashReporter.Save("ReportPage.Run", new InvalidOperationException("broken"));

        var crash = CrashReporter.PopLastCrash();

        Assert.Contains("[Report] Running", crash);
        Assert.Contains("broken", crash);
        // PopLastCrash deletes the file after reading it, so a second call gives null.
        Assert.Null(CrashReporter.PopLastCrash());
    }
}
