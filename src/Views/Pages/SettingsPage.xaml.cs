/*
 * Code-behind for the settings page; it only loads its XAML layout.
 */
namespace AppBack.Views.Pages;

public partial class SettingsPage : System.Windows.Controls.UserControl
{
    public SettingsPage() => InitializeComponent();
}
