namespace MelriLix.UI.ViewModels
{
    /// <summary>
    /// Ligne de l'onglet Validation : un contrôle IFC/Revit (rempli par MainViewModel.PopulateValidationUI).
    /// </summary>
    public class ValidationCheckItem
    {
        public string CheckId { get; set; }
        public string CheckName { get; set; }
        public bool IsValid { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public int DetailsCount { get; set; }
    }

    /// <summary>
    /// Détail aplati d'un contrôle non conforme (un élément par ligne).
    /// </summary>
    public class ValidationDetailItem
    {
        public string CheckId { get; set; }
        public string CheckName { get; set; }
        public string ElementId { get; set; }
        public string ElementName { get; set; }
        public string Category { get; set; }
        public string Issue { get; set; }
        public string Level { get; set; }
        public string View { get; set; }
    }

    /// <summary>
    /// Non-conformité à la charte BIM aplatie (une ligne par élément non conforme par contrôle).
    /// </summary>
    public class CharterNonCompliantDetailItem
    {
        public string CheckId { get; set; }
        public string CheckName { get; set; }
        public string Severity { get; set; }
        public string ElementId { get; set; }
        public string ElementName { get; set; }
        public string Category { get; set; }
        public string Issue { get; set; }
        public string Level { get; set; }
    }
}
