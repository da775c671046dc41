namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Fonctionnalités de base incluses dans toutes les licences.
    /// </summary>
    public static class BaseFeatures
    {
        /// <summary>
        /// Fonctionnalités de base
        /// </summary>
        public static readonly string[] All = new[]
        {
            "BasicQC",        // Contrôle Qualité
            "Quantities",     // Quantités
            "ExcelExport",    // Export Excel
            "PdfExport",      // Export PDF
            "IFCImport",      // Import IFC
            "RevitPlugin",    // Plugin Revit
        };
    }
}
