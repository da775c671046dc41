/*
 * Turns a list of BIM elements into a quantity schedule with optional prices, and writes that
 * schedule in one of four file formats. BuildBordereau runs each mapping rule, or the built-in
 * default rules, against the elements. It groups the matches by family, type and level, and
 * computes one quantity per group: an element count, a sum of a parameter, or a one-operator
 * formula. Each group becomes a line, and the method then derives per-lot summaries, a total, and
 * suggestions for categories that no rule matched. Export checks the output directory, lets each
 * writer fix its own file extension, dispatches to a tab-separated ANSI text, XML, semicolon CSV
 * or ClosedXML workbook writer, and turns any exception into a failed result. The static tables
 * are shared read-only state, and every writer reports the count of the report's LotSummaries, so
 * it expects a report built as BuildBordereau builds one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using ClosedXML.Excel;

namespace MelriLix.Core.Services
{
    /// <summary>
    ///     Service d'export de bordereau de quantités (chiffrage).
    ///     Construit un bordereau à partir des éléments BIM + règles de mapping,
    ///     et l'exporte dans différents formats (Attic+, DeviSOC, BatChiffrage, Excel).
    /// </summary>
    public class ChiffrageExportService : IChiffrageExportService
    {
        /// <summary>
        /// Logger used for a success message after each build and export, and for the error caught
        /// in Export.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// The logger is stored without a null check, so a null logger only fails at the first log
        /// call.
        /// </summary>
        public ChiffrageExportService(ILogger logger)
        {
            _logger = logger;
        }

        // ── Mappings par défaut ──

        /// <summary>Mapping par défaut quand aucune règle n'est fournie.</summary>
        private static readonly List<RevitParameterMapping> DefaultMappings = new List<RevitParameterMapping>
        {
            // Murs
            new RevitParameterMapping
            {
                // These default rules are used only when the caller passes a null or empty list.
                // Several rules share a category and parameter: floor Area feeds both 01.02 and
                // 07.01, so the same surface appears in lot 01 and in lot 07. Volume rules carry
                // Coefficient 1.05, which is applied after summing, so 10 m³ of wall volume
                // becomes a 10.5 m³ line. Rules without an explicit Coefficient rely on the
                // model's default; BuildBordereau changes the quantity only when the coefficient
                // is positive and not 1.0.
                Category = "walls", RevitParameter = "Area",
                Lot = "01", PosteCCTP = "01.01", Label = "Murs — surface nette (déduction baies)",
                Unit = "m²", QuantityMode = QuantityMode.DirectParameter, Coefficient = 1.0,
            },
            new RevitParameterMapping
            {
                Category = "walls", RevitParameter = "Volume",
                Lot = "01", PosteCCTP = "01.01.V", Label = "Murs — volume béton",
                Unit = "m³", QuantityMode = QuantityMode.DirectParameter, Coefficient = 1.05,
            },
            // Planchers
            new RevitParameterMapping
            {
                Category = "floors", RevitParameter = "Area",
                Lot = "01", PosteCCTP = "01.02", Label = "Planchers — surface",
                Unit = "m²", QuantityMode = QuantityMode.DirectParameter,
            },
            new RevitParameterMapping
            {
                Category = "floors", RevitParameter = "Volume",
                Lot = "01", PosteCCTP = "01.02.V", Label = "Planchers — volume",
                Unit = "m³", QuantityMode = QuantityMode.DirectParameter, Coefficient = 1.05,
            },
            // Dalles
            new RevitParameterMapping
            {
                Category = "slabs", RevitParameter = "Area",
                Lot = "01", PosteCCTP = "01.03", Label = "Dalles — surface",
                Unit = "m²", QuantityMode = QuantityMode.DirectParameter,
            },
            new RevitParameterMapping
            {
                Category = "slabs", RevitParameter = "Volume",
                Lot = "01", PosteCCTP = "01.03.V", Label = "Dalles — volume",
                Unit = "m³", QuantityMode = QuantityMode.DirectParameter, Coefficient = 1.05,
            },
            // Poteaux
            new RevitParameterMapping
            {
                Category = "columns", RevitParameter = "Length",
                Lot = "01", PosteCCTP = "01.04", Label = "Poteaux — longueur",
                Unit = "ml", QuantityMode = QuantityMode.DirectParameter,
            },
            new RevitParameterMapping
            {
                Category = "columns", RevitParameter = "Volume",
                Lot = "01", PosteCCTP = "01.04.V", Label = "Poteaux — volume",
                Unit = "m³", QuantityMode = QuantityMode.DirectParameter, Coefficient = 1.05,
            },
            // Poutres
            new RevitParameterMapping
            {
                Category = "beams", RevitParameter = "Length",
                Lot = "01", PosteCCTP = "01.05", Label = "Poutres — longueur",
                Unit = "ml", QuantityMode = QuantityMode.DirectParameter,
            },
            // Toiture
            new RevitParameterMapping
            {
                Category = "roofs", RevitParameter = "Area",
                Lot = "01", PosteCCTP = "01.06", Label = "Toiture — surface",
                Unit = "m²", QuantityMode = QuantityMode.DirectParameter,
            },
            // Fenêtres
            new RevitParameterMapping
            {
                Category = "windows", RevitParameter = "Count",
                Lot = "04", PosteCCTP = "04.01", Label = "Fenêtres — unités",
                Unit = "U", QuantityMode = QuantityMode.Count,
            },
            new RevitParameterMapping
            {
                Category = "windows", RevitParameter = "Area",
                Lot = "04", PosteCCTP = "04.01.S", Label = "Fenêtres — surface de baie",
                Unit = "m²", QuantityMode = QuantityMode.Formula, Formula = "{Width} * {Height}",
            },
            // Portes
            new RevitParameterMapping
            {
                Category = "doors", RevitParameter = "Count",
                Lot = "05", PosteCCTP = "05.01", Label = "Portes — unités",
                Unit = "U", QuantityMode = QuantityMode.Count,
            },
            new RevitParameterMapping
            {
                Category = "doors", RevitParameter = "Area",
                Lot = "05", PosteCCTP = "05.01.S", Label = "Portes — surface de baie",
                Unit = "m²", QuantityMode = QuantityMode.Formula, Formula = "{Width} * {Height}",
            },
            // Revêtements de sol
            new RevitParameterMapping
            {
                Category = "floors", RevitParameter = "Area",
                Lot = "07", PosteCCTP = "07.01", Label = "Revêtement de sol — surface",
                Unit = "m²", QuantityMode = QuantityMode.DirectParameter,
            },
            // Peinture
            new RevitParameterMapping
            {
                Category = "walls", RevitParameter = "Area",
                Lot = "08", PosteCCTP = "08.01", Label = "Peinture murs — surface",
                Unit = "m²", QuantityMode = QuantityMode.DirectParameter,
            },
        };

        /// <summary>Mapping catégorie → lot CCTP probable (lot, nom lot, unité, paramètre).</summary>
        private static readonly Dictionary<string, LotHint> CategoryToLotHints =
            new Dictionary<string, LotHint>(StringComparer.OrdinalIgnoreCase)
            {
                { "stairs", new LotHint("01", "Gros œuvre", "U", "Count", "Élevée") },
                { "ramps", new LotHint("01", "Gros œuvre", "ml", "Length", "Élevée") },
                { "structuralcolumns", new LotHint("01", "Gros œuvre", "m³", "Volume", "Élevée") },
                { "structuralframing", new LotHint("01", "Gros œuvre", "ml", "Length", "Élevée") },
                { "structuralfoundation", new LotHint("01", "Gros œuvre", "m³", "Volume", "Élevée") },
                { "curtain walls", new LotHint("04", "Menuiseries extérieures", "m²", "Area", "Élevée") },
                { "curtainwalls", new LotHint("04", "Menuiseries extérieures", "m²", "Area", "Élevée") },
                { "ceilings", new LotHint("06", "Plâtrerie — Cloisons", "m²", "Area", "Moyenne") },
                { "furniture", new LotHint("05", "Menuiseries intérieures", "U", "Count", "Faible") },
                { "railings", new LotHint("01", "Gros œuvre", "ml", "Length", "Moyenne") },
                { "rooms", new LotHint("06", "Plâtrerie — Cloisons", "m²", "Area", "Faible") },
                { "spaces", new LotHint("06", "Plâtrerie — Cloisons", "m²", "Area", "Faible") },
                { "topography", new LotHint("12", "VRD", "m²", "Area", "Moyenne") },
                { "site", new LotHint("12", "VRD", "m²", "Area", "Moyenne") },
                { "parking", new LotHint("12", "VRD", "U", "Count", "Moyenne") },
                { "mechanicalequipment", new LotHint("11", "CVC", "U", "Count", "Élevée") },
                { "electricalequipment", new LotHint("10", "Électricité", "U", "Count", "Élevée") },
                { "plumbingfixtures", new LotHint("09", "Plomberie — Sanitaires", "U", "Count", "Élevée") },
                { "ducts", new LotHint("11", "CVC", "ml", "Length", "Élevée") },
                { "pipes", new LotHint("09", "Plomberie — Sanitaires", "ml", "Length", "Élevée") },
                { "conduits", new LotHint("10", "Électricité", "ml", "Length", "Élevée") },
            };

        /// <summary>Lot code → famille d'ouvrage (CCTP standard).</summary>
        private static readonly Dictionary<string, string> LotNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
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

        // ═══════════════════════════════════════════════════════════
        //  BordereauReport
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Construit un BordereauReport à partir des éléments BIM et des règles de mapping.
        /// </summary>
        public BordereauReport BuildBordereau(List<BimElement> elements, List<RevitParameterMapping> mappingRules, string modelPath)
        {
            // Only elements is checked. A null modelPath is stored as it is, and a null rule list
            // falls back to the defaults.
            if (elements == null) throw new ArgumentNullException(nameof(elements));

            // A non-empty caller list replaces the defaults entirely; the two are never merged.
            var rules = (mappingRules != null && mappingRules.Count > 0) ? mappingRules : DefaultMappings;
            var bordereau = new BordereauReport { ModelPath = modelPath };

            // Collecter toutes les catégories distinctes des éléments
            var allCategories = elements
                .Where(e => !string.IsNullOrEmpty(e.Category))
                .Select(e => e.Category.ToLower())
                .Distinct()
                .ToList();

            // Holds each rule category that matched at least one element. A category counts as
            // mapped even if all of its groups end with a zero quantity and produce only warnings.
            // allCategories is lowercased, and this case-insensitive comparer is what lets a rule
            // category "Walls" match "walls".
            var mappedCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Rules are applied in list order, and groups keep the order in which they first
            // appear, so bordereau.Lines follows rule order. The exporters re-sort the lines by
            // lot and poste.
            foreach (var rule in rules)
            {
                // Several rules can match the same elements (walls feed 01.01, 01.01.V and 08.01),
                // so one element can appear on several lines; a lot counts each element once.
                var matching = FilterElements(elements, rule);

                // A rule that matches no element adds nothing, not even a warning, and does not
                // mark its category as mapped.
                if (matching.Count == 0) continue;

                mappedCategories.Add(rule.Category);

                // Grouper par Family + Type + Level
                var groups = matching
                    .GroupBy(e => new { Family = e.Family ?? "", Type = e.Type ?? "", Level = e.Level ?? "" })
                    .ToList();

                // Group keys replace a null Family, Type or Level with an empty string, so null
                // and empty values fall into the same line.
                foreach (var grp in groups)
                {
                    var groupElements = grp.ToList();
                    // Count mode returns the group size, which is at least 1 because a group is
                    // never empty. The other modes can return 0 when parameters are missing or not
                    // positive.
                    double qty = ComputeQuantity(groupElements, rule);

                    // Filtrer qté = 0 (sauf count)
                    if (qty <= 0 && rule.QuantityMode != QuantityMode.Count)
                    {
                        // A zero or negative quantity gives a warning naming the poste, category,
                        // family, type and level, and no line is added. Count rules skip this
                        // test.
                        bordereau.Warnings.Add(
                            $"{rule.PosteCCTP} — {rule.Category}/{grp.Key.Family}/{grp.Key.Type} (Level={grp.Key.Level}) : quantité = 0");
                        continue;
                    }

                    // Coefficient
                    if (rule.Coefficient > 0 && rule.Coefficient != 1.0)
                        qty *= rule.Coefficient;

                    // The coefficient has already been applied above, so both Quantity and
                    // TotalPrice use the adjusted value. A lot code missing from LotNames gives
                    // "Lot 13" for code "13", and a null code gives "Lot ??".
                    string lotName = LotNames.TryGetValue(rule.Lot ?? "", out var ln) ? ln : $"Lot {rule.Lot ?? "??"}";

                    // Quantity is rounded to 3 decimals, but TotalPrice multiplies the unrounded
                    // quantity and then rounds to 2. Example: qty 12.34567 at unit price 10 gives
                    // Quantity 12.346 and TotalPrice 123.46. Material comes from the first element
                    // of the group only. ElementIds drops null ids, so ElementCount can be larger
                    // than the number of ids.
                    var line = new BordereauLine
                    {
                        Lot = rule.Lot,
                        LotName = lotName,
                        PosteCCTP = rule.PosteCCTP,
                        Label = BuildLabel(rule, grp.Key.Family, grp.Key.Type),
                        Unit = rule.Unit,
                        Quantity = Math.Round(qty, 3),
                        UnitPrice = rule.UnitPrice,
                        TotalPrice = rule.UnitPrice.HasValue ? Math.Round(qty * rule.UnitPrice.Value, 2) : (double?)null,
                        Level = grp.Key.Level,
                        Family = grp.Key.Family,
                        Type = grp.Key.Type,
                        Material = GetMaterial(groupElements.First()),
                        ElementCount = groupElements.Count,
                        ElementIds = groupElements.Select(e => e.Id).Where(id => id != null).ToList(),
                    };

                    bordereau.Lines.Add(line);
                }
            }

            // Catégories non mappées
            bordereau.UnmappedCategories = allCategories
                .Where(c => !mappedCategories.Contains(c))
                .ToList();
            // UnmappedCategories holds lowercased names. The warning joins them with commas, and
            // suggestions are built only when at least one category is unmapped; otherwise
            // UnmappedSuggestions is not set here.
            if (bordereau.UnmappedCategories.Count > 0)
            {
                bordereau.Warnings.Add($"Catégories non mappées : {string.Join(", ", bordereau.UnmappedCategories)}");

                // Générer des suggestions intelligentes
                bordereau.UnmappedSuggestions = GenerateUnmappedSuggestions(elements, bordereau.UnmappedCategories);
            }

            // Résumé par lot
            bordereau.LotSummaries = bordereau.Lines
                .GroupBy(l => l.Lot ?? "00")
                .Select(g => new BordereauLotSummary
                {
                    LotCode = g.Key,
                    LotName = LotNames.TryGetValue(g.Key, out var n) ? n : $"Lot {g.Key}",
                    LineCount = g.Count(),
                    ElementCount = g.SelectMany(l => l.ElementIds).Distinct().Count(),
                    Subtotal = g.Any(l => l.TotalPrice.HasValue) ? g.Where(l => l.TotalPrice.HasValue).Sum(l => l.TotalPrice.Value) : (double?)null,
                })
                .OrderBy(s => s.LotCode)
                .ToList();

            // Lines with a null Lot are summarised under "00". A lot's Subtotal sums only its
            // priced lines and is null when none of them is priced. TotalEstimate likewise sums
            // only the non-null subtotals and stays null when no line carries a price. Example:
            // lot 01 with subtotal 500 and lot 04 with no subtotal give a total of 500.
            bordereau.TotalEstimate = bordereau.LotSummaries.Any(s => s.Subtotal.HasValue)
                ? bordereau.LotSummaries.Where(s => s.Subtotal.HasValue).Sum(s => s.Subtotal.Value)
                : (double?)null;

            _logger.Info($"Bordereau construit : {bordereau.Lines.Count} ligne(s), {bordereau.LotSummaries.Count} lot(s)");
            return bordereau;
        }

        // ═══════════════════════════════════════════════════════════
        //  Export
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// Exporte le bordereau dans le format spécifié.
        /// </summary>
        public ChiffrageExportResult Export(BordereauReport bordereau, string outputPath, ChiffrageFormat format)
        {
            // These argument checks sit outside the try, so they throw to the caller instead of
            // becoming a failed result.
            if (bordereau == null) throw new ArgumentNullException(nameof(bordereau));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentNullException(nameof(outputPath));

            try
            {
                // Assurer le répertoire de sortie
                var outputDir = Path.GetDirectoryName(outputPath);
                // Path.GetDirectoryName gives an empty string for a bare file name. In that case
                // no directory is created and the file is written relative to the current
                // directory. The writers may change the extension, but that keeps the same
                // directory.
                if (!string.IsNullOrEmpty(outputDir))
                    Directory.CreateDirectory(outputDir);

                // Each writer returns a result with the final path, the number of lines and the
                // count of the report's LotSummaries.
                switch (format)
                {
                    case ChiffrageFormat.AtticPlus:
                        return ExportAtticPlus(bordereau, outputPath);

                    case ChiffrageFormat.DeviSOC:
                        return ExportDeviSOC(bordereau, outputPath);

                    case ChiffrageFormat.BatChiffrage:
                        return ExportBatChiffrage(bordereau, outputPath);

                    case ChiffrageFormat.GenericExcel:
                        return ExportGenericExcel(bordereau, outputPath);

                    // An undefined enum value gets a failure result without any logging and
                    // without Format being set.
                    default:
                        return new ChiffrageExportResult
                        {
                            Success = false,
                            ErrorMessage = $"Format non supporté : {format}"
                        };
                }
            }
            catch (Exception ex)
            {
                // Any exception from a writer, including file and XML errors, is passed to the
                // logger with its message. It is then returned as Success = false with the
                // exception message and the requested format.
                _logger.Error($"Erreur export chiffrage ({format}) : {ex.Message}", ex);
                return new ChiffrageExportResult
                {
                    Success = false,
                    Format = format,
                    ErrorMessage = ex.Message,
                };
            }
        }

        // ── Attic+ ──

        /// <summary>
        /// Export CSV/TXT au format Attic+ :
        /// Code\tDésignation\tUnité\tQuantité\tPU HT\tTotal HT\tNiveau\tCommentaire
        /// </summary>
        private ChiffrageExportResult ExportAtticPlus(BordereauReport bordereau, string outputPath)
        {
            // Only .txt and .csv are kept; any other extension, or none, becomes .txt, so
            // "out.dat" becomes "out.txt".
            if (!outputPath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) &&
                !outputPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                outputPath = Path.ChangeExtension(outputPath, ".txt");

            // Code page 1252 cannot represent every character; unmappable ones (outside the
            // Western European set) may be replaced on write. .NET 8 needs the code-pages provider for it.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var encoding = Encoding.GetEncoding(1252); // ANSI pour Attic+
            var sb = new StringBuilder();
            // The header has eight tab-separated columns. Every lot row and data row below also
            // holds eight fields, so the columns stay aligned.
            sb.AppendLine("Code\tDésignation\tUnité\tQuantité\tPU HT\tTotal HT\tNiveau\tCommentaire");

            // currentLot starts as null, so the first line writes a lot header unless its own Lot
            // is null. A line with a null Lot never gets a header row.
            string currentLot = null;
            // Sorting by Lot and then PosteCCTP keeps each lot's lines together, so a header row
            // is written once per lot.
            foreach (var line in bordereau.Lines.OrderBy(l => l.Lot).ThenBy(l => l.PosteCCTP))
            {
                if (line.Lot != currentLot)
                {
                    currentLot = line.Lot;
                    sb.AppendLine($"LOT {line.Lot}\t{line.LotName}\t\t\t\t\t\t");
                }

                // Prices use the invariant culture with two decimals, so the decimal separator is
                // a dot whatever the machine locale. A missing price leaves an empty cell.
                string pu = line.UnitPrice.HasValue ? line.UnitPrice.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "";
                string total = line.TotalPrice.HasValue ? line.TotalPrice.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "";

                // The comment column joins Family and Type with " | " and then trims spaces and
                // bars. Family "" and Type "T1" give " | T1", which trims to "T1"; when both are
                // empty the field is empty.
                sb.AppendLine(string.Join("\t",
                    line.PosteCCTP ?? "",
                    line.Label ?? "",
                    line.Unit ?? "",
                    line.Quantity.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
                    pu,
                    total,
                    line.Level ?? "",
                    $"{line.Family} | {line.Type}".Trim(' ', '|')));
            }

            // WriteAllText overwrites any existing file at the final path.
            File.WriteAllText(outputPath, sb.ToString(), encoding);
            _logger.Info($"Export Attic+ terminé : {outputPath}");

            // LinesExported counts the report's lines and leaves out the lot header rows written
            // above.
            return new ChiffrageExportResult
            {
                Success = true,
                FilePath = outputPath,
                Format = ChiffrageFormat.AtticPlus,
                LinesExported = bordereau.Lines.Count,
                LotsExported = bordereau.LotSummaries.Count,
            };
        }

        // ── DeviSOC ──

        /// <summary>
        /// Export XML pour le logiciel de chiffrage DeviSOC.
        /// </summary>
        private ChiffrageExportResult ExportDeviSOC(BordereauReport bordereau, string outputPath)
        {
            // Any extension other than .xml is replaced with .xml.
            if (!outputPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                outputPath = Path.ChangeExtension(outputPath, ".xml");

            // The output is indented UTF-8. The using block disposes the writer, which closes the
            // file before the success message is logged.
            var settings = new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8 };
            using (var writer = XmlWriter.Create(outputPath, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("Devis");
                writer.WriteAttributeString("Version", "1.0");
                writer.WriteAttributeString("Logiciel", "MelriLix");
                // The Date attribute is the local date at export time; it does not come from the
                // report.
                writer.WriteAttributeString("Date", DateTime.Now.ToString("yyyy-MM-dd"));

                // Lines with a null Lot are grouped under code "00" here, while the CSV writer
                // writes such a lot as an empty field. Lot elements appear in ascending code
                // order.
                var grouped = bordereau.Lines.GroupBy(l => l.Lot ?? "00").OrderBy(g => g.Key);
                foreach (var lotGroup in grouped)
                {
                    // The lot name is looked up again in LotNames, so the LotName stored on the
                    // lines is not used in this format.
                    string lotName = LotNames.TryGetValue(lotGroup.Key, out var ln) ? ln : $"Lot {lotGroup.Key}";
                    writer.WriteStartElement("Lot");
                    writer.WriteAttributeString("Code", lotGroup.Key);
                    writer.WriteAttributeString("Nom", lotName);

                    // Within a lot, Ouvrage elements are ordered by PosteCCTP. WriteElementString
                    // escapes any XML special characters in labels and names.
                    foreach (var line in lotGroup.OrderBy(l => l.PosteCCTP))
                    {
                        writer.WriteStartElement("Ouvrage");
                        writer.WriteElementString("Code", line.PosteCCTP ?? "");
                        writer.WriteElementString("Designation", line.Label ?? "");
                        writer.WriteElementString("Unite", line.Unit ?? "");
                        writer.WriteElementString("Quantite", line.Quantity.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                        // PrixUnitaire and MontantHT are left out entirely, not written empty,
                        // when the line has no price.
                        if (line.UnitPrice.HasValue)
                            writer.WriteElementString("PrixUnitaire", line.UnitPrice.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                        if (line.TotalPrice.HasValue)
                            writer.WriteElementString("MontantHT", line.TotalPrice.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                        writer.WriteElementString("Niveau", line.Level ?? "");
                        writer.WriteElementString("Famille", line.Family ?? "");
                        writer.WriteElementString("Type", line.Type ?? "");
                        writer.WriteElementString("Materiau", line.Material ?? "");
                        // Quantite is written with three decimals and prices with two, all in the
                        // invariant culture.
                        writer.WriteElementString("NbElements", line.ElementCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                }

                // Closes the Devis root element; WriteEndDocument then closes any element still
                // open.
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }

            _logger.Info($"Export DeviSOC terminé : {outputPath}");

            return new ChiffrageExportResult
            {
                Success = true,
                FilePath = outputPath,
                Format = ChiffrageFormat.DeviSOC,
                LinesExported = bordereau.Lines.Count,
                LotsExported = bordereau.LotSummaries.Count,
            };
        }

        // ── BatChiffrage ──

        /// <summary>
        /// Export CSV pour BatChiffrage (séparateur ;).
        /// </summary>
        private ChiffrageExportResult ExportBatChiffrage(BordereauReport bordereau, string outputPath)
        {
            // Any extension other than .csv is replaced with .csv.
            if (!outputPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                outputPath = Path.ChangeExtension(outputPath, ".csv");

            var sb = new StringBuilder();
            // The file has eleven semicolon-separated columns. Numbers use a dot as decimal
            // separator, three decimals for quantity and two for prices, so they never contain a
            // semicolon and are written without escaping.
            sb.AppendLine("Lot;Poste;Libellé;Unité;Quantité;PU HT;Total HT;Niveau;Famille;Type;Matériau");

            foreach (var line in bordereau.Lines.OrderBy(l => l.Lot).ThenBy(l => l.PosteCCTP))
            {
                string pu = line.UnitPrice.HasValue ? line.UnitPrice.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "";
                string total = line.TotalPrice.HasValue ? line.TotalPrice.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "";

                // Text fields go through EscapeCsv, and a null Lot is written as an empty field.
                // Lines are sorted by Lot and then PosteCCTP, as in the Attic+ export.
                sb.AppendLine(string.Join(";",
                    EscapeCsv(line.Lot ?? ""),
                    EscapeCsv(line.PosteCCTP ?? ""),
                    EscapeCsv(line.Label ?? ""),
                    EscapeCsv(line.Unit ?? ""),
                    line.Quantity.ToString("F3", System.Globalization.CultureInfo.InvariantCulture),
                    pu,
                    total,
                    EscapeCsv(line.Level ?? ""),
                    EscapeCsv(line.Family ?? ""),
                    EscapeCsv(line.Type ?? ""),
                    EscapeCsv(line.Material ?? "")));
            }

            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(true));
            _logger.Info($"Export BatChiffrage terminé : {outputPath}");

            return new ChiffrageExportResult
            {
                Success = true,
                FilePath = outputPath,
                Format = ChiffrageFormat.BatChiffrage,
                LinesExported = bordereau.Lines.Count,
                LotsExported = bordereau.LotSummaries.Count,
            };
        }

        // ── Excel générique ──

        /// <summary>
        /// Export Excel multi-feuilles via ClosedXML : récapitulatif + 1 feuille par lot.
        /// </summary>
        private ChiffrageExportResult ExportGenericExcel(BordereauReport bordereau, string outputPath)
        {
            // Any extension other than .xlsx is replaced with .xlsx.
            if (!outputPath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                outputPath = Path.ChangeExtension(outputPath, ".xlsx");

            // The workbook stays in memory until SaveAs, and disposing it after saving releases
            // it.
            using (var wb = new XLWorkbook())
            {
                // Feuille récapitulatif
                var wsSummary = wb.Worksheets.Add("Récapitulatif");
                // The summary sheet is added first, so it is the leftmost tab. It reads
                // LotSummaries and TotalEstimate, not the lines.
                WriteSummarySheet(wsSummary, bordereau);

                // Feuille par lot
                var grouped = bordereau.Lines.GroupBy(l => l.Lot ?? "00").OrderBy(g => g.Key);
                // Lot sheets follow in ascending lot code, with null lots grouped as "00", the
                // same code BuildBordereau gives them in the summaries.
                foreach (var lotGroup in grouped)
                {
                    string lotCode = lotGroup.Key;
                    string lotName = LotNames.TryGetValue(lotCode, out var ln) ? ln : $"Lot {lotCode}";
                    // Sheet names combine code and name: "04 - Menuiseries extérieures" is 28
                    // characters, so it is kept whole.
                    string sheetName = $"{lotCode} - {lotName}";
                    // Excel : max 31 caractères
                    if (sheetName.Length > 31) sheetName = sheetName.Substring(0, 31);

                    var ws = wb.Worksheets.Add(sheetName);
                    WriteLotSheet(ws, lotCode, lotName, lotGroup.ToList());
                }

                // SaveAs writes to the final path and overwrites any existing file.
                wb.SaveAs(outputPath);
            }

            _logger.Info($"Export Excel chiffrage terminé : {outputPath}");

            return new ChiffrageExportResult
            {
                Success = true,
                FilePath = outputPath,
                Format = ChiffrageFormat.GenericExcel,
                LinesExported = bordereau.Lines.Count,
                LotsExported = bordereau.LotSummaries.Count,
            };
        }

        /// <summary>Écrit la feuille récapitulatif.</summary>
        private static void WriteSummarySheet(IXLWorksheet ws, BordereauReport bordereau)
        {
            // The layout is fixed: title in A1, model path and export time in rows 3 and 4, the
            // lot table header in row 6, and one row per lot from row 7.
            ws.Cell("A1").Value = "BORDEREAU DE PRIX — RÉCAPITULATIF";
            ws.Cell("A1").Style.Font.FontSize = 16;
            ws.Cell("A1").Style.Font.Bold = true;
            ws.Cell("A1").Style.Font.FontColor = XLColor.DarkBlue;

            ws.Cell("A3").Value = "Modèle :";
            ws.Cell("B3").Value = bordereau.ModelPath ?? "";
            ws.Cell("A4").Value = "Date :";
            // The date cell holds text in day/month/year hour:minute form from the local clock,
            // not an Excel date value.
            ws.Cell("B4").Value = DateTime.Now.ToString("dd/MM/yyyy HH:mm");

            // r always points to the next free row. After the loop it sits just below the last
            // lot, which is where the total row goes.
            int r = 6;
            ws.Cell(r, 1).Value = "Lot";
            ws.Cell(r, 2).Value = "Désignation";
            ws.Cell(r, 3).Value = "Lignes";
            ws.Cell(r, 4).Value = "Éléments";
            ws.Cell(r, 5).Value = "Sous-total HT";
            var hdr = ws.Range(r, 1, r, 5);
            hdr.Style.Font.Bold = true;
            hdr.Style.Fill.BackgroundColor = XLColor.LightGray;
            hdr.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            r++;

            foreach (var lot in bordereau.LotSummaries)
            {
                ws.Cell(r, 1).Value = lot.LotCode;
                ws.Cell(r, 2).Value = lot.LotName;
                ws.Cell(r, 3).Value = lot.LineCount;
                ws.Cell(r, 4).Value = lot.ElementCount;
                // An unpriced lot leaves its subtotal cell empty instead of writing 0.
                if (lot.Subtotal.HasValue)
                {
                    ws.Cell(r, 5).Value = lot.Subtotal.Value;
                    ws.Cell(r, 5).Style.NumberFormat.Format = "#,##0.00 €";
                }
                r++;
            }

            // Ligne total
            if (bordereau.TotalEstimate.HasValue)
            {
                // This row is written only when TotalEstimate has a value, that is, when at least
                // one line is priced. The label goes in column B and the amount in column E.
                ws.Cell(r, 1).Value = "";
                ws.Cell(r, 2).Value = "TOTAL HT";
                ws.Cell(r, 2).Style.Font.Bold = true;
                ws.Cell(r, 5).Value = bordereau.TotalEstimate.Value;
                ws.Cell(r, 5).Style.NumberFormat.Format = "#,##0.00 €";
                ws.Cell(r, 5).Style.Font.Bold = true;
            }

            // Column widths are fitted once, after every cell in columns A to E has been written.
            ws.Columns(1, 5).AdjustToContents();
        }

        /// <summary>Écrit une feuille détaillée pour un lot.</summary>
        private static void WriteLotSheet(IXLWorksheet ws, string lotCode, string lotName, List<BordereauLine> lines)
        {
            // Title in row 1, header in row 3 with eleven columns, data from row 4.
            ws.Cell("A1").Value = $"LOT {lotCode} — {lotName}";
            ws.Cell("A1").Style.Font.FontSize = 14;
            ws.Cell("A1").Style.Font.Bold = true;
            ws.Cell("A1").Style.Font.FontColor = XLColor.DarkBlue;

            int r = 3;
            ws.Cell(r, 1).Value = "Poste CCTP";
            ws.Cell(r, 2).Value = "Libellé";
            ws.Cell(r, 3).Value = "Unité";
            ws.Cell(r, 4).Value = "Quantité";
            ws.Cell(r, 5).Value = "PU HT";
            ws.Cell(r, 6).Value = "Total HT";
            ws.Cell(r, 7).Value = "Niveau";
            ws.Cell(r, 8).Value = "Famille";
            ws.Cell(r, 9).Value = "Type";
            ws.Cell(r, 10).Value = "Matériau";
            ws.Cell(r, 11).Value = "Nb éléments";
            var hdr = ws.Range(r, 1, r, 11);
            hdr.Style.Font.Bold = true;
            hdr.Style.Fill.BackgroundColor = XLColor.LightGray;
            hdr.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            r++;

            // Lines are ordered by PosteCCTP. Quantity is stored as a numeric cell with a
            // three-decimal display format, not as text.
            foreach (var line in lines.OrderBy(l => l.PosteCCTP))
            {
                ws.Cell(r, 1).Value = line.PosteCCTP ?? "";
                ws.Cell(r, 2).Value = line.Label ?? "";
                ws.Cell(r, 3).Value = line.Unit ?? "";
                ws.Cell(r, 4).Value = line.Quantity;
                ws.Cell(r, 4).Style.NumberFormat.Format = "#,##0.000";
                // Price cells stay empty for unpriced lines.
                if (line.UnitPrice.HasValue)
                {
                    ws.Cell(r, 5).Value = line.UnitPrice.Value;
                    ws.Cell(r, 5).Style.NumberFormat.Format = "#,##0.00 €";
                }
                if (line.TotalPrice.HasValue)
                {
                    ws.Cell(r, 6).Value = line.TotalPrice.Value;
                    ws.Cell(r, 6).Style.NumberFormat.Format = "#,##0.00 €";
                }
                ws.Cell(r, 7).Value = line.Level ?? "";
                ws.Cell(r, 8).Value = line.Family ?? "";
                ws.Cell(r, 9).Value = line.Type ?? "";
                ws.Cell(r, 10).Value = line.Material ?? "";
                ws.Cell(r, 11).Value = line.ElementCount;
                r++;
            }

            // Bordure tableau
            if (r > 4)
            {
                // r > 4 means at least one data row was written. The border range runs from the
                // header in row 3 to the last data row, r - 1; two lines give rows 3 to 5.
                var tableRange = ws.Range(3, 1, r - 1, 11);
                tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            }

            ws.Columns(1, 11).AdjustToContents();
        }

        // ═══════════════════════════════════════════════════════════
        //  Helpers privés
        // ═══════════════════════════════════════════════════════════

        /// <summary>Filtre les éléments selon une règle de mapping.</summary>
        private static List<BimElement> FilterElements(List<BimElement> elements, RevitParameterMapping rule)
        {
            // The category must match exactly, ignoring case, so "Walls" and "walls" both match.
            // Elements with a null category match only a rule whose Category is also null.
            var filtered = elements.Where(e => string.Equals(e.Category, rule.Category, StringComparison.OrdinalIgnoreCase)).ToList();

            // FamilyFilter and TypeFilter are substring tests that ignore case: filter "béton"
            // keeps family "Mur Béton 20". When a filter is set, elements with a null Family or
            // Type are dropped. An empty filter does not restrict anything.
            if (!string.IsNullOrEmpty(rule.FamilyFilter))
            {
                filtered = filtered.Where(e => e.Family != null &&
                    e.Family.IndexOf(rule.FamilyFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }

            if (!string.IsNullOrEmpty(rule.TypeFilter))
            {
                filtered = filtered.Where(e => e.Type != null &&
                    e.Type.IndexOf(rule.TypeFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }

            return filtered;
        }

        /// <summary>Calcule la quantité pour un groupe d'éléments selon le mode de quantité.</summary>
        private static double ComputeQuantity(List<BimElement> elements, RevitParameterMapping rule)
        {
            // Any QuantityMode other than Count and Formula, including undefined enum values, is
            // treated as DirectParameter.
            switch (rule.QuantityMode)
            {
                case QuantityMode.Count:
                    return elements.Count;

                case QuantityMode.Formula:
                    return ComputeFormulaQuantity(elements, rule.Formula);

                default: // DirectParameter
                    return ComputeDirectQuantity(elements, rule.RevitParameter);
            }
        }

        /// <summary>Calcule la somme des valeurs d'un paramètre direct.</summary>
        private static double ComputeDirectQuantity(List<BimElement> elements, string parameter)
        {
            // An empty parameter name gives 0, which BuildBordereau then reports as a
            // zero-quantity warning.
            if (string.IsNullOrEmpty(parameter)) return 0;

            double total = 0;
            foreach (var elem in elements)
            {
                var val = GetNumericValue(elem, parameter);
                // Missing, null and non-positive values are skipped rather than subtracted, so
                // areas 10, -2 and null give 10.
                if (val.HasValue && val.Value > 0)
                    total += val.Value;
            }
            return total;
        }

        /// <summary>Calcule la quantité via une formule simple (parsing arithmétique basique).</summary>
        private static double ComputeFormulaQuantity(List<BimElement> elements, string formula)
        {
            // The formula is evaluated once per element, and only positive results are added to
            // the total.
            if (string.IsNullOrEmpty(formula)) return 0;

            double total = 0;
            foreach (var elem in elements)
            {
                string expr = formula;
                // Remplacer les tokens {ParamName} par les valeurs numériques
                foreach (var token in new[] { "Area", "Volume", "Length", "Width", "Height", "Thickness", "Diameter", "CrossSectionArea" })
                {
                    // Only these eight tokens are replaced, and a missing value becomes 0. Any
                    // other placeholder stays in the text, which then fails to parse and adds
                    // nothing.
                    if (expr.Contains("{" + token + "}"))
                    {
                        double val = GetNumericValue(elem, token) ?? 0;
                        // Values are written with six decimals in the invariant culture so the
                        // evaluator can parse them. Width 1.2 and Height 2.15 give "1.200000 *
                        // 2.150000", which evaluates to 2.58.
                        expr = expr.Replace("{" + token + "}", val.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                // {Count} stands for 1 per element, so summing over the group yields the element
                // count.
                if (expr.Contains("{Count}"))
                {
                    expr = expr.Replace("{Count}", "1");
                }

                double result = EvaluateSimpleExpression(expr);
                // Results of 0 or less, such as a formula with a missing dimension, are dropped.
                if (result > 0) total += result;
            }
            return total;
        }

        /// <summary>Évalue une expression arithmétique simple (nombres + opérateurs * / + -).</summary>
        private static double EvaluateSimpleExpression(string expression)
        {
            // Blank input returns 0; a plain number such as "2.5" is returned as it is by the
            // parse below.
            if (string.IsNullOrWhiteSpace(expression)) return 0;

            expression = expression.Trim();

            // Tenter de parser comme un nombre simple
            if (double.TryParse(expression, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var direct))
                return direct;

            // Parser basique : un seul opérateur, cherché dans l'ordre * / + -
            int idx;
            // Each operator is tried in the order * / + -, splitting at its first occurrence. The
            // search starts at index 1, so a leading minus sign counts as part of the number. The
            // first split whose two sides both parse decides the result; otherwise the next
            // operator is tried. "3 - -2" splits into "3" and "-2", giving 5. "2*3+4" fails at '*'
            // and again at '+', so it returns 0.
            foreach (var op in new[] { '*', '/', '+', '-' })
            {
                idx = expression.IndexOf(op, 1);
                if (idx > 0)
                {
                    string left = expression.Substring(0, idx).Trim();
                    string right = expression.Substring(idx + 1).Trim();
                    if (double.TryParse(left, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var l) &&
                        double.TryParse(right, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r))
                    {
                        switch (op)
                        {
                            case '*': return l * r;
                            // Division by zero returns 0 instead of infinity.
                            case '/': return r != 0 ? l / r : 0;
                            case '+': return l + r;
                            case '-': return l - r;
                        }
                    }
                }
            }

            // Also reached when no operator is found or no split parses, as with text holding a
            // placeholder that was not replaced.
            return 0;
        }

        /// <summary>Extrait la valeur numérique d'un BimElement pour un nom de paramètre donné.</summary>
        private static double? GetNumericValue(BimElement element, string paramName)
        {
            // Paramètres directs par type spécialisé
            switch (paramName.ToLower())
            {
                // The name is lowercased for the switch, so these typed lookups ignore case; the
                // callers pass only non-empty names. For each parameter the listed types are tried
                // in order. The first matching type returns its property at once, even if that
                // value is zero or null. So Parameters is consulted only when the element is none
                // of the listed types.
                case "area":
                    if (element is Wall w) return w.Area;
                    if (element is Floor f) return f.Area;
                    if (element is Slab s) return s.Area;
                    if (element is Roof r) return r.Area;
                    if (element is Column c) return c.Area;
                    if (element is Site site) return site.Area;
                    break;
                case "volume":
                    if (element is Wall wv) return wv.Volume;
                    if (element is Floor fv) return fv.Volume;
                    if (element is Slab sv) return sv.Volume;
                    if (element is Roof rv) return rv.Volume;
                    if (element is Column cv) return cv.Volume;
                    if (element is Site sitev) return sitev.Volume;
                    break;
                case "length":
                    if (element is Wall wl) return wl.Length;
                    if (element is Beam b) return b.Length;
                    if (element is Column cl) return cl.Length;
                    // For Length, a MepElement, StructuralElement or Furniture gives its own
                    // Length unless an earlier type matched. A Door or Window gets nothing here
                    // and falls through to Parameters.
                    if (element is MepElement me) return me.Length;
                    if (element is StructuralElement se) return se.Length;
                    if (element is Furniture fur) return fur.Length;
                    break;
                case "width":
                    // Width and Height come only from doors, windows and furniture, so a Wall
                    // asked for Width falls through to Parameters.
                    if (element is Door d) return d.Width;
                    if (element is Window win) return win.Width;
                    if (element is Furniture furn) return furn.Width;
                    break;
                case "height":
                    if (element is Door dh) return dh.Height;
                    if (element is Window winh) return winh.Height;
                    if (element is Furniture furnh) return furnh.Height;
                    break;
                case "thickness":
                    if (element is Floor ft) return ft.Thickness;
                    if (element is Slab st) return st.Thickness;
                    if (element is Roof rt) return rt.Thickness;
                    break;
                case "diameter":
                    if (element is MepElement med) return med.Diameter;
                    break;
                case "crosssectionarea":
                    if (element is Beam bb) return bb.CrossSectionArea;
                    if (element is StructuralElement sse) return sse.CrossSectionArea;
                    break;
            }

            // Chercher dans Parameters
            object val;
            // The fallback looks up the name as given, not lowercased; whether case matters
            // depends on the Parameters dictionary. Only double, int and numeric strings in
            // invariant format are converted. Other value types, such as float, long or decimal,
            // give null.
            if (element.Parameters.TryGetValue(paramName, out val))
            {
                if (val is double d2) return d2;
                if (val is int i) return i;
                if (val is string str && double.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed))
                    return parsed;
            }

            return null;
        }

        /// <summary>Récupère le matériau d'un élément depuis ses propriétés.</summary>
        private static string GetMaterial(BimElement element)
        {
            // The first type check that matches with a non-empty Material wins. An element whose
            // typed Material is empty, or a type not listed here such as Door or Site, is read
            // from the parameter keys below.
            if (element is Wall w && !string.IsNullOrEmpty(w.Material)) return w.Material;
            if (element is Floor f && !string.IsNullOrEmpty(f.Material)) return f.Material;
            if (element is Slab s && !string.IsNullOrEmpty(s.Material)) return s.Material;
            if (element is Roof r && !string.IsNullOrEmpty(r.Material)) return r.Material;
            if (element is Column c && !string.IsNullOrEmpty(c.Material)) return c.Material;
            if (element is Beam b && !string.IsNullOrEmpty(b.Material)) return b.Material;
            if (element is Window win && !string.IsNullOrEmpty(win.Material)) return win.Material;
            if (element is MepElement me && !string.IsNullOrEmpty(me.Material)) return me.Material;
            if (element is StructuralElement se && !string.IsNullOrEmpty(se.Material)) return se.Material;
            if (element is Furniture f2 && !string.IsNullOrEmpty(f2.Material)) return f2.Material;

            // Chercher dans Parameters
            foreach (var key in new[] { "Material", "Structural Material", "Finish Material", "MaterialName" })
            {
                // Keys are tried in this order, and the first value that is not blank is returned
                // through ToString, so a value that is not a string gets its default text form.
                if (element.Parameters.TryGetValue(key, out var v) && v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                    return v.ToString();
            }

            // A null result becomes an empty field or cell in the exports, through their ?? ""
            // fallbacks.
            return null;
        }

        /// <summary>Construit le libellé du poste à partir de la règle et des noms Family/Type.</summary>
        private static string BuildLabel(RevitParameterMapping rule, string family, string type)
        {
            // Label parts are joined with " — ". Rule label "Poutres — longueur" with family "F1"
            // and type "T1" gives "Poutres — longueur — F1 — T1". Empty parts are left out, so a
            // group with no family or type keeps just the rule label.
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(rule.Label))
                parts.Add(rule.Label);
            if (!string.IsNullOrEmpty(family)) parts.Add(family);
            if (!string.IsNullOrEmpty(type)) parts.Add(type);
            return string.Join(" — ", parts);
        }

        /// <summary>Échappement CSV : guillemets si le champ contient ; " ou \n.</summary>
        private static string EscapeCsv(string value)
        {
            // Null or empty gives an empty field. A value containing a semicolon, a double quote
            // or a line feed is wrapped in double quotes, with inner quotes doubled: a"b becomes
            // "a""b". Any other value is returned unchanged.
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Contains(";") || value.Contains("\"") || value.Contains("\n"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>Génère des suggestions intelligentes pour les catégories non mappées.</summary>
        private static List<UnmappedCategorySuggestion> GenerateUnmappedSuggestions(
            List<BimElement> elements, List<string> unmappedCategories)
        {
            var suggestions = new List<UnmappedCategorySuggestion>();

            foreach (var cat in unmappedCategories)
            {
                // Elements are counted ignoring case, so every element whose category differs only
                // in case from the lowercased name is included.
                var count = elements.Count(e => string.Equals(e.Category, cat, StringComparison.OrdinalIgnoreCase));

                // CategoryToLotHints ignores case as well and holds both "curtain walls" and
                // "curtainwalls", so either spelling gets a hint. A category without a hint is
                // still listed, with Confidence "Inconnue" and no suggested lot, unit or
                // parameter.
                if (CategoryToLotHints.TryGetValue(cat, out var hint))
                {
                    suggestions.Add(new UnmappedCategorySuggestion
                    {
                        Category = cat,
                        ElementCount = count,
                        SuggestedLot = hint.Lot,
                        SuggestedLotName = hint.LotName,
                        SuggestedUnit = hint.Unit,
                        SuggestedParameter = hint.Parameter,
                        Confidence = hint.Confidence,
                    });
                }
                else
                {
                    suggestions.Add(new UnmappedCategorySuggestion
                    {
                        Category = cat,
                        ElementCount = count,
                        Confidence = "Inconnue",
                    });
                }
            }

            // Suggestions are sorted by element count, largest first. The sort is stable, so ties
            // keep the order of unmappedCategories, which follows first appearance among the
            // elements.
            return suggestions.OrderByDescending(s => s.ElementCount).ToList();
        }

        /// <summary>Hint interne pour le mapping catégorie → lot.</summary>
        private class LotHint
        {
            /// <summary>
            /// Immutable hint holding lot code, lot name, unit, parameter and a confidence label.
            /// The constructor sets each once, and the values are read only when suggestions are
            /// built.
            /// </summary>
            public string Lot { get; }
            public string LotName { get; }
            public string Unit { get; }
            public string Parameter { get; }
            public string Confidence { get; }

            public LotHint(string lot, string lotName, string unit, string parameter, string confidence)
            {
                Lot = lot;
                LotName = lotName;
                Unit = unit;
                Parameter = parameter;
                Confidence = confidence;
            }
        }
    }
}
