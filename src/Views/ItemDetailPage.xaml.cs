/*
 * Shows the child items of one parent item in a list. The rows are loaded from the database on a
 * background thread each time the page appears, and a loading overlay fades out once the load
 * ends, whether it succeeded or failed. A floating button shows or hides a search bar that filters
 * the loaded rows in memory by name, barcode or id. Typing waits 500 ms before filtering, while
 * the search button filters at once. Both replace a shared cancellation source, so only the latest
 * request can update the list.
 */
using BelvaRo.Helpers;
using BelvaRo.Services;
using MySqlConnector;

namespace BelvaRo.Views;

public partial class ItemDetailPage : ContentPage
{
    private readonly string _itemId;
    private readonly string _itemString;
    private List<ItemRow> _allRows = new();
    /// <summary>
    /// Replaced on every search request, so cancelling the old one drops any pending delay or
    /// filter result from an earlier query.
    /// </summary>
    private CancellationTokenSource _searchCts = new();
    /// <summary>
    /// True while the search bar is shown; flipped on each tap of the floating button.
    /// </summary>
    private bool _searching = false;

    public ItemDetailPage(string itemId, string itemString)
    {
        InitializeComponent();
        _itemId     = itemId;
        _itemString = itemString;
        Title       = itemString;
        // The overlay starts visible so the page never shows an empty list before the first load.
        LoadingOverlay.IsVisible = true;
        LoadingOverlay.Opacity   = 1;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        LoadingOverlay.IsVisible = true;
        LoadingOverlay.Opacity   = 1;
        // Yields so the overlay can render before the fetch begins.
        await Task.Yield();

        try
        {
            // The query runs on a thread pool thread, and the awaited result comes back here to
            // set the list and the label.
            _allRows = await Task.Run(() => FetchDataAsync(_itemId));
            ItemsList.ItemsSource = _allRows;
            StatusLabel.Text = _allRows.Count == 0 ? "لا توجد أصناف" : $"{_allRows.Count} صنف";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "خطأ: " + ex.Message;
            CrashReporter.Save(nameof(ItemDetailPage), ex);
        }
        finally
        {
            // Sits in finally so the overlay is hidden after an error as well as after success.
            await LoadingOverlay.FadeTo(0, 250);
            LoadingOverlay.IsVisible = false;
        }
    }

    private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchCts.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;
        // Trimmed and lower-cased to match the lower-cased fields in RunFilter; null text becomes
        // empty.
        var q = e.NewTextValue?.Trim().ToLowerInvariant() ?? "";

        // The full list is restored at once, and the cancel above has already dropped any pending
        // filter.
        if (string.IsNullOrEmpty(q))
        {
            ItemsList.ItemsSource = _allRows;
            StatusLabel.Text = $"{_allRows.Count} صنف";
            return;
        }

