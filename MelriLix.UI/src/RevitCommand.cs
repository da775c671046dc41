using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelriLix.Bootstrapper;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Core.Localization;
using MelriLix.Ifc;
using MelriLix.Revit;
using MelriLix.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace MelriLix.UI
{
    /// <summary>
    /// Démarrage de MelriLix dans Revit (commande externe déclarée dans MelriLix.addin) :
    /// mêmes services que App.OnStartup, plus la lecture du document Revit actif.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class RevitCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var document = commandData.Application.ActiveUIDocument?.Document;
            if (document == null)
            {
                message = "Aucun document Revit actif.";
                return Result.Failed;
            }

            try
            {
                new DefaultConfigurationInitializer().InitializeAll();

                // Configuration des services (comme App.OnStartup), AddRevit après AddIfc
                var serviceCollection = new ServiceCollection();
                serviceCollection.AddCoreServices();
                serviceCollection.AddIfc();
                serviceCollection.AddRevit(document);
                serviceCollection.AddSingleton<MainViewModel>();
                serviceCollection.AddSingleton<MainWindow>();

                App.Services = serviceCollection.BuildServiceProvider();

                // Langue de l'UI (configurée par l'utilisateur, défaut fr-FR)
                var configManager = App.Services.GetService<IConfigurationManager>();
                if (configManager != null)
                {
                    LocalizationService.SetLanguage(configManager.GetSettings()?.UI?.Language ?? "fr-FR");
                }

                var mainWindow = App.Services.GetRequiredService<MainWindow>();

                // Validation différée de la licence, comme au démarrage de l'application
                App.Services.GetService<ILicenseManager>()?.StartDeferredValidationAsync();

                // Le document actif devient la source du modèle (contrôle de licence compris)
                App.Services.GetRequiredService<MainViewModel>().UseRevitCommand.Execute(null);

                // Fenêtre modale : l'API Revit n'est lue que pendant l'exécution de la commande
                mainWindow.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
