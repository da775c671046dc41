/*
 * Resolves the view model, configuration, logger and license manager from the service provider,
 * binds the view model, then wires logging, loads rules, sets up auto-save and applies license
 * gating, in that order. Rules flow from the user rules JSON file into the view model at startup
 * and after a confirmed settings dialog. They flow back to the same file through a debounced timer
 * on collection changes, and directly on exit. License state decides which tabs, home tiles and
 * the export button are visible; this is recomputed on license events and after the license
 * dialog, and checked again when a startup action navigates to a gated tab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Core.Logging;
using MelriLix.Core.Rules;
using MelriLix.Ifc;
using MelriLix.UI.ViewModels;
using MelriLix.UI.Views;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using LocalizationService = MelriLix.Core.Localization.LocalizationService;
using Microsoft.Extensions.DependencyInjection;

namespace MelriLix.UI
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private readonly IConfigurationManager _configManager;
        private readonly ILogger _logger;
        private readonly ILicenseManager _licenseManager;
        /// <summary>Debounce timer for auto-save — batches rapid changes into one save.</summary>
        private System.Windows.Threading.DispatcherTimer? _autoSaveDebounceTimer;
        /// <summary>
        /// Each collection change restarts the countdown, so a burst of edits spaced less than 500
        /// ms apart produces one save, 500 ms after the last edit.
        /// </summary>
        private const int AutoSaveDebounceMs = 500;

        public MainWindow(IServiceProvider serviceProvider)
        {
            InitializeComponent();
            _viewModel = serviceProvider.GetRequiredService<MainViewModel>();
            _configManager = serviceProvider.GetRequiredService<IConfigurationManager>();
            _logger = serviceProvider.GetRequiredService<ILogger>();
            _licenseManager = serviceProvider.GetRequiredService<ILicenseManager>();
            
            this.DataContext = _viewModel;

            // Auto-switch to Results tab when analysis finishes.
            _viewModel.AnalysisCompleted += (_, _) =>
                Dispatcher.BeginInvoke(new Action(() => TabResults.IsSelected = true));

            // Rules are loaded before auto-save is configured, so any collection changes raised
            // while loading happen before the handler is attached and do not schedule a save of
            // the rules just read.
            ConfigureLogging();
            LoadDefaultRules();
            ConfigureAutoSave();
            ApplyLicenseRestrictions();

            // Resync the locked / visible state when the license changes after this
            // window has been constructed.
            _licenseManager.LicenseStateChanged += OnLicenseStateChanged;
            // Detaching on Unloaded stops the license manager's event from keeping a reference to
            // this window and updating it after it has left the visual tree.
            Unloaded += (_, _) => _licenseManager.LicenseStateChanged -= OnLicenseStateChanged;
        }

        /// <summary>
        /// Handler invoked when <see cref="ILicenseManager.LicenseStateChanged"/> fires.
        /// Bounces the resync onto the WPF dispatcher to avoid cross-thread UI access when
        /// background work trips the event.
        /// </summary>
        private void OnLicenseStateChanged(object? sender, EventArgs e)
        {
            // BeginInvoke queues the resync asynchronously, so the event's raiser never waits on
            // the UI thread.
            Dispatcher.BeginInvoke(new Action(ApplyLicenseRestrictions));
        }

        private void ConfigureLogging()
        {
            // Only a CompositeLogger exposes LogReceived; with any other ILogger implementation
            // the log panel stays empty.
            if (_logger is CompositeLogger compositeLogger)
            {
                compositeLogger.LogReceived += (level, message) =>
                {
                    // Only the exact strings INFO, WARN and ERROR pass; any other level string is
                    // dropped without output.
                    if (level != "INFO" && level != "WARN" && level != "ERROR")
                        return;

                    var prefix = level == "ERROR" ? "⛔" : level == "WARN" ? "⚠" : "ℹ";
                    // The timestamp is taken when the event is raised, not when the line is
                    // appended, giving for example "14:03:07 ⚠ [WARN] message".
                    var line = $"{DateTime.Now:HH:mm:ss} {prefix} [{level}] {message}{Environment.NewLine}";
                    // The event can be raised off the UI thread, so the text box update is
                    // marshalled to the dispatcher.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        txtLogs.AppendText(line);
                        txtLogs.ScrollToEnd();
                    }));
                };
            }
        }

        /// <summary>
        /// Subscribes to the rule collection so any add / remove triggers a
        /// debounced save of the current rules to <c>UserRulesPath</c>. Setting
        /// <c>Rules.AutoSave = false</c> disables this entirely.
        /// Debounce (<see cref="AutoSaveDebounceMs"/>) batches rapid edits into one save.
        /// </summary>
        private void ConfigureAutoSave()
        {
            var settings = _configManager.GetSettings();
            // The setting is read once here; if AutoSave is off at construction, no timer and no
            // subscription are created, and turning it on later has no effect for this window.
            if (!settings.Rules.AutoSave)
                return;

            _autoSaveDebounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(AutoSaveDebounceMs)
            };
            _autoSaveDebounceTimer.Tick += OnAutoSaveDebounceTick;

            _viewModel.Rules.CollectionChanged += OnRulesCollectionChanged;
        }

        private void OnRulesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // Settings are re-read on every change, so switching AutoSave off later stops
                // saves even though the handler stays subscribed.
                var settings = _configManager.GetSettings();
                if (!settings.Rules.AutoSave)
                    return;
                if (_autoSaveDebounceTimer != null)
                {
                    // Stop followed by Start resets the countdown, so the 500 ms interval restarts
                    // from this change.
                    _autoSaveDebounceTimer.Stop();
                    _autoSaveDebounceTimer.Start();
                }
                else
                {
                    // Without a timer the rules are saved immediately on each change.
                    SaveRulesToFile(settings.Rules.UserRulesPath);
                }
            }
            catch (Exception ex)
            {
                _logger.Debug($"Erreur sauvegarde auto des règles : {ex.Message}");
            }
        }

        private void OnAutoSaveDebounceTick(object? sender, EventArgs e)
        {
            // DispatcherTimer repeats by default; stopping it on the first tick makes it fire once
            // per burst until the next change restarts it.
            _autoSaveDebounceTimer!.Stop();
            try
            {
                var settings = _configManager.GetSettings();
                // AutoSave is checked again when the timer fires, so turning it off within the
                // debounce window cancels the pending save.
                if (settings.Rules.AutoSave)
                    SaveRulesToFile(settings.Rules.UserRulesPath);
            }
            catch (Exception ex)
            {
                _logger.Debug($"Erreur sauvegarde auto des règles : {ex.Message}");
            }
        }

        private void SaveRulesToFile(string rulesPath)
        {
            // An empty or whitespace path means no save, and nothing is logged.
            if (string.IsNullOrWhiteSpace(rulesPath)) return;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(rulesPath);
                // For a bare file name GetDirectoryName yields an empty string, so the file is
                // written relative to the current directory and no folder is created.
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                // ToList snapshots the collection, and the whole list is serialized each time; an
                // empty collection writes "[]".
                var json = JsonConvert.SerializeObject(_viewModel.Rules.ToList(), Newtonsoft.Json.Formatting.Indented);
                // WriteAllText replaces any existing file content.
                System.IO.File.WriteAllText(rulesPath, json);
            }
            catch (Exception ex)
            {
                // Failures are swallowed and logged at Debug level only, which the log panel
                // filter drops.
                _logger.Debug($"Erreur sauvegarde règles vers {rulesPath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Apply a startup action requested via <c>--action=…</c>.
        /// <para>
        /// <see cref="StartupAction.RunAnalysis"/> selects the Results tab and triggers
        /// <see cref="MainViewModel.AnalyzeCommand"/> when it can execute.
        /// </para>
        /// <para>
        /// All other actions switch to the matching tab; <see cref="StartupAction.Settings"/>
        /// invokes the regular <c>BtnSettings_Click</c> handler so the modal dialog opens with
        /// the same behaviour as a manual click.
        /// </para>
        /// </summary>
        public void ApplyStartupAction(StartupAction action)
        {
            switch (action)
            {
                case StartupAction.RunAnalysis:
                    // The Results tab is selected even when the analyze command cannot execute,
                    // and no license check is made for this action.
                    TabResults.IsSelected = true;
                    if (_viewModel.AnalyzeCommand.CanExecute(null))
                        _viewModel.AnalyzeCommand.Execute(null);
                    break;
                case StartupAction.SmartQuantities:
                    NavigateToTab(TabMetres, "SmartQuantities");
                    break;
                case StartupAction.Chiffrage:
                    NavigateToTab(TabChiffrage, "Chiffrage");
                    break;
                case StartupAction.CompareModels:
                    NavigateToTab(TabComparaison, "ModelVersionComparison");
                    break;
                case StartupAction.Carbon:
                    NavigateToTab(TabCarbone, "CarbonRE2020");
                    break;
                case StartupAction.Dashboard:
                    NavigateToTab(TabDashboard, "Dashboard");
                    break;
                case StartupAction.Settings:
                    // A null event args is passed; BtnSettings_Click does not read its arguments.
                    BtnSettings_Click(this, null!);
                    break;
                case StartupAction.None:
                default:
                    // None and any unlisted value fall back to the Rules tab.
                    TabRules.IsSelected = true;
                    break;
            }
        }

        private void NavigateToTab(TabItem tab, string feature)
        {
            try
            {
                // If the guard throws LicenseNotValidException, its message is shown and the tab
                // is not selected; other exception types propagate to the caller.
                LicenseGuard.EnsureFeatureAccess(_licenseManager, feature);
            }
            catch (LicenseNotValidException ex)
            {
                ShowLicenseUpgradeMessage(ex.Message);
                return;
            }
            tab.IsSelected = true;
        }

        /// <summary>
        /// Masque les onglets, blocs d'accueil et bouton d'export chiffrage
        /// pour les fonctionnalités Pro non incluses dans la licence active.
        /// </summary>
        private void ApplyLicenseRestrictions()
        {
            (string Feature, TabItem Tab)[] featureTabs =
            {
                ("ModelHealth", TabSante),
                ("BimCharter", TabCharteBim),
                ("SmartQuantities", TabMetres),
                ("Chiffrage", TabChiffrage),
                ("CarbonRE2020", TabCarbone),
                ("AutoCorrection", TabCorrections),
                ("PmrAccessibility", TabPmr),
                ("FireSafety", TabIncendie),
                ("AdvancedAnalytics", TabScoringIA),
                ("ModelVersionComparison", TabComparaison),
                ("Dashboard", TabDashboard),
                ("ClashDetection", TabClash),
                ("BatchProcessing", TabBatch),
                ("Phasing4D", TabPhasing),
            };

            // Visibility is set both ways, so a feature gained after a license change makes its
            // tab visible again, not just hidden when lost.
            foreach (var (feature, tab) in featureTabs)
                tab.Visibility = _licenseManager.CheckFeatureAccess(feature) ? Visibility.Visible : Visibility.Collapsed;

            (string Feature, Border Tile)[] tiles =
            {
                ("ModelHealth", TileSanteModele),
                ("BimCharter", TileCharteBim),
                ("CarbonRE2020", TileCarbone),
                ("PmrAccessibility", TilePmr),
                ("ClashDetection", TileClash),
                ("FireSafety", TileIncendie),
                ("AdvancedAnalytics", TileScoreIA),
            };

            // Tiles are checked separately from tabs, so each of these features is queried once
            // for its tab and again for its tile.
            foreach (var (feature, tile) in tiles)
                tile.Visibility = _licenseManager.CheckFeatureAccess(feature) ? Visibility.Visible : Visibility.Collapsed;

            // The footer export button follows the same "Chiffrage" feature as the Chiffrage tab.
            BtnExportChiffrageFooter.Visibility = _licenseManager.CheckFeatureAccess("Chiffrage")
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void ShowLicenseUpgradeMessage(string detail)
        {
            // Format inserts the guard's detail text into the localized upgrade template.
            MessageBox.Show(
                LocalizationService.Format("License_UpgradeMsg", detail),
                LocalizationService.Get("License_UpgradeTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new SettingsWindow();
            var result = settingsWindow.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true reloads. The reload still
            // honours LoadRulesOnStart, so with that setting off, confirming the dialog does not
            // reload rules.
            if (result == true)
            {
                LoadDefaultRules();
            }
        }

        private void BtnLicense_Click(object sender, RoutedEventArgs e)
        {
            // The license manager here comes from App.Services rather than the injected field.
            // Restrictions are reapplied after the dialog closes, whatever its result.
            var licenseWindow = new LicenseWindow(App.Services.GetRequiredService<ILicenseManager>());
            licenseWindow.ShowDialog();
            ApplyLicenseRestrictions();
        }

        /// <summary>
        /// Ferme l'application en sauvegardant les règles.
        /// </summary>
        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var settings = _configManager.GetSettings();
                // Exit saves straight away, whatever the AutoSave setting and whether a debounced
                // save is pending.
                SaveRulesToFile(settings.Rules.UserRulesPath);
            }
            catch (Exception ex)
            {
                _logger.Error("Erreur lors de la sauvegarde des règles à la fermeture de l'application.", ex);
            }

            // Without a current Application only this window is closed.
            if (Application.Current != null)
                Application.Current.Shutdown();
            else
                Close();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void BtnMaximize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = this.WindowState == WindowState.Maximized 
                ? WindowState.Normal 
                : WindowState.Maximized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // The title-bar X button does the exact same thing as the explicit Quitter button:
            // save rules + Application.Current.Shutdown().
            BtnExit_Click(sender, e);
        }

        private void LoadDefaultRules()
        {
            var settings = _configManager.GetSettings();

            // Nothing loads when the Rules section is null or LoadRulesOnStart is false.
            if (settings.Rules == null || !settings.Rules.LoadRulesOnStart)
                return;

            var rulesPath = settings.Rules.UserRulesPath;
            // A missing or unset file is not an error; the rules are simply left as they are.
            if (string.IsNullOrWhiteSpace(rulesPath) || !File.Exists(rulesPath))
                return;

            try
            {
                var json = File.ReadAllText(rulesPath);
                // A file containing JSON null deserializes to null, which is passed to LoadRules
                // unchanged.
                var rules = JsonConvert.DeserializeObject<List<RuleDefinition>>(json);
                _viewModel.LoadRules(rules);
            }
            catch (Exception ex)
            {
                // Read, parse and load failures are all reported in one warning dialog that
                // carries the exception message.
                MessageBox.Show(
                    LocalizationService.Format("Rules_LoadError", ex.Message),
                    LocalizationService.Get("Common_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
