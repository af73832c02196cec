using BelvaRo.Services;

namespace BelvaRo.Views;

/// <summary>
/// All counts are kept as strings ready for display, with "0" when the query leaves them unset.
/// </summary>
public class ItemRow
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Barcode { get; init; } = "";
    public string InStore { get; init; } = "0";
    public string SellOrders { get; init; } = "0";
    public string BuyOrders { get; init; } = "0";
    /// <summary>
    /// Set to about:blank instead of null so an image binding always gets a valid Uri.
    /// </summary>
    public Uri ImageUrl { get; init; } = new Uri("about:blank");
    public Microsoft.Maui.Graphics.Color RowColor { get; init; } = Microsoft.Maui.Graphics.Colors.White;
}
