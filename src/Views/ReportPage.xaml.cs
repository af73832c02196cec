/*
 * Runs three fixed MySQL reports in parallel, each on its own new connection, turns every cell
 * into display text and renders each result as a grid of framed cells. The click handler clears
 * the grids, queries on pool threads, builds TableData off the main thread, then creates views on
 * the main thread. Tapping a row opens ItemDetailPage with the row's first two cells as id and
 * name.
 */
using BelvaRo.Services;
using BelvaRo.Config;
using BelvaRo.Helpers;
using System.Globalization;
using MySqlConnector;

namespace BelvaRo.Views;

public class ItemRow
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Barcode { get; init; } = "";
    public string InStore { get; init; } = "0";
    public string SellOrders { get; init; } = "0";
    public string BuyOrders { get; init; } = "0";
    public Uri ImageUrl { get; init; } = new Uri("about:blank");
    public Microsoft.Maui.Graphics.Color RowColor { get; init; } = Microsoft.Maui.Graphics.Colors.White;
}

public partial class ReportPage : ContentPage
{
    /// <summary>
    /// Totals quantity per item of type 'a_al' over all invoice lines, keeps totals above 0.1 after
    /// rounding to two places and lists the largest first. For example, lines of 0.04 and 0.05
    /// total 0.09, so that item is left out.
    /// </summary>
    private const string Q1 = @"
        SELECT itemid      AS 'رقم الصنف',
               itemstring AS 'اسم الصنف',
               ROUND(SUM(quantity), 2) AS 'إجمالي الكمية'
        FROM invoicesdet
        JOIN items ON itemid = theitemid
        WHERE itemtype = 'a_al'
        GROUP BY itemid
        HAVING ROUND(SUM(quantity), 2) > 0.1
        ORDER BY ROUND(SUM(quantity), 2) DESC";

    /// <summary>
    /// For each 'c_cont' item whose barcode contains $$$, sums quantity × prop2 × Prop1 over the
    /// invoice lines of its child items and rounds to one place. For example, a child line of
    /// quantity 3 with prop2 2 and Prop1 0.5 adds 3.
    /// </summary>
    private const string Q2 = @"
        SELECT it.itemid   AS 'رقم الصنف',
               it.itemstring AS 'اسم الصنف',
               ROUND(IFNULL(SUM(quantity * it2.prop2 * it2.Prop1), 0), 1) AS 'المجموع'
        FROM items it
        JOIN items it2       ON it2.ItemParent = it.ItemId
        JOIN invoicesdet     ON theitemid      = it2.ItemId
        WHERE it.itemtype = 'c_cont'
          AND it.barcode LIKE '%$$$%'
        GROUP BY it.ItemId";

    /// <summary>
    /// Gives the same totals for the 'c_cont' items that Q2's barcode test does not match, so Q2
    /// and Q3 split those items with no overlap.
    /// </summary>
    private const string Q3 = @"
        SELECT it.itemid   AS 'رقم الصنف',
               it.itemstring AS 'اسم الصنف',
               ROUND(IFNULL(SUM(quantity * it2.prop2 * it2.Prop1), 0), 1) AS 'المجموع'
        FROM items it
        JOIN items it2       ON it2.ItemParent = it.ItemId
        JOIN invoicesdet     ON theitemid      = it2.ItemId
        WHERE it.itemtype = 'c_cont'
          AND it.ItemId NOT IN (
              SELECT ItemId FROM items
              WHERE itemtype = 'c_cont' AND barcode LIKE '%$$$%'
          )
        GROUP BY it.ItemId";

    public ReportPage()
    {
        InitializeComponent();
        Table1.IsVisible = false;
        Table2.IsVisible = false;
        Table3.IsVisible = false;
    }

