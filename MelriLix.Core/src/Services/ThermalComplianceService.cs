/*
 * Checks element U-values against per-category maximums from a regulation profile. CheckCompliance
 * passes each element through four gates in turn: the valid-data flag, the option range for U, a
 * known category mapping, and a profile threshold for the mapped key. An element that fails any
 * gate is only counted as ignored and gets no result. Each remaining element gets a pass/fail
 * result with a reference label. GetComplianceRate turns such a result list into a percentage. The
 * static map folds English and French category names and IFC class names into five regulation
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Models;
using MelriLix.Core.Models.Thermal;
using MelriLix.Core.Abstractions;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Vérifie la conformité thermique des éléments BIM par rapport aux seuils réglementaires.
    /// </summary>
    public class ThermalComplianceService
    {
        /// <summary>
        /// Receives one summary line per CheckCompliance call with the compliant, non-compliant and
        /// ignored counts.
        /// </summary>
        private readonly ILogger _logger;

        public ThermalComplianceService(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Mapping catégorie BIM → clé de régulation.
        /// </summary>
        private static readonly Dictionary<string, string> CategoryToRegulationKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Walls", "Wall" },
            { "Murs", "Wall" },
            { "IfcWall", "Wall" },
            { "IfcWallStandardCase", "Wall" },
            { "Roofs", "Roof" },
            { "Toits", "Roof" },
            { "Toitures", "Roof" },
            { "IfcRoof", "Roof" },
            { "Floors", "Floor" },
            { "Sols", "Floor" },
            { "Planchers", "Floor" },
            { "IfcSlab", "Floor" },
            { "Windows", "Window" },
            { "Fenêtres", "Window" },
            { "IfcWindow", "Window" },
            { "Curtain Panels", "Window" },
            { "Panneaux de mur-rideau", "Window" },
            { "IfcCurtainWall", "Window" },
            { "Doors", "Door" },
            { "Portes", "Door" },
            { "IfcDoor", "Door" }
        };

        /// <summary>
        /// Vérifie la conformité de chaque élement par rapport au profil réglementaire donné.
        /// </summary>
        /// <param name="elements">Éléments thermiques à vérifier</param>
        /// <param name="profile">Profil réglementaire cible</param>
        /// <param name="options">Options d'analyse</param>
        /// <returns>Liste des résultats de conformité</returns>
        public List<ThermalComplianceResult> CheckCompliance(
            List<ThermalElementData> elements,
            ThermalRegulationProfile profile,
            ThermalAnalysisOptions options)
        {
            // A null element list or profile throws, while null options fall back to the defaults.
            if (elements == null) throw new ArgumentNullException(nameof(elements));
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (options == null) options = ThermalAnalysisOptions.Default;

            var results = new List<ThermalComplianceResult>();

            int compliant = 0;
            int nonCompliant = 0;
            int ignored = 0;

            foreach (var elem in elements)
            {
                // Ignored elements appear only in the logged count, never in the returned list.
                if (!elem.HasValidThermalData)
                {
                    ignored++;
                    continue;
                }

                // Both bounds are inclusive: a U equal to MinValidUValue or MaxValidUValue goes on
                // to the category check.
                if (elem.UValue < options.MinValidUValue || elem.UValue > options.MaxValidUValue)
                {
                    ignored++;
                    continue;
                }

                var regulationKey = GetRegulationKey(elem.Category);
                if (regulationKey == null)
                {
                    ignored++;
                    continue;
                }

                // The profile must hold the mapped key itself, for example "Wall"; a category that
                // maps but has no threshold in the profile is ignored.
                if (!profile.MaxUValues.TryGetValue(regulationKey, out var maxAllowed))
                {
                    ignored++;
                    continue;
                }

                // Equality passes: with a maximum of 0.20, a U of 0.20 is compliant and 0.21 is
                // not.
                bool isCompliant = elem.UValue <= maxAllowed;

                var result = new ThermalComplianceResult
                {
                    ElementId = elem.ElementId,
                    Category = elem.Category,
                    UValue = elem.UValue,
                    MaxAllowedU = maxAllowed,
                    IsCompliant = isCompliant,
                    RegulationReference = $"{profile.Name} — {regulationKey} ≤ {maxAllowed} W/m².K"
                };

                results.Add(result);

                if (isCompliant)
                    compliant++;
                else
                    nonCompliant++;
            }

            _logger.Info($"Conformité thermique ({profile.Name}) : {compliant} conformes, {nonCompliant} non conformes, {ignored} ignorés");

            return results;
        }

        /// <summary>
        /// Retourne le taux de conformité (pourcentage d'éléments conformes).
        /// Retourne 0 si aucun élément à vérifier.
        /// </summary>
        /// <param name="results">Résultats de vérification de conformité</param>
        /// <returns>Pourcentage d'éléments conformes (0-100)</returns>
        public double GetComplianceRate(List<ThermalComplianceResult> results)
        {
            // The denominator is the result count, so ignored elements never lower the rate; 3
            // compliant out of 4 results gives 75.0.
            if (results == null || results.Count == 0)
                return 0.0;

            int compliantCount = 0;
            foreach (var r in results)
            {
                if (r.IsCompliant)
                    compliantCount++;
            }

            return ((double)compliantCount / results.Count) * 100.0;
        }

        #region Helpers

        private string GetRegulationKey(string category)
        {
            // A null or empty category yields null, which CheckCompliance counts as ignored.
            if (string.IsNullOrEmpty(category)) return null;

            // The lookup ignores case, so "walls" and "IFCWALL" both map to "Wall", and any name
            // not in the map yields null.
            if (CategoryToRegulationKey.TryGetValue(category, out var key))
                return key;

            return null;
        }

        #endregion
    }
}
