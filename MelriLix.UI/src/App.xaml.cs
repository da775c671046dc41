using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;
using MelriLix.Bootstrapper;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Core.Localization;
using MelriLix.Core.Telemetry;
using MelriLix.Core.Updates;
using MelriLix.Ifc;
using MelriLix.UI.ViewModels;
using MelriLix.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Threading.Tasks;

namespace MelriLix.UI
{
    /// <summary>
    /// Application WPF MelriLix
    /// </summary>
    public partial class App : Application
    {
        #region Properties

        /// <summary>
        /// Service provider pour l'injection de dépendances
        /// </summary>
        public static IServiceProvider Services { get; set; } = null!;

        /// <summary>
        /// Logger de l'application
        /// </summary>
        public static ILogger? Logger { get; private set; }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Démarrage de l'application
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                // Dossier Config et réglages par défaut créés s'ils manquent, avant toute lecture
                new DefaultConfigurationInitializer().InitializeAll();

                // Configuration des services
                var serviceCollection = new ServiceCollection();
                serviceCollection.AddCoreServices();
                serviceCollection.AddIfc();
                serviceCollection.AddSingleton<MainViewModel>();
                serviceCollection.AddSingleton<MainWindow>();

                Services = serviceCollection.BuildServiceProvider();

                // Langue de l'UI (configurée par l'utilisateur, défaut fr-FR)
                var configManager = Services.GetService<IConfigurationManager>();
                if (configManager != null)
                {
                    // The language is set before any LocalizationService lookup, including the
                    // error boxes below. Without a config manager, the service keeps its own
                    // default.
                    LocalizationService.SetLanguage(configManager.GetSettings()?.UI?.Language ?? "fr-FR");
                }

