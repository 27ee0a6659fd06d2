/*
 * Code-behind for the accounts page; it only loads its XAML layout.
 */
namespace AppBack.Views.Pages;

public partial class AccountsPage : System.Windows.Controls.UserControl
{
    public AccountsPage() => InitializeComponent();
}
