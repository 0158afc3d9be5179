/*
 * Makes sure a settings file exists in the app storage folder and returns its path. An existing
 * file there is never changed. Otherwise one is copied from the legacy storage location or from
 * the executable's folder, in that order, and the built-in default JSON is written only when
 * neither exists.
 */
using TorreNex.Application.Storage;

namespace TorreNex.Desktop.Services;

internal static class RuntimeSettingsFile
{
    private const string SettingsFileName = "appsettings.json";
    /// <summary>
    /// Default content, written only when no earlier settings file is found.
    /// </summary>
    private const string DefaultSettingsJson = """
        {
          "Database": {
            "FileName": "torrenex.sqlite3"
          },
          "LanSync": {
            "Mode": "Standalone",
            "ServerPort": 5000,
            "ServerUrl": "http://127.0.0.1:5000",
            "ProductCacheSeconds": 30
          },
          "Localization": {
            "Language": "English"
          },
          "Backup": {
            "UsbAutoBackupPath": ""
          }
        }
        """;

    public static string EnsureCreated()
    {
        var destinationPath = AppStoragePaths.GetPath(SettingsFileName);
        // The folder has to exist before File.Copy or WriteAllText can create the file in it.
        AppStoragePaths.EnsureParentDirectory(destinationPath);

        if (File.Exists(destinationPath))
        {
            return destinationPath;
        }

        var sourcePath = ResolveExistingSettingsSource();
        if (sourcePath is not null)
        {
            File.Copy(sourcePath, destinationPath, overwrite: false);
            return destinationPath;
        }

        File.WriteAllText(destinationPath, DefaultSettingsJson);
        return destinationPath;
    }

    private static string? ResolveExistingSettingsSource()
    {
        var legacyPath = AppStoragePaths.GetLegacyPath(SettingsFileName);
        if (File.Exists(legacyPath))
        {
            return legacyPath;
        }

        var appDirectoryPath = Path.Combine(AppContext.BaseDirectory, SettingsFileName);
        return File.Exists(appDirectoryPath) ? appDirectoryPath : null;
    }
}
