namespace AppBack;

// SKELETON (issue 3)
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    public MainWindow() => InitializeComponent();
}
