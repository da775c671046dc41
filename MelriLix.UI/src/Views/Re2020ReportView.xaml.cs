/*
 * Window that binds to an Re2020ReportViewModel supplied by its creator and lets the user open the
 * last generated file with the application the system associates with it.
 */
using System;
using System.Windows;
using MelriLix.UI.ViewModels;

namespace MelriLix.UI.Views;

/// <summary>
/// Fenêtre affichant les courbes RE2020.
/// </summary>
public partial class Re2020ReportView : Window
{
    public Re2020ReportView(Re2020ReportViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnOpenPdf_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not Re2020ReportViewModel vm)
            return;
        var path = vm.LastGeneratedPath;
        // A null or empty path, or a file that is no longer on disk, makes the button do nothing.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            return;
        try
        {
            // UseShellExecute hands the file to the shell, which opens it with its associated
            // application.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(Core.Localization.LocalizationService.Format("Re2020_OpenFileError", ex.Message),
                            Core.Localization.LocalizationService.Get("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
