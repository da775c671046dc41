/*
 * Writes rule definitions to an Excel workbook and reads them back with ClosedXML. Export lays out
 * a fixed header row followed by one row per rule. Import finds columns by header text, so column
 * order and the listed French alternate names do not matter, and it builds one rule per row that
 * has an id. Export writes values in forms Import parses back: enum names, comma-joined parameter
 * lists and blank cells for unset bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelriLix.Core.Rules;
using ClosedXML.Excel;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Import/Export des règles qualité au format Excel.
    /// Colonnes : RuleId | RuleType | Category | Parameter | Unit | Calculation |
    ///            RequiredParameters | MinValue | MaxValue | ErrorMessage | Severity
    /// </summary>
    public static class RuleExcelService
    {
        private static readonly string[] Headers =
        {
            "RuleId", "RuleType", "Category", "Parameter", "Unit", "Calculation",
            "RequiredParameters", "MinValue", "MaxValue", "ErrorMessage", "Severity"
        };

        /// <summary>
        /// Rule i goes to row i + 2 because row 1 holds the headers. Null strings become empty
        /// cells.
        /// </summary>
        public static void Export(List<RuleDefinition> rules, string filePath)
        {
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Règles");

                // En-têtes stylées
                for (int i = 0; i < Headers.Length; i++)
                    ws.Cell(1, i + 1).Value = Headers[i];
                var header = ws.Range(1, 1, 1, Headers.Length);
                header.Style.Font.Bold = true;
                header.Style.Fill.BackgroundColor = XLColor.FromHtml("#1B3A52");
                header.Style.Font.FontColor = XLColor.White;

                // Données
                for (int r = 0; r < rules.Count; r++)
                {
                    var rule = rules[r];
                    int row = r + 2;
                    ws.Cell(row, 1).Value = rule.Id ?? "";
                    ws.Cell(row, 2).Value = rule.Type.ToString();
                    ws.Cell(row, 3).Value = rule.Category ?? "";
                    ws.Cell(row, 4).Value = rule.Parameter ?? "";
                    ws.Cell(row, 5).Value = rule.Unit ?? "";
                    ws.Cell(row, 6).Value = rule.Calculation ?? "";
                    // Joined with ", ", which Import splits on commas again and trims.
                    ws.Cell(row, 7).Value = rule.RequiredParameters != null
                        ? string.Join(", ", rule.RequiredParameters) : "";
                    // Unset bounds leave the cell blank rather than writing 0, so the file shows
                    // no bound.
                    if (rule.MinValue.HasValue) ws.Cell(row, 8).Value = rule.MinValue.Value;
                    if (rule.MaxValue.HasValue) ws.Cell(row, 9).Value = rule.MaxValue.Value;
                    ws.Cell(row, 10).Value = rule.ErrorMessage ?? "";
                    ws.Cell(row, 11).Value = rule.Severity.ToString();
                }

                ws.Columns().AdjustToContents();
                wb.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Reads only the first worksheet; a workbook without one gives an empty list.
        /// </summary>
        public static List<RuleDefinition> Import(string filePath)
        {
            var rules = new List<RuleDefinition>();

            using (var wb = new XLWorkbook(filePath))
            {
                var ws = wb.Worksheets.FirstOrDefault();
                if (ws == null) return rules;

                // Mapping robuste des colonnes par nom d'en-tête (accepte aussi les intitulés libres
                // du template marché : "Nom de la règle", "Catégorie", "Sévérité", "Message d'erreur").
                var headerMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
                for (int c = 1; c <= lastCol; c++)
                {
                    // Header text is trimmed and matched ignoring case. If two columns share a
                    // header, the later column wins.
                    string h = ws.Cell(1, c).Value.ToString().Trim();
                    if (!string.IsNullOrEmpty(h)) headerMap[h] = c;
                }

                // Returns the column of the first listed name that exists, or -1. A field whose
                // column is -1 keeps its RuleDefinition default.
                int ColOf(params string[] names)
                {
                    foreach (var n in names)
                        if (headerMap.TryGetValue(n, out int c)) return c;
                    return -1;
                }

                int idCol      = ColOf("RuleId", "Id", "Nom de la règle", "Nom");
                int typeCol    = ColOf("RuleType", "Type");
                int catCol     = ColOf("Category", "Catégorie");
                int paramCol   = ColOf("Parameter", "Paramètre");
                int unitCol    = ColOf("Unit", "Unité");
                int calcCol    = ColOf("Calculation", "Calcul");
                int reqCol     = ColOf("RequiredParameters", "Paramètres requis");
                int minCol     = ColOf("MinValue", "Min");
                int maxCol     = ColOf("MaxValue", "Max");
                int errCol     = ColOf("ErrorMessage", "Message d'erreur", "Message");
                int sevCol     = ColOf("Severity", "Sévérité");

                // With no used rows lastRow is 1, and the loop does not run.
                int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;
                for (int r = 2; r <= lastRow; r++)
                {
                    string id = idCol > 0 ? ws.Cell(r, idCol).Value.ToString().Trim() : "";
                    // Rows with a blank id are skipped. Duplicate ids are not checked and are all
                    // kept.
                    if (string.IsNullOrEmpty(id)) continue;

                    var rule = new RuleDefinition { Id = id };
                    // Enum text is parsed ignoring case, so "qc" matches QC. Text that does not
                    // parse leaves the default type.
                    if (typeCol > 0 && Enum.TryParse(ws.Cell(r, typeCol).Value.ToString().Trim(),
                        true, out RuleType ruleType))
                        rule.Type = ruleType;
                    if (catCol > 0) rule.Category = ws.Cell(r, catCol).Value.ToString().Trim();
                    if (paramCol > 0) rule.Parameter = ws.Cell(r, paramCol).Value.ToString().Trim();
                    if (unitCol > 0) rule.Unit = ws.Cell(r, unitCol).Value.ToString().Trim();
                    if (calcCol > 0) rule.Calculation = ws.Cell(r, calcCol).Value.ToString().Trim();
                    if (reqCol > 0)
                    {
                        // Splits on commas or semicolons and drops blanks: "Width; Height,, Level"
                        // gives Width, Height and Level.
                        string reqStr = ws.Cell(r, reqCol).Value.ToString().Trim();
                        if (!string.IsNullOrEmpty(reqStr))
                            rule.RequiredParameters = reqStr.Split(new[] { ',', ';' },
                                StringSplitOptions.RemoveEmptyEntries)
                                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                    }
                    // A bound is set only when the cell converts to a number; otherwise it stays
                    // null.
                    if (minCol > 0 && ws.Cell(r, minCol).TryGetValue(out double mn))
                        rule.MinValue = mn;
                    if (maxCol > 0 && ws.Cell(r, maxCol).TryGetValue(out double mx))
                        rule.MaxValue = mx;
                    if (errCol > 0) rule.ErrorMessage = ws.Cell(r, errCol).Value.ToString().Trim();
                    if (sevCol > 0 && Enum.TryParse(ws.Cell(r, sevCol).Value.ToString().Trim(), true,
                        out SeverityLevel sev))
                        rule.Severity = sev;

                    rules.Add(rule);
                }
            }

            return rules;
        }
    }
}