    private async void RunButton_Clicked(object? sender, EventArgs e)
    {
        // Stays disabled until the finally block, so a second click cannot start another run on
        // the same grids.
        RunButton.IsEnabled    = false;
        LoadingOverlay.IsVisible = true;
        StatusLabel.Text       = "جار التنفيذ…";
        // Only rows and children are cleared here; ApplyTableToGrid resets the column definitions.
        Table1Grid.Children.Clear(); Table1Grid.RowDefinitions.Clear();
        Table2Grid.Children.Clear(); Table2Grid.RowDefinitions.Clear();
        Table3Grid.Children.Clear(); Table3Grid.RowDefinitions.Clear();

        try
        {
            // Step 1: Fetch data for all queries (parallel, background thread)
            var t1 = Task.Run(() => RunQueryOnNewConnectionAsync(Q1));
            var t2 = Task.Run(() => RunQueryOnNewConnectionAsync(Q2));
            var t3 = Task.Run(() => RunQueryOnNewConnectionAsync(Q3));
            // Awaiting WhenAll rethrows a failing query's exception into the catch before any grid
            // is filled. It also makes the .Result reads below non-blocking.
            await Task.WhenAll(t1, t2, t3);

            var (rows1, cols1) = t1.Result;
            var (rows2, cols2) = t2.Result;
            var (rows3, cols3) = t3.Result;

            // Step 2: Prepare data structures (background thread)
            var (data1, data2, data3) = await Task.Run(() =>
                (PrepareTableData(cols1, rows1), PrepareTableData(cols2, rows2), PrepareTableData(cols3, rows3)));

            // Step 3: Add to grids (main thread)
            Table1.IsVisible = rows1.Count > 0;
            Table2.IsVisible = rows2.Count > 0;
            Table3.IsVisible = rows3.Count > 0;

            ApplyTableToGrid(Table1Grid, data1);
            ApplyTableToGrid(Table2Grid, data2);
            ApplyTableToGrid(Table3Grid, data3);

            StatusLabel.Text = $"جدول ١: {rows1.Count}  |  " +
                               $"جدول ٢: {rows2.Count}  |  " +
                               $"جدول ٣: {rows3.Count}";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"خطأ: {ex.Message}";
            CrashReporter.Save("ReportPage.Run", ex);
        }
        finally
        {
            LoadingOverlay.IsVisible = false;
            RunButton.IsEnabled      = true;
        }
    }

    // ── Async connection-per-query ─────────────────────────────────────────────

