/*
 * Code-behind for the device page; it only loads its XAML layout.
 */
namespace AppBack.Views.Pages;

public partial class DevicePage : System.Windows.Controls.UserControl
{
    public DevicePage() => InitializeComponent();
}
