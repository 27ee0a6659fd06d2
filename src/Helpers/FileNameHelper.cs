using System.Text;

namespace AppBack.Helpers;

public static class FileNameHelper
{
    /// <summary>
    /// Keeps ASCII letters, digits, '-' and '_'; any other run of characters becomes one '_'. The
    /// result is trimmed of '_' and cut to maxLength; when nothing is left, the fallback is cleaned
    /// the same way.
    /// </summary>
    public static string ToAscii(string text, string fallback, int maxLength)
    {
        var result = Clean(text, maxLength);
        return result.Length > 0 ? result : Clean(fallback, maxLength);
    }

    private static string Clean(string? text, int maxLength)
    {
        var sb = new StringBuilder();
        foreach (var c in text ?? "")
        {
            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '_') sb.Append(c);
            else if (sb.Length == 0 || sb[^1] != '_') sb.Append('_');
        }
        var cleaned = sb.ToString().Trim('_');
        return cleaned.Length > maxLength ? cleaned[..maxLength].TrimEnd('_') : cleaned;
    }
}
