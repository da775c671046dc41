using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Exporteur PDF professionnel pour les rapports BIM.
    /// </summary>
    public class PdfExporter
    {
        #region Charte graphique (couleurs)

        private static readonly XColor NavyPrimary = XColor.FromArgb(255, 27, 58, 82);
        private static readonly XColor AccentBlue = XColor.FromArgb(255, 45, 111, 168);
        private static readonly XColor SuccessGreen = XColor.FromArgb(255, 14, 146, 94);
        private static readonly XColor ErrorRed = XColor.FromArgb(255, 209, 51, 64);
        private static readonly XColor WarningOrange = XColor.FromArgb(255, 232, 111, 37);
        private static readonly XColor TextPrimary = XColor.FromArgb(255, 26, 35, 50);
        private static readonly XColor TextSecondary = XColor.FromArgb(255, 87, 101, 116);
        private static readonly XColor HeaderBg = XColor.FromArgb(255, 240, 243, 246);
        private static readonly XColor BorderColor = XColor.FromArgb(255, 225, 232, 237);
        private static readonly XColor RowAltBg = XColor.FromArgb(255, 247, 249, 251);

        #endregion

        #region Champs privés

        /// <summary>Logger pour tracer les opérations d'export.</summary>
        private readonly MelriLix.Core.Abstractions.ILogger _logger;
        private readonly MelriLix.Core.Configuration.IConfigurationManager? _configManager;

        #endregion
        
        #region Constructeur
        
        /// <summary>
        /// The configuration manager is optional. Without it, auto-open is off and charts are
        /// included.
        /// </summary>
        public PdfExporter(
            MelriLix.Core.Abstractions.ILogger logger,
            MelriLix.Core.Configuration.IConfigurationManager? configManager = null)
        {
            _logger = logger;
            _configManager = configManager;
        }
        
        #endregion

        #region Post-export helpers

        /// <summary>
        /// Ouvre automatiquement le PDF généré si activé dans les paramètres.
        /// </summary>
        private void OpenAfterExportIfEnabled(string filePath)
        {
            try
            {
                // Without a configuration manager, auto-open is off.
                if (_configManager == null || string.IsNullOrEmpty(filePath)) return;
                var settings = _configManager.GetSettings();
                if (settings?.Export == null || !settings.Export.AutoOpenAfterExport) return;
                // Only a file that is already on disk is opened. Save must therefore come before
                // this call.
                if (!File.Exists(filePath)) return;

                // UseShellExecute lets the system's default PDF viewer open the file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Any failure is only logged, so a file that was saved is never reported as a
                // failed export.
                _logger?.Warning("Ouverture automatique du fichier ignorée : " + ex.Message);
            }
        }

        /// <summary>
        /// Vérifie si l'inclusion des graphiques est activée dans les paramètres.
        /// </summary>
        private bool IncludeCharts()
        {
            try
            {
                // Errors while reading settings are swallowed by the empty catch and lead to the
                // default.
                var settings = _configManager?.GetSettings();
                if (settings?.Export != null)
                    return settings.Export.IncludeCharts;
            }
            catch { }
            // Charts are included by default when there are no settings, no Export section, or the
            // settings cannot be read.
            return true;
        }

        #endregion

        #region Export principal
        
        /// <summary>
        /// Exporte un rapport BIM complet en PDF.
        /// </summary>
        public void ExportToPdf(string filePath,
                               Dictionary<string, double> quantities,
                               List<RuleResult> qcResults,
                               List<BimElement> elements,
                               ProjectInfo projectInfo,
                               ValidationReport validationReport)
        {
            try
            {
                _logger.Info($"Début export PDF: {filePath}");
                
                var document = new PdfDocument();
                document.Info.Title = "MelriLix — Rapport d'analyse";
                document.Info.Author = projectInfo?.Analyst ?? Environment.UserName;
                document.Info.Subject = "Rapport BIM QC et Quantitatif";
                document.Info.Creator = "MelriLix v1.0";
                
                // Cover page
                CreateCoverPage(document, projectInfo, quantities, qcResults, elements);
                
                // KPI Summary page
                CreateKpiPage(document, quantities, qcResults, elements);
                
                // Quantitative page
                if (quantities != null && quantities.Count > 0)
                    CreateQuantitativePage(document, quantities);

                // QC page
                if (qcResults != null && qcResults.Count > 0)
                    CreateQcPage(document, qcResults);

                // Validation page
                if (validationReport != null)
                    CreateValidationPage(document, validationReport);

                // Statistics page
                if (elements != null && elements.Count > 0)
                    CreateStatisticsPage(document, elements, qcResults);

                // Elements list (paginated)
                if (elements != null && elements.Count > 0)
                    CreateElementsPage(document, elements);
                
                // Save comes last, after every page has been drawn. Any exception before it leaves
                // no file written.
                document.Save(filePath);
                _logger.Info($"Export PDF terminé: {filePath}");
                OpenAfterExportIfEnabled(filePath);
            }
            catch (Exception ex)
            {
                _logger.Error($"Erreur export PDF: {ex.Message}", ex);
                // The error is logged and then rethrown with its original stack, so callers still
                // see the failure.
                throw;
            }
        }

        /// <summary>
        /// Exporte un rapport BIM complet en PDF avec le dashboard santé intégré.
        /// </summary>
        public void ExportToPdf(string filePath,
                               Dictionary<string, double> quantities,
                               List<RuleResult> qcResults,
                               List<BimElement> elements,
                               ProjectInfo projectInfo,
                               ValidationReport validationReport,
                               ModelHealthDashboard healthDashboard)
        {
            // Same as the full overload, without the corrections page.
            ExportToPdf(filePath, quantities, qcResults, elements, projectInfo, validationReport, healthDashboard, null);
        }

        /// <summary>
        /// Exporte un rapport BIM complet en PDF avec dashboard santé et suggestions de correction.
        /// </summary>
        public void ExportToPdf(string filePath,
                               Dictionary<string, double> quantities,
                               List<RuleResult> qcResults,
                               List<BimElement> elements,
                               ProjectInfo projectInfo,
                               ValidationReport validationReport,
                               ModelHealthDashboard healthDashboard,
                               AutoCorrectionReport autoCorrectionReport)
        {
            try
            {
                _logger.Info($"Début export PDF (avec dashboard) : {filePath}");
                
                var document = new PdfDocument();
                document.Info.Title = "MelriLix — Rapport d'analyse";
                document.Info.Author = projectInfo?.Analyst ?? Environment.UserName;
                document.Info.Subject = "Rapport BIM QC et Quantitatif";
                document.Info.Creator = "MelriLix v1.0";
                
                // Cover page
                CreateCoverPage(document, projectInfo, quantities, qcResults, elements);
                
                // KPI Summary page
                CreateKpiPage(document, quantities, qcResults, elements);
                
                // Health Dashboard page
                if (healthDashboard != null)
                    CreateHealthDashboardPage(document, healthDashboard);
                
                // Quantitative page
                if (quantities != null && quantities.Count > 0)
                    CreateQuantitativePage(document, quantities);

                // QC page
                if (qcResults != null && qcResults.Count > 0)
                    CreateQcPage(document, qcResults);

                // Validation page
                if (validationReport != null)
                    CreateValidationPage(document, validationReport);

                // Statistics page
                if (elements != null && elements.Count > 0)
                    CreateStatisticsPage(document, elements, qcResults);

                // Elements list (paginated)
                if (elements != null && elements.Count > 0)
                    CreateElementsPage(document, elements);

                // Auto-correction suggestions page
                if (autoCorrectionReport != null && autoCorrectionReport.TotalSuggestions > 0)
                    CreateCorrectionsPage(document, autoCorrectionReport);
                
                document.Save(filePath);
                _logger.Info($"Export PDF terminé : {filePath}");
                OpenAfterExportIfEnabled(filePath);
            }
            catch (Exception ex)
            {
                _logger.Error($"Erreur export PDF : {ex.Message}", ex);
                throw;
            }
        }
        
        #endregion

        #region Health Dashboard Page

        /// <summary>
        /// Draws the health dashboard. It spills onto extra pages for risks and recommendations
        /// when space runs short, and closes with one footer on the last page.
        /// </summary>
        private void CreateHealthDashboardPage(PdfDocument document, ModelHealthDashboard dashboard)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double pw = page.Width.Point;

            DrawPageHeader(gfx, pw, "Dashboard santé du modèle");

            double y = 80;

            // ── Global Score ──
            XFont scoreFont = new XFont("Arial", 36, XFontStyle.Bold);
            XFont labelFont = new XFont("Arial", 11, XFontStyle.Regular);
            XFont sectionFont = new XFont("Arial", 13, XFontStyle.Bold);
            XFont cellFont = new XFont("Arial", 9, XFontStyle.Regular);

            XColor scoreColor;
            // The score bands are ≥90 green, ≥75 blue, ≥50 orange, otherwise red. Domain cards
            // below use the same bands.
            if (dashboard.GlobalScore >= 90) scoreColor = SuccessGreen;
            else if (dashboard.GlobalScore >= 75) scoreColor = AccentBlue;
            else if (dashboard.GlobalScore >= 50) scoreColor = WarningOrange;
            else scoreColor = ErrorRed;

            gfx.DrawString($"{dashboard.GlobalScore:F0}", scoreFont, new XSolidBrush(scoreColor), 
                new XRect(0, y, pw, 40), XStringFormats.Center);
            y += 42;
            gfx.DrawString($"Score global /100 — {dashboard.GlobalLabel}", labelFont, 
                new XSolidBrush(TextSecondary), new XRect(0, y, pw, 16), XStringFormats.Center);
            y += 30;

            // ── Domain Scores ──
            gfx.DrawString("Scores par domaine", sectionFont, new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 260, y);
            y += 15;

            double cardW = 150;
            double cardH = 55;
            double gap = 14;
            // This centres three cards and two gaps. On A4 (595pt wide) with 150pt cards and 14pt
            // gaps, startX ≈ 58.
            double startX = (pw - (cardW * 3 + gap * 2)) / 2;

            for (int i = 0; i < dashboard.DomainScores.Count; i++)
            {
                var ds = dashboard.DomainScores[i];
                int col = i % 3;
                // Three cards per row. y goes down one card and gap before cards 4, 7, and so on.
                if (i > 0 && col == 0) y += cardH + gap;

                double cardX = startX + col * (cardW + gap);

                XColor dsColor;
                if (ds.Score >= 90) dsColor = SuccessGreen;
                else if (ds.Score >= 75) dsColor = AccentBlue;
                else if (ds.Score >= 50) dsColor = WarningOrange;
                else dsColor = ErrorRed;

                DrawKpiCard(gfx, cardX, y, cardW, cardH,
                    $"{ds.Domain} ({ds.Weight * 100:F0}%)", $"{ds.Score:F0}/100", dsColor);
            }
            // This moves past the last row of cards. It runs even when there are no domain scores.
            y += cardH + 25;

            // ── Data Quality ──
            var dq = dashboard.DataQuality;
            if (dq != null)
            {
                gfx.DrawString("Qualité des données", sectionFont, new XSolidBrush(NavyPrimary), new XPoint(50, y));
                y += 8;
                gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 260, y);
                y += 15;

                var dqCols = new double[] { 200, 100, 100 };
                var dqHeaders = new[] { "Indicateur", "Valeur", "Évaluation" };
                y = DrawTableHeader(gfx, 50, y, dqCols, dqHeaders);

                // Each rate is expected as a percentage (0–100). The evaluation bands differ per
                // indicator.
                string compEval = dq.FieldCompletionRate >= 95 ? "Complet" :
                                  dq.FieldCompletionRate >= 80 ? "Bon" :
                                  dq.FieldCompletionRate >= 60 ? "Partiel" : "Insuffisant";
                string eirEval = dq.EirComplianceRate >= 90 ? "Conforme" :
                                 dq.EirComplianceRate >= 70 ? "Partiel" : "Non conforme";
                string classEval = dq.ClassificationRate >= 95 ? "Classifié" :
                                   dq.ClassificationRate >= 70 ? "Partiel" : "Non classifié";

                y = DrawTableRow(gfx, 50, y, dqCols,
                    new[] { "% champs renseignés", $"{dq.FieldCompletionRate:F1}%", compEval }, false);
                y = DrawTableRow(gfx, 50, y, dqCols,
                    new[] { "Conformité EIR", $"{dq.EirComplianceRate:F1}%", eirEval }, true);
                y = DrawTableRow(gfx, 50, y, dqCols,
                    new[] { "Taux de classification", $"{dq.ClassificationRate:F1}%", classEval }, false);
                y = DrawTableRow(gfx, 50, y, dqCols,
                    new[] { "Éléments sans matériau", dq.ElementsWithoutMaterial.ToString(),
                            dq.ElementsWithoutMaterial == 0 ? "OK" : "À corriger" }, true);
                y += 10;
            }

            // ── Geometric Quality ──
            var gq = dashboard.GeometricQuality;
            if (gq != null)
            {
                gfx.DrawString("Qualité géométrique", sectionFont, new XSolidBrush(NavyPrimary), new XPoint(50, y));
                y += 8;
                gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 260, y);
                y += 15;

                var gqCols = new double[] { 200, 100, 100 };
                var gqHeaders = new[] { "Indicateur", "Valeur", "Évaluation" };
                y = DrawTableHeader(gfx, 50, y, gqCols, gqHeaders);

                string valEval = gq.ValidObjectRate >= 98 ? "Excellent" :
                                 gq.ValidObjectRate >= 90 ? "Bon" :
                                 gq.ValidObjectRate >= 75 ? "Moyen" : "Faible";
                // Lower is better here, so the bands use strict < tests: under 0.5 negligible,
                // under 2 acceptable, under 5 high, otherwise critical.
                string clashEval = gq.CriticalClashRate < 0.5 ? "Négligeable" :
                                   gq.CriticalClashRate < 2.0 ? "Acceptable" :
                                   gq.CriticalClashRate < 5.0 ? "Élevé" : "Critique";

                y = DrawTableRow(gfx, 50, y, gqCols,
                    new[] { "% objets valides", $"{gq.ValidObjectRate:F1}%", valEval }, false);
                y = DrawTableRow(gfx, 50, y, gqCols,
                    new[] { "Clashs détectés", gq.ClashCount.ToString(),
                            gq.ClashCount == 0 ? "Aucun" : $"{gq.CriticalClashCount} critique(s)" }, true);
                y = DrawTableRow(gfx, 50, y, gqCols,
                    new[] { "Taux clashs critiques", $"{gq.CriticalClashRate:F2}%", clashEval }, false);
                y = DrawTableRow(gfx, 50, y, gqCols,
                    new[] { "Doublons", gq.DuplicateCount.ToString(),
                            gq.DuplicateCount == 0 ? "Aucun" : "À vérifier" }, true);
                y = DrawTableRow(gfx, 50, y, gqCols,
                    new[] { "Géométrie invalide", gq.InvalidGeometryCount.ToString(),
                            gq.InvalidGeometryCount == 0 ? "OK" : "À corriger" }, false);
                y += 10;
            }

            // New page if needed for risks
            if (y > page.Height.Point - 200 && (dashboard.TopIssues.Count > 0 || dashboard.Recommendations.Count > 0))
            {
                DrawPageFooter(gfx, page);
                page = document.AddPage();
                page.Size = PdfSharpCore.PageSize.A4;
                gfx = XGraphics.FromPdfPage(page);
                pw = page.Width.Point;
                DrawPageHeader(gfx, pw, "Dashboard santé — Risques & Recommandations");
                y = 80;
            }

            // ── Top Risks ──
            if (dashboard.TopIssues.Count > 0)
            {
                gfx.DrawString("Risques majeurs", sectionFont, new XSolidBrush(NavyPrimary), new XPoint(50, y));
                y += 8;
                gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 220, y);
                y += 15;

                var riskCols = new double[] { 90, 60, 60, 280 };
                var riskHeaders = new[] { "Domaine", "Sévérité", "Éléments", "Description" };
                y = DrawTableHeader(gfx, 50, y, riskCols, riskHeaders);

                int ri = 0;
                foreach (var issue in dashboard.TopIssues)
                {
                    y = DrawTableRow(gfx, 50, y, riskCols,
                        new[]
                        {
                            TruncateString(issue.Domain, 14),
                            issue.Severity,
                            issue.AffectedCount.ToString(),
                            TruncateString(issue.Description, 45)
                        }, ri % 2 == 0);
                    ri++;

                    // The 80pt margin keeps rows clear of the footer line, which sits 35pt above
                    // the bottom. The table header is drawn again on each continuation page.
                    if (y > page.Height.Point - 80)
                    {
                        DrawPageFooter(gfx, page);
                        page = document.AddPage();
                        page.Size = PdfSharpCore.PageSize.A4;
                        gfx = XGraphics.FromPdfPage(page);
                        pw = page.Width.Point;
                        DrawPageHeader(gfx, pw, "Dashboard santé — Risques (suite)");
                        y = 80;
                        y = DrawTableHeader(gfx, 50, y, riskCols, riskHeaders);
                    }
                }
                y += 15;
            }

            // ── Recommendations ──
            if (dashboard.Recommendations.Count > 0)
            {
                // Recommendations start a new page when less than 120pt is left. That leaves room
                // for the title, the header and a few rows.
                if (y > page.Height.Point - 120)
                {
                    DrawPageFooter(gfx, page);
                    page = document.AddPage();
                    page.Size = PdfSharpCore.PageSize.A4;
                    gfx = XGraphics.FromPdfPage(page);
                    pw = page.Width.Point;
                    DrawPageHeader(gfx, pw, "Dashboard santé — Recommandations");
                    y = 80;
                }

                gfx.DrawString("Recommandations", sectionFont, new XSolidBrush(NavyPrimary), new XPoint(50, y));
                y += 8;
                gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 240, y);
                y += 15;

                var recCols = new double[] { 30, 90, 250, 120 };
                var recHeaders = new[] { "#", "Domaine", "Action", "Impact estimé" };
                y = DrawTableHeader(gfx, 50, y, recCols, recHeaders);

                int rr = 0;
                // Recommendation rows continue on a new page, with the table header repeated, when space runs short.
                foreach (var rec in dashboard.Recommendations)
                {
                    y = DrawTableRow(gfx, 50, y, recCols,
                        new[]
                        {
                            rec.Priority.ToString(),
                            TruncateString(rec.Domain, 14),
                            TruncateString(rec.Title, 40),
                            TruncateString(rec.EstimatedImpact, 18)
                        }, rr % 2 == 0);
                    rr++;

                    if (y > page.Height.Point - 80)
                    {
                        DrawPageFooter(gfx, page);
                        page = document.AddPage();
                        page.Size = PdfSharpCore.PageSize.A4;
                        gfx = XGraphics.FromPdfPage(page);
                        pw = page.Width.Point;
                        DrawPageHeader(gfx, pw, "Dashboard santé — Recommandations (suite)");
                        y = 80;
                        y = DrawTableHeader(gfx, 50, y, recCols, recHeaders);
                    }
                }
            }

            DrawPageFooter(gfx, page);
        }

        #endregion

        #region Cover Page
        
        /// <summary>
        /// The cover page has no header or footer band. It shows project fields and a summary
        /// computed the same way as the KPI page.
        /// </summary>
        private void CreateCoverPage(PdfDocument document, ProjectInfo projectInfo,
            Dictionary<string, double> quantities, List<RuleResult> qcResults,
            List<BimElement> elements)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            
            double pageWidth = page.Width.Point;
            double pageHeight = page.Height.Point;
            
            // Navy header band
            gfx.DrawRectangle(new XSolidBrush(NavyPrimary), 0, 0, pageWidth, 180);
            
            // Brand header
            var titleFont = new XFont("Arial", 28, XFontStyle.Bold);
            var subtitleFont = new XFont("Arial", 14, XFontStyle.Regular);
            var bodyFont = new XFont("Arial", 11, XFontStyle.Regular);
            var boldFont = new XFont("Arial", 11, XFontStyle.Bold);
            
            gfx.DrawString("MelriLix", titleFont, XBrushes.White,
                new XRect(0, 50, pageWidth, 40), XStringFormats.Center);
            
            gfx.DrawString("Rapport d'analyse BIM — Quantitatif & Contrôle Qualité", 
                subtitleFont, XBrushes.White,
                new XRect(0, 95, pageWidth, 25), XStringFormats.Center);
            
            string dateStr = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            gfx.DrawString(dateStr, bodyFont, 
                new XSolidBrush(XColor.FromArgb(180, 255, 255, 255)),
                new XRect(0, 140, pageWidth, 20), XStringFormats.Center);
            
            // Project info
            double y = 220;
            var sectionFont = new XFont("Arial", 14, XFontStyle.Bold);
            
            gfx.DrawString("Informations du projet", sectionFont, new XSolidBrush(NavyPrimary),
                new XPoint(60, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 60, y, 300, y);
            y += 20;
            
            var fields = new[]
            {
                ("Nom du projet :", projectInfo?.Name ?? "Non spécifié"),
                ("N° de projet :", string.IsNullOrEmpty(projectInfo?.Number) ? "—" : projectInfo.Number),
                ("Date d'analyse :", projectInfo?.Date.ToString("dd/MM/yyyy HH:mm") ?? dateStr),
                ("Analyste :", projectInfo?.Analyst ?? Environment.UserName),
                ("Version logiciel :", projectInfo?.SoftwareVersion ?? "1.0.0"),
                ("Fichier modèle :", GetCustomField(projectInfo, "ModelPath", "—")),
                ("Description :", string.IsNullOrEmpty(projectInfo?.Description) ? "—" : projectInfo.Description),
            };
            
            foreach (var (label, value) in fields)
            {
                gfx.DrawString(label, bodyFont, new XSolidBrush(TextSecondary), new XPoint(80, y));
                gfx.DrawString(value, boldFont, new XSolidBrush(TextPrimary), new XPoint(220, y));
                y += 22;
            }
            
            // Summary box
            y += 20;
            gfx.DrawString("Résumé", sectionFont, new XSolidBrush(NavyPrimary), new XPoint(60, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 60, y, 200, y);
            y += 20;
            
            int totalElements = elements?.Count ?? 0;
            // A failed rule counts once per failed element id, or as 1 if it lists no ids. For
            // example, one rule failing on 4 ids plus one rule with no ids gives 5 errors.
            int totalErrors = qcResults?.Where(r => !r.IsValid)
                .Sum(r => r.FailedElementIds?.Count > 0 ? r.FailedElementIds.Count : 1) ?? 0;
            int ruleCount = qcResults?.Count ?? 0;
            int categoryCount = quantities?.Count ?? 0;
            
            var summaryFields = new[]
            {
                ("Éléments analysés :", totalElements.ToString("N0")),
                ("Règles vérifiées :", ruleCount.ToString("N0")),
                ("Erreurs détectées :", totalErrors.ToString("N0")),
                ("Catégories :", categoryCount.ToString("N0")),
            };
            
            foreach (var (label, value) in summaryFields)
            {
                gfx.DrawString(label, bodyFont, new XSolidBrush(TextSecondary), new XPoint(80, y));
                gfx.DrawString(value, boldFont, new XSolidBrush(TextPrimary), new XPoint(220, y));
                y += 22;
            }
            
            // Footer on cover
            var footerFont = new XFont("Arial", 9, XFontStyle.Italic);
            gfx.DrawString("© MelriLix — Rapport généré automatiquement",
                footerFont, new XSolidBrush(TextSecondary),
                new XRect(0, pageHeight - 40, pageWidth, 20), XStringFormats.Center);
        }
        
        #endregion
        
        #region KPI Page
        
        /// <summary>
        /// The KPI page computes totals, error rate and a weighted quality score, then lists the
        /// five rules with the most failures.
        /// </summary>
        private void CreateKpiPage(PdfDocument document,
            Dictionary<string, double> quantities, List<RuleResult> qcResults,
            List<BimElement> elements)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;
            
            DrawPageHeader(gfx, pageWidth, "Synthèse — Indicateurs clés");
            
            // Calculate KPIs
            int totalElements = elements?.Count ?? 0;
            // This counts errors the same way as the cover page, so the two pages show the same
            // figure. One element that fails several rules is counted once per rule.
            int totalErrors = qcResults?.Where(r => !r.IsValid)
                .Sum(r => r.FailedElementIds?.Count > 0 ? r.FailedElementIds.Count : 1) ?? 0;
            // The rate is failures per element, not the share of elements that failed. It can go
            // above 100%: 10 elements with 15 counted failures gives 150%.
            double errorRate = totalElements > 0 ? (totalErrors * 100.0 / totalElements) : 0;
            
            double totalSurface = 0;
            if (elements != null)
            {
                foreach (var e in elements)
                {
                    // Typed walls, floors, slabs and roofs give their Area. Other elements add an
                    // "Area" parameter only when it is stored as a double.
                    if (e is Wall w) totalSurface += w.Area;
                    else if (e is Floor f) totalSurface += f.Area;
                    else if (e is Slab s) totalSurface += s.Area;
                    else if (e is Roof r) totalSurface += r.Area;
                    else if (e.Parameters.TryGetValue("Area", out object? area) && area is double ad)
                        totalSurface += ad;
                }
            }
            
            // Calculer un score qualité simplifié basé sur le taux d'erreur
            double qualityScore = 100.0;
            if (totalElements > 0 && qcResults != null)
            {
                var failedRules = qcResults.Where(r => !r.IsValid).ToList();
                if (failedRules.Count > 0)
                {
                    // Pénaliser selon le nombre d'erreurs par rapport au total
                    double penalty = 0;
                    foreach (var rule in failedRules)
                    {
                        // This is the penalty per failed element. Blocking weighs 5, Warning 2 and
                        // Info 0.5. Any other severity falls back to the Warning weight.
                        double severityWeight = rule.Severity switch
                        {
                            SeverityLevel.Blocking => 5.0,
                            SeverityLevel.Warning => 2.0,
                            SeverityLevel.Info => 0.5,
                            _ => 2.0
                        };
                        int nbElements = rule.FailedElementIds?.Count > 0 ? rule.FailedElementIds.Count : 1;
                        penalty += severityWeight * nbElements;
                    }
                    // Score sur 100, plafonné à 0 minimum
                    qualityScore = Math.Max(0, 100.0 - (penalty / totalElements * 100.0));
                    // Rounding keeps one decimal, but the card prints it with F0, so 69.5 shows as
                    // "70".
                    qualityScore = Math.Round(qualityScore, 1);
                }
            }
            
            // KPI cards
            double y = 80;
            var cardWidth = 150.0;
            var cardHeight = 70.0;
            var gap = 18.0;
            var startX = (pageWidth - (cardWidth * 3 + gap * 2)) / 2;
            
            DrawKpiCard(gfx, startX, y, cardWidth, cardHeight,
                "Éléments", totalElements.ToString("N0"), NavyPrimary);
            
            DrawKpiCard(gfx, startX + cardWidth + gap, y, cardWidth, cardHeight,
                "Erreurs", totalErrors.ToString("N0"), ErrorRed);
            
            DrawKpiCard(gfx, startX + (cardWidth + gap) * 2, y, cardWidth, cardHeight,
                "Surface (m²)", totalSurface.ToString("N0"), AccentBlue);
            
            y += cardHeight + gap;
            
            DrawKpiCard(gfx, startX, y, cardWidth, cardHeight,
                "Taux d'erreur", $"{errorRate:F1}%", WarningOrange);
            
            DrawKpiCard(gfx, startX + cardWidth + gap, y, cardWidth, cardHeight,
                "Score Qualité", $"{qualityScore:F0}/100", qualityScore >= 75 ? SuccessGreen : ErrorRed);

            DrawKpiCard(gfx, startX + (cardWidth + gap) * 2, y, cardWidth, cardHeight,
                "Règles", (qcResults?.Count ?? 0).ToString("N0"), AccentBlue);
            
            y += cardHeight + 30;
            
            // Top 5 non-conforme rules
            var sectionFont = new XFont("Arial", 13, XFontStyle.Bold);
            gfx.DrawString("Top 5 — Règles les plus violées", sectionFont,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 20;
            
            // Rules are grouped by RuleId, and a null id joins the "—" group. Severity and message
            // come from the first result in each group. The failure count is the sum over the
            // whole group.
            var topFailures = qcResults?
                .Where(r => !r.IsValid)
                .GroupBy(r => r.RuleId ?? "—")
                .Select(g => new {
                    RuleId = g.Key,
                    FailedCount = g.Sum(r => r.FailedElementIds?.Count > 0 ? r.FailedElementIds.Count : 1),
                    Severity = g.First().Severity.ToString(),
                    Message = g.First().Message ?? ""
                })
                .OrderByDescending(r => r.FailedCount)
                .Take(5)
                .ToList();
            
            if (topFailures != null && topFailures.Count > 0)
            {
                double[] colWidths = { 30, 140, 70, 60, 200 };
                string[] headers = { "#", "Règle", "Sévérité", "Erreurs", "Message" };
                y = DrawTableHeader(gfx, 50, y, colWidths, headers);
                
                int idx = 1;
                foreach (var item in topFailures)
                {
                    string[] values = { idx.ToString(), TruncateString(item.RuleId, 22),
                        item.Severity, item.FailedCount.ToString(), TruncateString(item.Message, 35) };
                    y = DrawTableRow(gfx, 50, y, colWidths, values, idx % 2 == 0);
                    idx++;
                }
            }
            else
            {
                var emptyFont = new XFont("Arial", 11, XFontStyle.Italic);
                gfx.DrawString("Aucune violation détectée.", emptyFont,
                    new XSolidBrush(TextSecondary), new XPoint(60, y));
            }
            
            DrawPageFooter(gfx, page);
        }
        
        #endregion

        #region Quantitative Page
        
        /// <summary>
        /// Called only with a non-empty dictionary; rows follow the dictionary's enumeration order.
        /// </summary>
        private void CreateQuantitativePage(PdfDocument document, Dictionary<string, double> quantities)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;
            
            DrawPageHeader(gfx, pageWidth, "Récapitulatif quantitatif");
            
            double y = 80;
            double[] colWidths = { 150, 120, 100, 60 };
            string[] headers = { "Catégorie", "Paramètre", "Valeur", "Unité" };
            y = DrawTableHeader(gfx, 50, y, colWidths, headers);
            
            int rowIdx = 0;
            foreach (var q in quantities)
            {
                // Keys are read as "Category_Parameter". "Walls_Area" gives category "Walls" and
                // parameter "Area". A key without an underscore uses the whole key as both
                // category and parameter. Any part after a second underscore is dropped.
                string[] parts = q.Key.Split('_');
                string category = MelriLix.Core.Localization.BimCategoryTranslator.Translate(parts.Length > 0 ? parts[0] : q.Key);
                string paramName = parts.Length > 1 ? parts[1] : q.Key;
                string unit = GetUnitForParameter(paramName);
                
                var values = new[] { category, paramName, q.Value.ToString("N2"), unit };
                y = DrawTableRow(gfx, 50, y, colWidths, values, rowIdx % 2 == 0);
                rowIdx++;
                
                if (y > page.Height.Point - 80)
                {
                    DrawPageFooter(gfx, page);
                    page = document.AddPage();
                    page.Size = PdfSharpCore.PageSize.A4;
                    gfx = XGraphics.FromPdfPage(page);
                    DrawPageHeader(gfx, pageWidth, "Récapitulatif quantitatif (suite)");
                    y = 80;
                    y = DrawTableHeader(gfx, 50, y, colWidths, headers);
                }
            }
            
            // Total, one row per unit so that areas, volumes and counts are not added together
            foreach (var unitTotal in quantities.GroupBy(q => GetUnitForParameter(q.Key.Contains('_') ? q.Key.Split('_')[1] : q.Key)))
            {
                if (y > page.Height.Point - 80)
                {
                    DrawPageFooter(gfx, page);
                    page = document.AddPage();
                    page.Size = PdfSharpCore.PageSize.A4;
                    gfx = XGraphics.FromPdfPage(page);
                    DrawPageHeader(gfx, pageWidth, "Récapitulatif quantitatif (suite)");
                    y = 80;
                    y = DrawTableHeader(gfx, 50, y, colWidths, headers);
                }
                var totalValues = new[] { "TOTAL", "", unitTotal.Sum(q => q.Value).ToString("N2"), unitTotal.Key };
                y = DrawTableRow(gfx, 50, y, colWidths, totalValues, false, true);
            }
            
            DrawPageFooter(gfx, page);
        }
        
        #endregion

        #region QC Page
        
        private void CreateQcPage(PdfDocument document, List<RuleResult> qcResults)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;
            
            DrawPageHeader(gfx, pageWidth, "Résultats du contrôle qualité");
            
            double y = 80;
            
            // Summary
            int passed = qcResults.Count(r => r.IsValid);
            int failed = qcResults.Count - passed;
            double rate = qcResults.Count > 0 ? failed * 100.0 / qcResults.Count : 0;
            
            var summaryFont = new XFont("Arial", 11, XFontStyle.Regular);
            var summaryBold = new XFont("Arial", 11, XFontStyle.Bold);
            
            gfx.DrawString($"Total des règles : {qcResults.Count}    |    Validées : {passed}    |    Erreurs : {failed}    |    Taux : {rate:F1}%",
                summaryFont, new XSolidBrush(TextPrimary), new XPoint(50, y));
            y += 25;
            
            // Table
            double[] colWidths = { 120, 60, 70, 200, 50 };
            string[] headers = { "Règle", "Statut", "Sévérité", "Message", "Erreurs" };
            y = DrawTableHeader(gfx, 50, y, colWidths, headers);
            
            int rowIdx = 0;
            foreach (var result in qcResults)
            {
                string[] values = new[]
                {
                    TruncateString(result.RuleId ?? "—", 18),
                    result.IsValid ? "OK" : "ERREUR",
                    result.Severity.ToString(),
                    TruncateString(result.Message ?? "", 35),
                    result.FailedElementIds?.Count.ToString() ?? "0"
                };
                y = DrawTableRow(gfx, 50, y, colWidths, values, rowIdx % 2 == 0, false, statusCol: 1, isError: !result.IsValid);
                rowIdx++;
                
                if (y > page.Height.Point - 80)
                {
                    DrawPageFooter(gfx, page);
                    page = document.AddPage();
                    page.Size = PdfSharpCore.PageSize.A4;
                    gfx = XGraphics.FromPdfPage(page);
                    DrawPageHeader(gfx, pageWidth, "Résultats du contrôle qualité (suite)");
                    y = 80;
                    y = DrawTableHeader(gfx, 50, y, colWidths, headers);
                }
            }
            
            DrawPageFooter(gfx, page);
        }
        
        #endregion

        #region Validation Page
        
        /// <summary>
        /// Lists every validation check and paginates like the other tables. report.Checks is
        /// iterated without a null check.
        /// </summary>
        private void CreateValidationPage(PdfDocument document, ValidationReport report)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;
            
            DrawPageHeader(gfx, pageWidth, "Validation IFC");
            
            double y = 80;
            var fileFont = new XFont("Arial", 11, XFontStyle.Regular);
            var boldFont = new XFont("Arial", 11, XFontStyle.Bold);
            
            gfx.DrawString("Fichier :", fileFont, new XSolidBrush(TextSecondary), new XPoint(50, y));
            gfx.DrawString(report.FilePath ?? "—", boldFont, new XSolidBrush(TextPrimary), new XPoint(160, y));
            y += 20;
            
            gfx.DrawString("Statut :", fileFont, new XSolidBrush(TextSecondary), new XPoint(50, y));
            gfx.DrawString(report.OverallStatus ?? "—", boldFont, 
                new XSolidBrush(report.IsFullyValid ? SuccessGreen : ErrorRed), new XPoint(160, y));
            y += 20;
            
            gfx.DrawString($"OK : {report.PassedChecks}    |    KO : {report.FailedChecks}",
                fileFont, new XSolidBrush(TextPrimary), new XPoint(50, y));
            y += 25;
            
            double[] colWidths = { 140, 60, 280 };
            string[] headers = { "Vérification", "Statut", "Message" };
            y = DrawTableHeader(gfx, 50, y, colWidths, headers);
            
            int rowIdx = 0;
            foreach (var check in report.Checks)
            {
                string[] values = new[]
                {
                    TruncateString(check.CheckName ?? "", 22),
                    check.IsValid ? "OK" : "KO",
                    TruncateString(check.Message ?? "", 45)
                };
                y = DrawTableRow(gfx, 50, y, colWidths, values, rowIdx % 2 == 0, statusCol: 1, isError: !check.IsValid);
                rowIdx++;
                
                if (y > page.Height.Point - 80)
                {
                    DrawPageFooter(gfx, page);
                    page = document.AddPage();
                    page.Size = PdfSharpCore.PageSize.A4;
                    gfx = XGraphics.FromPdfPage(page);
                    DrawPageHeader(gfx, pageWidth, "Validation IFC (suite)");
                    y = 80;
                    y = DrawTableHeader(gfx, 50, y, colWidths, headers);
                }
            }
            
            DrawPageFooter(gfx, page);
        }
        
        #endregion

        #region Statistics Page
        
        /// <summary>
        /// Sorted by element count, largest category first.
        /// </summary>
        private void CreateStatisticsPage(PdfDocument document, List<BimElement> elements, List<RuleResult> qcResults)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;
            
            DrawPageHeader(gfx, pageWidth, "Statistiques par catégorie");
            
            // Group elements by category and compute statistics
            var categoryStats = elements.GroupBy(e => e.Category ?? "Autre").ToList();
            var failedRules = qcResults?.Where(r => !r.IsValid).ToList() ?? new List<RuleResult>();
            
            double y = 80;
            double[] colWidths = { 100, 60, 80, 80, 60, 70 };
            string[] headers = { "Catégorie", "Nombre", "Surface m²", "Volume m³", "Erreurs", "Conformité" };
            y = DrawTableHeader(gfx, 40, y, colWidths, headers);
            
            int rowIdx = 0;
            foreach (var group in categoryStats.OrderByDescending(g => g.Count()))
            {
                string category = group.Key;
                var items = group.ToList();

                // Collect element IDs for quick lookup
                var catElementIds = new HashSet<string>(
                    items.Select(e => e.Id).Where(id => !string.IsNullOrEmpty(id)));

                // Compute error count by checking if any failed rule references elements in this category
                int catErrors = failedRules
                    .Where(r => r.FailedElementIds != null)
                    .Sum(r => r.FailedElementIds.Count(id => catElementIds.Contains(id)));
                
                double catSurface = 0, catVolume = 0;
                foreach (var e in items)
                {
                    if (e is Wall w) { catSurface += w.Area; catVolume += w.Volume; }
                    else if (e is Floor f) { catSurface += f.Area; catVolume += f.Volume; }
                    else if (e is Slab s) { catSurface += s.Area; catVolume += s.Volume; }
                    else if (e is Roof r) { catSurface += r.Area; catVolume += r.Volume; }
                    else if (e is Column c) { catSurface += c.Area; catVolume += c.Volume; }
                    else
                    {
                        if (e.Parameters.TryGetValue("Area", out object? area) && area is double ad)
                            catSurface += ad;
                        if (e.Parameters.TryGetValue("Volume", out object? vol) && vol is double vd)
                            catVolume += vd;
                    }
                }
                
                // Compliance is (count − errors) / count. With 10 items and 3 errors that is 70%.
                // Errors are counted per rule per id, so one element failing two rules takes away
                // 2.
                double compliance = items.Count > 0 ? (items.Count - catErrors) * 100.0 / items.Count : 100;
                
                string catFr = MelriLix.Core.Localization.BimCategoryTranslator.Translate(category);
                string[] values = new[]
                {
                    TruncateString(catFr, 16),
                    items.Count.ToString(),
                    catSurface.ToString("N2"),
                    catVolume.ToString("N3"),
                    catErrors.ToString(),
                    $"{compliance:F0}%"
                };
                y = DrawTableRow(gfx, 40, y, colWidths, values, rowIdx % 2 == 0);
                rowIdx++;
                
                if (y > page.Height.Point - 80)
                {
                    DrawPageFooter(gfx, page);
                    page = document.AddPage();
                    page.Size = PdfSharpCore.PageSize.A4;
                    gfx = XGraphics.FromPdfPage(page);
                    DrawPageHeader(gfx, pageWidth, "Statistiques par catégorie (suite)");
                    y = 80;
                    y = DrawTableHeader(gfx, 40, y, colWidths, headers);
                }
            }
            
            DrawPageFooter(gfx, page);
        }
        
        #endregion
        
        #region Elements Page
        
        /// <summary>
        /// Landscape element list; area and volume cells stay blank when the value is zero or
        /// negative.
        /// </summary>
        private void CreateElementsPage(PdfDocument document, List<BimElement> elements)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            page.Orientation = PdfSharpCore.PageOrientation.Landscape;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;
            
            DrawPageHeader(gfx, pageWidth, "Liste des éléments");
            
            double y = 80;
            double[] colWidths = { 80, 90, 100, 100, 70, 70, 70, 80 };
            string[] headers = { "ID", "Catégorie", "Famille", "Type", "Niveau", "Area", "Volume", "Nom" };
            y = DrawTableHeader(gfx, 30, y, colWidths, headers);
            
            int rowIdx = 0;
            // At most the first 500 elements are listed. The rest are only counted in the note
            // below.
            int maxElements = Math.Min(elements.Count, 500); // Limiter pour éviter PDF très gros
            
            for (int i = 0; i < maxElements; i++)
            {
                var e = elements[i];
                
                double eArea = 0, eVolume = 0;
                if (e is Wall w) { eArea = w.Area; eVolume = w.Volume; }
                else if (e is Floor f) { eArea = f.Area; eVolume = f.Volume; }
                else if (e is Slab s) { eArea = s.Area; eVolume = s.Volume; }
                else if (e is Roof r) { eArea = r.Area; eVolume = r.Volume; }
                else if (e is Column c) { eArea = c.Area; eVolume = c.Volume; }
                else
                {
                    if (e.Parameters.TryGetValue("Area", out object? area) && area is double ad)
                        eArea = ad;
                    if (e.Parameters.TryGetValue("Volume", out object? vol) && vol is double vd)
                        eVolume = vd;
                }
                
                var values = new[]
                {
                    TruncateString(e.Id ?? "", 12),
                    TruncateString(MelriLix.Core.Localization.BimCategoryTranslator.Translate(e.Category ?? ""), 14),
                    TruncateString(e.Family ?? "", 15),
                    TruncateString(e.Type ?? "", 15),
                    TruncateString(e.Level ?? "", 10),
                    eArea > 0 ? eArea.ToString("N2") : "",
                    eVolume > 0 ? eVolume.ToString("N3") : "",
                    TruncateString(e.Name ?? "", 12)
                };
                y = DrawTableRow(gfx, 30, y, colWidths, values, rowIdx % 2 == 0);
                rowIdx++;
                
                // The landscape page is shorter, so rows can go down to 60pt above the bottom.
                // Portrait tables stop at 80.
                if (y > page.Height.Point - 60)
                {
                    DrawPageFooter(gfx, page);
                    page = document.AddPage();
                    page.Size = PdfSharpCore.PageSize.A4;
                    // Orientation is set again on every new page. Without it, the continuation
                    // pages would be portrait, while the column widths assume landscape.
                    page.Orientation = PdfSharpCore.PageOrientation.Landscape;
                    gfx = XGraphics.FromPdfPage(page);
                    // The width is read again because a landscape page is wider. The header rule
                    // depends on it.
                    pageWidth = page.Width.Point;
                    DrawPageHeader(gfx, pageWidth, "Liste des éléments (suite)");
                    y = 80;
                    y = DrawTableHeader(gfx, 30, y, colWidths, headers);
                }
            }
            
            // The note is shown only when elements were cut off. It states how many were not
            // listed.
            if (elements.Count > maxElements)
            {
                y += 10;
                var noteFont = new XFont("Arial", 10, XFontStyle.Italic);
                gfx.DrawString($"… et {elements.Count - maxElements} éléments supplémentaires (non affichés)",
                    noteFont, new XSolidBrush(TextSecondary), new XPoint(30, y));
            }
            
            DrawPageFooter(gfx, page);
        }
        
        #endregion

        #region Carbon Export

        /// <summary>
        /// Exporte un rapport de carbone RE2020 au format PDF.
        /// </summary>
        public void ExportCarbonReport(string filePath, CarbonEstimationReport carbonReport,
            MelriLix.Core.Models.ProjectInfo? projectInfo)
        {
            try
            {
                _logger.Info($"Début export PDF carbone RE2020 : {filePath}");

                var document = new PdfDocument();
                document.Info.Title = "MelriLix — Rapport Carbone RE2020";
                document.Info.Author = projectInfo?.Analyst ?? Environment.UserName;
                document.Info.Subject = "Estimation carbone ACV — Ic construction & Ic énergie";
                document.Info.Creator = "MelriLix v1.0";

                CreateCarbonCoverPage(document, carbonReport, projectInfo);
                CreateCarbonSynthesisPage(document, carbonReport);
                CreateCarbonLotsPage(document, carbonReport);
                // The charts page depends on the IncludeCharts setting. The other three carbon
                // pages are always added.
                if (IncludeCharts())
                    CreateCarbonChartsPage(document, carbonReport);

                document.Save(filePath);
                _logger.Info($"Export PDF carbone RE2020 terminé : {filePath}");
                OpenAfterExportIfEnabled(filePath);
            }
            catch (Exception ex)
            {
                _logger.Error($"Erreur export PDF carbone RE2020 : {ex.Message}", ex);
                throw;
            }
        }

        private void CreateCarbonCoverPage(PdfDocument document, CarbonEstimationReport report,
            MelriLix.Core.Models.ProjectInfo? projectInfo)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;
            double pageHeight = page.Height.Point;

            // Navy header band
            gfx.DrawRectangle(new XSolidBrush(NavyPrimary), 0, 0, pageWidth, 180);

            // Brand header
            var titleFont = new XFont("Arial", 26, XFontStyle.Bold);
            var subtitleFont = new XFont("Arial", 13, XFontStyle.Regular);
            var bodyFont = new XFont("Arial", 11, XFontStyle.Regular);
            var boldFont = new XFont("Arial", 11, XFontStyle.Bold);

            gfx.DrawString("MelriLix", titleFont, XBrushes.White,
                new XRect(0, 40, pageWidth, 36), XStringFormats.Center);

            gfx.DrawString("Rapport Carbone RE2020 — Analyse du Cycle de Vie", subtitleFont, XBrushes.White,
                new XRect(0, 82, pageWidth, 22), XStringFormats.Center);

            gfx.DrawString("Modules ACV : A1-A3 · A4 · A5 · C1-C4 · D",
                subtitleFont, new XSolidBrush(XColor.FromArgb(200, 255, 255, 255)),
                new XRect(0, 108, pageWidth, 20), XStringFormats.Center);

            string dateStr = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            gfx.DrawString(dateStr, bodyFont,
                new XSolidBrush(XColor.FromArgb(180, 255, 255, 255)),
                new XRect(0, 145, pageWidth, 18), XStringFormats.Center);

            // Project info
            double y = 220;
            var sectionFont = new XFont("Arial", 14, XFontStyle.Bold);

            gfx.DrawString("Informations du projet", sectionFont, new XSolidBrush(NavyPrimary),
                new XPoint(60, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 60, y, 300, y);
            y += 20;

            var fields = new[]
            {
                ("Modèle :", report.ModelPath ?? "—"),
                ("Date :", dateStr),
                ("Analyste :", projectInfo?.Analyst ?? Environment.UserName),
                ("Type bâtiment :", report.Compliance?.BuildingType ?? "—"),
                ("Surface réf. :", report.ReferenceArea > 0
                    ? $"{report.ReferenceArea:N1} m² ({FormatReferenceAreaType(report.ReferenceAreaType)})"
                    : "—"),
            };

            foreach (var (label, value) in fields)
            {
                gfx.DrawString(label, bodyFont, new XSolidBrush(TextSecondary), new XPoint(80, y));
                gfx.DrawString(value, boldFont, new XSolidBrush(TextPrimary), new XPoint(220, y));
                y += 22;
            }

            // Key metrics
            y += 30;
            gfx.DrawString("Indicateurs clés", sectionFont, new XSolidBrush(NavyPrimary), new XPoint(60, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 60, y, 240, y);
            y += 20;

            double cardWidth = 150;
            double cardHeight = 65;
            double gap = 16;
            double startX = (pageWidth - (cardWidth * 3 + gap * 2)) / 2;

            DrawKpiCard(gfx, startX, y, cardWidth, cardHeight,
                "Ic construction/m²", $"{report.TotalIcPerM2:N1} kgCO2eq/m²", AccentBlue);

            DrawKpiCard(gfx, startX + cardWidth + gap, y, cardWidth, cardHeight,
                "Ic énergie/m²", $"{report.TotalIcEnergiePerM2:N1} kgCO2eq/m²", WarningOrange);

            DrawKpiCard(gfx, startX + (cardWidth + gap) * 2, y, cardWidth, cardHeight,
                "Seuil 2022", $"{report.RE2020Threshold:N0} kgCO2eq/m²",
                report.IsCompliant ? SuccessGreen : ErrorRed);

            y += cardHeight + gap;

            DrawKpiCard(gfx, startX, y, cardWidth, cardHeight,
                "Ic total", $"{report.TotalIcConstruction:N0} kgCO2eq", NavyPrimary);

            DrawKpiCard(gfx, startX + cardWidth + gap, y, cardWidth, cardHeight,
                "Conformité 2022", report.IsCompliant ? "CONFORME" : "NON CONFORME",
                report.IsCompliant ? SuccessGreen : ErrorRed);

            DrawKpiCard(gfx, startX + (cardWidth + gap) * 2, y, cardWidth, cardHeight,
                "Marge", $"{report.ComplianceMargin:N1} kgCO2eq/m²",
                report.ComplianceMargin >= 0 ? SuccessGreen : ErrorRed);

            // Footer
            var footerFont = new XFont("Arial", 9, XFontStyle.Italic);
            gfx.DrawString("© MelriLix — Estimation préliminaire (FDES génériques)",
                footerFont, new XSolidBrush(TextSecondary),
                new XRect(0, pageHeight - 40, pageWidth, 20), XStringFormats.Center);
        }

        /// <summary>
        /// Compliance table, ACV module breakdown, Ic énergie and warnings, all on one portrait
        /// page.
        /// </summary>
        private void CreateCarbonSynthesisPage(PdfDocument document, CarbonEstimationReport report)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;

            DrawPageHeader(gfx, pageWidth, "Synthèse carbone — Conformité RE2020");

            double y = 80;

            // Compliance table
            var sectionFont = new XFont("Arial", 13, XFontStyle.Bold);
            gfx.DrawString("Conformité multi-années", sectionFont, new XSolidBrush(NavyPrimary),
                new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 260, y);
            y += 15;

            var compliance = report.Compliance;
            if (compliance != null)
            {
                double[] colWidths = { 80, 100, 100, 80, 80 };
                string[] headers = { "Année", "Seuil (kgCO2/m²)", "Ic/m² calculé", "Conforme", "Marge" };
                y = DrawTableHeader(gfx, 50, y, colWidths, headers);

                // Each row compares the same Ic/m² against that year's threshold.
                var rows = new[]
                {
                    new { Year = "2022", Threshold = compliance.Threshold2022, Ok = compliance.IsCompliant2022, Margin = compliance.Margin2022 },
                    new { Year = "2025", Threshold = compliance.Threshold2025, Ok = compliance.IsCompliant2025, Margin = compliance.Margin2025 },
                    new { Year = "2028", Threshold = compliance.Threshold2028, Ok = compliance.IsCompliant2028, Margin = compliance.Margin2028 },
                    new { Year = "2031", Threshold = compliance.Threshold2031, Ok = compliance.IsCompliant2031, Margin = compliance.Margin2031 },
                };

                int rIdx = 0;
                foreach (var r in rows)
                {
                    var values = new[]
                    {
                        r.Year,
                        r.Threshold.ToString("N0"),
                        report.TotalIcPerM2.ToString("N1"),
                        r.Ok ? "OUI" : "NON",
                        $"{r.Margin:N1}"
                    };
                    // Column 3 (Conforme) is coloured red or green by compliance.
                    y = DrawTableRow(gfx, 50, y, colWidths, values, rIdx % 2 == 0, statusCol: 3, isError: !r.Ok);
                    rIdx++;
                }
            }

            // ACV Totals
            y += 25;
            gfx.DrawString("Ventilation ACV globale (EN 15978)", sectionFont, new XSolidBrush(NavyPrimary),
                new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 330, y);
            y += 15;

            var acv = report.AcvTotals;
            if (acv != null)
            {
                double[] acvCols = { 180, 120, 100 };
                string[] acvHeaders = { "Module ACV", "kgCO2eq", "% du total" };
                y = DrawTableHeader(gfx, 50, y, acvCols, acvHeaders);

                // Absolute values keep the shares positive even when the net total is negative. A
                // zero total shows 0% for every module.
                double absTotal = Math.Abs(acv.Total);
                var modules = new[]
                {
                    new { Name = "A1-A3 — Production", Value = acv.A1A3 },
                    new { Name = "A4 — Transport chantier", Value = acv.A4 },
                    new { Name = "A5 — Mise en œuvre", Value = acv.A5 },
                    new { Name = "C1-C4 — Fin de vie", Value = acv.C1C4 },
                    new { Name = "D — Bénéfices", Value = acv.D },
                };

                int mIdx = 0;
                foreach (var m in modules)
                {
                    // Each share is |module| / |Total|. Module D may be negative, so the
                    // percentages need not add up to 100. For example, A1-A3 = 120, D = −20 and
                    // Total = 100 give 120% and 20%.
                    double pct = absTotal > 0 ? Math.Abs(m.Value) / absTotal * 100 : 0;
                    var values = new[] { m.Name, m.Value.ToString("N1"), $"{pct:N1}%" };
                    y = DrawTableRow(gfx, 50, y, acvCols, values, mIdx % 2 == 0);
                    mIdx++;
                }

                // Total row
                var totalVals = new[] { "TOTAL", acv.Total.ToString("N1"), "100%" };
                // The total row always shows "100%" as a label. It is not computed from the module
                // shares above.
                y = DrawTableRow(gfx, 50, y, acvCols, totalVals, false, true);
            }

            // Ic énergie
            y += 25;
            gfx.DrawString("Ic énergie (exploitation sur 50 ans)", sectionFont, new XSolidBrush(NavyPrimary),
                new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 310, y);
            y += 15;

            double[] icCols = { 200, 200 };
            String[] icHeaders = { "Indicateur", "Valeur" };
            y = DrawTableHeader(gfx, 50, y, icCols, icHeaders);
            y = DrawTableRow(gfx, 50, y, icCols,
                new[] { "Ic énergie total", $"{report.TotalIcEnergie:N1} kgCO2eq" }, false);
            y = DrawTableRow(gfx, 50, y, icCols,
                new[] { "Ic énergie / m²", $"{report.TotalIcEnergiePerM2:N1} kgCO2eq/m²" }, true);

            // Warnings
            if (report.Warnings.Count > 0)
            {
                y += 20;
                gfx.DrawString("Avertissements", sectionFont, new XSolidBrush(WarningOrange),
                    new XPoint(50, y));
                y += 15;
                var warnFont = new XFont("Arial", 9, XFontStyle.Regular);
                foreach (var w in report.Warnings)
                {
                    gfx.DrawString($"• {TruncateString(w, 90)}", warnFont, new XSolidBrush(TextSecondary),
                        new XPoint(60, y));
                    y += 14;
                }
            }

            DrawPageFooter(gfx, page);
        }

        /// <summary>
        /// Landscape page; the lot table and the summary table below it both paginate.
        /// </summary>
        private void CreateCarbonLotsPage(PdfDocument document, CarbonEstimationReport report)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            page.Orientation = PdfSharpCore.PageOrientation.Landscape;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;

            DrawPageHeader(gfx, pageWidth, "Ventilation carbone par lot RE2020 — Détail ACV");

            double y = 80;
            var sectionFont = new XFont("Arial", 13, XFontStyle.Bold);
            gfx.DrawString("Tableau par lots avec modules ACV (kgCO2eq)", sectionFont,
                new XSolidBrush(NavyPrimary), new XPoint(30, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 30, y, 380, y);
            y += 15;

            double[] colWidths = { 60, 120, 90, 70, 70, 80, 70, 80, 50 };
            string[] headers = { "Lot", "Nom", "A1-A3", "A4", "A5", "C1-C4", "D", "Total", "Élém." };
            y = DrawTableHeader(gfx, 30, y, colWidths, headers);

            // The lot table and its total row are drawn only when lot ACV summaries exist.
            // Otherwise a placeholder line is shown instead.
            if (report.LotAcvSummaries != null && report.LotAcvSummaries.Count > 0)
            {
                int rIdx = 0;
                foreach (var lot in report.LotAcvSummaries)
                {
                    // A lot without an ACV breakdown shows "—" in every module column, but keeps
                    // its element count.
                    var ab = lot.AcvBreakdown;
                    var values = new[]
                    {
                        lot.LotId,
                        TruncateString(lot.LotName, 18),
                        ab != null ? ab.A1A3.ToString("N1") : "—",
                        ab != null ? ab.A4.ToString("N1") : "—",
                        ab != null ? ab.A5.ToString("N1") : "—",
                        ab != null ? ab.C1C4.ToString("N1") : "—",
                        ab != null ? ab.D.ToString("N1") : "—",
                        ab != null ? ab.Total.ToString("N1") : "—",
                        lot.ElementCount.ToString()
                    };
                    y = DrawTableRow(gfx, 30, y, colWidths, values, rIdx % 2 == 0);
                    rIdx++;

                    if (y > page.Height.Point - 80)
                    {
                        DrawPageFooter(gfx, page);
                        page = document.AddPage();
                        page.Size = PdfSharpCore.PageSize.A4;
                        page.Orientation = PdfSharpCore.PageOrientation.Landscape;
                        gfx = XGraphics.FromPdfPage(page);
                        pageWidth = page.Width.Point;
                        DrawPageHeader(gfx, pageWidth, "Ventilation carbone par lot RE2020 (suite)");
                        y = 80;
                        y = DrawTableHeader(gfx, 30, y, colWidths, headers);
                    }
                }

                // Total row
                var accTotal = report.AcvTotals;
                if (accTotal != null)
                {
                    var totalVals = new[]
                    {
                        "", "TOTAL",
                        accTotal.A1A3.ToString("N1"),
                        accTotal.A4.ToString("N1"),
                        accTotal.A5.ToString("N1"),
                        accTotal.C1C4.ToString("N1"),
                        accTotal.D.ToString("N1"),
                        accTotal.Total.ToString("N1"),
                        report.Lines.Sum(l => l.ElementCount).ToString()
                    };
                    y = DrawTableRow(gfx, 30, y, colWidths, totalVals, false, true);
                }
            }
            else
            {
                var emptyFont = new XFont("Arial", 11, XFontStyle.Italic);
                gfx.DrawString("Aucune donnée de lot disponible.", emptyFont,
                    new XSolidBrush(TextSecondary), new XPoint(40, y));
            }

            // Resume par lot avec % du total
            y += 30;
            if (y > page.Height.Point - 120)
            {
                DrawPageFooter(gfx, page);
                page = document.AddPage();
                page.Size = PdfSharpCore.PageSize.A4;
                page.Orientation = PdfSharpCore.PageOrientation.Landscape;
                gfx = XGraphics.FromPdfPage(page);
                pageWidth = page.Width.Point;
                DrawPageHeader(gfx, pageWidth, "Ventilation carbone par lot RE2020 (suite)");
                y = 80;
            }
            gfx.DrawString("Résumé par lot (% du total)", sectionFont, new XSolidBrush(NavyPrimary),
                new XPoint(30, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 30, y, 260, y);
            y += 15;

            // The summary table continues from wherever the lot table ended and goes on to new pages when needed.
            if (report.LotSummaries != null && report.LotSummaries.Count > 0)
            {
                double[] summaryCols = { 60, 140, 100, 80, 60 };
                string[] summaryHeaders = { "Lot", "Nom", "kgCO2eq", "% total", "Élém." };
                y = DrawTableHeader(gfx, 30, y, summaryCols, summaryHeaders);

                int sIdx = 0;
                foreach (var lot in report.LotSummaries)
                {
                    var values = new[]
                    {
                        lot.LotId,
                        TruncateString(lot.LotName, 22),
                        lot.TotalCarbon.ToString("N1"),
                        $"{lot.PercentOfTotal:N1}%",
                        lot.ElementCount.ToString()
                    };
                    y = DrawTableRow(gfx, 30, y, summaryCols, values, sIdx % 2 == 0);
                    sIdx++;

                    if (y > page.Height.Point - 80)
                    {
                        DrawPageFooter(gfx, page);
                        page = document.AddPage();
                        page.Size = PdfSharpCore.PageSize.A4;
                        page.Orientation = PdfSharpCore.PageOrientation.Landscape;
                        gfx = XGraphics.FromPdfPage(page);
                        pageWidth = page.Width.Point;
                        DrawPageHeader(gfx, pageWidth, "Ventilation carbone par lot RE2020 (suite)");
                        y = 80;
                        y = DrawTableHeader(gfx, 30, y, summaryCols, summaryHeaders);
                    }
                }
            }

            DrawPageFooter(gfx, page);
        }

        /// <summary>
        /// Three charts: Ic bars, lot bars (paginated) and a stacked ACV bar drawn only when space
        /// remains.
        /// </summary>
        private void CreateCarbonChartsPage(PdfDocument document, CarbonEstimationReport report)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;

            DrawPageHeader(gfx, pageWidth, "Graphiques carbone — Ic construction vs Ic énergie");

            double y = 80;
            var sectionFont = new XFont("Arial", 13, XFontStyle.Bold);
            var labelFont = new XFont("Arial", 10, XFontStyle.Regular);
            var barFont = new XFont("Arial", 10, XFontStyle.Bold);
            var smallFont = new XFont("Arial", 9, XFontStyle.Regular);

            // ── Front 1: Ic construction vs Ic énergie bar chart ──
            gfx.DrawString("Comparaison Ic construction vs Ic énergie (kgCO2eq/m²)", sectionFont,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 420, y);
            y += 20;

            // The scale is the larger of the two absolute Ic values, with a floor of 1. With both
            // values at zero, this avoids a division by zero and draws empty bars.
            double maxVal = Math.Max(Math.Max(Math.Abs(report.TotalIcPerM2), Math.Abs(report.TotalIcEnergiePerM2)), 1);
            double barMaxWidth = 320;
            double barX = 170;
            double barHeight = 28;

            // Ic construction bar
            gfx.DrawString("Ic construction", labelFont, new XSolidBrush(TextPrimary), new XPoint(50, y + 8));
            // The bar width is proportional to the scale. For example, 400 against a maximum of
            // 800 gives 160 of the 320pt.
            double wConstruction = (Math.Abs(report.TotalIcPerM2) / maxVal) * barMaxWidth;
            gfx.DrawRectangle(new XSolidBrush(AccentBlue), barX, y, wConstruction, barHeight);
            gfx.DrawString($"{report.TotalIcPerM2:N1}", barFont, XBrushes.White,
                new XRect(barX, y, wConstruction, barHeight), XStringFormats.Center);
            y += barHeight + 10;

            // Ic énergie bar
            gfx.DrawString("Ic énergie", labelFont, new XSolidBrush(TextPrimary), new XPoint(50, y + 8));
            double wEnergie = (Math.Abs(report.TotalIcEnergiePerM2) / maxVal) * barMaxWidth;
            gfx.DrawRectangle(new XSolidBrush(WarningOrange), barX, y, wEnergie, barHeight);
            gfx.DrawString($"{report.TotalIcEnergiePerM2:N1}", barFont, XBrushes.White,
                new XRect(barX, y, wEnergie, barHeight), XStringFormats.Center);
            y += barHeight + 10;

            // Seuil RE2020 marker
            if (report.RE2020Threshold > 0)
            {
                // The threshold is placed on the same scale as the bars. It is drawn only if it
                // falls within 20pt past the longest bar. A threshold far above both values is
                // left out.
                double seuilX = barX + (report.RE2020Threshold / maxVal) * barMaxWidth;
                if (seuilX <= barX + barMaxWidth + 20)
                {
                    // The vertical line covers both bars. It starts above the first bar (two bar
                    // heights plus gaps) and ends at the current y.
                    gfx.DrawLine(new XPen(ErrorRed, 2), seuilX, y - barHeight * 2 - 30, seuilX, y);
                    gfx.DrawString($"Seuil {report.RE2020Threshold:N0}", smallFont,
                        new XSolidBrush(ErrorRed), new XPoint(seuilX + 4, y - barHeight * 2 - 30));
                }
            }

            y += 30;

            // ── Front 2: Carbone par lot bar chart ──
            gfx.DrawString("Répartition carbone par lot RE2020 (kgCO2eq)", sectionFont,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 380, y);
            y += 20;

            if (report.LotSummaries != null && report.LotSummaries.Count > 0)
            {
                // The scale is the largest absolute lot carbon, so the biggest lot fills the full
                // 320pt.
                double maxLotCarbon = report.LotSummaries.Max(l => Math.Abs(l.TotalCarbon));
                // If every lot is zero, a scale of 1 keeps the widths at 0 instead of NaN.
                if (maxLotCarbon <= 0) maxLotCarbon = 1;

                XColor[] chartColors = new[]
                {
                    XColor.FromArgb(255, 45, 111, 168),
                    XColor.FromArgb(255, 14, 146, 94),
                    XColor.FromArgb(255, 232, 111, 37),
                    XColor.FromArgb(255, 209, 51, 64),
                    XColor.FromArgb(255, 139, 92, 246),
                    XColor.FromArgb(255, 59, 130, 246),
                    XColor.FromArgb(255, 20, 184, 166),
                    XColor.FromArgb(255, 100, 116, 139),
                };

                int cIdx = 0;
                foreach (var lot in report.LotSummaries)
                {
                    string label = $"{lot.LotId} — {TruncateString(lot.LotName, 18)}";
                    gfx.DrawString(label, smallFont, new XSolidBrush(TextPrimary),
                        new XPoint(50, y + 6));

                    double wLot = (Math.Abs(lot.TotalCarbon) / maxLotCarbon) * barMaxWidth;
                    // Colours repeat every 8 lots.
                    var color = chartColors[cIdx % chartColors.Length];
                    gfx.DrawRectangle(new XSolidBrush(color), barX, y, wLot, 20);

                    string valStr = $"{lot.TotalCarbon:N0} ({lot.PercentOfTotal:N1}%)";
                    gfx.DrawString(valStr, smallFont, new XSolidBrush(TextPrimary),
                        new XPoint(barX + wLot + 6, y + 6));

                    y += 26;
                    cIdx++;

                    if (y > page.Height.Point - 80)
                    {
                        DrawPageFooter(gfx, page);
                        page = document.AddPage();
                        page.Size = PdfSharpCore.PageSize.A4;
                        gfx = XGraphics.FromPdfPage(page);
                        pageWidth = page.Width.Point;
                        DrawPageHeader(gfx, pageWidth, "Graphiques carbone (suite)");
                        y = 80;
                    }
                }
            }

            // ── Front 3: Stacked bar ACV totals ──
            y += 25;
            if (report.AcvTotals != null)
            {
                var acv = report.AcvTotals;
                // Vérifier qu'il reste assez de place (~140pt: titre + barre + légende)
                if (y < page.Height.Point - 160)
                {
                    gfx.DrawString("Répartition par module ACV (% du total)", sectionFont,
                        new XSolidBrush(NavyPrimary), new XPoint(50, y));
                    y += 8;
                    gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 340, y);
                    y += 20;

                    double absTotal = Math.Abs(acv.Total);
                    if (absTotal > 0)
                    {
                        var moduleStats = new[]
                        {
                            new { Name = "A1-A3", Value = acv.A1A3, Color = XColor.FromArgb(255, 45, 111, 168) },
                            new { Name = "A4", Value = acv.A4, Color = XColor.FromArgb(255, 14, 146, 94) },
                            new { Name = "A5", Value = acv.A5, Color = XColor.FromArgb(255, 232, 111, 37) },
                            new { Name = "C1-C4", Value = acv.C1C4, Color = XColor.FromArgb(255, 209, 51, 64) },
                            new { Name = "D", Value = acv.D, Color = XColor.FromArgb(255, 139, 92, 246) },
                        };

                        // Draw horizontal stacked bar
                        double stackX = 50;
                        double stackWidth = barMaxWidth + 120;
                        double stackHeight = 30;

                        foreach (var ms in moduleStats)
                        {
                            // Each segment is sized by its absolute share of |Total|. Because of
                            // that, and because of the minimum width below, the segments together
                            // may not add up to exactly stackWidth.
                            double w = (Math.Abs(ms.Value) / absTotal) * stackWidth;
                            // A 2pt minimum keeps modules with a zero or tiny share visible as a
                            // sliver.
                            if (w < 2) w = 2;
                            gfx.DrawRectangle(new XSolidBrush(ms.Color), stackX, y, w, stackHeight);
                            // The module name is written only in segments wider than 30pt, where
                            // it fits.
                            if (w > 30)
                            {
                                gfx.DrawString(ms.Name, smallFont, XBrushes.White,
                                    new XRect(stackX, y, w, stackHeight), XStringFormats.Center);
                            }
                            stackX += w;
                        }

                        y += stackHeight + 10;

                        // Legend
                        double legX = 50;
                        foreach (var ms in moduleStats)
                        {
                            double pct = absTotal > 0 ? Math.Abs(ms.Value) / absTotal * 100 : 0;
                            gfx.DrawRectangle(new XSolidBrush(ms.Color), legX, y, 10, 10);
                            gfx.DrawString($"{ms.Name} ({pct:N1}%)", smallFont, new XSolidBrush(TextPrimary),
                                new XPoint(legX + 14, y + 9));
                            // Legend entries are spaced by a fixed 95pt, so five entries take
                            // 475pt from x = 50.
                            legX += 95;
                        }
                    }
                }
            }

            DrawPageFooter(gfx, page);
        }

        #endregion

        #region Corrections Page
        
        /// <summary>
        /// Summary line, domain table, and suggestion and script tables. The last two paginate at
        /// 80pt.
        /// </summary>
        private void CreateCorrectionsPage(PdfDocument document, AutoCorrectionReport report)
        {
            PdfPage page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;

            DrawPageHeader(gfx, pageWidth, "Suggestions de correction automatique");

            double y = 80;
            var sectionFont = new XFont("Arial", 13, XFontStyle.Bold);
            var labelFont = new XFont("Arial", 11, XFontStyle.Regular);
            var boldFont = new XFont("Arial", 11, XFontStyle.Bold);

            // ── Summary ──
            gfx.DrawString($"Suggestions : {report.TotalSuggestions}    |    Éléments concernés : {report.TotalAffectedElements}    |    Scripts : {report.TotalScriptableCorrections}    |    Gain estimé : +{report.EstimatedScoreGain:F1} pts",
                labelFont, new XSolidBrush(TextPrimary), new XPoint(50, y));
            y += 25;

            // ── Domaines ──
            if (report.DomainSummaries.Count > 0)
            {
                gfx.DrawString("Résumé par domaine", sectionFont, new XSolidBrush(NavyPrimary), new XPoint(50, y));
                y += 8;
                gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 260, y);
                y += 15;

                double[] domainCols = { 120, 80, 80, 80, 80 };
                string[] domainHeaders = { "Domaine", "Suggestions", "Éléments", "Scripts", "Gain" };
                y = DrawTableHeader(gfx, 50, y, domainCols, domainHeaders);

                int dIdx = 0;
                foreach (var ds in report.DomainSummaries)
                {
                    var vals = new[]
                    {
                        TruncateString(ds.Domain, 18),
                        ds.SuggestionCount.ToString(),
                        ds.AffectedElements.ToString(),
                        ds.ScriptableCount.ToString(),
                        $"+{ds.EstimatedScoreGain:F1}"
                    };
                    y = DrawTableRow(gfx, 50, y, domainCols, vals, dIdx % 2 == 0);
                    dIdx++;
                }

                y += 15;
            }

            // ── Détail des suggestions ──
            if (report.Suggestions.Count > 0)
            {
                gfx.DrawString("Détail des corrections suggérées", sectionFont, new XSolidBrush(NavyPrimary), new XPoint(50, y));
                y += 8;
                gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 320, y);
                y += 15;

                double[] sugCols = { 25, 60, 75, 200, 50, 50, 40 };
                string[] sugHeaders = { "#", "Sévérité", "Domaine", "Correction", "Élém.", "Type", "Gain" };
                y = DrawTableHeader(gfx, 40, y, sugCols, sugHeaders);

                int rIdx = 0;
                foreach (var sug in report.Suggestions)
                {
                    var vals = new[]
                    {
                        sug.Priority.ToString(),
                        TruncateString(sug.Severity, 9),
                        TruncateString(sug.Domain, 11),
                        TruncateString(sug.Title, 35),
                        sug.AffectedCount.ToString(),
                        TruncateString(sug.CorrectionType, 7),
                        $"+{sug.EstimatedScoreGain:F1}"
                    };
                    y = DrawTableRow(gfx, 40, y, sugCols, vals, rIdx % 2 == 0);
                    rIdx++;

                    if (y > page.Height.Point - 80)
                    {
                        DrawPageFooter(gfx, page);
                        page = document.AddPage();
                        page.Size = PdfSharpCore.PageSize.A4;
                        gfx = XGraphics.FromPdfPage(page);
                        pageWidth = page.Width.Point;
                        DrawPageHeader(gfx, pageWidth, "Corrections suggérées (suite)");
                        y = 80;
                        y = DrawTableHeader(gfx, 40, y, sugCols, sugHeaders);
                    }
                }

                y += 15;
            }

            // ── Scripts ──
            if (report.Scripts.Count > 0)
            {
                // Scripts start a new page when less than 120pt is left, so the title is not
                // stranded at the bottom.
                if (y > page.Height.Point - 120)
                {
                    DrawPageFooter(gfx, page);
                    page = document.AddPage();
                    page.Size = PdfSharpCore.PageSize.A4;
                    gfx = XGraphics.FromPdfPage(page);
                    pageWidth = page.Width.Point;
                    DrawPageHeader(gfx, pageWidth, "Scripts de correction disponibles");
                    y = 80;
                }

                gfx.DrawString("Scripts de correction disponibles", sectionFont, new XSolidBrush(NavyPrimary), new XPoint(50, y));
                y += 8;
                gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 330, y);
                y += 15;

                double[] sCols = { 120, 60, 60, 250 };
                string[] sHeaders = { "Script", "Format", "Éléments", "Description" };
                y = DrawTableHeader(gfx, 50, y, sCols, sHeaders);

                int rIdx = 0;
                foreach (var script in report.Scripts)
                {
                    var vals = new[]
                    {
                        TruncateString(script.ScriptId, 18),
                        script.ScriptFormat ?? "Python",
                        script.TargetElementCount.ToString(),
                        TruncateString(script.Description, 40)
                    };
                    y = DrawTableRow(gfx, 50, y, sCols, vals, rIdx % 2 == 0);
                    rIdx++;

                    if (y > page.Height.Point - 80)
                    {
                        DrawPageFooter(gfx, page);
                        page = document.AddPage();
                        page.Size = PdfSharpCore.PageSize.A4;
                        gfx = XGraphics.FromPdfPage(page);
                        pageWidth = page.Width.Point;
                        DrawPageHeader(gfx, pageWidth, "Scripts de correction (suite)");
                        y = 80;
                        y = DrawTableHeader(gfx, 50, y, sCols, sHeaders);
                    }
                }
            }

            DrawPageFooter(gfx, page);
        }

        #endregion
        
        #region Drawing Helpers
        
        private void DrawPageHeader(XGraphics gfx, double pageWidth, string title)
        {
            // Top accent bar
            gfx.DrawRectangle(new XSolidBrush(NavyPrimary), 0, 0, pageWidth, 4);
            
            // Title
            var font = new XFont("Arial", 16, XFontStyle.Bold);
            gfx.DrawString(title, font, new XSolidBrush(NavyPrimary),
                new XPoint(50, 40));
            
            // Underline
            gfx.DrawLine(new XPen(BorderColor, 1), 50, 50, pageWidth - 50, 50);
        }
        
        private void DrawPageFooter(XGraphics gfx, PdfPage page)
        {
            double pageWidth = page.Width.Point;
            double pageHeight = page.Height.Point;
            
            var font = new XFont("Arial", 8, XFontStyle.Regular);
            
            // Bottom line
            gfx.DrawLine(new XPen(BorderColor, 0.5), 50, pageHeight - 35, pageWidth - 50, pageHeight - 35);
            
            // Left: MelriLix branding
            gfx.DrawString($"MelriLix — Page {page.Owner.PageCount}",
                font, new XSolidBrush(TextSecondary),
                new XPoint(50, pageHeight - 22));
            
            // Right: Date
            string dateStr = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            gfx.DrawString(dateStr, font, new XSolidBrush(TextSecondary),
                new XRect(0, pageHeight - 22, pageWidth - 50, 12), XStringFormats.TopRight);
        }
        
        private void DrawKpiCard(XGraphics gfx, double x, double y, double w, double h,
            string label, string value, XColor accentColor)
        {
            // Card background
            gfx.DrawRoundedRectangle(new XSolidBrush(XColors.White), x, y, w, h, 4, 4);
            gfx.DrawRoundedRectangle(new XPen(BorderColor, 1), x, y, w, h, 4, 4);
            
            // Accent line at top
            gfx.DrawRectangle(new XSolidBrush(accentColor), x + 1, y + 1, w - 2, 3);
            
            var labelFont = new XFont("Arial", 9, XFontStyle.Regular);
            var valueFont = new XFont("Arial", 20, XFontStyle.Bold);
            
            gfx.DrawString(label, labelFont, new XSolidBrush(TextSecondary),
                new XRect(x, y + 14, w, 14), XStringFormats.Center);
            
            gfx.DrawString(value, valueFont, new XSolidBrush(accentColor),
                new XRect(x, y + 30, w, 30), XStringFormats.Center);
        }
        
        private double DrawTableHeader(XGraphics gfx, double x, double y, double[] colWidths, string[] headers)
        {
            double totalWidth = 0;
            foreach (double cw in colWidths) totalWidth += cw;
            
            // Header background
            gfx.DrawRectangle(new XSolidBrush(HeaderBg), x, y, totalWidth, 20);
            gfx.DrawLine(new XPen(BorderColor, 1), x, y + 20, x + totalWidth, y + 20);
            
            var headerFont = new XFont("Arial", 9, XFontStyle.Bold);
            
            double currentX = x;
            // Only as many headers as there are columns are drawn.
            for (int i = 0; i < headers.Length && i < colWidths.Length; i++)
            {
                gfx.DrawString(headers[i], headerFont, new XSolidBrush(TextSecondary),
                    new XRect(currentX + 4, y + 3, colWidths[i] - 8, 16),
                    XStringFormats.CenterLeft);
                currentX += colWidths[i];
            }
            
            // The header is a fixed 20pt band. The returned y is where the first row starts.
            return y + 20;
        }
        
        private double DrawTableRow(XGraphics gfx, double x, double y, double[] colWidths, string[] values,
            bool isAlt, bool isBold = false, int statusCol = -1, bool isError = false)
        {
            double totalWidth = 0;
            foreach (double cw in colWidths) totalWidth += cw;
            
            if (isAlt)
                gfx.DrawRectangle(new XSolidBrush(RowAltBg), x, y, totalWidth, 18);
            
            gfx.DrawLine(new XPen(BorderColor, 0.3), x, y + 18, x + totalWidth, y + 18);
            
            var rowFont = new XFont("Arial", 9, isBold ? XFontStyle.Bold : XFontStyle.Regular);
            double currentX = x;
            
            // Extra values beyond the column count are not drawn, and missing values leave their
            // cells empty.
            for (int i = 0; i < values.Length && i < colWidths.Length; i++)
            {
                var brush = new XSolidBrush(TextPrimary);
                // statusCol defaults to −1, which matches no column, so every cell stays in the
                // primary colour.
                if (i == statusCol)
                    brush = new XSolidBrush(isError ? ErrorRed : SuccessGreen);
                
                gfx.DrawString(values[i] ?? "", rowFont, brush,
                    new XRect(currentX + 4, y + 2, colWidths[i] - 8, 14),
                    XStringFormats.CenterLeft);
                currentX += colWidths[i];
            }
            
            // Every row is a fixed 18pt. Callers chain the returned y into the next row.
            return y + 18;
        }
        
        private static string TruncateString(string s, int maxLen)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The result is at most maxLen characters: maxLen − 1 characters plus "…". maxLen must
            // be at least 1, or Substring throws. Null or empty input returns "".
            return s.Length <= maxLen ? s : s.Substring(0, maxLen - 1) + "…";
        }

        /// <summary>
        /// Formate le type de surface de référence pour l'affichage
        /// </summary>
        private static string FormatReferenceAreaType(ReferenceAreaType areaType)
        {
            // Any value other than SHON_RT and SU is shown as "non spécifié".
            switch (areaType)
            {
                case ReferenceAreaType.SHON_RT:
                    return "SHON_RT";
                case ReferenceAreaType.SU:
                    return "SU";
                default:
                    return "non spécifié";
            }
        }
        
        private static string GetUnitForParameter(string parameter)
        {
            // Matching is by lower-case substring, tested in this order. A name holding both
            // "area" and "count" gets m². A name matching none gets an empty unit.
            string p = (parameter ?? "").ToLower();
            if (p.Contains("area")) return "m²";
            if (p.Contains("volume")) return "m³";
            if (p.Contains("length")) return "m";
            if (p.Contains("count")) return "unité";
            return "";
        }
        
        private static string GetCustomField(ProjectInfo projectInfo, string key, string defaultValue)
        {
            // Falls back to the default when the project, the custom fields or the value is null
            // or empty.
            if (projectInfo == null || projectInfo.CustomFields == null) return defaultValue;
            if (projectInfo.CustomFields.TryGetValue(key, out string value) && !string.IsNullOrEmpty(value))
                return value;
            return defaultValue;
        }
        
        #endregion
    }
}
