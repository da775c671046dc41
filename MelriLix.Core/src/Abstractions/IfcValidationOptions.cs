using System.Collections.Generic;

namespace MelriLix.Core.Abstractions
{
    /// <summary>
    /// Options de validation IFC axées sur les contrats de données.
    /// </summary>
    public class IfcValidationOptions
    {
        /// <summary>
        /// Catégories IFC attendues dans le modèle.
        /// </summary>
        public List<string> ExpectedCategories { get; set; } = new List<string>();

        /// <summary>
        /// Paramètres obligatoires par catégorie IFC.
        /// Clé: catégorie, Valeur: noms des paramètres attendus.
        /// </summary>
        public Dictionary<string, List<string>> RequiredParametersByCategory { get; set; } = new Dictionary<string, List<string>>();
    }
}
