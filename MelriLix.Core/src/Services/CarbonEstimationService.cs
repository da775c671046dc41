using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Helper;
using MelriLix.Core.Models;
using Newtonsoft.Json;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Estimation carbone locale RE2020 (Ic construction + Ic énergie) : chaque élément est rattaché
    /// à un facteur d'émission FDES/INIES par son matériau, la quantité est tirée de sa géométrie dans
    /// l'unité du facteur, puis agrégée par ligne, lot RE2020, catégorie et module ACV.
    /// Aperçu non certifié : SecuredCarbonEstimationService l'enveloppe.
    /// </summary>
    public class CarbonEstimationService : ICarbonEstimationService
    {
        /// <summary>Période d'étude de référence RE2020, en années (renouvellements et Ic énergie).</summary>
        private const int ReferenceStudyPeriodYears = 50;

        /// <summary>Lots de la nomenclature RE2020 (arrêté du 4 août 2021) utilisés par l'estimation.</summary>
        private static readonly Dictionary<string, string> LotNames = new Dictionary<string, string>
        {
            { "Lot2", "Fondations et infrastructure" },
            { "Lot3", "Superstructure — Maçonnerie" },
            { "Lot4", "Couverture — Étanchéité — Charpente" },
            { "Lot5", "Cloisonnement — Doublage — Menuiseries intérieures" },
            { "Lot6", "Façades et menuiseries extérieures" },
            { "Lot7", "Revêtements des sols, murs et plafonds" },
            { "Lot8", "CVC" },
        };

        /// <summary>Catégories hors périmètre (espaces, mobilier, réservations) : ignorées sans avertissement.</summary>
        private static readonly HashSet<string> ExcludedCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "rooms", "spaces", "ifcspace", "pièces", "furniture", "mobilier", "ifcfurnishingelement", "ifcopeningelement"
        };

        private readonly ILogger _logger;

        public CarbonEstimationService(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public CarbonEstimationReport EstimateCarbon(List<BimElement> elements, double referenceAreaM2, string modelPath)
        {
            return EstimateCarbon(elements, referenceAreaM2, modelPath, new CarbonEstimationOptions());
        }

        public CarbonEstimationReport EstimateCarbon(List<BimElement> elements, double referenceAreaM2,
            string modelPath, CarbonEstimationOptions options)
        {
            options = options ?? new CarbonEstimationOptions();
            var report = new CarbonEstimationReport
            {
                ModelPath = modelPath,
                ReferenceArea = referenceAreaM2 > 0 ? referenceAreaM2 : 0,
                ReferenceAreaType = options.ReferenceAreaType
            };

            var factors = LoadFactors(options.CustomEmissionFactorsPath, report.Warnings);

            // Une ligne par (catégorie, matériau, facteur, lot) ; l'ordre d'insertion est conservé.
            var lines = new Dictionary<string, CarbonLine>(StringComparer.OrdinalIgnoreCase);
            var unmatched = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var unsupportedUnits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int withoutMaterial = 0, withoutQuantity = 0;

            foreach (var element in elements ?? new List<BimElement>())
            {
                if (element == null || element is Furniture || ExcludedCategories.Contains(element.Category ?? ""))
                    continue;

                var material = BimGeometryHelper.GetDominantMaterial(GetMaterial(element));
                if (string.IsNullOrWhiteSpace(material)) { withoutMaterial++; continue; }

                var factor = MatchFactor(material, factors);
                if (factor == null)
                {
                    unmatched.TryGetValue(material, out var n);
                    unmatched[material] = n + 1;
                    continue;
                }

                var unit = GetQuantityUnit(factor.Unit);
                if (unit == null) { unsupportedUnits.Add($"{factor.Unit} ({factor.FdesReference})"); continue; }

                var quantity = GetQuantity(element, unit);
                if (quantity <= 0) { withoutQuantity++; continue; }

                var category = string.IsNullOrEmpty(element.Category) ? element.GetType().Name : element.Category;
                var lot = GetLot(element);
                var key = $"{category}|{material}|{factor.FdesReference}|{lot}";
                if (!lines.TryGetValue(key, out var line))
                {
                    line = new CarbonLine
                    {
                        Category = category,
                        Material = material,
                        FdesReference = factor.FdesReference,
                        Unit = unit,
                        CarbonFactor = factor.CarbonPerUnit,
                        CarbonFactorUnit = factor.Unit,
                        Re2020Lot = lot,
                        DvtMultiplier = GetDvtMultiplier(factor),
                        AcvBreakdown = new AcvModuleBreakdown()
                    };
                    lines[key] = line;
                }

                // Impact de l'élément sur la période d'étude : quantité × facteur × renouvellements.
                var carbon = quantity * factor.CarbonPerUnit * line.DvtMultiplier;
                line.Quantity += quantity;
                line.TotalCarbon += carbon;
                line.ElementCount++;
                AddAcv(line.AcvBreakdown, factor, carbon);
            }

            report.Lines = lines.Values.ToList();
            BuildSummaries(report);

            // ── Ic par m² et Ic énergie ──
            var area = report.ReferenceArea;
            if (area <= 0)
                report.Warnings.Add("Surface de référence nulle : les ratios par m² et la conformité RE2020 ne sont pas évaluables.");
            report.TotalIcPerM2 = area > 0 ? report.TotalIcConstruction / area : 0;

            if (options.IcEnergieKwhPerM2 > 0)
            {
                if (options.EnergyMixFactor > 0)
                {
                    // kWh/m²/an × kgCO2eq/kWh × 50 ans d'exploitation.
                    report.TotalIcEnergiePerM2 = options.IcEnergieKwhPerM2 * options.EnergyMixFactor * ReferenceStudyPeriodYears;
                    report.TotalIcEnergie = report.TotalIcEnergiePerM2 * area;
                }
                else
                {
                    report.Warnings.Add("Ic énergie non calculé : facteur d'émission du mix énergétique (kgCO2eq/kWh) non renseigné.");
                }
            }

            // ── Conformité RE2020 (seuils Ic construction du type de bâtiment) ──
            var compliance = Re2020Thresholds.GetThresholds(options.BuildingType);
            var ic = report.TotalIcPerM2;
            // Sans surface de référence, la conformité n'est pas évaluable : elle n'est jamais accordée.
            bool assessable = area > 0;
            compliance.IsCompliant2022 = assessable && ic <= compliance.Threshold2022;
            compliance.IsCompliant2025 = assessable && ic <= compliance.Threshold2025;
            compliance.IsCompliant2028 = assessable && ic <= compliance.Threshold2028;
            compliance.IsCompliant2031 = assessable && ic <= compliance.Threshold2031;
            // Marge = seuil − valeur : négative si le seuil est dépassé.
            compliance.Margin2022 = compliance.Threshold2022 - ic;
            compliance.Margin2025 = compliance.Threshold2025 - ic;
            compliance.Margin2028 = compliance.Threshold2028 - ic;
            compliance.Margin2031 = compliance.Threshold2031 - ic;
            report.Compliance = compliance;
            report.RE2020Threshold = compliance.Threshold2022;
            report.IsCompliant = compliance.IsCompliant2022;
            report.ComplianceMargin = compliance.Margin2022;

            // ── Avertissements ──
            foreach (var kvp in unmatched)
                report.Warnings.Add($"Matériau sans facteur d'émission : « {kvp.Key} » ({kvp.Value} élément(s) non comptabilisé(s))");
            foreach (var u in unsupportedUnits)
                report.Warnings.Add($"Unité de facteur d'émission non gérée : {u}");
            if (withoutMaterial > 0)
                report.Warnings.Add($"{withoutMaterial} élément(s) sans matériau renseigné non comptabilisé(s)");
            if (withoutQuantity > 0)
                report.Warnings.Add($"{withoutQuantity} élément(s) sans quantité exploitable (volume, surface ou longueur) non comptabilisé(s)");

            _logger.Info($"Carbone (local) : {report.Lines.Count} ligne(s), Ic={report.TotalIcConstruction:F0} kgCO2eq, " +
                         $"Ic/m²={report.TotalIcPerM2:F0}, {report.Warnings.Count} avertissement(s)");
            return report;
        }

        /// <summary>
        /// Base de facteurs par défaut (valeurs génériques, ordres de grandeur) : utilisée sans base
        /// personnalisée et exportée par la commande « Exporter la base FDES ». Chaque appel rend une
        /// nouvelle liste. Répartition ACV indicative : A1-A3 / A4 / A5 / B / C1-C4 / D.
        /// </summary>
        public static List<CarbonEmissionFactor> GetDefaultEmissionFactors()
        {
            return new List<CarbonEmissionFactor>
            {
                // INIES, donnée environnementale par défaut « béton armé » (ordre de grandeur, armatures comprises)
                Factor("beton arme", "DED-BETON-ARME", 330, "kgCO2eq/m³", "INIES — DED béton armé", 100, 0.80, 0.05, 0.05, 0, 0.10, -0.05),
                // Base Carbone ADEME, béton prêt à l'emploi C25/30 (~0,1 kgCO2e/kg × 2 400 kg/m³)
                Factor("beton", "DED-BETON-C25/30", 250, "kgCO2eq/m³", "Base Carbone ADEME — béton C25/30", 100, 0.80, 0.05, 0.05, 0, 0.10, -0.05),
                Factor("concrete", "DED-BETON-C25/30", 250, "kgCO2eq/m³", "Base Carbone ADEME — béton C25/30", 100, 0.80, 0.05, 0.05, 0, 0.10, -0.05),
                // INIES, FDES collective blocs béton (parpaings), rapportée au m³ maçonné
                Factor("parpaing", "FDES-BLOC-BETON", 140, "kgCO2eq/m³", "INIES — FDES collective blocs béton", 100, 0.85, 0.05, 0.03, 0, 0.07, -0.02),
                // Base Carbone ADEME, brique terre cuite (~0,25 kgCO2e/kg × ~700 kg/m³ apparent)
                Factor("brique", "DED-BRIQUE-TERRE-CUITE", 180, "kgCO2eq/m³", "Base Carbone ADEME — brique terre cuite", 100, 0.85, 0.05, 0.03, 0, 0.07, -0.02),
                // Base Carbone ADEME, acier de construction (~1,5 kgCO2e/kg × 7 850 kg/m³), module D de recyclage
                Factor("acier", "DED-ACIER-CONSTRUCTION", 12000, "kgCO2eq/m³", "Base Carbone ADEME — acier de construction", 100, 0.85, 0.03, 0.04, 0, 0.08, -0.30),
                Factor("steel", "DED-ACIER-CONSTRUCTION", 12000, "kgCO2eq/m³", "Base Carbone ADEME — acier de construction", 100, 0.85, 0.03, 0.04, 0, 0.08, -0.30),
                // INIES, FDES collectives bois massif / lamellé-collé (FCBA-CODIFAB), hors stockage biogénique
                Factor("bois", "FDES-BOIS-MASSIF", 150, "kgCO2eq/m³", "INIES — FDES collective bois massif", 100, 0.70, 0.05, 0.05, 0, 0.20, -0.15),
                Factor("timber", "FDES-BOIS-MASSIF", 150, "kgCO2eq/m³", "INIES — FDES collective bois massif", 100, 0.70, 0.05, 0.05, 0, 0.20, -0.15),
                Factor("wood", "FDES-BOIS-MASSIF", 150, "kgCO2eq/m³", "INIES — FDES collective bois massif", 100, 0.70, 0.05, 0.05, 0, 0.20, -0.15),
                // INIES, FDES collective plaque de plâtre (cloison à deux parements, par m² de paroi)
                Factor("platre", "FDES-CLOISON-PLATRE", 6, "kgCO2eq/m²", "INIES — FDES collective plaque de plâtre", 50, 0.75, 0.05, 0.10, 0, 0.10, -0.02),
                // INIES, FDES collective laine minérale (R ≈ 4 m².K/W, par m² isolé)
                Factor("laine", "FDES-LAINE-MINERALE", 5, "kgCO2eq/m²", "INIES — FDES collective laine minérale", 50, 0.80, 0.05, 0.05, 0, 0.10, 0),
                // INIES, DED fenêtre double vitrage (par m² de baie)
                Factor("verre", "DED-FENETRE-DOUBLE-VITRAGE", 100, "kgCO2eq/m²", "INIES — DED fenêtre double vitrage", 30, 0.80, 0.03, 0.05, 0.02, 0.10, -0.05),
                Factor("glass", "DED-FENETRE-DOUBLE-VITRAGE", 100, "kgCO2eq/m²", "INIES — DED fenêtre double vitrage", 30, 0.80, 0.03, 0.05, 0.02, 0.10, -0.05),
            };
        }

        private static CarbonEmissionFactor Factor(string keyword, string reference, double value, string unit, string source,
            int years, double a1a3, double a4, double a5, double b, double c1c4, double d)
        {
            return new CarbonEmissionFactor
            {
                MaterialKeyword = keyword,
                ExactMatch = false,
                FdesReference = reference,
                CarbonPerUnit = value,
                Unit = unit,
                Source = source,
                DurationYears = years,
                AcvRatioA1A3 = a1a3,
                AcvRatioA4 = a4,
                AcvRatioA5 = a5,
                AcvRatioB = b,
                AcvRatioC1C4 = c1c4,
                AcvRatioD = d
            };
        }

        // ==================== FACTEURS ====================

        /// <summary>
        /// Base personnalisée (liste JSON de CarbonEmissionFactor) si un chemin est donné et lisible,
        /// sinon base par défaut ; un fichier absent, illisible ou vide est signalé en avertissement.
        /// </summary>
        private List<CarbonEmissionFactor> LoadFactors(string customPath, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(customPath))
                return GetDefaultEmissionFactors();

            try
            {
                if (File.Exists(customPath))
                {
                    var custom = JsonConvert.DeserializeObject<List<CarbonEmissionFactor>>(File.ReadAllText(customPath));
                    if (custom != null && custom.Count > 0)
                    {
                        _logger.Info($"Carbone : base de facteurs personnalisée chargée ({custom.Count} facteurs) : {customPath}");
                        return custom;
                    }
                }
                warnings.Add($"Base de facteurs personnalisée absente ou vide ({customPath}) : facteurs par défaut utilisés.");
            }
            catch (Exception ex)
            {
                warnings.Add($"Base de facteurs personnalisée illisible ({customPath}) : facteurs par défaut utilisés.");
                _logger.Warning($"Carbone : lecture de {customPath} impossible : {ex.Message}");
            }
            return GetDefaultEmissionFactors();
        }

        /// <summary>
        /// Correspondance matériau → facteur, sans casse ni accents : un mot-clé exact l'emporte, sinon
        /// le plus long mot-clé contenu dans le matériau (« béton armé » avant « béton »).
        /// </summary>
        private static CarbonEmissionFactor MatchFactor(string material, List<CarbonEmissionFactor> factors)
        {
            var m = Normalize(material);
            CarbonEmissionFactor best = null;
            int bestLength = 0;
            foreach (var f in factors)
            {
                if (f == null || string.IsNullOrWhiteSpace(f.MaterialKeyword)) continue;
                var k = Normalize(f.MaterialKeyword);
                if (f.ExactMatch)
                {
                    if (m == k) return f;
                }
                else if (m.Contains(k) && k.Length > bestLength)
                {
                    best = f;
                    bestLength = k.Length;
                }
            }
            return best;
        }

        /// <summary>Unité de quantité tirée de l'unité du facteur (« kgCO2eq/m³ » → « m³ ») ; null si non gérée.</summary>
        private static string GetQuantityUnit(string factorUnit)
        {
            if (string.IsNullOrWhiteSpace(factorUnit)) return null;
            var u = Normalize(factorUnit.Substring(factorUnit.LastIndexOf('/') + 1));
            switch (u)
            {
                case "m³": case "m3": return "m³";
                case "m²": case "m2": return "m²";
                case "ml": case "m": return "ml";
                case "u": case "unite": case "pce": case "piece": return "u";
                default: return null;
            }
        }

        private static string Normalize(string text)
        {
            var decomposed = (text ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(decomposed.Length);
            foreach (var ch in decomposed)
            {
                // Les exposants (², ³) ne sont pas des diacritiques et restent en place.
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        // ==================== QUANTITÉS ====================

        private static double GetQuantity(BimElement element, string unit)
        {
            switch (unit)
            {
                case "m³":
                    var volume = Measure(element, "Volume");
                    if (volume <= 0) volume = Measure(element, "Area") * Measure(element, "Thickness");
                    if (volume <= 0) volume = Measure(element, "CrossSectionArea") * Measure(element, "Length");
                    return volume;
                case "m²":
                    var area = Measure(element, "Area");
                    return area > 0 ? area : Measure(element, "Width") * Measure(element, "Height");
                case "ml":
                    return Measure(element, "Length");
                default:
                    return 1;
            }
        }

        /// <summary>Propriété typée positive, sinon paramètre de même nom ; 0 si inconnue.</summary>
        internal static double Measure(BimElement element, string name)
        {
            var property = RuleEngine.GetCachedProperty(element.GetType(), name);
            if (property != null && property.PropertyType == typeof(double) && property.GetValue(element) is double d && d > 0)
                return d;
            var value = element.GetDouble(name);
            return value.HasValue && value.Value > 0 ? value.Value : 0;
        }

        private static string GetMaterial(BimElement element)
        {
            var property = RuleEngine.GetCachedProperty(element.GetType(), "Material");
            if (property != null && property.GetValue(element) is string typed && !string.IsNullOrWhiteSpace(typed))
                return typed;

            foreach (var key in new[] { "Material", "Structural Material", "MaterialName" })
            {
                if (element.Parameters.TryGetValue(key, out var v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                    return v.ToString();
            }
            return null;
        }

        // ==================== LOTS ET AGRÉGATS ====================

        /// <summary>Lot RE2020 d'un élément d'après sa catégorie et sa classe ; Lot3 (superstructure) par défaut.</summary>
        private static string GetLot(BimElement element)
        {
            var cat = Normalize(element.Category);
            bool Has(params string[] words) => words.Any(w => cat.Contains(w));

            if (Has("foundation", "footing", "fondation", "pile", "pieu")) return "Lot2";
            if (element is Roof || Has("roof", "toit", "couverture")) return "Lot4";
            if (element is Window || Has("window", "fenetre", "curtain", "rideau")) return "Lot6";
            if (element is Door || Has("door", "porte"))
                return BimGeometryHelper.IsExternalByParam(element) ? "Lot6" : "Lot5";
            if (Has("ceiling", "plafond")) return "Lot5";
            if (Has("covering", "revetement")) return "Lot7";
            if (Has("duct", "pipe", "gaine", "canalisation", "flow", "hvac", "cvc")) return "Lot8";
            if (element is Wall wall)
            {
                var function = Normalize(wall.Function);
                if (function.Contains("foundation") || function.Contains("fondation")) return "Lot2";
                // Cloison : mur intérieur non porteur.
                if ((function.Contains("interior") || function.Contains("interieur")) && !BimGeometryHelper.IsLoadBearing(wall))
                    return "Lot5";
            }
            return "Lot3";
        }

        /// <summary>Nombre de renouvellements sur la période d'étude : ⌈50 / DVT⌉ pour une DVT inférieure à 50 ans, sinon 1.</summary>
        private static int GetDvtMultiplier(CarbonEmissionFactor factor)
        {
            return factor.DurationYears > 0 && factor.DurationYears < ReferenceStudyPeriodYears
                ? (int)Math.Ceiling((double)ReferenceStudyPeriodYears / factor.DurationYears)
                : 1;
        }

        /// <summary>
        /// Répartit l'impact sur les modules ACV. Les ratios hors D sont ramenés à leur somme pour que
        /// Total égale l'impact de la ligne ; sans ratio, tout va en A1-A3.
        /// </summary>
        private static void AddAcv(AcvModuleBreakdown acv, CarbonEmissionFactor f, double carbon)
        {
            var sum = f.AcvRatioA1A3 + f.AcvRatioA4 + f.AcvRatioA5 + f.AcvRatioB + f.AcvRatioC1C4;
            if (sum <= 0)
            {
                acv.A1A3 += carbon;
                acv.Total += carbon;
                acv.TotalWithD += carbon;
                return;
            }
            acv.A1A3 += carbon * f.AcvRatioA1A3 / sum;
            acv.A4 += carbon * f.AcvRatioA4 / sum;
            acv.A5 += carbon * f.AcvRatioA5 / sum;
            acv.B += carbon * f.AcvRatioB / sum;
            acv.C1C4 += carbon * f.AcvRatioC1C4 / sum;
            var d = carbon * f.AcvRatioD / sum;
            acv.D += d;
            acv.Total += carbon;
            acv.TotalWithD += carbon + d;
        }

        private static AcvModuleBreakdown SumAcv(IEnumerable<CarbonLine> lines)
        {
            var sum = new AcvModuleBreakdown();
            foreach (var l in lines)
            {
                var b = l.AcvBreakdown;
                if (b == null) continue;
                sum.A1A3 += b.A1A3;
                sum.A4 += b.A4;
                sum.A5 += b.A5;
                sum.B += b.B;
                sum.C1C4 += b.C1C4;
                sum.D += b.D;
                sum.Total += b.Total;
                sum.TotalWithD += b.TotalWithD;
            }
            return sum;
        }

        private static void BuildSummaries(CarbonEstimationReport report)
        {
            var total = report.Lines.Sum(l => l.TotalCarbon);
            report.TotalIcConstruction = total;
            report.AcvTotals = SumAcv(report.Lines);
            report.TotalIcConstructionWithD = report.AcvTotals.TotalWithD;

            double Percent(double value) => total > 0 ? value / total * 100 : 0;

            // Lots dans l'ordre de la nomenclature (Lot2 … Lot8).
            var byLot = report.Lines.GroupBy(l => l.Re2020Lot)
                .OrderBy(g => int.Parse(g.Key.Substring(3), CultureInfo.InvariantCulture))
                .ToList();
            report.LotSummaries = byLot.Select(g => new CarbonLotSummary
            {
                LotId = g.Key,
                LotName = LotNames[g.Key],
                TotalCarbon = g.Sum(l => l.TotalCarbon),
                PercentOfTotal = Percent(g.Sum(l => l.TotalCarbon)),
                ElementCount = g.Sum(l => l.ElementCount)
            }).ToList();
            report.LotAcvSummaries = byLot.Select(g => new CarbonLotAcvSummary
            {
                LotId = g.Key,
                LotName = LotNames[g.Key],
                AcvBreakdown = SumAcv(g),
                ElementCount = g.Sum(l => l.ElementCount)
            }).ToList();
            report.CategorySummaries = report.Lines
                .GroupBy(l => l.Category, StringComparer.OrdinalIgnoreCase)
                .Select(g => new CarbonCategorySummary
                {
                    Category = g.Key,
                    TotalCarbon = g.Sum(l => l.TotalCarbon),
                    PercentOfTotal = Percent(g.Sum(l => l.TotalCarbon)),
                    ElementCount = g.Sum(l => l.ElementCount)
                })
                .OrderByDescending(c => c.TotalCarbon)
                .ToList();
        }
    }
}
