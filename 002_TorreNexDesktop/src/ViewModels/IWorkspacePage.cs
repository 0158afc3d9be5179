using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorreNex.Desktop.ViewModels;

/// <summary>
/// Content-host contract for module pages. Pages receive an optional initialization parameter.
/// </summary>
public interface IWorkspacePage
{
    string Title { get; }
    string Subtitle { get; }
    /// <summary>
    /// The parameter is optional and defaults to null.
    /// </summary>
    Task InitializeAsync(object? parameter = null, CancellationToken cancellationToken = default);
}
