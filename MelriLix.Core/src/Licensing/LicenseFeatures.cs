/*
 * String keys for licensable features, where each constant's value equals its own name, so a key
 * written out as text still matches a comparison against the constant.
 */
namespace MelriLix.Core.Licensing
{
    /// <summary>
    /// Being const, these values are copied into calling assemblies at compile time, so changing
    /// one needs those callers rebuilt and breaks matches with keys already stored as text.
    /// </summary>
    public static class LicenseFeatures
    {
        public const string BasicQC = "BasicQC";
        public const string Quantities = "Quantities";
        public const string ExcelExport = "ExcelExport";
        public const string PdfExport = "PdfExport";
        public const string IFCImport = "IFCImport";
        public const string RevitPlugin = "RevitPlugin";
        public const string Dashboard = "Dashboard";
        public const string ModelHealth = "ModelHealth";
        public const string BimCharter = "BimCharter";
        public const string SmartQuantities = "SmartQuantities";
        public const string Chiffrage = "Chiffrage";
        public const string CarbonRE2020 = "CarbonRE2020";
        public const string AdvancedAnalytics = "AdvancedAnalytics";
        public const string BatchProcessing = "BatchProcessing";
        public const string API = "API";
        public const string CustomRules = "CustomRules";
        public const string AutoCorrection = "AutoCorrection";
        public const string PmrAccessibility = "PmrAccessibility";
        public const string DatabaseExport = "DatabaseExport";
        public const string ModelVersionComparison = "ModelVersionComparison";
        public const string ClashDetection = "ClashDetection";
        public const string FireSafety = "FireSafety";
        public const string Phasing4D = "Phasing4D";
    }
}
