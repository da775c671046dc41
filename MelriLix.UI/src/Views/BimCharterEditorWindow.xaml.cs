/*
 * Edits a BIM charter through a WPF dialog. It loads the charter as JSON from a path resolved by
 * the configuration manager, spreads it over text boxes, combo boxes and three data grids, and
 * later rebuilds a new definition from those controls. Loading runs from the constructor through
 * LoadCharter, LoadCharterFromDisk and PopulateUI. Saving runs from BtnSave_Click through
 * ValidateAllRegexPatterns, BuildCharterFromUI and SaveConfiguration. The grids carry their state
 * as ObservableCollection instances of the nested row classes, which BuildCharterFromUI reads back
 * by type. Import reuses PopulateUI, export reuses BuildCharterFromUI, and the pattern fields get
 * live syntax colouring and a test button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Newtonsoft.Json;
using MelriLix.Core.Configuration;
using System.Windows.Media;
using MelriLix.Core.Localization;
using MelriLix.Core.Models;
using CoreModels = MelriLix.Core.Models;
using SysControls = System.Windows.Controls;
using Window = System.Windows.Window;
using MelriLix.Core;

namespace MelriLix.UI.Views
{
    /// <summary>
    /// Interaction logic for BimCharterEditorWindow.xaml
    /// </summary>
    public partial class BimCharterEditorWindow : Window
    {
        /// <summary>
        /// Resolved once in the constructor. It supplies the full path when loading and performs
        /// the write when saving.
        /// </summary>
        private readonly IConfigurationManager _configManager;
        /// <summary>
        /// Used for both the disk read and SaveConfiguration, so loading and saving always target
        /// the same relative location.
        /// </summary>
        private const string CharterRelativePath = "Config/BimCharter.json";

        public BimCharterEditorWindow()
        {
            // Must run before LoadCharter, because PopulateUI writes to the named controls that
            // the XAML creates here.
            InitializeComponent();

            // GetRequiredService throws when the service is not registered, so construction fails
            // instead of leaving the manager null.
            _configManager = App.Services.GetRequiredService<IConfigurationManager>();

            // Load existing charter
            LoadCharter();
        }

        #region Load / Populate

        /// <summary>
        /// Any exception from reading, parsing or populating is shown as a warning. The form is
        /// then filled from a fresh definition, so the window still opens in an editable state.
        /// </summary>
        private void LoadCharter()
        {
            try
            {
                var charter = LoadCharterFromDisk();
                PopulateUI(charter);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    LocalizationService.Format("Charter_LoadError", ex.Message),
                    LocalizationService.Get("Common_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                PopulateUI(new CoreModels.BimCharterDefinition());
            }
        }

        /// <summary>
        /// Returns a fresh definition when the file is absent or the JSON deserializes to null, for
        /// example the literal text null. Malformed JSON throws instead, and LoadCharter handles
        /// that.
        /// </summary>
        private CoreModels.BimCharterDefinition LoadCharterFromDisk()
        {
            var fullPath = _configManager.GetFullPath(CharterRelativePath);
            if (File.Exists(fullPath))
            {
                var json = File.ReadAllText(fullPath);
                var charter = JsonConvert.DeserializeObject<CoreModels.BimCharterDefinition>(json);
                if (charter != null)
                    return charter;
            }
            return new CoreModels.BimCharterDefinition();
        }

        /// <summary>
        /// Overwrites every control and replaces each grid's ItemsSource with a new collection, so
        /// a later import fully discards earlier edits. Null strings are shown as empty text.
        /// </summary>
        private void PopulateUI(CoreModels.BimCharterDefinition charter)
        {
            txtCharterName.Text = charter.Name ?? "";
            txtCharterVersion.Text = charter.Version ?? "";

            // Phase combobox
            var phase = charter.CurrentPhase ?? "DCE";
            // The text is set before the item search. A matching item is then selected
            // case-insensitively, so "dce" selects an item whose content is "DCE". Items with
            // non-string content never match, and with no match SelectedIndex is left as it was.
            cboPhase.Text = phase;
            for (int i = 0; i < cboPhase.Items.Count; i++)
            {
                if (cboPhase.Items[i] is SysControls.ComboBoxItem item
                    && string.Equals(item.Content as string, phase, StringComparison.OrdinalIgnoreCase))
                {
                    cboPhase.SelectedIndex = i;
                    break;
                }
            }

            // Naming patterns
            txtNamingPattern.Text = charter.NamingPattern ?? "";
            txtTypeNamingPattern.Text = charter.TypeNamingPattern ?? "";
            txtFileNamingPattern.Text = charter.FileNamingPattern ?? "";

            // LOD par phase
            var lodItems = new ObservableCollection<LodPhaseItem>();
            // A null dictionary yields an empty grid. The description is recomputed from the LOD
            // value rather than read from the file.
            if (charter.RequiredLodByPhase != null)
            {
                foreach (var kvp in charter.RequiredLodByPhase)
                {
                    lodItems.Add(new LodPhaseItem
                    {
                        Phase = kvp.Key,
                        Lod = kvp.Value,
                        Description = GetLodDescription(kvp.Value)
                    });
                }
            }
            // Assigning an ObservableCollection matters because BuildCharterFromUI only reads rows
            // back when ItemsSource is this exact collection type.
            dgLodByPhase.ItemsSource = lodItems;

            // Shared params by category
            var sharedItems = new ObservableCollection<CategoryParamsItem>();
            if (charter.RequiredSharedParametersByCategory != null)
            {
                foreach (var kvp in charter.RequiredSharedParametersByCategory)
                {
                    sharedItems.Add(new CategoryParamsItem
                    {
                        Category = kvp.Key,
                        Parameters = string.Join(", ", kvp.Value)
                    });
                }
            }
            dgSharedParams.ItemsSource = sharedItems;

            // Forbidden families
            txtForbiddenPrefixes.Text = charter.ForbiddenFamilyPrefixes != null
                ? string.Join(", ", charter.ForbiddenFamilyPrefixes)
                : "";

            // Classification
            cboClassification.Text = charter.RequiredClassificationSystem ?? "";

            // IFC version
            cboIfcVersion.Text = charter.RequiredIfcVersion ?? "";

            // Max file size
            txtMaxFileSize.Text = charter.MaxFileSizeMB > 0
                ? charter.MaxFileSizeMB.ToString()
                : "0";

            // Worksets
            var worksetItems = new ObservableCollection<CategoryWorksetsItem>();
            // Worksets are flattened exactly like the shared parameters above, and are parsed back
            // the same way on save.
            if (charter.AllowedWorksetsByCategory != null)
            {
                foreach (var kvp in charter.AllowedWorksetsByCategory)
                {
                    worksetItems.Add(new CategoryWorksetsItem
                    {
                        Category = kvp.Key,
                        Worksets = string.Join(", ", kvp.Value)
                    });
                }
            }
            dgWorksets.ItemsSource = worksetItems;
        }

        #endregion

        #region Build / Save

        /// <summary>
        /// Starts from a fresh definition rather than the loaded one, so the result holds only what
        /// the controls show plus the type's defaults.
        /// </summary>
        private CoreModels.BimCharterDefinition BuildCharterFromUI()
        {
            // Name, Version and CurrentPhase keep an empty string when blank, while the pattern,
            // classification and IFC fields become null. Unparseable max-size text leaves
            // MaxFileSizeMB at the type's default.
            var charter = new CoreModels.BimCharterDefinition
            {
                Name = txtCharterName.Text.Trim(),
                Version = txtCharterVersion.Text.Trim(),
                CurrentPhase = cboPhase.Text.Trim(),

                NamingPattern = string.IsNullOrWhiteSpace(txtNamingPattern.Text) ? null : txtNamingPattern.Text.Trim(),
                TypeNamingPattern = string.IsNullOrWhiteSpace(txtTypeNamingPattern.Text) ? null : txtTypeNamingPattern.Text.Trim(),
                FileNamingPattern = string.IsNullOrWhiteSpace(txtFileNamingPattern.Text) ? null : txtFileNamingPattern.Text.Trim(),

                RequiredClassificationSystem = string.IsNullOrWhiteSpace(cboClassification.Text) ? null : cboClassification.Text.Trim(),
                RequiredIfcVersion = string.IsNullOrWhiteSpace(cboIfcVersion.Text) ? null : cboIfcVersion.Text.Trim()
            };

            // Max file size
            if (int.TryParse(txtMaxFileSize.Text.Trim(), out var maxMB))
                charter.MaxFileSizeMB = maxMB;

            // LOD par phase
            charter.RequiredLodByPhase = new Dictionary<string, int>();
            // If ItemsSource is not the expected collection, the dictionary stays empty. Rows with
            // a blank phase are skipped, and Description is not saved.
            if (dgLodByPhase.ItemsSource is ObservableCollection<LodPhaseItem> lodItems)
            {
                foreach (var item in lodItems)
                {
                    // Keys are trimmed and written through the indexer, so " DCE" and "DCE"
                    // collide and the later row wins.
                    if (!string.IsNullOrWhiteSpace(item.Phase))
                        charter.RequiredLodByPhase[item.Phase.Trim()] = item.Lod;
                }
            }

            // Shared params
            charter.RequiredSharedParametersByCategory = new Dictionary<string, List<string>>();
            if (dgSharedParams.ItemsSource is ObservableCollection<CategoryParamsItem> sharedItems)
            {
                foreach (var item in sharedItems)
                {
                    // A row needs both a category and some parameter text to be kept.
                    if (!string.IsNullOrWhiteSpace(item.Category) && !string.IsNullOrWhiteSpace(item.Parameters))
                    {
                        // For "A, ,B," RemoveEmptyEntries drops the trailing empty piece, and
                        // trimming turns " " into "", which Where then removes, giving ["A","B"].
                        var paramList = item.Parameters
                            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(p => p.Trim())
                            .Where(p => p.Length > 0)
                            .ToList();
                        // A row containing only commas yields no entries and is skipped. A
                        // repeated category replaces the earlier list.
                        if (paramList.Count > 0)
                            charter.RequiredSharedParametersByCategory[item.Category.Trim()] = paramList;
                    }
                }
            }

            // Forbidden families
            if (!string.IsNullOrWhiteSpace(txtForbiddenPrefixes.Text))
            {
                // Uses the same split, trim and filter as the grids. A blank box produces an empty
                // list rather than null.
                charter.ForbiddenFamilyPrefixes = txtForbiddenPrefixes.Text
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim())
                    .Where(p => p.Length > 0)
                    .ToList();
            }
            else
            {
                charter.ForbiddenFamilyPrefixes = new List<string>();
            }

            // Worksets
            charter.AllowedWorksetsByCategory = new Dictionary<string, List<string>>();
            if (dgWorksets.ItemsSource is ObservableCollection<CategoryWorksetsItem> worksetItems)
            {
                foreach (var item in worksetItems)
                {
                    if (!string.IsNullOrWhiteSpace(item.Category) && !string.IsNullOrWhiteSpace(item.Worksets))
                    {
                        var wsList = item.Worksets
                            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(w => w.Trim())
                            .Where(w => w.Length > 0)
                            .ToList();
                        // As with shared parameters, a duplicate trimmed category keeps only the
                        // last row's worksets.
                        if (wsList.Count > 0)
                            charter.AllowedWorksetsByCategory[item.Category.Trim()] = wsList;
                    }
                }
            }

            return charter;
        }

        #endregion

        #region Regex Validation

        /// <summary>Live visual validation: border green if valid, red if invalid syntax.</summary>
        private void OnRegexPatternChanged(object sender, SysControls.TextChangedEventArgs e)
        {
            // The cast yields null when the sender is not a TextBox, and
            // ValidateRegexPatternVisual returns early on null.
            var tb = sender as SysControls.TextBox;
            ValidateRegexPatternVisual(tb);
        }

        /// <summary>
        /// Builds a Regex only to check its syntax. A blank field clears the border brush, a valid
        /// pattern sets it to green, and any exception sets it to red.
        /// </summary>
        private void ValidateRegexPatternVisual(SysControls.TextBox textBox)
        {
            if (textBox == null) return;
            var pattern = textBox.Text;
            if (string.IsNullOrWhiteSpace(pattern))
            {
                textBox.BorderBrush = null;
                return;
            }
            try
            {
                _ = new System.Text.RegularExpressions.Regex(pattern);
                textBox.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(14, 146, 94)); // Vert #0E925E
            }
            catch
            {
                textBox.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(209, 51, 64)); // Rouge #D13340
            }
        }

        /// <summary>Clears the regex test result when user types.</summary>
        private void OnRegexTestValueChanged(object sender, SysControls.TextChangedEventArgs e)
        {
            // Guards against the handler running before the label field is assigned, for example
            // while the XAML is still loading.
            if (lblRegexTestResult != null)
            {
                lblRegexTestResult.Text = LocalizationService.Get("Charter_RegexEnterValue");
                lblRegexTestResult.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(138, 150, 163));
            }
        }

        /// <summary>Tests the entered pattern against a given element name.</summary>
        private void BtnTestRegex_Click(object sender, RoutedEventArgs e)
        {
            // A blank test value shows a prompt in orange and tests nothing.
            var testValue = txtRegexTestValue.Text;
            if (string.IsNullOrWhiteSpace(testValue))
            {
                lblRegexTestResult.Text = LocalizationService.Get("Charter_RegexPleaseEnter");
                lblRegexTestResult.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(232, 111, 37));
                return;
            }

            var results = new List<string>();

            // Test each pattern
            TestPatternAgainstValue(txtNamingPattern.Text, "Familles", testValue, results);
            TestPatternAgainstValue(txtTypeNamingPattern.Text, "Types", testValue, results);
            TestPatternAgainstValue(txtFileNamingPattern.Text, "Fichiers", testValue, results);

            if (results.Count == 0)
            {
                lblRegexTestResult.Text = LocalizationService.Get("Charter_RegexNoPattern");
                lblRegexTestResult.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(138, 150, 163));
                return;
            }

            lblRegexTestResult.Text = string.Join(Environment.NewLine, results);
            // Green only when every line carries the match marker. A mismatch (✗) or an invalid
            // pattern (⚠) turns the whole result red.
            var allMatch = results.All(r => r.Contains("✓"));
            lblRegexTestResult.Foreground = allMatch
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(14, 146, 94))   // Vert
                : new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(209, 51, 64));  // Rouge
        }

        /// <summary>
        /// IsMatch is unanchored, so a pattern succeeds if any substring matches: "WAL" matches
        /// "MUR_WALL_01". The pattern needs ^ and $ to test the whole name.
        /// </summary>
        private static void TestPatternAgainstValue(string? pattern, string label, string value, List<string> results)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                return;

            try
            {
                var regex = new System.Text.RegularExpressions.Regex(pattern);
                if (regex.IsMatch(value))
                    results.Add($"✓ {label} : \"{value}\" correspond au pattern");
                else
                    results.Add($"✗ {label} : \"{value}\" ne correspond PAS au pattern \"{pattern}\"");
            }
            catch (ArgumentException ex)
            {
                // Regex construction reports syntax errors as ArgumentException, so a bad pattern
                // becomes a warning line instead of aborting the test.
                results.Add($"⚠ {label} : regex invalide — {ex.Message}");
            }
        }

        #endregion

        #region Buttons — Presets and Save

        /// <summary>Applies the standard LOD presets by phase (ESQ=100, APS=200, APD/PRO=300, DCE=350, EXE=400, DOE=500).</summary>
        private void BtnFillStandardLod_Click(object sender, RoutedEventArgs e)
        {
            // Builds a complete replacement collection. Each description comes from
            // GetLodDescription, so 350 shows "Coordination".
            var standardLod = new ObservableCollection<LodPhaseItem>
            {
                new LodPhaseItem { Phase = "ESQ", Lod = 100, Description = GetLodDescription(100) },
                new LodPhaseItem { Phase = "APS", Lod = 200, Description = GetLodDescription(200) },
                new LodPhaseItem { Phase = "APD", Lod = 300, Description = GetLodDescription(300) },
                new LodPhaseItem { Phase = "PRO", Lod = 300, Description = GetLodDescription(300) },
                new LodPhaseItem { Phase = "DCE", Lod = 350, Description = GetLodDescription(350) },
                new LodPhaseItem { Phase = "EXE", Lod = 400, Description = GetLodDescription(400) },
                new LodPhaseItem { Phase = "DOE", Lod = 500, Description = GetLodDescription(500) }
            };

            // Confirm overwrite if entries already exist
            if (dgLodByPhase.ItemsSource is ObservableCollection<LodPhaseItem> existing && existing.Count > 0)
            {
                // Asks for confirmation only when the grid already has rows. Any answer other than
                // Yes leaves the grid unchanged.
                if (System.Windows.MessageBox.Show(
                    LocalizationService.Get("Charter_ReplaceLodConfirm"),
                    LocalizationService.Get("Common_Confirm"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            dgLodByPhase.ItemsSource = standardLod;
        }

        /// <summary>
        /// Thresholds are inclusive upper bounds: 250 gives "APD/DCE", 0 or negative gives
        /// "Concept", and anything above 400 gives "As-built".
        /// </summary>
        private static string GetLodDescription(int lod)
        {
            if (lod <= 100) return "Concept";
            if (lod <= 200) return "Esquisse";
            if (lod <= 300) return "APD/DCE";
            if (lod <= 350) return "Coordination";
            if (lod <= 400) return "Fabrication";
            return "As-built";
        }

        /// <summary>Applies the standard shared parameters by category.</summary>
        private void BtnFillStandardSharedParams_Click(object sender, RoutedEventArgs e)
        {
            // Parameters are written as comma-separated text, the format BuildCharterFromUI splits
            // when saving.
            var standardParams = new ObservableCollection<CategoryParamsItem>
            {
                new CategoryParamsItem { Category = "Walls", Parameters = "FireRating, Function, IsExternal, Width" },
                new CategoryParamsItem { Category = "Doors", Parameters = "FireRating, Width, Height, Frame Material" },
                new CategoryParamsItem { Category = "Windows", Parameters = "Width, Height, SillHeight, GlazingType" },
                new CategoryParamsItem { Category = "Floors", Parameters = "StructuralMaterial, Thickness, Level" },
                new CategoryParamsItem { Category = "Columns", Parameters = "Material, Base Level, Top Level" },
                new CategoryParamsItem { Category = "Roofs", Parameters = "Slope, Material, Thickness" },
                new CategoryParamsItem { Category = "Beams", Parameters = "Material, Length, Section" }
            };

            // Same confirm-before-replace rule as the LOD preset.
            if (dgSharedParams.ItemsSource is ObservableCollection<CategoryParamsItem> existing && existing.Count > 0)
            {
                if (System.Windows.MessageBox.Show(
                    LocalizationService.Get("Charter_ReplaceParamsConfirm"),
                    LocalizationService.Get("Common_Confirm"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            dgSharedParams.ItemsSource = standardParams;
        }

        /// <summary>
        /// Validation runs before the build, so an invalid pattern aborts with nothing written. If
        /// SaveConfiguration throws, the error is shown and the window stays open. Setting
        /// DialogResult requires the window to have been opened with ShowDialog.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validate regex patterns before save
                if (!ValidateAllRegexPatterns())
                    return;

                var charter = BuildCharterFromUI();

                _configManager.SaveConfiguration(CharterRelativePath, charter);

                System.Windows.MessageBox.Show(
                    LocalizationService.Get("Charter_SaveSuccess"),
                    LocalizationService.Get("Common_Success"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    LocalizationService.Format("Charter_SaveError", ex.Message),
                    LocalizationService.Get("Common_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>Validates all regex pattern fields. Returns false if any is invalid.</summary>
        private bool ValidateAllRegexPatterns()
        {
            // Blank fields are skipped, and each invalid pattern adds one bullet to the message.
            var errors = new List<string>();
            ValidateSingleRegex(txtNamingPattern.Text, "Nommage familles", errors);
            ValidateSingleRegex(txtTypeNamingPattern.Text, "Nommage types", errors);
            ValidateSingleRegex(txtFileNamingPattern.Text, "Nommage fichiers", errors);

            if (errors.Count > 0)
            {
                System.Windows.MessageBox.Show(
                    LocalizationService.Get("Charter_InvalidRegex") + "\n\n" + string.Join("\n", errors),
                    LocalizationService.Get("Common_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike ValidateRegexPatternVisual, this catches only ArgumentException, which is how
        /// Regex reports bad syntax.
        /// </summary>
        private static void ValidateSingleRegex(string? pattern, string label, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                return;

            try
            {
                _ = new System.Text.RegularExpressions.Regex(pattern);
            }
            catch (ArgumentException ex)
            {
                errors.Add($"• {label} : {ex.Message}");
            }
        }

        /// <summary>
        /// Closes without building or saving anything, so edits made in the form are discarded.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>Import a charter from a JSON file dialog.</summary>
        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Import only fills the form. Nothing reaches disk until Save, and read or parse
                // failures are reported by the catch below.
                var dialog = new OpenFileDialog
                {
                    Filter = LocalizationService.Get("Charter_ImportFilter"),
                    Title = LocalizationService.Get("Charter_ImportTitle")
                };

                if (dialog.ShowDialog() != true) return;

                var json = File.ReadAllText(dialog.FileName);
                var charter = JsonConvert.DeserializeObject<CoreModels.BimCharterDefinition>(json);

                // A file whose JSON deserializes to null leaves the current form untouched.
                if (charter == null)
                {
                    System.Windows.MessageBox.Show(
                        LocalizationService.Get("Charter_ImportInvalid"),
                        LocalizationService.Get("Common_Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                PopulateUI(charter);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    LocalizationService.Format("Charter_ImportError", ex.Message),
                    LocalizationService.Get("Common_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>Export the current charter configuration to a JSON file.</summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The charter is built before the dialog opens, so the export mirrors the form as
                // it is. Unlike Save, export does not validate the patterns first.
                var charter = BuildCharterFromUI();
                var dialog = new SaveFileDialog
                {
                    Filter = LocalizationService.Get("Charter_ExportFilter"),
                    FileName = $"BimCharter_{DateTime.Now:yyyyMMdd}.json",
                    Title = LocalizationService.Get("Charter_ExportTitle2")
                };

                if (dialog.ShowDialog() != true) return;

                // Written as indented JSON with Newtonsoft. A chosen existing file is overwritten
                // by File.WriteAllText.
                var json = JsonConvert.SerializeObject(charter, Formatting.Indented);
                File.WriteAllText(dialog.FileName, json);

                System.Windows.MessageBox.Show(
                    LocalizationService.Format("Charter_Exported", dialog.FileName),
                    LocalizationService.Get("Common_Success"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    LocalizationService.Format("Charter_ExportError", ex.Message),
                    LocalizationService.Get("Common_Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        #endregion

        #region Item Model Classes

        /// <summary>
        /// A grid row for one phase. Like the other row classes it has plain auto-properties with
        /// no change notification, so edits are read back only when BuildCharterFromUI runs.
        /// </summary>
        public class LodPhaseItem
        {
            public string? Phase { get; set; }
            public int Lod { get; set; }
            public string? Description { get; set; }
        }

        /// <summary>
        /// One category row whose parameters are held as a single comma-separated string.
        /// </summary>
        public class CategoryParamsItem
        {
            public string? Category { get; set; }
            public string? Parameters { get; set; }
        }

        /// <summary>
        /// One category row whose allowed worksets are held as a single comma-separated string.
        /// </summary>
        public class CategoryWorksetsItem
        {
            public string? Category { get; set; }
            public string? Worksets { get; set; }
        }

        #endregion
    }
}
