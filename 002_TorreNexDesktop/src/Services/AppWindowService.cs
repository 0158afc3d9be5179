/*
 * Switches the application's main window between the license activation, setup wizard, main and
 * login views. Each Show method resolves its view from the dependency injection container, makes
 * it Application.Current.MainWindow, shows it, and only then closes the previous main window if
 * that is a different instance. Logout and the combined methods reuse these and then close
 * leftover activation, setup or other open windows.
 */
using TorreNex.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Windows;
using Window = System.Windows.Window;

namespace TorreNex.Desktop.Services;

public sealed class AppWindowService : IAppWindowService
{
    /// <summary>
    /// Resolves views and the session service; GetRequiredService throws if a type is not
    /// registered.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public AppWindowService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void ShowLicenseActivation()
    {
        // Captured before reassignment so the previous main window can be closed after the new one
        // is visible; it can be null when no main window exists yet.
        var oldWindow = System.Windows.Application.Current.MainWindow;

        var window =
            _serviceProvider
                .GetRequiredService<LicenseActivationView>();

        // MainWindow is reassigned before the old window closes, so the old one is no longer the
        // main window when it closes.
        System.Windows.Application.Current.MainWindow =
            (Window)window;

        window.Show();

        CloseWindowIfDifferent(
            oldWindow,
            window);
    }

    public void ShowMainWindow()
    {
        var oldWindow = System.Windows.Application.Current.MainWindow;

        var window =
            _serviceProvider
                .GetRequiredService<MainWindow>();

        System.Windows.Application.Current.MainWindow =
            (Window)window;

        window.Show();

        CloseWindowIfDifferent(
            oldWindow,
            window);
    }

    public void ShowSetupWizard()
    {
        var oldWindow = System.Windows.Application.Current.MainWindow;

        var window =
            _serviceProvider
                .GetRequiredService<
                    SetupWizardView>();

        System.Windows.Application.Current.MainWindow =
            (Window)window;

        window.Show();

        CloseWindowIfDifferent(
            oldWindow,
            window);
    }

    public void ShowLoginView()
    {
        var window =
            _serviceProvider
                .GetRequiredService<LoginView>();

        var oldWindow =
            System.Windows.Application.Current.MainWindow;

        System.Windows.Application.Current.MainWindow =
            (Window)window;

        window.Show();

        CloseWindowIfDifferent(
            oldWindow,
            window);
    }

    public void Logout()
    {
        var userSessionService =
            _serviceProvider
                .GetRequiredService<IUserSessionService>();

        userSessionService.Clear();

        ShowLoginView();

        // After ShowLoginView the login view is MainWindow, so this picks every other open window;
        // ToList snapshots them before any is closed.
        var windowsToClose =
            System.Windows.Application.Current.Windows
                .OfType<Window>()
                .Where(window =>
                    window !=
                    System.Windows.Application.Current.MainWindow)
                .ToList();

        foreach (var window in windowsToClose)
        {
            window.Close();
        }
    }

    public void ShowMainWindowAndCloseActivation()
    {
        // ShowMainWindow closes only the previous main window, so this also closes any activation
        // windows that were open but not main.
        ShowMainWindow();

        CloseActivationWindows();
    }

    public void ShowSetupWizardAndCloseActivation()
    {
        ShowSetupWizard();

        CloseActivationWindows();
    }

    public void ShowMainWindowAndCloseSetup()
    {
        ShowMainWindow();

        var windowsToClose =
            System.Windows.Application.Current.Windows
                .OfType<SetupWizardView>()
                .ToList();

        foreach (var window in windowsToClose)
        {
            window.Close();
        }
    }

    private static void CloseActivationWindows()
    {
        var windows =
            System.Windows.Application.Current.Windows
                .OfType<LicenseActivationView>()
                .ToList();

        foreach (var window in windows)
        {
            window.Close();
        }
    }

    /// <summary>
    /// Does nothing when there was no main window or when the container returned the window that
    /// was already main, so the newly shown window is never closed.
    /// </summary>
    private static void CloseWindowIfDifferent(
        Window oldWindow,
        Window newWindow)
    {
        if (oldWindow != null &&
            oldWindow != newWindow)
        {
            oldWindow.Close();
        }
    }
}
