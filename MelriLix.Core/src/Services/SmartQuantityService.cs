/*
 * Turns a list of BIM elements into priced-work quantity lines, each tied to a lot and a CCTP
 * item, plus one summary per lot. ExtractSmartQuantities picks mapping rules: those passed in,
 * else the configured ones, else the built-in defaults. For each rule it filters elements, groups
 * them by family, type and level, and sums one numeric property per group through ComputeQuantity
 * and GetNumericValue. Groups whose non-count total is zero or less become warnings instead of
 * lines. BuildLotSummaries then totals the finished lines per lot, by unit.
 */
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Implémentation du service de quantités intelligentes
    /// </summary>
    public class SmartQuantityService : ISmartQuantityService
    {
        /// <summary>
        /// Only read when the caller passes no rules; a null manager is tolerated there and leads
        /// to the default rules.
        /// </summary>
        private readonly Configuration.IConfigurationManager _configManager;

        public SmartQuantityService(Configuration.IConfigurationManager configManager)
        {
            _configManager = configManager;
        }

        /// <summary>
        /// Liste de règles de mapping par défaut (catégories → Lots BIM)
        /// </summary>
        private static readonly List<QuantityMappingRule> DefaultMappingRules = new List<QuantityMappingRule>
        {
            // === Lot 01 — Gros-Œuvre ===
            new QuantityMappingRule { Category = "walls", Lot = "01", PosteCCTP = "01.01", Description = "Murs — surface nette", QuantityParameter = "Area", Unit = "m²" },
            new QuantityMappingRule { Category = "floors", Lot = "01", PosteCCTP = "01.02", Description = "Planchers — surface", QuantityParameter = "Area", Unit = "m²" },
            new QuantityMappingRule { Category = "slabs", Lot = "01", PosteCCTP = "01.02", Description = "Dalles — surface", QuantityParameter = "Area", Unit = "m²" },
            new QuantityMappingRule { Category = "columns", Lot = "01", PosteCCTP = "01.04", Description = "Poteaux — longueur", QuantityParameter = "Length", Unit = "ml" },
            new QuantityMappingRule { Category = "beams", Lot = "01", PosteCCTP = "01.05", Description = "Poutres — longueur", QuantityParameter = "Length", Unit = "ml" },
            new QuantityMappingRule { Category = "roofs", Lot = "01", PosteCCTP = "01.06", Description = "Toiture — surface", QuantityParameter = "Area", Unit = "m²" },
            new QuantityMappingRule { Category = "walls", Lot = "01", PosteCCTP = "01.01.V", Description = "Murs — volume", QuantityParameter = "Volume", Unit = "m³" },
            new QuantityMappingRule { Category = "floors", Lot = "01", PosteCCTP = "01.02.V", Description = "Planchers — volume", QuantityParameter = "Volume", Unit = "m³" },
            new QuantityMappingRule { Category = "slabs", Lot = "01", PosteCCTP = "01.02.V", Description = "Dalles — volume", QuantityParameter = "Volume", Unit = "m³" },
            new QuantityMappingRule { Category = "walls", Lot = "01", PosteCCTP = "01.01.L", Description = "Murs — longueur", QuantityParameter = "Length", Unit = "ml" },

            // === Lot 04 — Menuiseries ===
            new QuantityMappingRule { Category = "windows", Lot = "04", PosteCCTP = "04.01", Description = "Fenêtres — unités", QuantityParameter = "Count", Unit = "U" },
            new QuantityMappingRule { Category = "doors", Lot = "04", PosteCCTP = "04.02", Description = "Portes — unités", QuantityParameter = "Count", Unit = "U" },
            new QuantityMappingRule { Category = "windows", Lot = "04", PosteCCTP = "04.01.S", Description = "Fenêtres — surface", QuantityParameter = "Area", Unit = "m²" },
            new QuantityMappingRule { Category = "doors", Lot = "04", PosteCCTP = "04.02.S", Description = "Portes — surface", QuantityParameter = "Area", Unit = "m²" },
            new QuantityMappingRule { Category = "windows", Lot = "04", PosteCCTP = "04.01.V", Description = "Fenêtres — volume", QuantityParameter = "Volume", Unit = "m³" },
            new QuantityMappingRule { Category = "doors", Lot = "04", PosteCCTP = "04.02.V", Description = "Portes — volume", QuantityParameter = "Volume", Unit = "m³" },
            new QuantityMappingRule { Category = "windows", Lot = "04", PosteCCTP = "04.01.L", Description = "Fenêtres — longueur", QuantityParameter = "Length", Unit = "ml" },
            new QuantityMappingRule { Category = "doors", Lot = "04", PosteCCTP = "04.02.L", Description = "Portes — longueur", QuantityParameter = "Length", Unit = "ml" },
        };

        /// <summary>
        /// Throws only on a null element list; modelPath is stored as given. Several rules can
        /// share a category, so the same element can appear on several lines (a wall on its area,
        /// volume and length lines), and the lot summaries count its id only once.
        /// </summary>
        public SmartQuantityReport ExtractSmartQuantities(List<BimElement> elements, List<QuantityMappingRule> mappingRules, string modelPath)
        {
            if (elements == null) throw new ArgumentNullException(nameof(elements));

            // A null or empty rule list is treated the same way: fall back to configuration or
            // defaults.
            var rules = mappingRules != null && mappingRules.Count > 0
                ? mappingRules
                : GetConfiguredMappingRules();

            var report = new SmartQuantityReport { ModelPath = modelPath };

            // Lines are appended in rule order, then group order, so the rule list fixes the
            // report's line order.
            foreach (var rule in rules)
            {
                var filtered = FilterElements(elements, rule);
                // A rule that matches no element produces neither a line nor a warning.
                if (filtered.Count == 0) continue;

                // Grouper par Famille + Type + Level
                var groups = filtered.GroupBy(e => new { Family = e.Family ?? "", Type = e.Type ?? "", Level = e.Level ?? "" }).ToList();

                // Group keys replace null family, type and level with "", so null and empty values
                // fall into the same group and show as empty in the line.
                foreach (var group in groups)
                {
                    var groupElements = group.ToList();
                    // For "Count" this is the number of elements in the group; otherwise it is the
                    // sum of positive per-element values.
                    var qty = ComputeQuantity(groupElements, rule.QuantityParameter);

                    // Count rules skip this check; since every group holds at least one element, a
                    // count is at least 1 anyway. A rule with an empty or null QuantityParameter
                    // totals 0 and always ends up here as a warning.
                    if (qty <= 0 && !string.Equals(rule.QuantityParameter, "Count", StringComparison.OrdinalIgnoreCase))
                    {
                        report.Warnings.Add($"{rule.Category}/{group.Key.Family}/{group.Key.Type} (Level={group.Key.Level}) : quantité = 0 pour \"{rule.QuantityParameter}\"");
                        continue;
                    }

                    // Quantity is rounded to three decimals, e.g. 12.34567 becomes 12.346.
                    // ElementIds drops null ids, so it can be shorter than ElementCount.
                    report.Lines.Add(new SmartQuantityLine
                    {
                        Category = rule.Category,
                        Family = group.Key.Family,
                        Type = group.Key.Type,
                        Level = group.Key.Level,
                        Lot = rule.Lot,
                        PosteCCTP = rule.PosteCCTP,
                        Description = BuildLineDescription(rule, group.Key.Family, group.Key.Type),
                        Unit = rule.Unit,
                        Quantity = Math.Round(qty, 3),
                        ElementCount = groupElements.Count,
                        ElementIds = groupElements.Select(e => e.Id).Where(id => id != null).ToList()
                    });
                }
            }

            // Summaries are built only after every rule has run, from the finished line list.
            report.LotSummaries = BuildLotSummaries(report.Lines);

            return report;
        }

        /// <summary>
        /// Filtre les éléments selon la règle de mapping (catégorie, famille, type)
        /// </summary>
        private static List<BimElement> FilterElements(List<BimElement> elements, QuantityMappingRule rule)
        {
            // Category must match exactly, ignoring case; a null category on both element and rule
            // also counts as a match.
            var filtered = elements.Where(e =>
                string.Equals(e.Category, rule.Category, StringComparison.OrdinalIgnoreCase)
            ).ToList();

            // Family and type filters are case-insensitive substring tests, and elements with a
            // null family or type are dropped once a filter is set. The default rules set no
            // filters, and configured rules are copied without them, so only caller-supplied rules
            // narrow the selection here.
            if (!string.IsNullOrEmpty(rule.FamilyFilter))
            {
                filtered = filtered.Where(e =>
                    e.Family != null && e.Family.IndexOf(rule.FamilyFilter, StringComparison.OrdinalIgnoreCase) >= 0
                ).ToList();
            }

            if (!string.IsNullOrEmpty(rule.TypeFilter))
            {
                filtered = filtered.Where(e =>
                    e.Type != null && e.Type.IndexOf(rule.TypeFilter, StringComparison.OrdinalIgnoreCase) >= 0
                ).ToList();
            }

            return filtered;
        }

        /// <summary>
        /// Calcule la quantité agrégée pour les éléments applicables via le type concret.
        /// </summary>
        private static double ComputeQuantity(List<BimElement> elements, string parameter)
        {
            // An empty parameter yields 0, which the caller reports as a warning.
            if (string.IsNullOrEmpty(parameter)) return 0;

            if (string.Equals(parameter, "Count", StringComparison.OrdinalIgnoreCase))
            {
                return elements.Count;
            }

            double total = 0;
            foreach (var element in elements)
            {
                var val = GetNumericValue(element, parameter);
                // Missing, zero and negative values are skipped rather than subtracted, e.g.
                // values 10, -2 and null total 10.
                if (val.HasValue && val.Value > 0) total += val.Value;
            }
            return total;
        }

        /// <summary>
        /// Extrait une valeur numérique d'un élément selon le nom du paramètre et son type concret.
        /// </summary>
        private static double? GetNumericValue(BimElement element, string paramName)
        {
            // Lower-casing makes the switch case-insensitive; the Parameters fallback below still
            // uses the name as given.
            var param = paramName.ToLower();

            // Typed properties win over the Parameters dictionary. Whenever a case returns, its
            // value is used even if zero; only when no type matches, or a door or window has no
            // positive width and height, does control reach the dictionary lookup.
            switch (param)
            {
                case "area":
                    if (element is Wall w) return w.Area;
                    if (element is Floor f) return f.Area;
                    if (element is Slab s) return s.Area;
                    if (element is Roof r) return r.Area;
                    if (element is Column c) return c.Area;
                    if (element is Site si) return si.Area;
                    // Door and window area is width times height, e.g. 0.9 × 2.1 = 1.89.
                    if (element is Door d && d.Width > 0 && d.Height > 0) return d.Width * d.Height;
                    if (element is Window win && win.Width > 0 && win.Height > 0) return win.Width * win.Height;
                    break;

                case "volume":
                    if (element is Wall wv) return wv.Volume;
                    if (element is Floor fv) return fv.Volume;
                    if (element is Slab sv) return sv.Volume;
                    if (element is Roof rv) return rv.Volume;
                    if (element is Column cv) return cv.Volume;
                    if (element is Site siv) return siv.Volume;
                    // Door and window volume is width × height × thickness. Thickness is taken
                    // from Parameters only when stored as a double, and any missing or
                    // non-positive value becomes 0.05, e.g. 0.9 × 2.1 × 0.05 = 0.0945.
                    if (element is Door dv && dv.Width > 0 && dv.Height > 0)
                    {
                        double thickness = 0;
                        if (element.Parameters.TryGetValue("Thickness", out object dthObj) && dthObj is double dth) thickness = dth;
                        if (thickness <= 0) thickness = 0.05; // Épaisseur standard par défaut
                        return dv.Width * dv.Height * thickness;
                    }
                    if (element is Window winv && winv.Width > 0 && winv.Height > 0)
                    {
                        double thickness = 0;
                        if (element.Parameters.TryGetValue("Thickness", out object winThObj) && winThObj is double wth) thickness = wth;
                        if (thickness <= 0) thickness = 0.05; // Épaisseur standard par défaut
                        return winv.Width * winv.Height * thickness;
                    }
                    break;

                case "length":
                    if (element is Wall wl) return wl.Length;
                    if (element is Beam b) return b.Length;
                    if (element is Column cl) return cl.Length;
                    if (element is MepElement m) return m.Length;
                    // Door and window length is the frame perimeter, e.g. 2 × (0.9 + 2.1) = 6.0.
                    if (element is Door dl && dl.Width > 0 && dl.Height > 0) return 2 * (dl.Width + dl.Height);
                    if (element is Window winl && winl.Width > 0 && winl.Height > 0) return 2 * (winl.Width + winl.Height);
                    break;

                // Width and height return the raw property, including zero; ComputeQuantity then
                // skips non-positive values.
                case "width":
                    if (element is Door dw) return dw.Width;
                    if (element is Window winw) return winw.Width;
                    break;

                case "height":
                    if (element is Door dh) return dh.Height;
                    if (element is Window winh) return winh.Height;
                    break;

                case "thickness":
                    if (element is Floor ft) return ft.Thickness;
                    if (element is Slab st) return st.Thickness;
                    if (element is Roof rt) return rt.Thickness;
                    break;
            }

            // Accepts a double, an int, or a string parsed with the invariant culture, so "12.5"
            // reads as 12.5 while "12,5" fails to parse and the element is skipped.
            if (element.Parameters.TryGetValue(paramName, out object val))
            {
                if (val is double dParam) return dParam;
                if (val is int iParam) return iParam;
                if (val is string strVal && double.TryParse(strVal, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsedVal))
                    return parsedVal;
            }

            // Null means "no value" and ComputeQuantity ignores the element.
            return null;
        }

        /// <summary>
        /// Joins the non-empty pieces with " — ", e.g. rule "Portes — unités", family "P1", type
        /// "90x210" give "Portes — unités — P1 — 90x210"; if all three are empty the result is "".
        /// </summary>
        private static string BuildLineDescription(QuantityMappingRule rule, string family, string type)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(rule.Description))
                parts.Add(rule.Description);
            if (!string.IsNullOrEmpty(family))
                parts.Add(family);
            if (!string.IsNullOrEmpty(type))
                parts.Add(type);
            return string.Join(" — ", parts);
        }

        /// <summary>
        /// Construit le résumé par lot à partir des lignes de quantités
        /// </summary>
        private static List<LotSummary> BuildLotSummaries(List<SmartQuantityLine> lines)
        {
            // Names for lots 01 to 12; lookup ignores case, and any other code is named "Lot
            // <code>".
            var lotNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "01", "Gros œuvre" },
                { "02", "Charpente" },
                { "03", "Couverture — Étanchéité" },
                { "04", "Menuiseries extérieures" },
                { "05", "Menuiseries intérieures" },
                { "06", "Plâtrerie — Cloisons" },
                { "07", "Revêtements de sol" },
                { "08", "Peinture" },
                { "09", "Plomberie — Sanitaires" },
                { "10", "Électricité" },
                { "11", "CVC" },
                { "12", "VRD" },
            };

            // Lines without a lot are gathered under "00", which then shows as "Lot 00".
            var groupedLines = lines.GroupBy(l => l.Lot ?? "00");
            
            return groupedLines.Select(g =>
            {
                var lotCode = g.Key;
                lotNames.TryGetValue(lotCode, out var lotName);
                if (lotName == null) lotName = $"Lot {lotCode}";

                var groupLines = g.ToList();
                // ElementCount counts distinct ids across the lot's lines, so a wall listed on its
                // area, volume and length lines counts once. Totals are split by unit string:
                // "m²", "m³" and "ml" lines feed the three totals, while "U" lines only add to
                // LineCount.
                return new LotSummary
                {
                    LotCode = lotCode,
                    LotName = lotName,
                    LineCount = groupLines.Count,
                    ElementCount = groupLines.SelectMany(l => l.ElementIds).Distinct().Count(),
                    TotalArea = groupLines.Where(l => string.Equals(l.Unit, "m²", StringComparison.OrdinalIgnoreCase)).Sum(l => l.Quantity),
                    TotalVolume = groupLines.Where(l => string.Equals(l.Unit, "m³", StringComparison.OrdinalIgnoreCase)).Sum(l => l.Quantity),
                    TotalLength = groupLines.Where(l => string.Equals(l.Unit, "ml", StringComparison.OrdinalIgnoreCase)).Sum(l => l.Quantity)
                };
            }).OrderBy(s => s.LotCode).ToList();
        }

        /// <summary>
        /// Récupère les règles de mapping de configuration ou les règles par défaut
        /// </summary>
        private List<QuantityMappingRule> GetConfiguredMappingRules()
        {
            // Any exception while reading settings is swallowed and the defaults are used instead.
            try
            {
                var config = _configManager?.GetSettings();
                var settings = config?.Rules?.SmartQuantity;
                if (settings?.MappingRules != null && settings.MappingRules.Count > 0)
                {
                    // Only six fields are copied into new rule objects; configured rules therefore
                    // never carry family or type filters.
                    return settings.MappingRules.Select(r => new QuantityMappingRule
                    {
                        Category = r.Category,
                        Lot = r.Lot,
                        PosteCCTP = r.PosteCCTP,
                        Description = r.Description,
                        QuantityParameter = r.QuantityParameter,
                        Unit = r.Unit
                    }).ToList();
                }
            }
            catch
            {
                // En cas d'erreur de configuration, on utilise les règles par défaut
            }

            // Returns the shared static list itself, also when settings exist but hold no rules.
            return DefaultMappingRules;
        }
    }
}
