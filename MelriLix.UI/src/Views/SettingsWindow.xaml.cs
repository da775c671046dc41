/*
 * Implements a WPF settings dialog that copies an AppSettings object from the configuration
 * manager into its controls, lets the user edit them, and writes them back when Save is clicked.
 * LoadSettingsToUI and SaveUIToSettings are mirror images: each section read into a control on
 * load is parsed back from that control on save, with defaults when parsing fails. Validation
 * options use four dictionaries that pair setting keys with named controls, filled once before the
 * first load or save. Rule-file buttons, the anonymous ID reset and the update check act at once
 * on disk or network rather than waiting for Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Newtonsoft.Json;
using MelriLix.Core.Configuration;
using MelriLix.Core.Localization;
using MelriLix.Core.Rules;
using MelriLix.Core.Services;
using MelriLix.Core.Telemetry;
using MelriLix.Core.Updates;

namespace MelriLix.UI.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Resolved once in the constructor; it supplies the settings object on open and persists
        /// it on save or anonymous ID reset.
        /// </summary>
        private readonly IConfigurationManager _configManager;
        /// <summary>
        /// Working copy that the controls are read from and written into; it is not readonly
        /// because SavePrivacyFromUI replaces it with a fresh copy from the configuration manager.
        /// </summary>
        private AppSettings _settings;
        
        // Maps pour stocker les references des controles de validation
        private readonly Dictionary<string, CheckBox> _categoryCheckBoxes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Like the category check boxes, these text boxes are keyed by the same category names
        /// used in the validation settings dictionaries; the case-insensitive comparer lets "walls"
        /// and "Walls" find the same control.
        /// </summary>
        private readonly Dictionary<string, TextBox> _paramTextBoxes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by measure names such as Width or Area rather than by category; each box holds one
        /// "min ; max ; unit" triple.
        /// </summary>
        private readonly Dictionary<string, TextBox> _rangeTextBoxes = new(StringComparer.OrdinalIgnoreCase);
        
        // Maps pour la classification IFC
        private readonly Dictionary<string, TextBox> _ifcClassTextBoxes = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// InitializeComponent must run first, because LoadSettingsToUI writes to named controls
        /// that exist only after the XAML has been loaded.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
            // Throws if no IConfigurationManager is registered, so the window cannot open without
            // one.
            _configManager = App.Services.GetRequiredService<IConfigurationManager>();
            _settings = _configManager.GetSettings();
            // Populates every control from the just-read settings; until Save is clicked, edits
            // stay only in the controls.
            LoadSettingsToUI();
        }

        /// <summary>
        /// Each section reads one part of _settings into its controls; sub-objects that may be null
        /// (Pmr, ClashDetection, validation options, telemetry) are replaced by defaults for
        /// display only, without being written back into _settings.
        /// </summary>
        private void LoadSettingsToUI()
        {
            // General
            chkShowWelcome.IsChecked = _settings.Application.ShowWelcomeScreen;
            chkCheckUpdates.IsChecked = _settings.Application.CheckForUpdates;
            // If the stored language matches no item tag, the selection defined in XAML is left
            // unchanged.
            SelectComboByTag(cboLanguage, _settings.UI.Language);
            
            // Performance
            SelectComboByTag(cboThreads, _settings.Performance.MaxParallelThreads == 0 ? "0" : _settings.Performance.MaxParallelThreads.ToString());
            chkCacheEnabled.IsChecked = _settings.Performance.CacheElements;
            SelectComboByTag(cboCacheDuration, _settings.Performance.CacheDurationMinutes.ToString());
            // A null connection string is shown as an empty box, which saves back as an empty
            // string rather than null.
            txtRedisConnectionString.Text = _settings.Performance.RedisConnectionString ?? "";
            
            // Export
            SelectComboByContent(cboExportFormat, _settings.Export.DefaultFormat);
            // Export format is matched by the item's visible text, not its tag, and is read back
            // the same way in SaveUIToSettings.
            chkOpenAfterExport.IsChecked = _settings.Export.AutoOpenAfterExport;
            chkIncludeCharts.IsChecked = _settings.Export.IncludeCharts;

            // Rules
            txtRulesPath.Text = _settings.Rules.UserRulesPath ?? "";
            // A missing Pmr section shows as checked, while saving an unchecked box stores false,
            // so opening and saving once turns a null section into an explicit value.
            chkAutoSaveRules.IsChecked = _settings.Rules.AutoSave;
            chkLoadRulesOnStart.IsChecked = _settings.Rules.LoadRulesOnStart;
            chkPmrEnabled.IsChecked = _settings.Rules.Pmr?.Enabled ?? true; // Default to true if not set or null

            // Clash Detection
            var clashSettings = _settings.Rules.ClashDetection ?? new ClashDetectionSettings();
            // Formatting with the invariant culture matches the invariant parse in
            // SaveUIToSettings, so for example 0.05 shows as "0.05" and reads back as 0.05
            // whatever the system locale is.
            txtToleranceStrMep.Text = clashSettings.ToleranceStrMep.ToString(CultureInfo.InvariantCulture); // InvariantCulture to show "."
            txtToleranceStrArq.Text = clashSettings.ToleranceStrArq.ToString(CultureInfo.InvariantCulture);
            txtToleranceArqMep.Text = clashSettings.ToleranceArqMep.ToString(CultureInfo.InvariantCulture);
            chkExcludeIntraDiscipline.IsChecked = clashSettings.ExcludeIntraDiscipline;
            chkExcludeSameType.IsChecked = clashSettings.ExcludeSameType;
            chkEnableCrossLevel.IsChecked = clashSettings.EnableCrossLevelDetection;
            chkEnableTemporalFiltering.IsChecked = clashSettings.EnableTemporalFiltering;

            // Validation Options
            LoadValidationOptionsToUI();
            
            // Privacy
            LoadPrivacyToUI();
        }

        /// <summary>
        /// Reads every control back into _settings in the same section order as LoadSettingsToUI;
        /// unparseable combo values fall back to fixed defaults (fr-FR, 4 threads, 30 minutes,
        /// Excel), and missing sub-objects are created before being written.
        /// </summary>
        private void SaveUIToSettings()
        {
            // General
            _settings.Application.ShowWelcomeScreen = chkShowWelcome.IsChecked ?? false;
            _settings.Application.CheckForUpdates = chkCheckUpdates.IsChecked ?? false;
            // GetComboTag returns null when nothing is selected, and that is the only case in
            // which the fr-FR default applies.
            _settings.UI.Language = GetComboTag(cboLanguage) ?? "fr-FR";
            
            // Performance
            var threadsStr = GetComboTag(cboThreads);
            // A tag such as "8" gives 8 threads; a missing or non-numeric tag gives 4.
            _settings.Performance.MaxParallelThreads = int.TryParse(threadsStr, out var t) ? t : 4;
            _settings.Performance.CacheElements = chkCacheEnabled.IsChecked ?? false;
            var durationStr = GetComboTag(cboCacheDuration);
            // Same pattern as the thread count: "60" gives 60 minutes, a missing tag gives 30.
            _settings.Performance.CacheDurationMinutes = int.TryParse(durationStr, out var d) ? d : 30;
            // Text is trimmed, so a box holding only spaces stores an empty string.
            _settings.Performance.RedisConnectionString = txtRedisConnectionString.Text.Trim();
            
            // Export
            _settings.Export.DefaultFormat = GetComboContent(cboExportFormat) ?? "Excel";
            _settings.Export.AutoOpenAfterExport = chkOpenAfterExport.IsChecked ?? false;
            _settings.Export.IncludeCharts = chkIncludeCharts.IsChecked ?? false;

            // Rules
            _settings.Rules.UserRulesPath = txtRulesPath.Text.Trim();
            // Unchecked and indeterminate check boxes both store false throughout this method.
            _settings.Rules.AutoSave = chkAutoSaveRules.IsChecked ?? false;
            _settings.Rules.LoadRulesOnStart = chkLoadRulesOnStart.IsChecked ?? false;
            
            // Pmr may be null after a load (the check box then showed true), so it is created here
            // before Enabled is assigned.
            if (_settings.Rules.Pmr == null) _settings.Rules.Pmr = new PmrSettings();
            _settings.Rules.Pmr.Enabled = chkPmrEnabled.IsChecked ?? false;

            // Clash Detection
            if (_settings.Rules.ClashDetection == null) _settings.Rules.ClashDetection = new ClashDetectionSettings();
            
            // A tolerance that does not parse with '.' as decimal separator (for example "0,05" or
            // "abc") is skipped, leaving the previously stored value in place instead of failing
            // the save.
            if (double.TryParse(txtToleranceStrMep.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var t1)) 
                _settings.Rules.ClashDetection.ToleranceStrMep = t1;
            
            if (double.TryParse(txtToleranceStrArq.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var t2)) 
                _settings.Rules.ClashDetection.ToleranceStrArq = t2;
            
            if (double.TryParse(txtToleranceArqMep.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var t3)) 
                _settings.Rules.ClashDetection.ToleranceArqMep = t3;

            _settings.Rules.ClashDetection.ExcludeIntraDiscipline = chkExcludeIntraDiscipline.IsChecked ?? false;
            _settings.Rules.ClashDetection.ExcludeSameType = chkExcludeSameType.IsChecked ?? false;
            _settings.Rules.ClashDetection.EnableCrossLevelDetection = chkEnableCrossLevel.IsChecked ?? false;
            _settings.Rules.ClashDetection.EnableTemporalFiltering = chkEnableTemporalFiltering.IsChecked ?? false;

            // Validation Options
            SaveValidationOptionsFromUI();

            // Privacy
            SavePrivacyFromUI();
        }

        /// <summary>
        /// Order matters: controls are copied into _settings, the object is persisted, and only
        /// then is the chosen language applied, so a failed save leaves the current language
        /// untouched.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Also runs SavePrivacyFromUI, which may replace _settings before the next line
                // passes it to SaveSettings.
                SaveUIToSettings();
                _configManager.SaveSettings(_settings);
                
                // Appliquer la langue immediatement
                LocalizationService.SetLanguage(_settings.UI.Language);
                
                // The success text is looked up after SetLanguage, so it appears in the newly
                // chosen language.
                MessageBox.Show(
                    LocalizationService.Get("Settings_SaveSuccess"),
                    "Information", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
                // Gives the code that opened this window with ShowDialog a true result; the error
                // path below leaves the window open so the user's edits are not lost.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationService.Format("Settings_SaveError", ex.Message),
                    "Error", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Nothing is written here; any edits still held only in the controls are discarded when
        /// the window closes.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ─── Gestion des regles metier ────────────────────────────

        private void BtnBrowseRulesPath_Click(object sender, RoutedEventArgs e)
        {
            // CheckFileExists is off so the user can type the name of a rules file that does not
            // exist yet.
            var dialog = new OpenFileDialog
            {
                Filter = LocalizationService.Get("Settings_BrowseRulesFilter"),
                Title = LocalizationService.Get("Settings_BrowseRulesTitle"),
                CheckFileExists = false
            };
            
            // Only when the box names an existing file does the dialog open in that file's folder
            // with its name preselected; otherwise the dialog uses its own default location.
            if (!string.IsNullOrWhiteSpace(txtRulesPath.Text) && File.Exists(txtRulesPath.Text))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(txtRulesPath.Text);
                dialog.FileName = Path.GetFileName(txtRulesPath.Text);
            }
            
            if (dialog.ShowDialog() == true)
            {
                // Only the text box changes; the path reaches _settings.Rules.UserRulesPath when
                // Save is clicked.
                txtRulesPath.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Overwrites the rules file named in the path box with the built-in list from
        /// CreateDefaultRules, after a Yes/No confirmation; any rules already in that file are
        /// lost.
        /// </summary>
        private void BtnRestoreDefaultRules_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                LocalizationService.Get("Settings_RestoreRulesConfirm"),
                LocalizationService.Get("Settings_RestoreRulesTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
                
            // Any answer other than Yes, including closing the prompt, leaves the file untouched.
            if (result != MessageBoxResult.Yes) return;
            
            try
            {
                // The fresh list holds fifteen rules, whose count is reported in the success
                // message.
                var defaultRules = CreateDefaultRules();
                
                // Determiner le chemin de sauvegarde (Fallback sur ApplicationData)
                var path = txtRulesPath.Text.Trim();
                // With an empty path box, the file goes to MelriLix\Config\DefaultRules.json under
                // the roaming application data folder, and that path is put in the box so a later
                // Save keeps it.
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "MelriLix", "Config", "DefaultRules.json");
                    txtRulesPath.Text = path;
                }
                
                var directory = Path.GetDirectoryName(path);
                // GetDirectoryName yields an empty value for a bare file name, so folder creation
                // is skipped then; CreateDirectory does nothing for folders that already exist.
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                
                var json = JsonConvert.SerializeObject(defaultRules, Formatting.Indented);
                // WriteAllText replaces the whole file; errors such as a read-only file or an
                // invalid path end in the catch below.
                File.WriteAllText(path, json);
                
                MessageBox.Show(
                    LocalizationService.Format("Settings_RulesRestored", defaultRules.Count, path),
                    LocalizationService.Get("Common_Success"), 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationService.Format("Settings_SaveError", ex.Message),
                    LocalizationService.Get("Common_Error"), 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the rules file named in the path box to a user-chosen file, as Excel when the
        /// chosen name ends in .xlsx and as indented JSON otherwise.
        /// </summary>
        private void BtnExportRules_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sourcePath = txtRulesPath.Text.Trim();
                // A missing or nonexistent source file stops before any dialog is shown.
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    MessageBox.Show(
                        LocalizationService.Get("Settings_NoRulesFile"), 
                        LocalizationService.Get("Common_Warning"), 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Warning);
                    return;
                }
                
                var json = File.ReadAllText(sourcePath);
                // The file is parsed rather than copied byte for byte, so malformed JSON is
                // reported through the catch and the exported JSON is reformatted.
                var rules = JsonConvert.DeserializeObject<List<RuleDefinition>>(json);
                
                // A file whose content is the JSON literal null, or an empty array, counts as
                // having no rules to export.
                if (rules == null || rules.Count == 0)
                {
                    MessageBox.Show(
                        LocalizationService.Get("Settings_RulesFileEmpty"), 
                        LocalizationService.Get("Common_Warning"), 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Warning);
                    return;
                }
                
                var dialog = new SaveFileDialog
                {
                    Filter = LocalizationService.Get("Settings_ExportRulesFilter"),
                    Title = LocalizationService.Get("Settings_ExportRulesTitle"),
                    FileName = $"RulesExport_{DateTime.Now:yyyyMMdd_HHmm}"
                };
                
                // Cancelling the save dialog exits silently with nothing written.
                if (dialog.ShowDialog() != true) return;
                
                // Lower-casing makes ".XLSX" match too; every other extension, including none, is
                // written as JSON.
                if (Path.GetExtension(dialog.FileName).ToLower() == ".xlsx")
                {
                    ExportRulesToExcel(rules, dialog.FileName);
                }
                else
                {
                    var exportJson = JsonConvert.SerializeObject(rules, Formatting.Indented);
                    File.WriteAllText(dialog.FileName, exportJson);
                }
                
                MessageBox.Show(
                    LocalizationService.Format("Settings_RulesExported", rules.Count, dialog.FileName),
                    LocalizationService.Get("Common_Success"), 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationService.Format("Settings_ExportError", ex.Message),
                    LocalizationService.Get("Common_Error"), 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads rules from a JSON or .xlsx file, then either merges them into or replaces the
        /// rules file named in the path box, after asking the user which.
        /// </summary>
        private void BtnImportRules_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var openDialog = new OpenFileDialog
                {
                    Filter = LocalizationService.Get("Settings_ImportRulesFilter"),
                    Title = LocalizationService.Get("Settings_ImportRulesTitle")
                };
                
                if (openDialog.ShowDialog() != true) return;
                
                List<RuleDefinition>? importedRules;
                
                // Same extension rule as export: only .xlsx goes to the Excel reader, anything
                // else is parsed as a JSON list.
                if (Path.GetExtension(openDialog.FileName).ToLower() == ".xlsx")
                {
                    importedRules = ImportRulesFromExcel(openDialog.FileName);
                }
                else
                {
                    var importJson = File.ReadAllText(openDialog.FileName);
                    importedRules = JsonConvert.DeserializeObject<List<RuleDefinition>>(importJson);
                }
                
                // An empty result stops here, so a blank import file never wipes the existing
                // rules.
                if (importedRules == null || importedRules.Count == 0)
                {
                    MessageBox.Show(
                        LocalizationService.Get("Settings_NoValidRules"), 
                        LocalizationService.Get("Common_Warning"), 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Warning);
                    return;
                }
                
                // Charger les regles existantes
                var existingPath = txtRulesPath.Text.Trim();
                var existingRules = new List<RuleDefinition>();
                
                // When the path box is empty or names a missing file, the existing list stays
                // empty, so merge and replace give the same result.
                if (!string.IsNullOrWhiteSpace(existingPath) && File.Exists(existingPath))
                {
                    var existingJson = File.ReadAllText(existingPath);
                    existingRules = JsonConvert.DeserializeObject<List<RuleDefinition>>(existingJson) ?? new List<RuleDefinition>();
                }
                
                // Demander si on veut fusionner ou remplacer
                var msgResult = MessageBox.Show(
                    LocalizationService.Format("Settings_ImportMergePrompt", importedRules.Count),
                    LocalizationService.Get("Settings_ImportMode"),
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);
                
                // Cancel returns before anything is written; Yes merges and No replaces.
                if (msgResult == MessageBoxResult.Cancel) return;
                
                List<RuleDefinition> finalRules;
                // Merge keeps every existing rule and appends only imported rules whose Id is new,
                // compared case-sensitively; for existing Ids A and B and imported B and C the
                // result is A, B, C, with B kept in its existing form.
                if (msgResult == MessageBoxResult.Yes)
                {
                    // Fusionner : ajouter les regles non existantes (par ID)
                    var existingIds = new HashSet<string>(existingRules.Select(r => r.Id));
                    var newRules = importedRules.Where(r => !existingIds.Contains(r.Id)).ToList();
                    finalRules = existingRules.Concat(newRules).ToList();
                }
                else
                {
                    // Remplacer
                    finalRules = importedRules;
                }
                
                // Sauvegarder
                var savePath = txtRulesPath.Text.Trim();
                // Empty path falls back to MelriLix\Config\UserRules.json under roaming
                // application data, a different name from the one used by the restore button.
                if (string.IsNullOrWhiteSpace(savePath))
                {
                    savePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "MelriLix", "Config", "UserRules.json");
                    txtRulesPath.Text = savePath;
                }
                
                var directory = Path.GetDirectoryName(savePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                
                var finalJson = JsonConvert.SerializeObject(finalRules, Formatting.Indented);
                File.WriteAllText(savePath, finalJson);
                
                MessageBox.Show(
                    LocalizationService.Format("Settings_RulesSaved", finalRules.Count, savePath),
                    LocalizationService.Get("Common_Success"), 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
            }
            catch (JsonException)
            {
                // Newtonsoft parse errors from either the imported file or the existing rules file
                // land here, ahead of the general handler below.
                MessageBox.Show(
                    LocalizationService.Get("Settings_InvalidJson"),
                    LocalizationService.Get("Common_Error"), 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationService.Format("Settings_ImportError", ex.Message),
                    LocalizationService.Get("Common_Error"), 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Excel layout and column mapping are left to RuleExcelService; this window only picks the
        /// file.
        /// </summary>
        private void ExportRulesToExcel(List<RuleDefinition> rules, string filePath)
        {
            RuleExcelService.Export(rules, filePath);
        }

        private List<RuleDefinition> ImportRulesFromExcel(string filePath)
        {
            return RuleExcelService.Import(filePath);
        }

        // ─── Gestion des parametres de validation ──────────────────

        private void InitValidationMappings()
        {
            // Fills the four control maps; the keys are the names looked up in the validation
            // settings dictionaries, so a new category needs entries here as well as its controls
            // in XAML.
            _categoryCheckBoxes["Walls"] = chkCatWalls;
            _categoryCheckBoxes["Doors"] = chkCatDoors;
            _categoryCheckBoxes["Windows"] = chkCatWindows;
            _categoryCheckBoxes["Floors"] = chkCatFloors;
            _categoryCheckBoxes["Columns"] = chkCatColumns;
            _categoryCheckBoxes["Beams"] = chkCatBeams;
            _categoryCheckBoxes["Slabs"] = chkCatSlabs;
            _categoryCheckBoxes["Roofs"] = chkCatRoofs;

            _paramTextBoxes["Walls"] = txtParamsWalls;
            _paramTextBoxes["Doors"] = txtParamsDoors;
            _paramTextBoxes["Windows"] = txtParamsWindows;
            _paramTextBoxes["Floors"] = txtParamsFloors;
            _paramTextBoxes["Columns"] = txtParamsColumns;
            _paramTextBoxes["Beams"] = txtParamsBeams;
            _paramTextBoxes["Slabs"] = txtParamsSlabs;
            _paramTextBoxes["Roofs"] = txtParamsRoofs;

            _rangeTextBoxes["Width"] = txtRangeWidth;
            _rangeTextBoxes["Height"] = txtRangeHeight;
            _rangeTextBoxes["Length"] = txtRangeLength;
            _rangeTextBoxes["Thickness"] = txtRangeThickness;
            _rangeTextBoxes["Area"] = txtRangeArea;
            _rangeTextBoxes["Volume"] = txtRangeVolume;

            // Mapping IFC
            _ifcClassTextBoxes["Walls"] = txtIfcClassWalls;
            _ifcClassTextBoxes["Doors"] = txtIfcClassDoors;
            _ifcClassTextBoxes["Windows"] = txtIfcClassWindows;
            _ifcClassTextBoxes["Floors"] = txtIfcClassFloors;
            _ifcClassTextBoxes["Columns"] = txtIfcClassColumns;
            _ifcClassTextBoxes["Beams"] = txtIfcClassBeams;
            _ifcClassTextBoxes["Slabs"] = txtIfcClassSlabs;
            _ifcClassTextBoxes["Roofs"] = txtIfcClassRoofs;
        }

        /// <summary>
        /// Shows the validation options; whether the section is enabled depends only on
        /// ValidationOptions being non-null, which is also what SaveValidationOptionsFromUI writes
        /// back.
        /// </summary>
        private void LoadValidationOptionsToUI()
        {
            // The maps are filled on first use and are never empty afterwards, so this runs once
            // per window.
            if (_categoryCheckBoxes.Count == 0) InitValidationMappings();
            
            var opts = _settings.Rules.Validation?.ValidationOptions;
            var isEnabled = opts != null;
            
            chkEnableCustomValidation.IsChecked = isEnabled;
            SetValidationPanelEnabled(isEnabled);
            
            // Si pas d'options definies, afficher les valeurs par defaut mais griser les champs
            if (opts == null)
            {
                // Substituted object is only for display; the fields stay greyed out and _settings
                // keeps its null.
                opts = new ValidationOptionsSettings(); // Valeurs par defaut C#
            }
            
            // A category is ticked when its key appears in the list in any letter case; names
            // without a check box are ignored and dropped on the next save.
            var expectedCats = new HashSet<string>(opts.ExpectedCategories ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            // Charger etat cases categories
            foreach (var kvp in _categoryCheckBoxes)
            {
                kvp.Value.IsChecked = expectedCats.Contains(kvp.Key);
            }

            // Charger Params
            foreach (var kvp in _paramTextBoxes)
            {
                if (opts.RequiredParametersByCategory != null && opts.RequiredParametersByCategory.TryGetValue(kvp.Key, out var list))
                {
                    // A list such as Name and Mark is shown as "Name, Mark", the comma form that
                    // the save parser splits.
                    kvp.Value.Text = string.Join(", ", list);
                }
                else
                {
                    kvp.Value.Text = "";
                }
            }

            // Charger Ranges
            foreach (var kvp in _rangeTextBoxes)
            {
                if (opts.PlausibilityRanges != null && opts.PlausibilityRanges.TryGetValue(kvp.Key, out var range))
                {
                     // Invariant formatting gives, for example, "0.6 ; 3 ; m", matching the
                     // semicolon triple that SaveValidationOptionsFromUI parses back.
                     kvp.Value.Text = string.Format(CultureInfo.InvariantCulture, "{0} ; {1} ; {2}", range.Min, range.Max, range.Unit);
                }
                else
                {
                    kvp.Value.Text = "";
                }
            }

            // Charger Classif IFC
            foreach (var kvp in _ifcClassTextBoxes)
            {
                if (opts.ExpectedIfcClassification != null && opts.ExpectedIfcClassification.TryGetValue(kvp.Key, out var values))
                {
                    kvp.Value.Text = string.Join(", ", values);
                }
                else
                {
                    kvp.Value.Text = "";
                }
            }

            var smart = _settings.Rules.SmartQuantity;
            // Each mapping rule becomes one line of six fields separated by " ; ", in the same
            // order the save code reads them.
            if (smart?.MappingRules != null && smart.MappingRules.Count > 0)
            {
                var lines = smart.MappingRules.Select(r =>
                    $"{r.Category} ; {r.Lot} ; {r.PosteCCTP} ; {r.Description} ; {r.QuantityParameter} ; {r.Unit}");
                txtSmartQuantityRules.Text = string.Join("\n", lines);
            }
            else
            {
                // With no saved mapping rules, eight sample lines are shown; they are saved only
                // if custom validation is enabled when Save is clicked.
                txtSmartQuantityRules.Text = "walls ; 01 ; 01.01 ; Murs — surface nette ; Area ; m²\n" +
                                             "floors ; 01 ; 01.02 ; Planchers — surface ; Area ; m²\n" +
                                             "slabs ; 01 ; 01.03 ; Dalles — surface ; Area ; m²\n" +
                                             "columns ; 01 ; 01.04 ; Poteaux — longueur ; Length ; ml\n" +
                                             "beams ; 01 ; 01.05 ; Poutres — longueur ; Length ; ml\n" +
                                             "roofs ; 01 ; 01.06 ; Toiture — surface ; Area ; m²\n" +
                                             "windows ; 04 ; 04.01 ; Fenêtres — unités ; Count ; U\n" +
                                             "doors ; 04 ; 04.02 ; Portes — unités ; Count ; U";
            }
        }

        /// <summary>
        /// Rebuilds ValidationOptions and the SmartQuantity mapping rules from the controls; every
        /// dictionary and list is recreated, so entries whose boxes are cleared disappear instead
        /// of lingering.
        /// </summary>
        private void SaveValidationOptionsFromUI()
        {
            if (_categoryCheckBoxes.Count == 0) InitValidationMappings();

            if (_settings.Rules.Validation == null)
                _settings.Rules.Validation = new ValidationSettings();

            // Si case validation desactivee, on sauvegarde null pour utiliser le default
            if (chkEnableCustomValidation.IsChecked != true)
            {
                _settings.Rules.Validation.ValidationOptions = null;
                _settings.Rules.SmartQuantity = new SmartQuantitySettings();
                return;
            }

            var opts = _settings.Rules.Validation.ValidationOptions;
            if (opts == null)
            {
                opts = new ValidationOptionsSettings();
                _settings.Rules.Validation.ValidationOptions = opts;
            }

            // 1. Categories
            opts.ExpectedCategories = new List<string>();
            foreach (var kvp in _categoryCheckBoxes)
            {
                if (kvp.Value.IsChecked == true)
                    opts.ExpectedCategories.Add(kvp.Key);
            }

            // 2. Params
            opts.RequiredParametersByCategory = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in _paramTextBoxes)
            {
                var txt = kvp.Value.Text?.Trim();
                if (!string.IsNullOrEmpty(txt))
                {
                    // "Name, Mark, , " gives Name and Mark; blank pieces are dropped, and a box
                    // with no names leaves its category out of the dictionary.
                    var parts = txt.Split(new []{','}, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                    if (parts.Count > 0)
                        opts.RequiredParametersByCategory[kvp.Key] = parts;
                }
            }

            // 3. Ranges (Min ; Max ; Unite)
            opts.PlausibilityRanges = new Dictionary<string, PlausibilityRange>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in _rangeTextBoxes)
            {
                var txt = kvp.Value.Text?.Trim();
                if (!string.IsNullOrEmpty(txt))
                {
                    var parts = txt.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(p => p.Trim()).ToArray();
                    
                    // Needs at least three parts with numeric min and max in '.' notation: "0.6 ;
                    // 3 ; m" gives Min 0.6, Max 3, Unit m; "0,6 ; 3 ; m" or "0.6 ; 3" is dropped
                    // without a message, and parts after the third are ignored.
                    if (parts.Length >= 3 && 
                        double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var min) &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var max))
                    {
                        opts.PlausibilityRanges[kvp.Key] = new PlausibilityRange
                        {
                            Min = min,
                            Max = max,
                            Unit = parts[2]
                        };
                    }
                }
            }

            // 4. Classification IFC
            opts.ExpectedIfcClassification = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Same comma splitting as the required parameters: "IfcWall, IfcWallStandardCase"
            // gives two expected classes for that category.
            foreach (var kvp in _ifcClassTextBoxes)
            {
                var txt = kvp.Value.Text?.Trim();
                if (!string.IsNullOrEmpty(txt))
                {
                    var parts = txt.Split(new []{','}, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                    if (parts.Count > 0)
                        opts.ExpectedIfcClassification[kvp.Key] = parts;
                }
            }

            if (_settings.Rules.SmartQuantity == null)
                _settings.Rules.SmartQuantity = new SmartQuantitySettings();

            // Mapping rules are replaced wholesale by what the text box holds now.
            _settings.Rules.SmartQuantity.MappingRules = new List<SmartQuantityMappingRuleSetting>();
            // Splitting on both '\n' and '\r' with empty entries removed handles "\r\n" line ends
            // and skips blank lines.
            var lines = (txtSmartQuantityRules.Text ?? "")
                .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var parts = line.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(p => p.Trim()).ToArray();
                // Lines with fewer than six non-empty fields are skipped; fields after the sixth
                // are ignored.
                if (parts.Length < 6) continue;
                _settings.Rules.SmartQuantity.MappingRules.Add(new SmartQuantityMappingRuleSetting
                {
                    Category = parts[0],
                    Lot = parts[1],
                    PosteCCTP = parts[2],
                    Description = parts[3],
                    QuantityParameter = parts[4],
                    Unit = parts[5]
                });
            }
        }

        /// <summary>
        /// Only greys or ungreys the panels; the on/off state reaches the settings when Save calls
        /// SaveValidationOptionsFromUI.
        /// </summary>
        private void ChkEnableCustomValidation_Changed(object sender, RoutedEventArgs e)
        {
            SetValidationPanelEnabled(chkEnableCustomValidation.IsChecked == true);
        }

        /// <summary>
        /// Null checks let this run even when some named group boxes have not been assigned yet,
        /// for instance if the check box raises its event while the XAML is still loading.
        /// </summary>
        private void SetValidationPanelEnabled(bool enabled)
        {
            if (grpCategories != null) grpCategories.IsEnabled = enabled;
            if (grpParameters != null) grpParameters.IsEnabled = enabled;
            if (grpPlausibility != null) grpPlausibility.IsEnabled = enabled;
            if (grpIfcClassification != null) grpIfcClassification.IsEnabled = enabled;
            if (grpSmartQuantity != null) grpSmartQuantity.IsEnabled = enabled;
            if (btnRestoreDefaultValidation != null) btnRestoreDefaultValidation.IsEnabled = enabled;
        }

        /// <summary>
        /// Replaces the validation options with a new default object in memory and redisplays them;
        /// because the options are then non-null, custom validation appears enabled, and nothing is
        /// written to disk until Save.
        /// </summary>
        private void BtnRestoreDefaultValidation_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                LocalizationService.Get("Settings_RestoreValidationConfirm"),
                LocalizationService.Get("Settings_RestoreValidationTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
                
            if (result != MessageBoxResult.Yes) return;

            if (_settings.Rules.Validation == null) _settings.Rules.Validation = new ValidationSettings();
            
            _settings.Rules.Validation.ValidationOptions = new ValidationOptionsSettings();
            // If the fresh SmartQuantitySettings has no mapping rules, the reload below shows the
            // eight sample lines.
            _settings.Rules.SmartQuantity = new SmartQuantitySettings();
            
            LoadValidationOptionsToUI();
        }

            // ─── Helpers ──────────────────────────────────────────────────
        private void SelectComboByTag(ComboBox combo, string? tag)
        {
            // Selects the first item whose Tag text equals the given value ignoring case; a null
            // or empty value, or no match, leaves the current selection unchanged.
            if (string.IsNullOrEmpty(tag)) return;
            
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item)
                {
                    if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedIndex = i;
                        return;
                    }
                }
            }
        }

        private void SelectComboByContent(ComboBox combo, string? content)
        {
            // Same search as SelectComboByTag but against the item's Content text, as used for the
            // export format.
            if (string.IsNullOrEmpty(content)) return;
            
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item)
                {
                    if (string.Equals(item.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedIndex = i;
                        return;
                    }
                }
            }
        }

        private string? GetComboTag(ComboBox combo)
        {
            // Null when nothing is selected or the selected item is not a ComboBoxItem, which lets
            // callers apply their own defaults.
            return (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        }

        private string? GetComboContent(ComboBox combo)
        {
            // Same null behaviour as GetComboTag, reading Content instead of Tag.
            return (combo.SelectedItem as ComboBoxItem)?.Content?.ToString();
        }

        private List<RuleDefinition> CreateDefaultRules()
        {
            // Builds the fifteen built-in rules written by the restore button: seven quantitative
            // totals or counts and eight QC checks for names, zero areas and value ranges.
            return new List<RuleDefinition>
            {
                new RuleDefinition
                {
                    // Ids double as merge keys during import, so the ids here must stay distinct.
                    Id = "Walls_TotalArea",
                    Type = RuleType.Quantitative,
                    Category = "Walls",
                    Parameter = "Area",
                    Unit = "m²",
                    Calculation = "Sum",
                    Severity = SeverityLevel.Info
                },
                new RuleDefinition
                {
                    Id = "Walls_Count",
                    Type = RuleType.Quantitative,
                    Category = "Walls",
                    Parameter = "",
                    Unit = "unité",
                    Calculation = "Count",
                    Severity = SeverityLevel.Info
                },
                new RuleDefinition
                {
                    Id = "Doors_Count",
                    Type = RuleType.Quantitative,
                    Category = "Doors",
                    Parameter = "",
                    Unit = "unité",
                    Calculation = "Count",
                    Severity = SeverityLevel.Info
                },
                new RuleDefinition
                {
                    Id = "Windows_Count",
                    Type = RuleType.Quantitative,
                    Category = "Windows",
                    Parameter = "",
                    Unit = "unité",
                    Calculation = "Count",
                    Severity = SeverityLevel.Info
                },
                new RuleDefinition
                {
                    Id = "Slabs_TotalArea",
                    Type = RuleType.Quantitative,
                    Category = "Slabs",
                    Parameter = "Area",
                    Unit = "m²",
                    Calculation = "Sum",
                    Severity = SeverityLevel.Info
                },
                new RuleDefinition
                {
                    Id = "Columns_Count",
                    Type = RuleType.Quantitative,
                    Category = "Columns",
                    Parameter = "",
                    Unit = "unité",
                    Calculation = "Count",
                    Severity = SeverityLevel.Info
                },
                new RuleDefinition
                {
                    Id = "Beams_Count",
                    Type = RuleType.Quantitative,
                    Category = "Beams",
                    Parameter = "",
                    Unit = "unité",
                    Calculation = "Count",
                    Severity = SeverityLevel.Info
                },
                new RuleDefinition
                {
                    Id = "Walls_MissingName",
                    Type = RuleType.QC,
                    Category = "Walls",
                    Parameter = "",
                    RequiredParameters = new List<string> { "Name" },
                    ErrorMessage = "Mur sans nom",
                    Severity = SeverityLevel.Warning
                },
                new RuleDefinition
                {
                    Id = "Walls_AreaZero",
                    Type = RuleType.QC,
                    Category = "Walls",
                    Parameter = "Area",
                    Unit = "m²",
                    MinValue = 0.01,
                    ErrorMessage = "Mur avec surface nulle",
                    Severity = SeverityLevel.Warning
                },
                new RuleDefinition
                {
                    Id = "Doors_MissingName",
                    Type = RuleType.QC,
                    Category = "Doors",
                    Parameter = "",
                    RequiredParameters = new List<string> { "Name" },
                    ErrorMessage = "Porte sans nom",
                    Severity = SeverityLevel.Warning
                },
                new RuleDefinition
                {
                    Id = "Windows_MissingName",
                    Type = RuleType.QC,
                    Category = "Windows",
                    Parameter = "",
                    RequiredParameters = new List<string> { "Name" },
                    ErrorMessage = "Fenêtre sans nom",
                    Severity = SeverityLevel.Warning
                },
                new RuleDefinition
                {
                    Id = "Slabs_MissingName",
                    Type = RuleType.QC,
                    Category = "Slabs",
                    Parameter = "",
                    RequiredParameters = new List<string> { "Name" },
                    ErrorMessage = "Dalle sans nom",
                    Severity = SeverityLevel.Warning
                },
                new RuleDefinition
                {
                    Id = "Slabs_AreaZero",
                    Type = RuleType.QC,
                    Category = "Slabs",
                    Parameter = "Area",
                    Unit = "m²",
                    MinValue = 0.01,
                    ErrorMessage = "Dalle avec surface nulle",
                    Severity = SeverityLevel.Warning
                },
                new RuleDefinition
                {
                    Id = "Walls_AreaAberrant",
                    Type = RuleType.QC,
                    Category = "Walls",
                    Parameter = "Area",
                    Unit = "m²",
                    MinValue = 0.1,
                    MaxValue = 500,
                    ErrorMessage = "Surface de mur aberrante",
                    Severity = SeverityLevel.Blocking
                },
                new RuleDefinition
                {
                    Id = "Doors_WidthRange",
                    Type = RuleType.QC,
                    Category = "Doors",
                    Parameter = "Width",
                    Unit = "m",
                    MinValue = 0.6,
                    MaxValue = 3.0,
                    ErrorMessage = "Largeur de porte hors norme",
                    Severity = SeverityLevel.Blocking
                }
            };
        }

        // ─── Gestion vie privee ─────────────────────────────────────────

        private void LoadPrivacyToUI()
        {
            // A null telemetry section is shown as a default object without being stored in
            // _settings.
            var telemetry = _settings.Telemetry ?? new TelemetrySettings();
            chkTelemetryEnabled.IsChecked = telemetry.Enabled;
            txtAnonymousId.Text = telemetry.AnonymousId ?? string.Empty;
        }

        private void SavePrivacyFromUI()
        {
            // Created here so both branches below can write to it.
            if (_settings.Telemetry == null)
                _settings.Telemetry = new TelemetrySettings();

            var enabled = chkTelemetryEnabled.IsChecked == true;
            // App.Services is checked before use, so the dialog still saves telemetry choices when
            // no service container is available.
            var telemetryService = App.Services != null 
                ? App.Services.GetService<ITelemetryService>() 
                : null;

            if (telemetryService != null)
            {
                // The service is asked to apply the choice itself, which may create an anonymous
                // ID.
                telemetryService.SetEnabled(enabled);
                // Refresh UI with new ID (if generated)
                _settings = _configManager.GetSettings();
                if (_settings.Telemetry == null) _settings.Telemetry = new TelemetrySettings();
                txtAnonymousId.Text = _settings.Telemetry.AnonymousId ?? string.Empty;
            }
            else
            {
                // Fallback if service not resolved
                _settings.Telemetry.Enabled = enabled;
                _settings.Telemetry.PromptShown = true;
            }
        }

        /// <summary>
        /// Clears the anonymous ID and saves at once, independent of Save or Cancel; the whole
        /// _settings object is written, so in-memory changes such as a restored validation default
        /// are saved too, while edits still held only in controls are not.
        /// </summary>
        private void BtnResetAnonymousId_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                LocalizationService.Get("Settings_ResetAnonymousIdConfirm"),
                LocalizationService.Get("Common_Warning"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                if (_settings.Telemetry == null) _settings.Telemetry = new TelemetrySettings();
                // Null rather than an empty string; the display below shows it as an empty box.
                _settings.Telemetry.AnonymousId = null;
                _configManager.SaveSettings(_settings);
                
                // Mettre à jour l'UI
                txtAnonymousId.Text = string.Empty;
                
                MessageBox.Show(
                    LocalizationService.Get("Settings_ResetAnonymousIdSuccess"),
                    LocalizationService.Get("Common_Success"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationService.Format("Settings_SaveError", ex.Message),
                    LocalizationService.Get("Common_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Disables the clicked button while the check runs, then reports whether a newer version
        /// exists; as an async void handler, every exception must be caught here.
        /// </summary>
        private async void BtnCheckUpdateNow_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null) btn.IsEnabled = false;

            try
            {
                // Uses a registered HttpClient when there is one, otherwise a new client with a
                // 10-second timeout.
                var http = App.Services?.GetService<HttpClient>() ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var checker = App.Services?.GetService<UpdateCheckClient>()
                              ?? new UpdateCheckClient(http, null);

                // A new UpdateService with the "stable" channel argument is built on each click.
                var service = new UpdateService(checker, http, null, "stable");
                var latest = await service.CheckForUpdateAsync();

                // Null from the check is reported as already up to date, showing the running
                // version.
                if (latest == null)
                {
                    MessageBox.Show(
                        LocalizationService.Format("Update_UpToDate", UpdateService.CurrentVersion.ToString()),
                        LocalizationService.Get("Update_CheckTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                MessageBox.Show(
                    LocalizationService.Format("Update_AvailableShort", latest.Version, UpdateService.CurrentVersion.ToString()),
                    LocalizationService.Get("Update_AvailableTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationService.Format("Update_CheckError", ex.Message),
                    LocalizationService.Get("Common_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success, the early up-to-date return and errors alike, so the button
                // is always re-enabled.
                if (btn != null) btn.IsEnabled = true;
            }
        }
    }
}
