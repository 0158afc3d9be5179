/*
 * Preview window bound to a printed document result; its buttons hand the output file to the
 * operating system shell to open or print, or close the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using TorreNex.Application.Branding;
using TorreNex.Application.Printing;

namespace TorreNex.Desktop.Views.SystemSettings;

public partial class PrintPreviewWindow : Window
{
    public PrintPreviewWindow(PrintedDocumentResult documentResult)
    {
        InitializeComponent();
        DataContext = documentResult;
    }

    private void OpenPdf_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the data context is still a PrintedDocumentResult.
        if (DataContext is not PrintedDocumentResult documentResult)
        {
            return;
        }

        try
        {
            // UseShellExecute lets the shell choose the program registered for the file type at
            // OutputPath.
            Process.Start(new ProcessStartInfo(documentResult.OutputPath)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception exception)
        {
            // Any launch failure, such as a missing file or no associated program, is shown as a
            // warning.
            MessageBox.Show(exception.Message, AppBranding.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PrintPdf_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PrintedDocumentResult documentResult)
        {
            return;
        }

        try
        {
            // The print verb asks the registered program to print the file instead of opening it.
            Process.Start(new ProcessStartInfo(documentResult.OutputPath)
            {
                Verb = "print",
                UseShellExecute = true,
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, AppBranding.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ClosePreview_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
