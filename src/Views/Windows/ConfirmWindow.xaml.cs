namespace AppBack.Views.Windows;

// SKELETON (issue 3)
public static class ConfirmWindow
{
    public static bool Ask(string title, string message, string confirmText) => throw new NotImplementedException();
}

public static class ErrorWindow
{
    public static void Show(string appName, string message) => throw new NotImplementedException();
}
