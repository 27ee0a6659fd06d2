/*
 * Code-behind for the purchases page; it only loads its XAML layout.
 */
namespace AppBack.Views.Pages;

public partial class PurchasesPage : System.Windows.Controls.UserControl
{
    public PurchasesPage() => InitializeComponent();
}
