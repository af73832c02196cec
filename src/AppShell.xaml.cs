/*
 * Loads the shell layout and registers the "itemdetail" navigation route.
 */
using BelvaRo.Views;

namespace BelvaRo;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        Routing.RegisterRoute("itemdetail", typeof(ItemDetailPage));
    }
}