                // Logger
                Logger = Services.GetService<ILogger>();
                // The app cannot run without a logger. The message box still works because
                // localization was already initialised above.
                if (Logger == null)
                {
                    MessageBox.Show(LocalizationService.Get("App_NoLogger"), LocalizationService.Get("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown(-1);
                    return;
                }

                Logger.Info("Démarrage MelriLix");

                // Gestion globale des exceptions
                RegisterGlobalExceptions();

                // Démarrage de la fenêtre principale
                var mainWindow = Services.GetRequiredService<MainWindow>();
                // GetRequiredService throws rather than returning null. A missing registration
                // ends in the catch block below, not in this branch.
                if (mainWindow == null)
                {
                    MessageBox.Show(LocalizationService.Get("App_NoMainWindow"), LocalizationService.Get("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown(-1);
                    return;
                }

                // Assigning MainWindow before Show lets later dialogs and Shutdown refer to it. It
                // also means closing this window ends the app under the default shutdown mode.
                MainWindow = mainWindow;
                mainWindow.Show();

                // Ecran d'accueil premier demarrage. Modal, dismissable.
                ShowWelcomeScreenIfNeeded(mainWindow);

                // Action demandée par --action=<nom> (casse ignorée) ; un nom inconnu va au défaut d'ApplyStartupAction
                var actionArgument = e.Args.FirstOrDefault(a => a.StartsWith("--action=", StringComparison.OrdinalIgnoreCase));
                if (actionArgument != null)
                {
                    Enum.TryParse(actionArgument.Substring("--action=".Length), true, out StartupAction action);
                    mainWindow.ApplyStartupAction(action);
                }

                // License validation différée : une HttpRequestException au startup ne doit plus
                // jamais être vue comme "invalid: true". Cf. ILicenseManager.StartDeferredValidationAsync.
                var licenseManager = Services.GetService<ILicenseManager>();
                // Not awaited. Licence validation runs in the background and does not hold up the
                // main window.
                licenseManager?.StartDeferredValidationAsync();

                // Auto-update check en arrière-plan. Si une version plus
                // récente est trouvée, prompt user.
                _ = CheckForUpdatesAsync();

                // Telemetrie opt-in. Premier demarrage : prompt modal RGPD
                // si TelemetrySettings.PromptShown == false.
                // Tardif 3s pour ne pas bloquer le welcome screen ni le bootstrap.
                _ = Task.Run(async () =>
                {
                    // The 3 s delay runs on the thread pool, and only the prompt is marshalled
                    // back at Background priority. Because of this, a WelcomeWindow ShowDialog
                    // still open does not block the timer, and the prompt queues behind pending UI
                    // work.
                    await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                    await Dispatcher.InvokeAsync(PromptTelemetryOptInIfNeeded, DispatcherPriority.Background);
                });
            }
            catch (Exception ex)
            {
                // Any startup failure, including a DI resolution error, ends the process with exit
                // code -1.
                MessageBox.Show(LocalizationService.Format("App_FatalError", ex.Message),
                    LocalizationService.Get("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(-1);
            }
        }

        private void RegisterGlobalExceptions()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var ex = e.ExceptionObject as Exception;
                Logger?.Error("Exception non gérée", ex);
                TryReportCrash(ex, "AppDomain.UnhandledException");
            };

            DispatcherUnhandledException += (s, e) =>
            {
                Logger?.Error("Exception dispatcher", e.Exception);
                TryReportCrash(e.Exception, "DispatcherUnhandledException");
                // Marking the exception handled keeps the process alive after any UI-thread
                // exception. Execution continues in whatever state the failed handler left behind.
                e.Handled = true;
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                Logger?.Error("Exception Task", e.Exception);
                TryReportCrash(e.Exception, "TaskScheduler.UnobservedTaskException");
                // SetObserved stops the unobserved exception from being escalated. The
                // fire-and-forget tasks started in this class (update check, download, crash
                // report) rely on it.
                e.SetObserved();
            };
        }

        /// <summary>
        /// Envoi opt-in non bloquant du rapport de crash. No-op si telemetrie desactivee,
        /// si le service n'est pas resolvable, ou si la soumission echoue.
        /// </summary>
        private static void TryReportCrash(Exception? ex, string context)
        {
            // Services can still be null if an exception fires before BuildServiceProvider has
            // returned. A null ExceptionObject (non-Exception throw) has nothing to report.
            if (ex == null || Services == null) return;

            try
            {
                var telemetry = Services.GetService<ITelemetryService>();
                if (telemetry != null && telemetry.IsEnabled)
                {
                    // Not awaited, so the report never delays the handler. Its failure is not
                    // caught here and surfaces later as an unobserved task exception, which is
                    // handled again by the handler above.
                    _ = telemetry.ReportCrashAsync(ex, context);
                }
            }
            catch
            {
                // Ne pas faire echouer le pipeline d'affichage d'erreur.
            }
        }

        /// <summary>
        /// Affiche l'écran d'accueil pour la première utilisation.
        /// </summary>
        private void ShowWelcomeScreenIfNeeded(Window owner)
        {
            try
            {
                var configManager = Services.GetService<IConfigurationManager>();
                if (configManager == null)
                    return;

                var settings = configManager.GetSettings();
                // A missing Application section skips the welcome screen rather than showing it.
                if (settings?.Application == null || !settings.Application.ShowWelcomeScreen)
                    return;

                var window = new Views.WelcomeWindow(configManager) { Owner = owner };
                window.ShowDialog();
            }
#pragma warning disable CA1031 // WPF DispatcherUnhandledException global handler absorbe tout - intentionnel
            catch (Exception ex)
#pragma warning restore CA1031
            {
                Logger?.Warning($"Ecran d'accueil ignore - {ex.Message}");
            }
        }

        /// <summary>
        /// Au 1er demarrage : prompt MessageBox YesNo RGPD si Telemetry.PromptShown == false.
        /// </summary>
        private void PromptTelemetryOptInIfNeeded()
        {
            try
            {
                var configManager = Services.GetService<IConfigurationManager>();
                var telemetry = Services.GetService<ITelemetryService>();
                if (configManager == null || telemetry == null) return;

                var settings = configManager.GetSettings();
                // PromptShown is not set here. Presumably telemetry.SetEnabled persists it;
                // otherwise the prompt would come back on every launch.
                if (settings?.Telemetry == null || settings.Telemetry.PromptShown) return;

                var body = LocalizationService.Get("Telemetry_OptInPrompt");
                var title = LocalizationService.Get("Telemetry_OptInTitle");
                var result = MessageBox.Show(body, title, MessageBoxButton.YesNo, MessageBoxImage.Information);

                // Yes enables telemetry. No and closing the box both disable it.
                telemetry.SetEnabled(result == MessageBoxResult.Yes);
            }
            catch (Exception ex)
            {
                Logger?.Warning($"Telemetrie : prompt opt-in ignore - {ex.Message}");
            }
        }

        /// <summary>
        /// Vérifie au démarrage si une version plus récente de MelriLix est dispo.
        /// Si oui, prompt user (Oui=télécharge, Non=skip). Erreurs réseau non bloquantes.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                var configManager = Services.GetService<IConfigurationManager>();
                var appSettings = configManager?.GetSettings()?.Application;
                // A missing config or Application section counts as "check enabled". Only an
                // explicit false disables the check.
                if (appSettings is not null && !appSettings.CheckForUpdates)
                {
                    Logger?.Info("Auto-update : recherche automatique désactivée dans les paramètres.");
                    return;
                }
                // The 5 s delay lets startup and the welcome screen settle before network traffic
                // begins. ConfigureAwait(false) means everything after this line runs off the UI
                // thread, so UI work must go through the Dispatcher.
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);

                var httpClient = Services.GetService<HttpClient>();
                if (httpClient == null)
                {
                    Logger?.Warning("Auto-update : HttpClient non enregistré dans DI");
                    return;
                }

                // Construit le client Worker + service d'update.
                // UpdateCheckClient reçoit le HttpClient (Core-safe, pas de Microsoft.Extensions.Http).
                var updateClient = Services.GetService<UpdateCheckClient>()
                    ?? new UpdateCheckClient(httpClient, "https://downloads-worker.example");

                var service = new UpdateService(
                    updateClient,
                    httpClient,
                    new MelriLixLoggerAdapter(Logger!),
                    channel: "stable"
                );

                var info = await service.CheckForUpdateAsync().ConfigureAwait(false);
                // A null result means no newer version, or a check that produced nothing. Either
                // way it ends silently, with no prompt.
                if (info == null)
                {
                    return;
                }

                // Marshal to STA pour UI MessageBox
                await Dispatcher.InvokeAsync(() =>
                {
                    var current = UpdateService.CurrentVersion.ToString();
                    // Empty or whitespace release notes are replaced by "-" so the formatted
                    // prompt never shows a blank slot.
                    var msg = LocalizationService.Format("Update_AvailablePrompt", info.Version, current, string.IsNullOrWhiteSpace(info.ReleaseNotes) ? "-" : info.ReleaseNotes);
                    var title = LocalizationService.Get("Update_AvailableTitle");
                    var result = MessageBox.Show(msg, title, MessageBoxButton.YesNo,
                        info.Mandatory ? MessageBoxImage.Warning : MessageBoxImage.Information);

                    // A mandatory update downloads even when the user answers No. The dialog only
                    // changes its icon to Warning in that case and cannot be refused.
                    if (result == MessageBoxResult.Yes || info.Mandatory)
                    {
                        _ = DownloadAndLaunchAsync(service, info);
                    }
                });
            }
            catch (Exception ex)
            {
                // Non bloquant : log + continue
                Logger?.Warning($"Auto-update : erreur non bloquante {ex.Message}");
            }
        }

