/*
 * Modal license dialog whose handlers all delegate to one LicenseViewModel, built from the
 * injected ILicenseManager and set as the DataContext. Each async handler awaits a view-model
 * operation inside try/catch and turns any exception into a localized error box, because an
 * exception escaping an async void handler would not reach a caller. The trial button checks
 * eligibility and asks for confirmation before resetting. Close ends the dialog with DialogResult
 * true.
 */
using System;
using System.Windows;
using MelriLix.Core.Licensing;
using MelriLix.UI.ViewModels;

namespace MelriLix.UI.Views;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// Single view model shared by every handler, so bindings and handlers act on the same
    /// instance.
    /// </summary>
    private readonly LicenseViewModel _viewModel;

    public LicenseWindow(ILicenseManager licenseManager)
    {
        InitializeComponent();
        _viewModel = new LicenseViewModel(licenseManager);
        DataContext = _viewModel;
    }

    private async void BtnActivate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.ActivateAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Core.Localization.LocalizationService.Format("License_ActivationError", ex.Message), 
                            Core.Localization.LocalizationService.Get("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnTryFree_Click(object sender, RoutedEventArgs e)
    {
        // When the trial can no longer be reset, only an information box is shown and nothing
        // changes.
        if (!_viewModel.CanResetToTrial)
        {
            MessageBox.Show(Core.Localization.LocalizationService.Get("Lic_TrialUsed"), 
                            Core.Localization.LocalizationService.Get("Lic_TrialUsedTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(Core.Localization.LocalizationService.Get("Lic_TrialConfirm"), 
                                     Core.Localization.LocalizationService.Get("Lic_TrialConfirmTitle"), 
                                     MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes leaves the license state as it is.
        if (result == MessageBoxResult.Yes)
        {
            _viewModel.ResetToTrial();
        }
    }

    private async void BtnSubmitContact_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.SubmitContactFormAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Core.Localization.LocalizationService.Format("License_SendError", ex.Message), 
                            Core.Localization.LocalizationService.Get("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnGoToContact_Click(object sender, RoutedEventArgs e)
    {
        // Switches the tab control to the contact tab, where the contact form is submitted.
        MainTabControl.SelectedItem = TabContact;
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.RefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Core.Localization.LocalizationService.Format("License_GenericError", ex.Message), 
                            Core.Localization.LocalizationService.Get("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.CheckUpdatesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Core.Localization.LocalizationService.Format("License_GenericError", ex.Message), 
                            Core.Localization.LocalizationService.Get("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a window shown with ShowDialog closes it and returns true to the
        // caller.
        DialogResult = true;
        Close();
    }
}
