/*
 * Backs a settings page for database upkeep: optimizing the database, exporting and restoring zip
 * backups, importing and exporting product and customer CSV files, choosing a USB auto-backup
 * folder and choosing the LAN sync mode. Every command first checks the "settings.manage"
 * permission. The service-backed commands then run their service call while IsBusy is set and
 * report the outcome through StatusMessage together with IsSuccess or IsError. The LAN mode,
 * server address and USB folder are read from configuration at construction and written back to
 * appsettings.json in app storage by editing its JSON tree. Changing IsBusy re-evaluates the
 * commands' CanExecute, and a language change re-raises the translated properties and rebuilds the
 * mode list.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using TorreNex.Application.Abstractions;
using TorreNex.Application.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

namespace TorreNex.Desktop.ViewModels.SystemSettings;

public sealed partial class DatabaseManagerViewModel : ObservableObject, IWorkspacePage
{
    private readonly IDatabaseBackupService _backupService;
    private readonly ICsvDataService _csvService;
    private readonly ILanguageService _languageService;
    /// <summary>
    /// Read for the "LanSync" and "Backup" keys; LanStatusDisplay queries it again on every get
    /// instead of caching the values.
    /// </summary>
    private readonly IConfiguration _configuration;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// Changes raise IsServerIpEnabled through OnSelectedLanModeChanged; its Key is what
    /// SaveLanSettings writes as the mode.
    /// </summary>
    [ObservableProperty]
    private LanModeOption? selectedLanMode;

    /// <summary>
    /// Holds the bare host; the constructor strips the scheme and ":5000" from ServerUrl, and
    /// SaveLanSettings adds them back for Client mode.
    /// </summary>
    [ObservableProperty]
    private string serverIpText = "";

    /// <summary>
    /// True only while a service call runs; OnIsBusyChanged re-evaluates every command's CanExecute
    /// when it flips.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string statusMessage = string.Empty;

    /// <summary>
    /// Commands clear this flag and IsError before doing work, then set one of them when they
    /// finish, so the view shows one state at a time.
    /// </summary>
    [ObservableProperty]
    private bool isSuccess;

    [ObservableProperty]
    private bool isError;

    /// <summary>
    /// Every change after construction goes through OnUsbBackupPathChanged, which writes it to the
    /// settings file.
    /// </summary>
    [ObservableProperty]
    private string usbBackupPath = string.Empty;

    public string Title => _languageService.Translate("Database & Backup");
    public string Subtitle => _languageService.Translate("Backup and restore your entire business database");
    public IReadOnlyDictionary<string, string> Labels => _languageService.GetDictionary();
    /// <summary>
    /// True for Server and Client; the comparison is case-sensitive against the keys BuildLanModes
    /// creates.
    /// </summary>
    public bool IsServerIpEnabled => SelectedLanMode?.Key == "Client" || SelectedLanMode?.Key == "Server";
    public string LanStatusDisplay
    {
        get
        {
            // Missing keys fall back to Standalone and port 5000, and the mode is lower-cased
            // before matching, so "Server" with no ServerPort shows "Server mode active on port
            // 5000".
            var mode = _configuration["LanSync:Mode"] ?? "Standalone";
            var port = _configuration["LanSync:ServerPort"] ?? "5000";
            return mode.ToLower() switch
            {
                "server" => string.Format(_languageService.Translate("Server mode active on port {0}"), port),
                "client" => string.Format(_languageService.Translate("LAN sync is active. Connected to {0}"), _configuration["LanSync:ServerUrl"] ?? ""),
                _ => _languageService.Translate("LAN sync is disabled (Standalone mode)")
            };
        }
    }

    /// <summary>
    /// Refilled in place by BuildLanModes, so bindings keep the same collection instance.
    /// </summary>
    public ObservableCollection<LanModeOption> LanModes { get; } = new();

    public DatabaseManagerViewModel(
        IDatabaseBackupService backupService,
        ICsvDataService csvService,
        ILanguageService languageService,
        IConfiguration configuration,
        ICurrentUserService currentUserService)
    {
        _backupService = backupService;
        _csvService = csvService;
        _languageService = languageService;
        _configuration = configuration;
        _currentUserService = currentUserService;

        // The fields above must be assigned first, because this assignment runs
        // OnUsbBackupPathChanged, which uses the user and language services.
        UsbBackupPath = _configuration["Backup:UsbAutoBackupPath"] ?? "";

        BuildLanModes();
        var currentMode = _configuration["LanSync:Mode"] ?? "Standalone";
        // Matched without regard to case; an unknown mode such as "Hybrid" falls back to the first
        // option, Standalone.
        SelectedLanMode = LanModes.FirstOrDefault(x => string.Equals(x.Key, currentMode, StringComparison.OrdinalIgnoreCase)) ?? LanModes.FirstOrDefault();
        ServerIpText = _configuration["LanSync:ServerUrl"]?.Replace("http://", "").Replace("https://", "").Replace(":5000", "") ?? "";

        _languageService.LanguageChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(Labels));
            OnPropertyChanged(nameof(UsbBackupPathDisplay));
            OnPropertyChanged(nameof(LanStatusDisplay));
            // Rebuilt so the option texts are re-translated; BuildLanModes keeps the current
            // selection by key.
            BuildLanModes();
        };
    }

    private void BuildLanModes()
    {
        // The key is read before Clear so the selection can be restored afterwards; with nothing
        // selected it defaults to Standalone.
        var currentKey = SelectedLanMode?.Key ?? "Standalone";
        LanModes.Clear();
        LanModes.Add(new LanModeOption("Standalone", _languageService.Translate("Standalone")));
        LanModes.Add(new LanModeOption("Server", _languageService.Translate("Server")));
        LanModes.Add(new LanModeOption("Client", _languageService.Translate("Client")));
        // The options are new record instances whose Display may differ after a language change,
        // so the selection is matched by Key and not by equality with the old option.
        SelectedLanMode = LanModes.FirstOrDefault(x => x.Key == currentKey) ?? LanModes.FirstOrDefault();
    }

    /// <summary>
    /// Does no loading; it only puts up the permission error when the user lacks the right, and
    /// returns an already completed task.
    /// </summary>
    public Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default)
    {
        if (!CanManageDatabase)
        {
            IsError = true;
            StatusMessage = _languageService.Translate("You do not have permission to manage database backups.");
        }

        return Task.CompletedTask;
    }

    // ── UI Computed Properties ──────────────────────────────────

    public string UsbBackupPathDisplay =>
        string.IsNullOrWhiteSpace(UsbBackupPath)
            ? _languageService.Translate("No USB backup path configured.")
            : string.Format(_languageService.Translate("USB backup path set to: {0}"), UsbBackupPath);

    /// <summary>
    /// Queried from the user service on each access; both IsNotBusy and EnsureCanManageDatabase
    /// rely on it.
    /// </summary>
    public bool CanManageDatabase => _currentUserService.HasPermission("settings.manage");

    [RelayCommand(CanExecute = (nameof(IsNotBusy)))]
    private async Task OptimizeDatabaseAsync(CancellationToken cancellationToken = default)
    {
        if (!EnsureCanManageDatabase())
        {
            return;
        }

        IsBusy = true;
        IsSuccess = false;
        IsError = false;
        StatusMessage = _languageService.Translate("Optimizing... Please wait.");

        try
        {
            // The only service call in this class that receives the cancellation token.
            await _backupService.VacuumDatabaseAsync(cancellationToken);
            IsSuccess = true;
            StatusMessage = _languageService.Translate("Database optimized successfully.");
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = string.Format(_languageService.Translate("Optimization failed: {0}"), ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the commands are re-enabled either way.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Has no CanExecute condition, so it stays available while IsBusy is true; the permission is
    /// checked inside instead.
    /// </summary>
    [RelayCommand]
    private void BrowseUsbBackupPath()
    {
        if (!EnsureCanManageDatabase())
        {
            return;
        }

        // Falls back to Documents when no folder is set or the stored folder no longer exists.
        var dialog = new OpenFolderDialog
        {
            Title = _languageService.Translate("Choose Backup Folder"),
            InitialDirectory = !string.IsNullOrWhiteSpace(UsbBackupPath) && Directory.Exists(UsbBackupPath)
                ? UsbBackupPath
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        // ShowDialog returns a nullable bool; cancelling gives false, and anything but true ends
        // the command with no status change.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        IsSuccess = false;
        IsError = false;
        // This assignment triggers OnUsbBackupPathChanged, which saves the folder to the settings
        // file and sets IsError with its message when that fails.
        UsbBackupPath = dialog.FolderName;
        // If the same folder is picked again, the setter does not fire the change handler, IsError
        // stays false, and the folder is still reported as set.
        if (!IsError)
        {
            IsSuccess = true;
            StatusMessage = string.Format(_languageService.Translate("USB backup path set to: {0}"), UsbBackupPath);
        }
        // UsbBackupPathDisplay is computed, so the generated UsbBackupPath setter does not raise
        // it and it is raised here.
        OnPropertyChanged(nameof(UsbBackupPathDisplay));
    }

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task ExportBackupAsync()
    {
        if (!EnsureCanManageDatabase())
        {
            return;
        }

        // The default name uses local time to the minute, and OverwritePrompt makes the dialog ask
        // before an existing file is replaced.
        var dialog = new SaveFileDialog
        {
            Title = _languageService.Translate("Save Backup File"),
            Filter = _languageService.Translate("Backup Files (*.zip)|*.zip"),
            FileName = $"TorreNex_Backup_{DateTime.Now:yyyyMMdd_HHmm}.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        IsBusy = true;
        IsSuccess = false;
        IsError = false;
        StatusMessage = _languageService.Translate("Creating backup... Please wait.");

        try
        {
            // Called without a cancellation token, so the backup cannot be cancelled once it has
            // started.
            await _backupService.CreateBackupAsync(dialog.FileName);
            IsSuccess = true;
            StatusMessage = "✔ " + _languageService.Translate("Backup saved successfully") + ":\n" + dialog.FileName;
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = "✘ " + _languageService.Translate("Backup failed") + ": " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }


    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task RestoreBackupAsync()
    {
        if (!EnsureCanManageDatabase())
        {
            return;
        }

        // The confirmation comes before the file picker; answering No returns without touching the
        // status.
        var confirmResult = System.Windows.MessageBox.Show(
            _languageService.Translate("⚠ WARNING: Restoring a backup will OVERWRITE all current data.\n\nBefore proceeding, a safety emergency backup of your current data will be created automatically in the AppData folder.\n\nAfter restoration completes, you MUST restart the application.\n\nDo you wish to continue?"),
            _languageService.Translate("Confirm Database Restore"),
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (confirmResult != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        var openDialog = new OpenFileDialog
        {
            Title = _languageService.Translate("Select Backup File to Restore"),
            Filter = _languageService.Translate("Backup Files (*.zip)|*.zip"),
            CheckFileExists = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (openDialog.ShowDialog() != true)
        {
            return;
        }

        IsBusy = true;
        IsSuccess = false;
        IsError = false;
        StatusMessage = _languageService.Translate("Restoring backup... Please wait.");

        try
        {
            // Success status and the restart prompt are reached only if this call returns without
            // throwing.
            await _backupService.RestoreBackupAsync(openDialog.FileName);
            IsSuccess = true;
            StatusMessage = _languageService.Translate("✔ Database restored successfully.\n\nPlease restart the application now to reload your data.");

            // Prompt restart
            var restart = System.Windows.MessageBox.Show(
                _languageService.Translate("Database restored successfully!\n\nThe application must restart to load the restored data.\n\nRestart now?"),
                _languageService.Translate("Restart Required"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information);

            if (restart == System.Windows.MessageBoxResult.Yes)
            {
                // Shutdown returns to this code, so the next line still launches a new instance,
                // using the current executable path or, failing that, "TorreNex.exe".
                System.Windows.Application.Current.Shutdown();
                System.Diagnostics.Process.Start(Environment.ProcessPath ?? "TorreNex.exe");
            }
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = $"{_languageService.Translate("✘ Restore failed")}: {ex.Message}\n\n{_languageService.Translate("Your original data has not been modified.")}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── CSV Actions ──────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task ExportProductsCsvAsync()
    {
        if (!EnsureCanManageDatabase())
        {
            return;
        }

        // The filter text is not translated, unlike the backup dialogs, and the default name
        // carries only the date.
        var dialog = new SaveFileDialog
        {
            Title = _languageService.Translate("Export Products CSV"),
            Filter = "CSV Files (*.csv)|*.csv",
            FileName = $"TorreNex_Products_{DateTime.Now:yyyyMMdd}.csv",
            DefaultExt = ".csv"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Unlike the backup commands, no "please wait" text is set, so the previous StatusMessage
        // stays visible during the export.
        IsBusy = true;
        IsSuccess = false;
        IsError = false;
        try
        {
            await _csvService.ExportProductsAsync(dialog.FileName);
            IsSuccess = true;
            StatusMessage = "✔ " + _languageService.Translate("Products exported successfully") + ":\n" + dialog.FileName;
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = "✘ " + _languageService.Translate("Export failed") + ": " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task ImportProductsCsvAsync()
    {
        if (!EnsureCanManageDatabase())
        {
            return;
        }

        // No initial directory is given, so the dialog opens where the system chooses.
        var dialog = new OpenFileDialog
        {
            Title = _languageService.Translate("Import Products CSV"),
            Filter = "CSV Files (*.csv)|*.csv"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        IsBusy = true;
        IsSuccess = false;
        IsError = false;
        try
        {
            await _csvService.ImportProductsAsync(dialog.FileName);
            IsSuccess = true;
            StatusMessage = "✔ " + _languageService.Translate("Products imported successfully") + ".";
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = "✘ " + _languageService.Translate("Import failed") + ": " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task ExportCustomersCsvAsync()
    {
        if (!EnsureCanManageDatabase())
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = _languageService.Translate("Export Customers CSV"),
            Filter = "CSV Files (*.csv)|*.csv",
            FileName = $"TorreNex_Customers_{DateTime.Now:yyyyMMdd}.csv",
            DefaultExt = ".csv"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        IsBusy = true;
        IsSuccess = false;
        IsError = false;
        try
        {
            await _csvService.ExportCustomersAsync(dialog.FileName);
            IsSuccess = true;
            StatusMessage = "✔ " + _languageService.Translate("Customers exported successfully") + ":\n" + dialog.FileName;
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = "✘ " + _languageService.Translate("Export failed") + ": " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(IsNotBusy))]
    private async Task ImportCustomersCsvAsync()
    {
        if (!EnsureCanManageDatabase())
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = _languageService.Translate("Import Customers CSV"),
            Filter = "CSV Files (*.csv)|*.csv"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        IsBusy = true;
        IsSuccess = false;
        IsError = false;
        try
        {
            await _csvService.ImportCustomersAsync(dialog.FileName);
            IsSuccess = true;
            StatusMessage = "✔ " + _languageService.Translate("Customers imported successfully") + ".";
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = "✘ " + _languageService.Translate("Import failed") + ": " + ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Also requires the permission, so a user without it sees every guarded command disabled; it
    /// is re-evaluated only when NotifyCanExecuteChanged is raised.
    /// </summary>
    private bool IsNotBusy() => !IsBusy && CanManageDatabase;

    // ── Helpers ──────────────────────────────────────────────────

    [RelayCommand]
    private void SaveLanSettings()
    {
        // Has no CanExecute condition; the permission is checked here instead.
        if (!EnsureCanManageDatabase())
        {
            return;
        }

        IsSuccess = false;
        IsError = false;
        try
        {
            // Same settings file that OnUsbBackupPathChanged edits.
            var settingsPath = TorreNex.Application.Storage.AppStoragePaths.GetPath("appsettings.json");
            // A missing file is treated as an empty object, so the first save creates it.
            var raw = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : "{}";
            // Edited as a node tree, so other sections and other LanSync keys stay as they are,
            // and a missing LanSync section is added rather than skipped.
            var root = JsonNode.Parse(raw)!.AsObject();
            // A LanSync value that is missing or is not an object is replaced by a new object.
            var lanDict = root["LanSync"] as JsonObject ?? new JsonObject();
            lanDict["Mode"] = SelectedLanMode?.Key ?? "Standalone";
            // Always written as 5000, whatever ServerPort held before.
            lanDict["ServerPort"] = 5000;

            // Case-sensitive comparison against the keys from BuildLanModes.
            if (SelectedLanMode?.Key == "Client")
            {
                var ip = ServerIpText.Trim();
                if (string.IsNullOrWhiteSpace(ip))
                {
                    IsError = true;
                    StatusMessage = _languageService.Translate("Please enter a valid server IP address.");
                    // Nothing is written to disk when a client has no server address.
                    return;
                }
                var port = 5000;
                lanDict["ServerUrl"] = $"http://{ip}:{port}";
            }
            else if (SelectedLanMode?.Key == "Server")
            {
                // Server and Standalone both clear ServerUrl.
                lanDict["ServerUrl"] = "";
            }
            else
            {
                lanDict["ServerUrl"] = "";
            }

            root["LanSync"] = lanDict;
            // JsonNode.Parse rejects comments and trailing commas by default, so a file holding
            // them ends in the catch block below with "Save failed" and is not rewritten.
            File.WriteAllText(settingsPath, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            // The display reads the loaded configuration, not the file, so it shows the new mode
            // only if that configuration picks up the change.
            OnPropertyChanged(nameof(LanStatusDisplay));
            IsSuccess = true;
            StatusMessage = _languageService.Translate("LAN settings saved. Restart required.");
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = "✘ " + _languageService.Translate("Save failed") + ": " + ex.Message;
        }
    }

    partial void OnSelectedLanModeChanged(LanModeOption? value)
    {
        // IsServerIpEnabled depends on the selection, so it must be raised whenever the selection
        // changes.
        OnPropertyChanged(nameof(IsServerIpEnabled));
    }

    partial void OnIsBusyChanged(bool value)
    {
        // Each command whose CanExecute reads IsBusy must be told here, or its button keeps its
        // old enabled state.
        ExportBackupCommand.NotifyCanExecuteChanged();
        RestoreBackupCommand.NotifyCanExecuteChanged();
        ExportProductsCsvCommand.NotifyCanExecuteChanged();
        ImportProductsCsvCommand.NotifyCanExecuteChanged();
        ExportCustomersCsvCommand.NotifyCanExecuteChanged();
        ImportCustomersCsvCommand.NotifyCanExecuteChanged();
        OptimizeDatabaseCommand.NotifyCanExecuteChanged();
        // This command has no CanExecute condition, so the notification has no effect on it.
        BrowseUsbBackupPathCommand.NotifyCanExecuteChanged();
    }

    partial void OnUsbBackupPathChanged(string value)
    {
        // Without the permission the new value stays in memory but is not written, and no error is
        // shown.
        if (!CanManageDatabase)
        {
            return;
        }

        try
        {
            var settingsPath = TorreNex.Application.Storage.AppStoragePaths.GetPath("appsettings.json");
            var json = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : "{}";
            // Edited as a node tree, so other sections and other Backup values of any JSON type
            // stay as they are, and a missing Backup section is added.
            var root = JsonNode.Parse(json)!.AsObject();
            var backupDict = root["Backup"] as JsonObject ?? new JsonObject();

            // A value that is missing or null reads as empty, so an empty path compared with a
            // missing key counts as unchanged.
            var currentPath = backupDict["UsbAutoBackupPath"]?.ToString() ?? "";

            // Skips rewriting the file when nothing changed, such as the constructor setting the
            // value the file already holds.
            if (currentPath == value) return;

            backupDict["UsbAutoBackupPath"] = value;
            root["Backup"] = backupDict;
            File.WriteAllText(settingsPath, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            // Shown rather than dropped, so the browse command does not report an unsaved folder
            // as set.
            IsSuccess = false;
            IsError = true;
            StatusMessage = "✘ " + _languageService.Translate("Save failed") + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Puts up the permission error and returns false, so callers just return; with the permission
    /// it changes nothing.
    /// </summary>
    private bool EnsureCanManageDatabase()
    {
        if (CanManageDatabase)
        {
            return true;
        }

        IsSuccess = false;
        IsError = true;
        StatusMessage = _languageService.Translate("You do not have permission to manage database backups.");
        return false;
    }

    /// <summary>
    /// Key is the value stored in configuration and compared in code; Display is the translated
    /// text shown to the user.
    /// </summary>
    public record LanModeOption(string Key, string Display);
}