        // Debounce: typing "a" then "ab" quickly cancels the delay started for "a", so only "ab"
        // is filtered, 500 ms after the last keystroke.
        Task.Delay(500, token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            RunFilter(q, token);
        });
    }

    private void SearchBar_SearchButtonPressed(object sender, EventArgs e)
    {
        _searchCts.Cancel();
        _searchCts = new CancellationTokenSource();
        RunFilter(SearchBar.Text?.Trim().ToLowerInvariant() ?? "", _searchCts.Token);
    }

    private void RunFilter(string q, CancellationToken token)
    {
        if (string.IsNullOrEmpty(q)) return;
        Task.Run(() =>
        {
            var filtered = _allRows.Where(r =>
                r.Name.ToLowerInvariant().Contains(q) ||
                r.Barcode.ToLowerInvariant().Contains(q) ||
                r.Id.ToLowerInvariant().Contains(q)).ToList();

            // The token is checked after filtering and again on the main thread, because a newer
            // request can arrive between the two checks.
            if (token.IsCancellationRequested) return;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (token.IsCancellationRequested) return;
                ItemsList.ItemsSource = filtered;
                StatusLabel.Text = $"{filtered.Count} نتيجة";
            });
        }, token);
    }

    private async void FabSearch_Clicked(object sender, EventArgs e)
    {
        // Opening animates the button, then slides the bar in from 20 units above and focuses it;
        // closing slides it out and restores the full list.
        _searching = !_searching;
        if (_searching)
        {
            await FabContainer.ScaleTo(0.85, 80);
            FabIcon.Text = "✕";
            await FabContainer.ScaleTo(1.1, 100);
            await FabContainer.ScaleTo(1.0, 80);
            SearchBar.IsVisible = true;
            SearchBar.Opacity = 0;
            SearchBar.TranslationY = -20;
            await Task.WhenAll(
                SearchBar.FadeTo(1, 200),
                SearchBar.TranslateTo(0, 0, 200, Easing.CubicOut));
            SearchBar.Focus();
        }
        else
        {
            await FabContainer.ScaleTo(0.85, 80);
            FabIcon.Text = "🔍";
            await FabContainer.ScaleTo(1.0, 100);
            await Task.WhenAll(
                SearchBar.FadeTo(0, 180),
                SearchBar.TranslateTo(0, -20, 180, Easing.CubicIn));
            SearchBar.IsVisible = false;
            SearchBar.Text = "";
            ItemsList.ItemsSource = _allRows;
            StatusLabel.Text = $"{_allRows.Count} صنف";
        }
    }

    /// <summary>
    /// Each item's stock is the rounded sum of its invoice quantities. Sell orders are the negated
    /// sum of its negative order quantities, and buy orders the sum of its positive ones. Because
    /// of the inner join, only items with at least one invoice line appear.
    /// </summary>
    private static async Task<List<ItemRow>> FetchDataAsync(string parentId) =>
        await ServiceHelper.Get<ConnectionManager>().QueryAsync<List<ItemRow>>(async conn =>
        {
            var rows = new List<ItemRow>();
            var query = @"
            SELECT
                itemid,
                itemstring,
                barcode,
                ROUND(SUM(quantity))  AS instore,
                (SELECT ROUND(-SUM(quantity))
                 FROM ordersdet
                 WHERE theitemid = itemid AND quantity < 0) AS SellOrders,
                (SELECT ROUND(SUM(quantity))
                 FROM ordersdet
                 WHERE theitemid = itemid AND quantity > 0) AS BuyOrders
            FROM items
            JOIN invoicesdet ON itemid = theitemid
            WHERE itemparent = @parent
            GROUP BY itemid";

            await using var cmd = new MySqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@parent", parentId);

            await using var reader = await cmd.ExecuteReaderAsync();
            // Alternates the row colour: even rows are tinted and odd rows are white.
            int i = 0;
            while (await reader.ReadAsync())
            {
                // Each █ in the barcode text becomes a line break for display. Any NULL sum, such
                // as for an item with no matching order lines, is shown as "0".
                var itemId = reader["itemid"]?.ToString() ?? "";
                rows.Add(new ItemRow
                {
                    Id         = itemId,
                    Name       = reader["itemstring"]?.ToString() ?? "",
                    Barcode    = (reader["barcode"]?.ToString() ?? "").Replace("█", "\n"),
                    InStore    = reader.IsDBNull(reader.GetOrdinal("instore"))    ? "0" : reader["instore"].ToString()!,
                    SellOrders = reader.IsDBNull(reader.GetOrdinal("SellOrders")) ? "0" : reader["SellOrders"].ToString()!,
                    BuyOrders  = reader.IsDBNull(reader.GetOrdinal("BuyOrders"))  ? "0" : reader["BuyOrders"].ToString()!,
                    ImageUrl   = new Uri($"http://203.0.113.10:8887/Items/{itemId}_0.png"),
                    RowColor   = i++ % 2 == 0 ? Color.FromArgb("#F0F4FF") : Colors.White,
                });
            }
            return rows;
        });
}
