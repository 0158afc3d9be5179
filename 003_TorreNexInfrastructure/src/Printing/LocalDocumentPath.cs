/*
 * Builds timestamped file paths in the "Documents" storage folder, creating that folder when a
 * path is requested and turning the caller's prefix into a usable file-name stem.
 */
using TorreNex.Application.Storage;

namespace TorreNex.Infrastructure.Printing;

internal static class LocalDocumentPath
{
    public static string GetDocumentDirectory()
    {
        var directoryPath = AppStoragePaths.GetPath("Documents");
        Directory.CreateDirectory(directoryPath);
        return directoryPath;
    }

    public static string CreatePath(string prefix, string extension)
    {
        var safePrefix = NormalizeFileStem(prefix);
        // Two calls with the same prefix in the same second get the same path, since the time has
        // seconds resolution; TrimStart accepts "pdf" or ".pdf".
        var fileName = $"{safePrefix}-{DateTime.Now:yyyyMMdd-HHmmss}.{extension.TrimStart('.')}";
        return Path.Combine(GetDocumentDirectory(), fileName);
    }

    private static string NormalizeFileStem(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes '-', and edge spaces, dots and dashes are
        // trimmed.
        var safeValue = new string((value ?? string.Empty).Select(ch => invalidChars.Contains(ch) ? '-' : ch).ToArray())
            .Trim([' ', '.', '-']);
        return string.IsNullOrWhiteSpace(safeValue) ? "document" : safeValue;
    }
}
