/*
 * Code-behind for the log page; it only loads its XAML layout.
 */
namespace AppBack.Views.Pages;

public partial class LogPage : System.Windows.Controls.UserControl
{
    public LogPage() => InitializeComponent();
}
