using System.Windows;

namespace AppBack.Views.Windows;

public partial class ConfirmWindow : Wpf.Ui.Controls.FluentWindow
{
    public ConfirmWindow(string title, string message, string confirmText)
    {
        InitializeComponent();

        HeadingText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmText;

        Owner = Application.Current?.MainWindow;
    }

    /// <summary>
    /// Asks a yes/no question as a dialog; true only when the confirm button was pressed, false
    /// for «Отмена», Esc or closing the window.
    /// </summary>
    public static bool Ask(string title, string message, string confirmText) =>
        new ConfirmWindow(title, message, confirmText).ShowDialog() == true;

    private void OnConfirmClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
