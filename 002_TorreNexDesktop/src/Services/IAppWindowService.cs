/*
 * Contract for switching between the app's top-level windows: license activation, setup wizard,
 * login and main window, plus logout. Each combined method opens one window and closes the window
 * named in it.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace TorreNex.Desktop.Services;

/// <summary>
/// Centralizes opening and closing application shell windows.
/// </summary>
public interface IAppWindowService
{
    void ShowLicenseActivation();
    void ShowMainWindow();
    void ShowSetupWizard();
    void ShowLoginView();
    void Logout();

    void ShowMainWindowAndCloseActivation();
    void ShowSetupWizardAndCloseActivation();
    void ShowMainWindowAndCloseSetup();
}
