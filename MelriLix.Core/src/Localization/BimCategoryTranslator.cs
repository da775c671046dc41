using System;
using System.Collections.Generic;

namespace MelriLix.Core.Localization
{
    /// <summary>
    /// Catégorie BIM proposée à l'utilisateur : clé interne (nom Revit/IFC) et libellé affiché.
    /// </summary>
    public class CategoryTranslation
    {
        public string InternalKey { get; set; }
        public string DisplayLabel { get; set; }
    }

    /// <summary>
    /// Libellés français des catégories BIM internes. En anglais, ou pour une catégorie
    /// inconnue, la clé interne est renvoyée telle quelle.
    /// </summary>
    public static class BimCategoryTranslator
    {
        private static readonly Dictionary<string, string> French = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Walls", "Murs" },
            { "Doors", "Portes" },
            { "Windows", "Fenêtres" },
            { "Floors", "Sols" },
            { "Slabs", "Dalles" },
            { "Columns", "Poteaux" },
            { "Beams", "Poutres" },
            { "Roofs", "Toitures" },
            { "Furniture", "Mobilier" },
            { "Stairs", "Escaliers" },
            { "Railings", "Garde-corps" },
            { "Rooms", "Pièces" },
            { "Sprinklers", "Sprinklers" },
            { "FireAlarmDevices", "Détecteurs incendie" },
            { "Ceilings", "Plafonds" },
            { "Curtain Panels", "Panneaux de mur-rideau" },
            { "Unknown", "Inconnu" }
        };

        public static string Translate(string category)
        {
            if (string.IsNullOrEmpty(category))
                return category ?? string.Empty;

            if (LocalizationService.CurrentCulture.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                return category;

            return French.TryGetValue(category, out var label) ? label : category;
        }
    }
}