    private static async Task<(List<List<string>> Rows, List<string> Columns)> RunQueryOnNewConnectionAsync(
        string sql)
    {
        var columns = new List<string>();
        var rows    = new List<List<string>>();

        // A fresh connection per call lets the three queries run at once, since one
        // MySqlConnection cannot run concurrent commands; it is disposed when the method returns.
        await using var conn = new MySqlConnection(AppSettings.MySqlConnectionString);
        await conn.OpenAsync();

        await using var cmd    = new MySqlCommand(sql, conn);
        await using var reader = await cmd.ExecuteReaderAsync();

        // Column names come from the SQL aliases and are read before any row, so an empty result
        // still returns its columns.
        for (int i = 0; i < reader.FieldCount; i++)
            columns.Add(reader.GetName(i));

        while (await reader.ReadAsync())
        {
            var row = new List<string>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.IsDBNull(i)) { row.Add("—"); continue; }
                // NULL cells show a dash. Other text that parses as a number is printed with N0 or
                // N2; with "." as the decimal point, 1234.00 gives "1,234", 2.50 gives "2.5", and
                // 2.999 rounds to "3.00" and is trimmed to "3". Text that does not parse is kept
                // as it is.
                var raw = reader.GetValue(i).ToString() ?? "";
                // The first column, the item id that a tapped row hands to the detail page, is kept
                // verbatim, so an id such as "1000" is not shown or looked up as "1,000". So are
                // values longer than one character that start with "0", so codes such as "007" keep
                // their leading zeros instead of being parsed as the number 7. A lone "0" still
                // falls through to number formatting.
                if (i == 0 || raw.Length > 1 && raw.StartsWith("0"))
                    row.Add(raw);
                else if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
                    row.Add(num == Math.Floor(num) ? num.ToString("N0") : num.ToString("N2").TrimEnd('0').TrimEnd('.'));
                else
                    row.Add(raw);
            }
            rows.Add(row);
        }
        return (rows, columns);
    }

    // ── Static cell data preparation (safe to call off main thread) ────────────

    private static TableData PrepareTableData(List<string> columns, List<List<string>> rows) =>
        new TableData(columns, rows.Select(r => (r.Count > 0 ? r[0] : "", r.Count > 1 ? r[1] : "")).ToList(), rows);

    /// <summary>
    /// RowKeys holds each row's first two cells, or "" where a row is shorter, in row order. This
    /// lets ApplyTableToGrid index RowKeys and Rows with the same row number.
    /// </summary>
    private record TableData(List<string> Columns, List<(string ItemId, string ItemName)> RowKeys, List<List<string>> Rows);
    private record CellData(string Text, bool IsHeader, bool IsEven, string ItemId, string ItemString);

    // ── Main-thread grid builder ───────────────────────────────────────────────

    private static void ApplyTableToGrid(Grid grid, TableData data)
    {
        // Reached only when there are no columns at all; columns with no rows instead give a
        // header-only grid.
        if (data.Columns.Count == 0)
        {
            grid.Add(new Label { Text = "لا توجد بيانات", TextColor = Colors.Gray, FontSize = 15 });
            return;
        }
        // Cleared so a rerun does not append a second set of columns.
        grid.ColumnDefinitions.Clear();
        for (int i = 0; i < data.Columns.Count; i++)
        {
            // Item name column gets 3x space, others get 1x
            double widthMultiplier = data.Columns[i] == "اسم الصنف" ? 3.0 : 1.0;
            // With Q1's three columns, the name column gets 3/5 of the width and the other two get
            // 1/5 each.
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(widthMultiplier, GridUnitType.Star)
            });
        }
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int col = 0; col < data.Columns.Count; col++)
        {
            var cell = HeaderCell(data.Columns[col]);
            grid.Add(cell);
            Grid.SetRow(cell, 0);
            Grid.SetColumn(cell, col);
        }

        for (int row = 0; row < data.Rows.Count; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bool isEven = row % 2 == 0;
            // Copied into locals so each tap handler keeps its own row's values rather than the
            // shared loop variable row.
            var itemId = data.RowKeys[row].ItemId;
            var itemName = data.RowKeys[row].ItemName;
            for (int col = 0; col < data.Columns.Count; col++)
            {
                var cell = DataCell(data.Rows[row][col], isEven);
                // Each cell gets its own recognizer, so tapping any column of a row opens the same
                // item.
                var tap = new TapGestureRecognizer();
                tap.Tapped += async (s, e) => await Shell.Current.Navigation.PushAsync(new ItemDetailPage(itemId, itemName));
                cell.GestureRecognizers.Add(tap);
                grid.Add(cell);
                Grid.SetRow(cell, row + 1);
                Grid.SetColumn(cell, col);
            }
        }
    }

    /// <summary>
    /// Square, shadowless frames let neighbouring cells join into a continuous table; labels wrap
    /// long text instead of cutting it.
    /// </summary>
    private static Frame HeaderCell(string text) => new()
    {
        BackgroundColor = Color.FromArgb("#1D4ED8"),
        Padding = new Thickness(12, 10),
        CornerRadius = 0,
        HasShadow = false,
        Content = new Label
        {
            Text = text,
            TextColor = Colors.White,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.WordWrap,
        }
    };

    /// <summary>
    /// Even-indexed data rows, starting with the first, get a light blue tint; the others stay
    /// white.
    /// </summary>
    private static Frame DataCell(string text, bool isEven) => new()
    {
        BackgroundColor = isEven ? Color.FromArgb("#EFF6FF") : Colors.White,
        Padding = new Thickness(12, 12),
        CornerRadius = 0,
        HasShadow = false,
        Content = new Label
        {
            Text = text,
            FontSize = 15,
            LineBreakMode = LineBreakMode.WordWrap,
        }
    };
}
