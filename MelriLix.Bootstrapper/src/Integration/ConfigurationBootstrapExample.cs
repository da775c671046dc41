using Microsoft.Extensions.DependencyInjection;
using MelriLix.Core.Configuration;
using MelriLix.Core.Rules;

namespace MelriLix.Integration
{
    /// <summary>
    /// Example showing how to bootstrap configuration and rules at app startup
    /// Copy relevant parts to your own app startup code
    /// </summary>
    public class ConfigurationBootstrapExample
    {
        /// <summary>
        /// Initialize all configuration and rules at app startup
        /// Call this early in your Main/OnStartup method
        /// </summary>
        public static void InitializeDefaultConfigurationAndRules()
        {
            // This initializer can be called from runtime apps (WPF/CLI/Revit)
            var initializer = new DefaultConfigurationInitializer();
            // Runs the default configuration and rule setup. It must come before anything reads
            // settings, as the examples below do right after calling it.
            initializer.InitializeAll();
        }

        /// <summary>
        /// Example in WPF App.xaml.cs
        /// </summary>
        public static void ExampleInWpfApp()
        {
            // At the beginning of OnStartup():
            InitializeDefaultConfigurationAndRules();
            
            // Now proceed with normal startup
        }

        /// <summary>
        /// Example in Revit plugin initialization
        /// </summary>
        public static void ExampleInRevitPlugin()
        {
            // In OnStartup(UIControlledApplication app):
            InitializeDefaultConfigurationAndRules();
            
            // Now proceed with normal Revit startup
        }

        /// <summary>
        /// Example in CLI/Worker service
        /// </summary>
        public static void ExampleInServiceConfiguration()
        {
            // In ServiceConfiguration.ConfigureServices():
            InitializeDefaultConfigurationAndRules();
            
            // Then read the settings
            new ConfigurationManager().GetSettings();
        }
    }
}
