/*
 * Modal window that builds a QC RuleDefinition from its form fields and hands it to RuleCreated
 * subscribers. On load it fills in a generated ID and a translated category list. Create reads the
 * inputs, raises the event and closes with DialogResult true, while Cancel closes with false and
 * raises nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelriLix.Core.Localization;
using MelriLix.Core.Rules;

namespace MelriLix.UI.Views;

public partial class DynamicRuleEditor : Window
{
    public event EventHandler<RuleDefinition>? RuleCreated;

    public DynamicRuleEditor()
    {
        InitializeComponent();
        Loaded += OnWindowLoaded;
    }

    /// <summary>
    /// Runs on Loaded. The ID suffix is the first four hex digits of a GUID in N format, which has
    /// no hyphens.
    /// </summary>
    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Génération automatique d'un ID unique (ex: Rule_20260506_a1b2)
        txtRuleId.Text = $"Rule_{DateTime.Now:yyyyMMdd}_{Guid.NewGuid().ToString("N")[..4]}";

        // Catégories traduites pour l'affichage métier
        var categories = new List<string> 
        { 
            "Walls", "Doors", "Windows", "Floors", "Columns", "Slabs", "Beams", "Roofs", "Furniture"
        }
        .Select(c => new CategoryTranslation 
        { 
            InternalKey = c, 
            DisplayLabel = BimCategoryTranslator.Translate(c) 
        })
        .ToList();

        cbCategory.ItemsSource = categories;
        // Preselects the first category so Create always has a value to read.
        cbCategory.SelectedIndex = 0;
    }

    private void BtnCreate_Click(object sender, RoutedEventArgs e)
    {
        // If SelectedValue is not a string, the category falls back to the combo box's displayed
        // Text.
        try
        {
            // Extraction de la clé interne (Clé = "InternalKey")
            string selectedCategory = cbCategory.SelectedValue as string ?? cbCategory.Text;

            // Severity maps index 0 to Info, 1 to Warning and 2 to Blocking; any other index, such
            // as -1 with nothing selected, gives Warning.
            var ruleDef = new RuleDefinition
            {
                Id = txtRuleId.Text,
                Type = RuleType.QC,
                Category = selectedCategory,
                Parameter = txtParameter.Text,
                Severity = cbSeverity.SelectedIndex == 0 ? SeverityLevel.Info : 
                           cbSeverity.SelectedIndex == 1 ? SeverityLevel.Warning : 
                           cbSeverity.SelectedIndex == 2 ? SeverityLevel.Blocking : SeverityLevel.Warning,
                ErrorMessage = txtErrorMessage.Text
            };

            // Ajout des bornes numériques si elles existent
            if (double.TryParse(txtMinValue.Text, out double min)) ruleDef.MinValue = min;
            // Each bound is set only when its text parses as a double under the current culture,
            // so blank or invalid text leaves it unset.
            if (double.TryParse(txtMaxValue.Text, out double max)) ruleDef.MaxValue = max;

            // Subscribers receive the rule before the dialog closes.
            RuleCreated?.Invoke(this, ruleDef);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(LocalizationService.Format("DynRule_CreateError", ex.Message), LocalizationService.Get("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
