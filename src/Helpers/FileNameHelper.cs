namespace AppBack.Helpers;

// SKELETON (issue 7)
public static class FileNameHelper
{
    public static string ToAscii(string text, string fallback, int maxLength) => throw new NotImplementedException();
}
