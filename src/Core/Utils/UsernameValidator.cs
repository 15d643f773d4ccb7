using System.Text.RegularExpressions;

namespace VELLAREN.Core.Utils;

public static class UsernameValidator
{
    /// <summary>
    /// Keeps only the characters a Linux user name may hold (letters, digits, '.', '_', '-') and
    /// drops leading dots, so the result is one path segment that is never "." or "..".
    /// </summary>
    public static string SanitizeForPath(string username)
    {
        var sanitized = Regex.Replace(username, "[^A-Za-z0-9._-]", "").TrimStart('.');
        if (sanitized.Length == 0)
        {
            throw new ArgumentException($"User name '{username}' has no characters usable in a path");
        }

        return sanitized;
    }
}