        /// <summary>
        /// Adapter qui expose le logger de l'application (Info/Warning/Error(string,Exception))
        /// vers l'interface Core-safe MelriLix.Core.Updates.ILoggerLite.
        /// </summary>
        private sealed class MelriLixLoggerAdapter : MelriLix.Core.Updates.ILoggerLite
        {
            private readonly MelriLix.Core.Abstractions.ILogger _inner;

            public MelriLixLoggerAdapter(MelriLix.Core.Abstractions.ILogger inner)
            {
                _inner = inner;
            }

            /// <summary>
            /// _inner is never null through the single call site above. The null-conditional only
            /// protects other constructions.
            /// </summary>
            public void Info(string message) => _inner?.Info(message);

            public void Warning(string message) => _inner?.Warning(message);

            public void Error(string message, Exception? ex) => _inner?.Error(message, ex);
        }

        private async Task DownloadAndLaunchAsync(UpdateService service, LatestVersionInfo info)
        {
            try
            {
                var path = await service.DownloadInstallerAsync(info).ConfigureAwait(false);

                // A null path means the download failed. The error box is shown through the
                // Dispatcher because this continuation runs off the UI thread.
                if (path == null)
                {
                    await Dispatcher.InvokeAsync(() =>
                        MessageBox.Show(LocalizationService.Get("Update_DownloadFailed"), LocalizationService.Get("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error));
                    return;
                }

                // Lance l'installeur puis arrête l'app pour laisser l'installeur remplacer les fichiers.
                await Dispatcher.InvokeAsync(() =>
                {
                    var process = service.StartInstaller(path, false);

                    // A null process means the installer did not start. The app stays open so the
                    // user keeps working on the current version.
                    if (process == null)
                    {
                        MessageBox.Show(LocalizationService.Get("Update_LaunchFailed"), LocalizationService.Get("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Laisse 500 ms au process d'acquérir le focus, puis shutdown
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(500).ConfigureAwait(false);
                            // Attend que l'installer soit idle (prêt à accepter les inputs)
                            if (!process.HasExited)
                            {
                                try { process.WaitForInputIdle(5000); }
                                catch (InvalidOperationException) { /* process exited or handle gone */ }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger?.Warning($"Auto-update : attente installeur - {ex.Message}");
                        }

                        // Shutdown must run on the dispatcher thread. It is reached even when the
                        // wait fails, so the app always exits once the installer process has
                        // started.
                        await Dispatcher.InvokeAsync(() => Shutdown());
                    });
                });
            }
            catch (Exception ex)
            {
                Logger?.Error("Auto-update : erreur telechargement/lancement", ex);
            }
        }

        #endregion
    }
}
