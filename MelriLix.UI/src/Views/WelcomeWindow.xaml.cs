/*
 * Shows a welcome window whose start button closes it and, when "don't show again" is checked,
 * saves ShowWelcomeScreen = false in the application settings so the preference persists.
 */
using MelriLix.Core.Configuration;
using System.Windows;
using System.Windows.Controls;

namespace MelriLix.UI.Views;

public partial class WelcomeWindow : Window
{
    private readonly IConfigurationManager? _configManager;
    
    public WelcomeWindow(IConfigurationManager configManager)
    {
        InitializeComponent();
        _configManager = configManager;
    }
    
    private void BtnStart_Click(object sender, RoutedEventArgs e)
    {
        // Sauvegarder la préférence "Ne plus afficher"
        if (chkDontShowAgain.IsChecked == true && _configManager != null)
        {
            var settings = _configManager.GetSettings();
            if (settings != null)
            {
                // Creates the Application section when it is missing, so the flag can still be
                // saved.
                if (settings.Application == null)
                    settings.Application = new ApplicationSettings();

                settings.Application.ShowWelcomeScreen = false;
                _configManager.SaveSettings(settings);
            }
        }
        
        // The window closes whether or not the preference was saved.
        Close();
    }
}
