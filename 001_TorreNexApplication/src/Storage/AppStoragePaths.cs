/*
 * Builds file-system paths for application data under the user's local application-data folder, as
 * a current root and a separate legacy root. Methods that touch the current root create it on
 * demand, while legacy paths are only composed and never created.
 */
namespace TorreNex.Application.Storage;

public static class AppStoragePaths
{
    /// <summary>
    /// The current root nests the product folder inside the company folder, while the legacy root
    /// puts the legacy product folder directly under local application data, so the two roots
    /// differ even though both product constants hold the same text.
    /// </summary>
    public const string CompanyFolderName = "ZaldaNia_BD";
    public const string ProductFolderName = "TorreNex";
    public const string LegacyProductFolderName = "TorreNex";

    public static string RootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        CompanyFolderName,
        ProductFolderName);

    public static string LegacyRootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        LegacyProductFolderName);

    /// <summary>
    /// Directory.CreateDirectory does nothing if the folder exists, so calling this repeatedly is
    /// harmless.
    /// </summary>
    public static string EnsureRootDirectory()
    {
        Directory.CreateDirectory(RootDirectory);
        return RootDirectory;
    }

    /// <summary>
    /// For example, GetPath("Reports", "a.pdf") creates the root and returns root/Reports/a.pdf.
    /// Any intermediate folders such as Reports are not created. A rooted segment makes
    /// Path.Combine discard the root.
    /// </summary>
    public static string GetPath(params string[] segments)
    {
        var parts = new List<string> { EnsureRootDirectory() };
        parts.AddRange(segments);
        return Path.Combine(parts.ToArray());
    }

    public static string GetLegacyPath(params string[] segments)
    {
        var parts = new List<string> { LegacyRootDirectory };
        parts.AddRange(segments);
        return Path.Combine(parts.ToArray());
    }

    /// <summary>
    /// A bare file name gives an empty directory, so nothing is created.
    /// </summary>
    public static void EnsureParentDirectory(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}
