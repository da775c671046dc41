/*
 * Builds a multi-page A4 PDF report of carbon indicators from a CarbonEstimationReport with
 * PdfSharpCore, then fingerprints the saved file and records it. GenerateCertifiedReport draws the
 * pages in a fixed order. Each page-building method adds its own page and uses the shared header,
 * footer, table, card and text-wrapping helpers, which advance or return a running vertical
 * position. Only after document.Save does it read the file back to compute a SHA-256 hex digest
 * and an HMAC-SHA256 signature. It then writes a JSON manifest beside the PDF and appends an entry
 * to a history file in the per-user application data folder. VerifyReportIntegrity,
 * GetReportHistory and RemoveHistoryEntry work on that history file and on the digests it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Service de génération de rapports RE2020 certifiés.
    /// 
    /// Produit un document PDF réglementaire structuré pour les bureaux d'études,
    /// les contrôleurs techniques et les maîtres d'ouvrage, avec :
    /// - Page de garde certifiée avec identifiant unique
    /// - Informations projet détaillées
    /// - Indicateurs RE2020 complets (Ic construction, Ic énergie, seuils 2022-2031)
    /// - Conformité réglementaire avec graphique du verdict
    /// - Ventilation par lot Re2020 (Lot2 à Lot8)
    /// - Détail par matériau avec facteurs d'émission FDES
    /// - Traçabilité et avertissements légaux
    /// - Hash d'intégrité SHA-256 (preuve de non-altération du document)
    /// - Signature d'intégrité HMAC-SHA256 (signature logicielle interne)
    /// - Manifeste d'audit JSON associé
    /// 
    /// Note eIDAS : la signature HMAC-SHA256 fournie est une signature d'intégrité
    /// interne au logiciel — elle vérifie qu'un document n'a pas été modifié
    /// depuis sa génération. Elle ne constitue PAS une signature électronique
    /// qualifiée au sens du règlement eIDAS. Pour une valeur probante juridique
    /// opposable à des tiers, utiliser un prestataire tiers de signature qualifiée
    /// (ex : Yousign, DocuSign, Universign) sur le PDF généré.
    /// </summary>
    public class Re2020CertifiedReportService : IRe2020CertifiedReportService
    {
        /// <summary>
        /// Receives an info line on success, errors from generation and verification, and warnings
        /// when the history file cannot be written.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// JSON array of history entries, read whole and rewritten whole on every change. It is
        /// shared by every report this user generates, whatever output path each one used.
        /// </summary>
        private readonly string _historyPath;
        /// <summary>
        /// Created in the constructor and used in the shown code only to locate the history file;
        /// the PDF and its manifest go wherever outputPath points.
        /// </summary>
        private readonly string _reportsDir;

        /// <summary>
        /// Fixed opaque palette used by every page: navy for banners and section titles, accent
        /// blue for underlines and the RE2020 badge, green and red for verdicts and status cells,
        /// orange for warnings, two text greys, and light fills for table headers, borders,
        /// alternate rows and the compliant verdict box.
        /// </summary>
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
        private static readonly XColor CertifiedBg = XColor.FromArgb(255, 232, 245, 233);

        /// <summary>Clé HMAC interne pour la signature d'intégrité logicielle du rapport.</summary>
        private static readonly byte[] HmacKey = Encoding.UTF8.GetBytes("<HMAC_INTEGRITY_KEY>");

        /// <summary>
        /// Computes the storage paths once and creates the folder up front, so later history writes
        /// do not meet a missing directory. CreateDirectory does nothing when the folder already
        /// exists; an IO error here propagates out of the constructor instead of being logged.
        /// </summary>
        public Re2020CertifiedReportService(ILogger logger)
        {
            _logger = logger;
            _reportsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MelriLix", "Reports");
            _historyPath = Path.Combine(_reportsDir, "re2020_history.json");
            Directory.CreateDirectory(_reportsDir);
        }

        /// <summary>
        /// Draws the pages, saves the PDF, hashes and signs the saved bytes, writes the manifest
        /// and appends to the history, in that order. The hash depends on the finished file, so
        /// these steps cannot be reordered. Callers get a result object rather than an exception,
        /// with Success false and an ErrorMessage on any failure. A null options object means
        /// default project info and every optional page included.
        /// </summary>
        public Re2020CertifiedReportResult GenerateCertifiedReport(
            string outputPath,
            CarbonEstimationReport carbonReport,
            Re2020CertifiedReportOptions options)
        {
            // Both input checks sit before the try block, so these two failures return at once and
            // are never logged.
            if (carbonReport == null)
                return new Re2020CertifiedReportResult { Success = false, ErrorMessage = "Rapport carbone non disponible" };

            if (string.IsNullOrEmpty(outputPath))
                return new Re2020CertifiedReportResult { Success = false, ErrorMessage = "Chemin de sortie non spécifié" };

            // One catch covers everything from building the document to appending history. Any
            // exception becomes Success = false with the exception's message. If the failure comes
            // after the save, the PDF, and possibly the manifest, are already on disk even though
            // the result reports failure.
            try
            {
                // When options or its ProjectInfo is null, an empty info object is used, so every
                // project field below falls back to its dash or default text.
                var projectInfo = options?.ProjectInfo ?? new Re2020ProjectInfo();
                // Takes the first 12 characters of the GUID's 32-character hex form ("N" has no
                // dashes) and uppercases them. The result is a 12-character uppercase hex ID that
                // appears on the cover, the conclusion footer, the manifest and the history.
                var reportId = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
                // Local time is printed on the pages and in the conclusion, while the UTC value
                // feeds the traceability page and the manifest. These are two separate clock
                // reads.
                var generatedAt = DateTime.Now;
                var generatedAtUtc = DateTime.UtcNow;
                // Null, empty or "Auto" picks the version from the generation date. Any other text
                // is used as given in titles, in threshold lookups and in the compliance-table
                // marker.
                var targetVersion = ResolveRe2020Version(options?.TargetRe2020Version, generatedAt);

                // ---- 1. Créer le document PDF ----
                var document = new PdfDocument();
                // Document properties. Author falls back to the operating-system user name when no
                // auditor is given, the same fallback used for the manifest's GeneratedBy.
                document.Info.Title = "Rapport RE2020 Certifié — Estimation Carbone ACV";
                document.Info.Author = projectInfo.AuditorName ?? Environment.UserName;
                document.Info.Subject = $"Rapport réglementaire RE2020 {targetVersion} — Ic construction & Ic énergie";
                document.Info.Creator = "MelriLix v1.0";
                document.Info.Keywords = "RE2020, carbone, ACV, FDES, INIES, Ic construction, conformité";

                // ---- 2. Page de garde certifiée ----
                CreateRe2020CoverPage(document, carbonReport, projectInfo, reportId, generatedAt, targetVersion);

                // ---- 3. Page informations projet ----
                CreateProjectInfoPage(document, carbonReport, projectInfo, targetVersion);

                // ---- 4. Page indicateurs RE2020 ----
                CreateIndicatorsPage(document, carbonReport, targetVersion);

                // ---- 5. Page conformité ----
                CreateCompliancePage(document, carbonReport, targetVersion);

                // ---- 6. Page ventilation par lot ----
                if (options == null || options.IncludeLotDetail)
                    CreateLotDetailPage(document, carbonReport);

                // ---- 7. Page ACV module breakdown ----
                if (options == null || options.IncludeAcvBreakdown)
                    CreateAcvBreakdownPage(document, carbonReport);

                // ---- 8. Page détail matériaux ----
                if (options == null || options.IncludeMaterialDetail)
                    CreateMaterialDetailPage(document, carbonReport);

                // ---- 9. Page traçabilité ----
                if (options == null || options.IncludeTraceability)
                    CreateTraceabilityPage(document, carbonReport, reportId, generatedAtUtc);

                // ---- 10. Page conclusion ----
                CreateConclusionPage(document, carbonReport, projectInfo, targetVersion, reportId, generatedAt);

                // ---- 11. Sauvegarder le PDF ----
                document.Save(outputPath);

                // ---- 12. Calculer le hash SHA-256 + signature HMAC-SHA256 du fichier ----
                // SHA-256 : preuve d'intégrité que le document n'a pas été modifié depuis
                //           sa génération (recalculable par le destinataire).
                var pdfBytes = File.ReadAllBytes(outputPath);
                // The digests cover the bytes actually written, so they describe the final file.
                // They cannot be printed inside the PDF, because changing the PDF would change its
                // hash; that is why the traceability page points readers to the manifest instead.
                var documentHash = ComputeSha256Hash(pdfBytes);
                // HMAC-SHA256 yields 32 bytes, which Base64 encodes as a 44-character string.
                var signatureBase64 = ComputeHmacSignature(pdfBytes);

                // ---- 13. Sauvegarder le manifeste JSON à côté du PDF ----
                var metadata = new Re2020CertifiedReportMetadata
                {
                    ReportId = reportId,
                    GeneratedAt = generatedAt,
                    GeneratedAtUtc = generatedAtUtc,
                    GeneratedBy = projectInfo.AuditorName ?? Environment.UserName,
                    SoftwareVersion = "1.0.0",
                    DocumentHash = documentHash,
                    HashAlgorithm = "SHA-256",
                    SignatureBase64 = signatureBase64,
                    SignatureAlgorithm = "HMAC-SHA256",
                    SignatureValid = true,
                    TimestampIso8601 = generatedAtUtc.ToString("o"),
                    EidasLevel = "Signature d'intégrité interne (HMAC-SHA256)"
                };

                // ChangeExtension replaces only the last extension: "out/projet.pdf" becomes
                // "out/projet.re2020.json". An existing manifest with that name is overwritten.
                var manifestPath = Path.ChangeExtension(outputPath, ".re2020.json");
                // Compliance is computed again through Re2020Versions with the resolved version,
                // the same call the pages use, so the manifest verdict matches the one printed in
                // the PDF.
                var manifest = JsonConvert.SerializeObject(new
                {
                    Metadata = metadata,
                    Indicators = new
                    {
                        IcConstruction = carbonReport.TotalIcPerM2,
                        IcEnergie = carbonReport.TotalIcEnergiePerM2,
                        IsCompliant = Re2020Versions.IsCompliantForVersion(targetVersion, carbonReport.Compliance),
                        BuildingType = carbonReport.Compliance?.BuildingType,
                        ReferenceArea = carbonReport.ReferenceArea,
                        Re2020Version = targetVersion
                    }
                }, Formatting.Indented);
                // Written after the PDF has been hashed, so the manifest is not part of the hashed
                // bytes and editing it does not change DocumentHash.
                File.WriteAllText(manifestPath, manifest, Encoding.UTF8);

                // ---- 14. Enregistrer dans l'historique ----
                var historyEntry = new Re2020ReportHistoryEntry
                {
                    ReportId = reportId,
                    GeneratedAt = generatedAt,
                    FilePath = outputPath,
                    ProjectName = projectInfo.ProjectName ?? "—",
                    BuildingType = carbonReport.Compliance?.BuildingType ?? "—",
                    IcPerM2 = carbonReport.TotalIcPerM2,
                    IsCompliant = Re2020Versions.IsCompliantForVersion(targetVersion, carbonReport.Compliance),
                    Re2020Version = targetVersion,
                    DocumentHash = documentHash,
                    SignatureValid = true,
                    FileSizeBytes = pdfBytes.Length
                };
                // AppendHistory and SaveHistory catch their own errors and only log warnings, so a
                // history that cannot be written does not turn a generated report into a failed
                // result.
                AppendHistory(historyEntry);

                // ---- 15. Résultat ----
                var result = new Re2020CertifiedReportResult
                {
                    Success = true,
                    FilePath = outputPath,
                    Metadata = metadata,
                    ReportSizeBytes = pdfBytes.Length
                };

                // Logs only the first 16 of the 64 hex characters of the digest.
                _logger.Info($"Rapport RE2020 certifié généré : {outputPath} (ID={reportId}, hash={documentHash.Substring(0, 16)}…)");
                return result;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log; the caller receives only its message.
                _logger.Error($"Erreur génération rapport RE2020 : {ex.Message}", ex);
                return new Re2020CertifiedReportResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Recomputes the SHA-256 of the file and compares it with the expected hex string,
        /// ignoring case, so an uppercase copy of the manifest hash still matches. A missing file,
        /// a null or empty expected hash, or a read error all return false instead of throwing.
        /// Only the hash is compared; the HMAC signature is not checked here.
        /// </summary>
        public bool VerifyReportIntegrity(string pdfFilePath, string expectedHash)
        {
            if (!File.Exists(pdfFilePath) || string.IsNullOrEmpty(expectedHash))
                return false;

            try
            {
                var fileBytes = File.ReadAllBytes(pdfFilePath);
                var actualHash = ComputeSha256Hash(fileBytes);
                return string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                _logger.Error($"Erreur vérification intégrité : {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns entries in file order. A missing file, a JSON "null" or any read or parse error
        /// yields an empty list. Because AppendHistory and RemoveHistoryEntry build on this list,
        /// an unreadable file is replaced on their next save by a list that started empty.
        /// </summary>
        public List<Re2020ReportHistoryEntry> GetReportHistory()
        {
            try
            {
                if (!File.Exists(_historyPath))
                    return new List<Re2020ReportHistoryEntry>();

                var json = File.ReadAllText(_historyPath);
                return JsonConvert.DeserializeObject<List<Re2020ReportHistoryEntry>>(json)
                       ?? new List<Re2020ReportHistoryEntry>();
            }
            catch
            {
                return new List<Re2020ReportHistoryEntry>();
            }
        }

        /// <summary>
        /// Removes every entry whose ID equals reportId by case-sensitive comparison, so duplicates
        /// go together. An unknown ID still rewrites the file unchanged. The PDF and manifest files
        /// themselves stay on disk.
        /// </summary>
        public void RemoveHistoryEntry(string reportId)
        {
            var history = GetReportHistory();
            history.RemoveAll(e => e.ReportId == reportId);
            SaveHistory(history);
        }

        // =====================================================================
        // PAGE DE GARDE CERTIFIÉE RE2020
        // =====================================================================
        private void CreateRe2020CoverPage(PdfDocument document, CarbonEstimationReport report,
            Re2020ProjectInfo projectInfo, string reportId, DateTime generatedAt, string targetVersion)
        {
            // Cover page: a navy banner with titles and a compliance badge, then report
            // identification and a results summary in label/value rows. A preliminary-estimate
            // warning sits near the bottom, above the footer that carries the report ID. Verdict
            // and threshold come from Re2020Versions for targetVersion, so they follow the
            // resolved version rather than a fixed year.
            var page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            var gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;
            double pageHeight = page.Height.Point;

            // Bandeau supérieur - navy
            gfx.DrawRectangle(new XSolidBrush(NavyPrimary), 0, 0, pageWidth, 200);

            // Titre principal
            var fontTitle = new XFont("Arial", 24, XFontStyle.Bold);
            var fontSubtitle = new XFont("Arial", 14, XFontStyle.Regular);
            var fontLabel = new XFont("Arial", 11, XFontStyle.Regular);
            var fontValue = new XFont("Arial", 11, XFontStyle.Bold);
            var fontBadge = new XFont("Arial", 12, XFontStyle.Bold);

            // Titles are centred inside full-width rectangles, all within the 200-point banner
            // drawn just above.
            gfx.DrawString("RAPPORT RE2020 CERTIFIÉ", fontTitle,
                XBrushes.White, new XRect(0, 40, pageWidth, 30), XStringFormats.Center);

            gfx.DrawString("Estimation Carbone — Analyse du Cycle de Vie", fontSubtitle,
                XBrushes.White, new XRect(0, 78, pageWidth, 22), XStringFormats.Center);

            // This line uses white at alpha 200 out of 255, so it reads lighter than the two
            // titles above it.
            gfx.DrawString($"Réglementation Environnementale 2020 — Seuils {targetVersion}", fontSubtitle,
                new XSolidBrush(XColor.FromArgb(200, 255, 255, 255)), new XRect(0, 106, pageWidth, 20), XStringFormats.Center);

            // Badge conformité (centré)
            double badgeY = 140;
            // The badge text and colour come from the same call used by the indicators page, the
            // conclusion, the manifest and the history, so all of them agree.
            bool isCompliant = Re2020Versions.IsCompliantForVersion(targetVersion, report.Compliance);
            string complianceText = isCompliant ? "CONFORME" : "NON CONFORME";
            XColor badgeColor = isCompliant ? SuccessGreen : ErrorRed;
            var badgeWidth = 180.0;
            var badgeHeight = 30.0;
            // Centred horizontally: on an A4 page about 595 points wide, badgeX is about (595 −
            // 180) / 2 ≈ 207.6. The badge spans y 140 to 170, inside the banner.
            var badgeX = (pageWidth - badgeWidth) / 2;

            gfx.DrawRoundedRectangle(new XSolidBrush(badgeColor), badgeX, badgeY, badgeWidth, badgeHeight, 4, 4);
            gfx.DrawString(complianceText, fontBadge, XBrushes.White,
                new XRect(badgeX, badgeY, badgeWidth, badgeHeight), XStringFormats.Center);

            // Informations du rapport
            double infoY = 220;
            var fontSection = new XFont("Arial", 14, XFontStyle.Bold);
            var fontInfo = new XFont("Arial", 9, XFontStyle.Regular);

            gfx.DrawString("Identification du rapport", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(60, infoY));
            // The rule sits 8 points under the section title's baseline, and the first row starts
            // 20 points further down.
            infoY += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 60, infoY, 300, infoY);
            infoY += 20;

            // The UTC line here is converted from the local generation time with ToUniversalTime.
            // It is not the separate UTC reading that the traceability page receives.
            var infoItems = new[]
            {
                new { Label = "N° de rapport :", Value = reportId },
                new { Label = "Date de génération :", Value = generatedAt.ToString("dd/MM/yyyy HH:mm:ss") },
                new { Label = "Horodatage UTC :", Value = generatedAt.ToUniversalTime().ToString("o") },
                new { Label = "Auditeur :", Value = projectInfo.AuditorName ?? Environment.UserName },
                new { Label = "Société :", Value = projectInfo.AuditorCompany ?? "—" },
                new { Label = "Phase du projet :", Value = string.IsNullOrEmpty(projectInfo.ProjectPhase) ? "—" : projectInfo.ProjectPhase },
                new { Label = "Logiciel :", Value = "MelriLix v1.0" },
            };

            // Labels start at x = 80 and values at x = 240, 22 points per row. Values are not
            // truncated, so a long auditor or company name runs toward the right margin.
            foreach (var item in infoItems)
            {
                gfx.DrawString(item.Label, fontLabel, new XSolidBrush(TextSecondary),
                    new XPoint(80, infoY));
                gfx.DrawString(item.Value, fontValue, new XSolidBrush(TextPrimary),
                    new XPoint(240, infoY));
                infoY += 22;
            }

            // Résumé des indicateurs RE2020 sur la page de garde
            infoY += 20;
            gfx.DrawString("Synthèse des résultats", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(60, infoY));
            infoY += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 60, infoY, 280, infoY);
            infoY += 20;

            // Per-version threshold for the building's compliance data. It feeds both the "Seuil"
            // and "Marge" rows.
            var threshold = Re2020Versions.GetThresholdForVersion(targetVersion, report.Compliance);

            // The margin is the threshold minus Ic per m²: a threshold of 640 and an Ic of 590.3
            // give 49.7, and a negative value means the Ic is over the threshold. The threshold
            // uses N0 with no decimals; the other figures use one decimal.
            var summaryItems = new[]
            {
                new { Label = "Ic construction :", Value = $"{report.TotalIcPerM2:N1} kgCO2eq/m²" },
                new { Label = "Ic énergie :", Value = $"{report.TotalIcEnergiePerM2:N1} kgCO2eq/m²" },
                new { Label = "Seuil RE2020 :", Value = $"{threshold:N0} kgCO2eq/m² (version {targetVersion})" },
                new { Label = "Marge :", Value = $"{(threshold - report.TotalIcPerM2):N1} kgCO2eq/m²" },
                new { Label = "Surface référence :", Value = $"{report.ReferenceArea:N1} m² ({FormatAreaType(report.ReferenceAreaType)})" },
                new { Label = "Type de bâtiment :", Value = report.Compliance != null ? report.Compliance.BuildingType : "—" },
            };

            foreach (var item in summaryItems)
            {
                gfx.DrawString(item.Label, fontLabel, new XSolidBrush(TextSecondary),
                    new XPoint(80, infoY));
                gfx.DrawString(item.Value, fontValue, new XSolidBrush(TextPrimary),
                    new XPoint(240, infoY));
                infoY += 22;
            }

            // Avertissement
            double warnY = pageHeight - 100;
            // A fixed 60-point box starting 100 points above the bottom edge. It stays above the
            // footer rule at pageHeight − 35 however tall the blocks above it are.
            gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, 254, 243, 226)), 40, warnY, pageWidth - 80, 60);
            gfx.DrawString("⚠ Estimation préliminaire basée sur des FDES génériques.",
                fontInfo, new XSolidBrush(WarningOrange),
                new XPoint(55, warnY + 14));
            gfx.DrawString("Pour un calcul RE2020 réglementaire officiel, utiliser les FDES exactes de la base INIES.",
                fontInfo, new XSolidBrush(TextSecondary),
                new XPoint(55, warnY + 28));
            gfx.DrawString("Ce document constitue une aide à la décision et ne remplace pas une étude réglementaire certifiée.",
                fontInfo, new XSolidBrush(TextSecondary),
                new XPoint(55, warnY + 42));

            // Only the cover and conclusion pages pass the report ID to the footer; the other
            // pages show only the date.
            DrawRe2020Footer(gfx, page, reportId);
        }

        // =====================================================================
        // PAGE 2 : INFORMATIONS PROJET
        // =====================================================================
        private void CreateProjectInfoPage(PdfDocument document, CarbonEstimationReport report,
            Re2020ProjectInfo projectInfo, string targetVersion)
        {
            // Project identity and calculation parameters, both as label/value listings. The
            // second one is drawn as a two-column table whose rows include the resolved version
            // and the reference area.
            var page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            var gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;

            DrawRe2020PageHeader(gfx, pageWidth, "1. Informations du projet");

            var y = 80.0;
            var fontSection = new XFont("Arial", 13, XFontStyle.Bold);
            var fontLabel = new XFont("Arial", 11, XFontStyle.Regular);
            var fontValue = new XFont("Arial", 11, XFontStyle.Bold);

            gfx.DrawString("Données du projet", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 240, y);
            y += 15;

            // Missing project fields print a dash, except the project name, which prints "Non
            // renseigné". The model path is cut to 60 characters with an ellipsis.
            var projectItems = new[]
            {
                new { Label = "Nom du projet :", Value = projectInfo.ProjectName ?? "Non renseigné" },
                new { Label = "Adresse :", Value = projectInfo.ProjectAddress ?? "—" },
                new { Label = "Maître d'ouvrage :", Value = projectInfo.ClientName ?? "—" },
                new { Label = "N° permis :", Value = projectInfo.PermitNumber ?? "—" },
                new { Label = "Phase :", Value = string.IsNullOrEmpty(projectInfo.ProjectPhase) ? "—" : projectInfo.ProjectPhase },
                new { Label = "Type de bâtiment :", Value = report.Compliance != null ? report.Compliance.BuildingType : "—" },
                new { Label = "Fichier modèle :", Value = TruncateString(report.ModelPath ?? "—", 60) },
            };

            foreach (var item in projectItems)
            {
                gfx.DrawString(item.Label, fontLabel, new XSolidBrush(TextSecondary),
                    new XPoint(70, y));
                gfx.DrawString(item.Value, fontValue, new XSolidBrush(TextPrimary),
                    new XPoint(220, y));
                y += 22;
            }

            // Paramètres de calcul
            y += 20;
            gfx.DrawString("Paramètres de calcul RE2020", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 310, y);
            y += 15;

            var calcColWidths = new[] { 200.0, 200.0 };
            var calcHeaders = new[] { "Paramètre", "Valeur" };
            // DrawTableHeader and DrawTableRow return the y just below what they drew, so each
            // call takes the previous result as its starting y.
            y = DrawTableHeader(gfx, 50, y, calcColWidths, calcHeaders);

            var calcRows = new[]
            {
                new[] { "Version RE2020 cible", targetVersion },
                new[] { "Surface de référence", $"{report.ReferenceArea:N1} m²" },
                new[] { "Type de surface", FormatAreaType(report.ReferenceAreaType) },
                new[] { "Durée de vie conventionnelle", "50 ans" },
                new[] { "Norme de référence", "EN 15978 (ACV bâtiment)" },
                new[] { "Base de données", "FDES génériques / INIES" }
            };

            // On this page odd-indexed rows get the alternate fill; the other tables in this class
            // shade the even-indexed rows.
            var calcRowIndex = 0;
            foreach (var row in calcRows)
            {
                y = DrawTableRow(gfx, 50, y, calcColWidths, row, isAlt: calcRowIndex % 2 == 1);
                calcRowIndex++;
            }

            // The element count is summed over every line and added as a final, unshaded row after
            // the loop; it is not one of calcRows.
            var totalLines = report.Lines.Sum(l => l.ElementCount);
            y = DrawTableRow(gfx, 50, y, calcColWidths,
                new[] { "Éléments analysés", totalLines.ToString() }, isAlt: false);

            DrawRe2020Footer(gfx, page, null);
        }

        // =====================================================================
        // PAGE 3 : INDICATEURS RE2020
        // =====================================================================
        private void CreateIndicatorsPage(PdfDocument document, CarbonEstimationReport report, string targetVersion)
        {
            // Six KPI cards in two rows of three, then an energy table and the global life-cycle
            // module table. All figures come from the report, plus the threshold and verdict for
            // targetVersion.
            var page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            var gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;

            DrawRe2020PageHeader(gfx, pageWidth, "2. Indicateurs RE2020");

            var y = 80.0;
            var fontSection = new XFont("Arial", 13, XFontStyle.Bold);

            var kpiW = 150.0;
            var kpiH = 65.0;
            var kpiGap = 16.0;
            // Three 150-point cards with two 16-point gaps span 482 points. Centred on an A4 width
            // of about 595, the first card starts about 56.6 points in.
            var kpiStartX = (pageWidth - (kpiW * 3 + kpiGap * 2)) / 2;

            // Ligne 1 : Ic construction + Ic énergie + Seuil
            DrawKpiCard(gfx, kpiStartX, y, kpiW, kpiH, "Ic construction",
                $"{report.TotalIcPerM2:N1} kgCO2eq/m²", AccentBlue);
            DrawKpiCard(gfx, kpiStartX + kpiW + kpiGap, y, kpiW, kpiH, "Ic énergie",
                $"{report.TotalIcEnergiePerM2:N1} kgCO2eq/m²", WarningOrange);
            var threshold = Re2020Versions.GetThresholdForVersion(targetVersion, report.Compliance);
            var isCompliant = Re2020Versions.IsCompliantForVersion(targetVersion, report.Compliance);
            // The threshold card is coloured by the Re2020Versions verdict, while the margin card
            // below is coloured by the sign of threshold − Ic. Both use the same threshold value.
            DrawKpiCard(gfx, kpiStartX + (kpiW + kpiGap) * 2, y, kpiW, kpiH,
                $"Seuil {targetVersion}", $"{threshold:N0} kgCO2eq/m²", isCompliant ? SuccessGreen : ErrorRed);

            // Ligne 2 : Ic total + Conformité + Marge
            y += kpiH + kpiGap;
            // The total is an absolute building figure in kgCO2eq, not per m², so it has no
            // decimals and no /m² unit.
            DrawKpiCard(gfx, kpiStartX, y, kpiW, kpiH, "Ic total",
                $"{report.TotalIcConstruction:N0} kgCO2eq", NavyPrimary);
            DrawKpiCard(gfx, kpiStartX + kpiW + kpiGap, y, kpiW, kpiH, $"Conformité {targetVersion}",
                isCompliant ? "CONFORME" : "NON CONFORME",
                isCompliant ? SuccessGreen : ErrorRed);
            // A margin of exactly zero counts as non-negative and is drawn green.
            DrawKpiCard(gfx, kpiStartX + (kpiW + kpiGap) * 2, y, kpiW, kpiH, "Marge",
                $"{(threshold - report.TotalIcPerM2):N1} kgCO2eq/m²",
                (threshold - report.TotalIcPerM2) >= 0 ? SuccessGreen : ErrorRed);

            y += kpiH + 30;

            // Détail Ic énergie
            gfx.DrawString("Ic énergie (exploitation sur 50 ans)", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 310, y);
            y += 15;

            var energyColWidths = new[] { 250.0, 200.0 };
            y = DrawTableHeader(gfx, 50, y, energyColWidths, new[] { "Indicateur", "Valeur" });
            y = DrawTableRow(gfx, 50, y, energyColWidths,
                new[] { "Ic énergie total", $"{report.TotalIcEnergie:N1} kgCO2eq" }, isAlt: false);
            y = DrawTableRow(gfx, 50, y, energyColWidths,
                new[] { "Ic énergie / m²", $"{report.TotalIcEnergiePerM2:N1} kgCO2eq/m²" }, isAlt: true);
            // Sum of the two per-m² indicators: an Ic construction of 590.3 and an Ic énergie of
            // 120.4 print as 710.7.
            y = DrawTableRow(gfx, 50, y, energyColWidths,
                new[] { "Ic construction + Ic énergie / m²",
                        $"{(report.TotalIcPerM2 + report.TotalIcEnergiePerM2):N1} kgCO2eq/m²" }, isAlt: false);

            y += 25;

            // Détail ACV globale
            gfx.DrawString("Ventilation ACV globale (EN 15978)", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 330, y);
            y += 15;

            var acv = report.AcvTotals;
            // With no AcvTotals, the section title and rule still print but no table follows.
            if (acv != null)
            {
                var acvColWidths = new[] { 200.0, 120.0, 100.0 };
                y = DrawTableHeader(gfx, 50, y, acvColWidths, new[] { "Module ACV", "kgCO2eq", "% du total" });

                // Percentages divide absolute module values by |Total|: with a Total of 1000 and D
                // = −150, the D row shows 15.0%. A Total of zero shows 0% on every row instead of
                // dividing by zero.
                var total = Math.Abs(acv.Total);
                var modules = new[]
                {
                    new { Name = "A1-A3 — Production", Value = acv.A1A3 },
                    new { Name = "A4 — Transport chantier", Value = acv.A4 },
                    new { Name = "A5 — Mise en œuvre", Value = acv.A5 },
                    new { Name = "C1-C4 — Fin de vie", Value = acv.C1C4 },
                    new { Name = "D — Bénéfices (informatif)", Value = acv.D }
                };

                int r = 0;
                foreach (var mod in modules)
                {
                    var pct = total > 0 ? Math.Abs(mod.Value) / total * 100 : 0;
                    y = DrawTableRow(gfx, 50, y, acvColWidths,
                        new[] { mod.Name, mod.Value.ToString("N1"), $"{pct:N1}%" }, isAlt: r % 2 == 0);
                    r++;
                }

                // The closing row prints the signed Total in bold with a fixed "100%" and no
                // shading.
                y = DrawTableRow(gfx, 50, y, acvColWidths,
                    new[] { "TOTAL (hors D)", acv.Total.ToString("N1"), "100%" }, isAlt: false, isBold: true);
            }

            DrawRe2020Footer(gfx, page, null);
        }

        // =====================================================================
        // PAGE 4 : CONFORMITÉ
        // =====================================================================
        private void CreateCompliancePage(PdfDocument document, CarbonEstimationReport report, string targetVersion)
        {
            // Compliance page: a table of the four regulatory threshold years for the building,
            // then a horizontal bar chart comparing Ic per m² with each threshold. The target year
            // is marked with "▸". Both parts depend on report.Compliance; without it only the
            // section headings appear.
            var page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            var gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;

            DrawRe2020PageHeader(gfx, pageWidth, "3. Conformité réglementaire RE2020");

            var y = 80.0;
            var fontSection = new XFont("Arial", 13, XFontStyle.Bold);

            gfx.DrawString("Comparaison aux seuils réglementaires", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 340, y);
            y += 15;

            var compliance = report.Compliance;
            if (compliance != null)
            {
                var colWidths = new[] { 80.0, 110.0, 110.0, 80.0, 80.0 };
                y = DrawTableHeader(gfx, 50, y, colWidths,
                    new[] { "Année", "Seuil (kgCO2/m²)", "Ic/m² calculé", "Conforme", "Marge" });

                // These rows read each year's threshold, pass/fail flag and margin directly from
                // the compliance object instead of recomputing them.
                var thresholds = new[]
                {
                    new { Year = "2022", Threshold = compliance.Threshold2022, Ok = compliance.IsCompliant2022, Margin = compliance.Margin2022 },
                    new { Year = "2025", Threshold = compliance.Threshold2025, Ok = compliance.IsCompliant2025, Margin = compliance.Margin2025 },
                    new { Year = "2028", Threshold = compliance.Threshold2028, Ok = compliance.IsCompliant2028, Margin = compliance.Margin2028 },
                    new { Year = "2031", Threshold = compliance.Threshold2031, Ok = compliance.IsCompliant2031, Margin = compliance.Margin2031 },
                };

                int r = 0;
                foreach (var t in thresholds)
                {
                    // Only a targetVersion exactly equal to one of the four year strings gets the
                    // marker; any other version text marks no row.
                    bool isTarget = t.Year == targetVersion;
                    var values = new[]
                    {
                        isTarget ? $"▸ {t.Year}" : t.Year,
                        t.Threshold.ToString("N0"),
                        report.TotalIcPerM2.ToString("N1"),
                        t.Ok ? "OUI ✓" : "NON ✗",
                        $"{t.Margin:N1}"
                    };
                    // statusCol 3 colours only the "Conforme" cell: red when that year fails,
                    // green otherwise.
                    y = DrawTableRow(gfx, 50, y, colWidths, values, isAlt: r % 2 == 0,
                        statusCol: 3, isError: !t.Ok);
                    r++;
                }
            }

            // Graphique barre Ic vs seuils
            y += 30;
            // The chart heading prints even when Compliance is null; only the bars are skipped.
            gfx.DrawString("Graphique — Ic construction vs seuils", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 320, y);
            y += 20;

            var fontBar = new XFont("Arial", 10, XFontStyle.Regular);
            var fontBarBold = new XFont("Arial", 10, XFontStyle.Bold);
            var fontBarSmall = new XFont("Arial", 9, XFontStyle.Regular);

            if (compliance != null)
            {
                var barMaxW = 300.0;
                var barH = 24.0;
                var barBaseX = 150.0;

                // All bars share one scale, where the largest of Ic per m² and the four thresholds
                // maps to 300 points. With an Ic of 500 and a largest threshold of 640, the Ic bar
                // is 500 / 640 × 300 ≈ 234.4 points. A maximum of zero or less is replaced by 1 so
                // the division stays finite.
                var maxVal = Math.Max(report.TotalIcPerM2, Math.Max(compliance.Threshold2022,
                                Math.Max(compliance.Threshold2025, Math.Max(compliance.Threshold2028, compliance.Threshold2031))));
                if (maxVal <= 0) maxVal = 1;

                // Barre Ic calculé
                gfx.DrawString("Ic calculé", fontBar, new XSolidBrush(TextPrimary), new XPoint(50, y + 7));
                // The Ic bar uses the absolute value, so a negative Ic still draws a positive
                // width; the threshold bars below use their raw values.
                var barWVal = (Math.Abs(report.TotalIcPerM2) / maxVal) * barMaxW;
                gfx.DrawRectangle(new XSolidBrush(AccentBlue), barBaseX, y, barWVal, barH);
                gfx.DrawString($"{report.TotalIcPerM2:N1}", fontBarBold, XBrushes.White,
                    new XRect(barBaseX, y, barWVal, barH), XStringFormats.Center);
                y += barH + 6;

                // Barres seuils
                var thresholdBars = new[]
                {
                    new { Label = "Seuil 2022", Value = compliance.Threshold2022, Color = SuccessGreen },
                    new { Label = "Seuil 2025", Value = compliance.Threshold2025, Color = WarningOrange },
                    new { Label = "Seuil 2028", Value = compliance.Threshold2028, Color = WarningOrange },
                    new { Label = "Seuil 2031", Value = compliance.Threshold2031, Color = ErrorRed },
                };

                foreach (var tb in thresholdBars)
                {
                    gfx.DrawString(tb.Label, fontBarSmall, new XSolidBrush(TextSecondary),
                        new XPoint(50, y + 5));
                    // Threshold bars are 16 points tall on a 22-point pitch, thinner than the
                    // 24-point Ic bar, with the value centred in white inside each bar.
                    var barW = (tb.Value / maxVal) * barMaxW;
                    gfx.DrawRectangle(new XSolidBrush(tb.Color), barBaseX, y, barW, 16);
                    gfx.DrawString($"{tb.Value:N0}", fontBarSmall, XBrushes.White,
                        new XRect(barBaseX, y, barW, 16), XStringFormats.Center);
                    y += 22;
                }
            }

            DrawRe2020Footer(gfx, page, null);
        }

        // =====================================================================
        // PAGE 5 : VENTILATION PAR LOT
        // =====================================================================
        private void CreateLotDetailPage(PdfDocument document, CarbonEstimationReport report)
        {
            // Lot page: a table of each lot's carbon, share and element count, then a bar per lot
            // scaled to the largest lot. Both parts need at least one entry in LotSummaries;
            // otherwise only the headings are drawn.
            var page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            var gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;

            DrawRe2020PageHeader(gfx, pageWidth, "4. Ventilation par lot RE2020");

            var y = 80.0;
            var fontSection = new XFont("Arial", 13, XFontStyle.Bold);

            gfx.DrawString("Répartition carbone par lot (Lot2 à Lot8)", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 340, y);
            y += 15;

            if (report.LotSummaries != null && report.LotSummaries.Count > 0)
            {
                var colWidths = new[] { 60.0, 140.0, 100.0, 80.0, 60.0 };
                y = DrawTableHeader(gfx, 50, y, colWidths,
                    new[] { "Lot", "Nom", "kgCO2eq", "% total", "Élém." });

                int row = 0;
                foreach (var ls in report.LotSummaries)
                {
                    y = DrawTableRow(gfx, 50, y, colWidths,
                        new[]
                        {
                            ls.LotId,
                            TruncateString(ls.LotName, 22),
                            ls.TotalCarbon.ToString("N1"),
                            $"{ls.PercentOfTotal:N1}%",
                            ls.ElementCount.ToString()
                        },
                        isAlt: row % 2 == 0);
                    row++;
                }

                // The TOTAL row uses report-wide figures, TotalIcConstruction and the element
                // count summed over all lines, not a sum of the listed lots. Its share is fixed at
                // "100%".
                y = DrawTableRow(gfx, 50, y, colWidths,
                    new[] { "", "TOTAL", report.TotalIcConstruction.ToString("N1"), "100%",
                            report.Lines.Sum(l => l.ElementCount).ToString() },
                    isAlt: false, isBold: true);
            }

            // Graphique barres lots
            y += 25;
            gfx.DrawString("Répartition graphique", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 230, y);
            y += 20;

            if (report.LotSummaries != null && report.LotSummaries.Count > 0)
            {
                var barMaxW = 280.0;
                var barH = 18.0;
                var barBaseX = 180.0;
                var fontBar = new XFont("Arial", 9, XFontStyle.Regular);
                // The largest absolute lot value maps to 280 points: when the largest is 1000, a
                // lot at 250 gets a 70-point bar. A maximum of zero or less becomes 1 to avoid
                // dividing by zero.
                var maxVal = report.LotSummaries.Max(l => Math.Abs(l.TotalCarbon));
                if (maxVal <= 0) maxVal = 1;

                var lotColors = new[]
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

                int colorIdx = 0;
                foreach (var ls in report.LotSummaries)
                {
                    var label = $"{ls.LotId} — {TruncateString(ls.LotName, 16)}";
                    gfx.DrawString(label, fontBar, new XSolidBrush(TextPrimary), new XPoint(50, y + 5));

                    var barW = (Math.Abs(ls.TotalCarbon) / maxVal) * barMaxW;
                    // Eight colours cycle by position, so a ninth lot reuses the first colour.
                    var barColor = lotColors[colorIdx % lotColors.Length];
                    gfx.DrawRectangle(new XSolidBrush(barColor), barBaseX, y, barW, barH);
                    // The value label starts 6 points past the end of the bar, so its position
                    // follows the bar's length.
                    gfx.DrawString($"{ls.TotalCarbon:N0} ({ls.PercentOfTotal:N1}%)", fontBar,
                        new XSolidBrush(TextPrimary), new XPoint(barBaseX + barW + 6, y + 5));

                    y += 24;
                    colorIdx++;
                }
            }

            DrawRe2020Footer(gfx, page, null);
        }

        // =====================================================================
        // PAGE 6 : ACV PAR LOT
        // =====================================================================
        private void CreateAcvBreakdownPage(PdfDocument document, CarbonEstimationReport report)
        {
            // Landscape page listing each lot's life-cycle modules in nine columns totalling 690
            // points, starting at x = 30. A lot without an AcvBreakdown shows dashes in the five
            // module columns and the total, but still shows its ID, name and element count.
            // Nothing is drawn when LotAcvSummaries is null or empty.
            var page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            page.Orientation = PdfSharpCore.PageOrientation.Landscape;
            var gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;

            DrawRe2020PageHeader(gfx, pageWidth, "5. Ventilation ACV par lot RE2020");

            var y = 80.0;

            if (report.LotAcvSummaries != null && report.LotAcvSummaries.Count > 0)
            {
                var colWidths = new[] { 60.0, 120.0, 90.0, 70.0, 70.0, 80.0, 70.0, 80.0, 50.0 };
                y = DrawTableHeader(gfx, 30, y, colWidths,
                    new[] { "Lot", "Nom", "A1-A3", "A4", "A5", "C1-C4", "D", "Total", "Élém." });

                int row = 0;
                foreach (var lot in report.LotAcvSummaries)
                {
                    var b = lot.AcvBreakdown;
                    y = DrawTableRow(gfx, 30, y, colWidths,
                        new[]
                        {
                            lot.LotId,
                            TruncateString(lot.LotName, 18),
                            b != null ? b.A1A3.ToString("N1") : "—",
                            b != null ? b.A4.ToString("N1") : "—",
                            b != null ? b.A5.ToString("N1") : "—",
                            b != null ? b.C1C4.ToString("N1") : "—",
                            b != null ? b.D.ToString("N1") : "—",
                            b != null ? b.Total.ToString("N1") : "—",
                            lot.ElementCount.ToString()
                        },
                        isAlt: row % 2 == 0);
                    row++;
                }

                // Total row
                var totals = report.AcvTotals;
                // The TOTAL row appears only when AcvTotals exists, and its element count is
                // summed over all lines rather than over the lots listed.
                if (totals != null)
                {
                    y = DrawTableRow(gfx, 30, y, colWidths,
                        new[]
                        {
                            "",
                            "TOTAL",
                            totals.A1A3.ToString("N1"),
                            totals.A4.ToString("N1"),
                            totals.A5.ToString("N1"),
                            totals.C1C4.ToString("N1"),
                            totals.D.ToString("N1"),
                            totals.Total.ToString("N1"),
                            report.Lines.Sum(l => l.ElementCount).ToString()
                        },
                        isAlt: false, isBold: true);
                }
            }

            DrawRe2020Footer(gfx, page, null);
        }

        // =====================================================================
        // PAGE 7 : DÉTAIL MATÉRIAUX
        // =====================================================================
        private void CreateMaterialDetailPage(PdfDocument document, CarbonEstimationReport report)
        {
            // Landscape table of every material line, sorted by Re2020Lot. With the default string
            // ordering, lines whose lot is null come first. The table continues on extra pages
            // when it runs past the bottom, redrawing the header and column headings each time.
            var page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            page.Orientation = PdfSharpCore.PageOrientation.Landscape;
            var gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;

            DrawRe2020PageHeader(gfx, pageWidth, "6. Détail par matériau");

            var y = 80.0;

            if (report.Lines != null && report.Lines.Count > 0)
            {
                var colWidths = new[] { 90.0, 100.0, 80.0, 60.0, 50.0, 80.0, 80.0, 60.0, 60.0 };
                var headers = new[] { "Catégorie", "Matériau", "Réf. FDES", "Quantité", "Unité",
                                      "Facteur", "kgCO2eq", "Lot", "Élém." };
                y = DrawTableHeader(gfx, 20, y, colWidths, headers);

                int row = 0;
                foreach (var line in report.Lines.OrderBy(l => l.Re2020Lot))
                {
                    // The kgCO2eq cell prefers the line's life-cycle total and falls back to
                    // TotalCarbon when AcvBreakdown is null. The factor is shown with no decimals,
                    // the quantity with two.
                    y = DrawTableRow(gfx, 20, y, colWidths,
                        new[]
                        {
                            TruncateString(line.Category, 14),
                            TruncateString(line.Material, 15),
                            TruncateString(line.FdesReference, 12),
                            line.Quantity.ToString("N2"),
                            line.Unit,
                            line.CarbonFactor.ToString("N0"),
                            (line.AcvBreakdown?.Total ?? line.TotalCarbon).ToString("N1"),
                            line.Re2020Lot ?? "—",
                            line.ElementCount.ToString()
                        },
                        isAlt: row % 2 == 0);
                    row++;

                    // Checked after each row: once y passes 70 points above the page bottom, the
                    // current page gets its footer and a new landscape page starts at y = 80 with
                    // the headings redrawn. The check also runs after the last row, so a list that
                    // ends there leaves a continuation page with headings and no rows.
                    if (y > page.Height.Point - 70)
                    {
                        // The footer is drawn before AddPage, so the page count it reads equals
                        // this page's own number.
                        DrawRe2020Footer(gfx, page, null);
                        page = document.AddPage();
                        page.Size = PdfSharpCore.PageSize.A4;
                        page.Orientation = PdfSharpCore.PageOrientation.Landscape;
                        gfx = XGraphics.FromPdfPage(page);
                        pageWidth = page.Width.Point;
                        DrawRe2020PageHeader(gfx, pageWidth, "6. Détail par matériau (suite)");
                        y = 80;
                        y = DrawTableHeader(gfx, 20, y, colWidths, headers);
                    }
                }
            }

            // This closing footer goes on whichever page is current, which is the last
            // continuation page if the table broke.
            DrawRe2020Footer(gfx, page, null);
        }

        // =====================================================================
        // PAGE 8 : TRAÇABILITÉ
        // =====================================================================
        private void CreateTraceabilityPage(PdfDocument document, CarbonEstimationReport report,
            string reportId, DateTime generatedAtUtc)
        {
            // Lists the FDES references used, then the report's warnings, then the ID, UTC
            // timestamp and algorithm names. Each listing stops at its own distance from the
            // bottom of the page.
            var page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            var gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;

            DrawRe2020PageHeader(gfx, pageWidth, "7. Traçabilité et avertissements");

            var y = 80.0;
            var fontSection = new XFont("Arial", 13, XFontStyle.Bold);
            var fontValue = new XFont("Arial", 9, XFontStyle.Regular);

            gfx.DrawString("Base de données FDES utilisée", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 290, y);
            y += 15;

            var refColWidths = new[] { 120.0, 200.0, 100.0 };
            y = DrawTableHeader(gfx, 50, y, refColWidths,
                new[] { "Réf. FDES", "Matériau", "kgCO2eq/unité" });

            // One row per distinct FDES reference, with null references merged under "—". Material
            // and factor come from the first line in each group, so lines sharing a reference but
            // with other factors show only the first one. Rows are sorted by reference text.
            var refs = report.Lines
                .GroupBy(l => l.FdesReference ?? "—")
                .Select(g => new { Reference = g.Key, Material = g.First().Material ?? "—",
                                   Factor = g.First().CarbonFactor })
                .OrderBy(f => f.Reference)
                .ToList();

            int r = 0;
            foreach (var rf in refs)
            {
                y = DrawTableRow(gfx, 50, y, refColWidths,
                    new[] { TruncateString(rf.Reference, 18), TruncateString(rf.Material, 30),
                            rf.Factor.ToString("N1") }, isAlt: r % 2 == 0);
                r++;

                // Reference rows stop once y passes 200 points above the bottom, leaving room for
                // the warnings and integrity blocks below.
                if (y > page.Height.Point - 200) break;
            }

            // Avertissements
            y += 25;
            // Each warning is cut to 90 characters on one 14-point line, and the list stops once y
            // passes 100 points above the bottom.
            if (report.Warnings != null && report.Warnings.Count > 0)
            {
                gfx.DrawString("Avertissements", fontSection,
                    new XSolidBrush(WarningOrange), new XPoint(50, y));
                y += 8;
                gfx.DrawLine(new XPen(WarningOrange, 2), 50, y, 210, y);
                y += 15;

                foreach (var w in report.Warnings)
                {
                    gfx.DrawString($"• {TruncateString(w, 90)}", fontValue,
                        new XSolidBrush(TextSecondary), new XPoint(60, y));
                    y += 14;
                    if (y > page.Height.Point - 100) break;
                }
            }

            // Informations d'intégrité
            y += 20;
            // Only the ID, the timestamp and algorithm names are printed. The hash and signature
            // values do not exist yet while the pages are drawn, since they are computed from the
            // saved file.
            gfx.DrawString("Horodatage et intégrité du document", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 340, y);
            y += 15;

            var fontIntegrity = new XFont("Arial", 10, XFontStyle.Regular);
            var fontIntegrityBold = new XFont("Arial", 10, XFontStyle.Bold);

            var integrityItems = new[]
            {
                new { Label = "Identifiant :", Value = reportId },
                new { Label = "Horodatage UTC :", Value = generatedAtUtc.ToString("o") },
                new { Label = "Algorithme hash :", Value = "SHA-256" },
                new { Label = "Algorithme signature :", Value = "HMAC-SHA256" },
                new { Label = "Type de signature :", Value = "Signature d'intégrité interne" },
                new { Label = "Note eIDAS :", Value = "Non qualifiée — cette signature vérifie l'intégrité du document" },
                new { Label = "", Value = "mais ne constitue pas une signature électronique qualifiée eIDAS." },
                new { Label = "Signature qualifiée :", Value = "Utiliser un prestataire certifié (Yousign, DocuSign, Universign)" },
                new { Label = "Vérification :", Value = "Le hash est inscrit dans le manifeste JSON associé (.re2020.json)" },
            };

            foreach (var item in integrityItems)
            {
                gfx.DrawString(item.Label, fontIntegrity, new XSolidBrush(TextSecondary),
                    new XPoint(60, y));
                gfx.DrawString(item.Value, fontIntegrityBold, new XSolidBrush(TextPrimary),
                    new XPoint(210, y));
                y += 20;
            }

            DrawRe2020Footer(gfx, page, null);
        }

        // =====================================================================
        // PAGE 9 : CONCLUSION DE CONFORMITÉ
        // =====================================================================
        private void CreateConclusionPage(PdfDocument document, CarbonEstimationReport report,
            Re2020ProjectInfo projectInfo, string targetVersion, string reportId, DateTime generatedAt)
        {
            // Conclusion page: a verdict box for targetVersion, a generated summary paragraph,
            // optional auditor remarks, a signature block and a legal notice. The sections below
            // the paragraph are placed at fixed distances from the bottom of the page, and the
            // footer carries the report ID.
            var page = document.AddPage();
            page.Size = PdfSharpCore.PageSize.A4;
            var gfx = XGraphics.FromPdfPage(page);
            double pageWidth = page.Width.Point;
            double pageHeight = page.Height.Point;

            DrawRe2020PageHeader(gfx, pageWidth, "8. Conclusion de conformité");

            var y = 80.0;
            var fontSection = new XFont("Arial", 14, XFontStyle.Bold);
            var fontBody = new XFont("Arial", 11, XFontStyle.Regular);
            var fontBold = new XFont("Arial", 11, XFontStyle.Bold);

            // Bloc verdict
            var isCompliant = Re2020Versions.IsCompliantForVersion(targetVersion, report.Compliance);
            var threshold = Re2020Versions.GetThresholdForVersion(targetVersion, report.Compliance);
            var verdictBg = isCompliant
                ? CertifiedBg
                : XColor.FromArgb(255, 253, 237, 237);
            var verdictStroke = isCompliant ? SuccessGreen : ErrorRed;

            // The same rounded rectangle is filled and then stroked, so the 2-point border is
            // drawn over the fill.
            gfx.DrawRoundedRectangle(new XSolidBrush(verdictBg), 50, y, pageWidth - 100, 80, 6, 6);
            gfx.DrawRoundedRectangle(new XPen(verdictStroke, 2), 50, y, pageWidth - 100, 80, 6, 6);

            var verdictFont = new XFont("Arial", 18, XFontStyle.Bold);
            string verdictText = isCompliant
                ? $"CONFORME — RE2020 version {targetVersion}"
                : $"NON CONFORME — RE2020 version {targetVersion}";
            // The verdict uses the top 50 points of the 80-point box; the indicator line below
            // uses the remaining 30.
            gfx.DrawString(verdictText, verdictFont, new XSolidBrush(verdictStroke),
                new XRect(50, y, pageWidth - 100, 50), XStringFormats.Center);

            // The margin here, threshold − Ic, gives the same figure as on the cover and
            // indicators pages: a threshold of 640 with an Ic of 590.3 prints 49.7.
            string indicText = $"Ic construction = {report.TotalIcPerM2:N1} kgCO2eq/m²" +
                               $" — Seuil = {threshold:N0} kgCO2eq/m²" +
                               $" — Marge = {threshold - report.TotalIcPerM2:N1} kgCO2eq/m²";
            gfx.DrawString(indicText, fontBody, new XSolidBrush(TextPrimary),
                new XRect(50, y + 50, pageWidth - 100, 30), XStringFormats.Center);

            y += 110;

            // Conclusion textuelle
            gfx.DrawString("Analyse et conclusion", fontSection,
                new XSolidBrush(NavyPrimary), new XPoint(50, y));
            y += 8;
            gfx.DrawLine(new XPen(AccentBlue, 2), 50, y, 260, y);
            y += 20;

            // Fallback wording fits into the sentence, e.g. "pour le projet analysé". The phase
            // suffix is omitted entirely when no phase is set.
            var projectName = projectInfo.ProjectName ?? "le projet analysé";
            var buildingType = report.Compliance != null ? report.Compliance.BuildingType : "non spécifié";
            var phaseLine = string.IsNullOrEmpty(projectInfo.ProjectPhase) ? "" : $" (phase {projectInfo.ProjectPhase})";

            // "\n\n" marks paragraph breaks; DrawWrappedText turns the empty piece between them
            // into a blank line.
            string conclusionText = $"Le présent rapport a été généré le {generatedAt:dd/MM/yyyy} par le logiciel MelriLix pour {projectName}{phaseLine}. " +
                $"L'analyse porte sur un bâtiment de type « {buildingType} » d'une surface de référence de {report.ReferenceArea:N1} m² ({FormatAreaType(report.ReferenceAreaType)}).\n\n" +
                $"L'indicateur Ic construction a été estimé à {report.TotalIcPerM2:N1} kgCO2eq/m² à partir des matériaux détectés dans la maquette BIM et des facteurs d'émission FDES génériques intégrés. " +
                $"L'Ic énergie a été évalué à {report.TotalIcEnergiePerM2:N1} kgCO2eq/m² sur la durée de vie conventionnelle de 50 ans.\n\n" +
                $"Au regard du seuil RE2020 de {threshold:N0} kgCO2eq/m² applicable en {targetVersion}, le projet est déclaré " +
                $"{(isCompliant ? "CONFORME" : "NON CONFORME")} avec une marge de {threshold - report.TotalIcPerM2:N1} kgCO2eq/m².";

            // DrawWrappedText does not return the final y, so the remarks and signature blocks are
            // positioned from the page bottom, not after this text.
            DrawWrappedText(gfx, conclusionText, fontBody, TextPrimary, 60, y, pageWidth - 120, 14);

            // Remarques auditeur
            if (!string.IsNullOrWhiteSpace(projectInfo.AuditorRemarks))
            {
                // Remarks start at pageHeight − 190, and only when they contain something besides
                // whitespace.
                y = pageHeight - 190;
                var fontNote = new XFont("Arial", 10, XFontStyle.Bold);
                var fontNoteItalic = new XFont("Arial", 10, XFontStyle.Italic);

                gfx.DrawString("Remarques de l'auditeur :", fontNote, new XSolidBrush(NavyPrimary),
                    new XPoint(60, y));
                y += 16;

                DrawWrappedText(gfx, projectInfo.AuditorRemarks, fontNoteItalic, TextSecondary,
                    60, y, pageWidth - 120, 13);
            }

            // Signature auditeur
            y = pageHeight - 120;
            // The signature block starts 120 points above the bottom. It holds a rule, the "Fait
            // à" line with the generation date, and a signing line with the auditor name or blanks
            // under it.
            gfx.DrawLine(new XPen(BorderColor, 1), 50, y, pageWidth - 50, y);
            y += 15;
            gfx.DrawString($"Fait à __________ le {generatedAt:dd/MM/yyyy}", fontBody,
                new XSolidBrush(TextPrimary), new XPoint(60, y));
            y += 20;
            gfx.DrawString("Signature de l'auditeur :", fontBody, new XSolidBrush(TextSecondary),
                new XPoint(60, y));
            y += 35;
            gfx.DrawLine(new XPen(TextSecondary, 1), 60, y, 250, y);
            gfx.DrawString(projectInfo.AuditorName ?? "________________", fontBold,
                new XSolidBrush(TextPrimary), new XPoint(60, y + 15));

            // Mention légale au-dessus du pied de page
            DrawLegalDisclaimer(gfx, pageWidth, pageHeight);

            // The footer's page number is the document's page count at this moment, which is this
            // last page's number.
            DrawRe2020Footer(gfx, page, reportId);
        }

        /// <summary>
        /// Mention légale de la conclusion de conformité : texte italique 7 pt,
        /// renvoyé à la ligne sur la largeur utile, juste au-dessus du pied de page.
        /// </summary>
        private void DrawLegalDisclaimer(XGraphics gfx, double pageWidth, double pageHeight)
        {
            // Italic 7-point notice starting 62 points above the bottom, wrapped to pageWidth − 80
            // from x = 40 with 9-point lines. It sits between the auditor's name and the footer
            // rule at pageHeight − 35.
            var fontDisclaimer = new XFont("Arial", 7, XFontStyle.Italic);

            var boxW = pageWidth - 80;

            DrawWrappedText(gfx,
                "Avertissement : ce rapport est produit par MelriLix, outil logiciel d'aide à l'audit et à l'analyse de maquettes BIM. L'audit et les indicateurs sont générés de manière automatisée et fournis à titre indicatif ; ils ne constituent pas une expertise, une validation, une certification ni une attestation de conformité réglementaire, et n'engagent pas la responsabilité de l'éditeur. Les conclusions doivent être vérifiées et validées par un professionnel qualifié.",
                fontDisclaimer, TextSecondary, 40, pageHeight - 62, boxW, 9);
        }

        // =====================================================================
        // HELPERS
        // =====================================================================

        private void DrawRe2020PageHeader(XGraphics gfx, double pageWidth, string title)
        {
            // Shared header: a 4-point navy strip along the top edge, the title at baseline 38, an
            // RE2020 badge 90 points wide ending 50 points from the right edge, and a rule at y =
            // 48. Page content starts at y = 80, below this header.
            gfx.DrawRectangle(new XSolidBrush(NavyPrimary), 0, 0, pageWidth, 4);
            var fontTitle = new XFont("Arial", 15, XFontStyle.Bold);
            gfx.DrawString(title, fontTitle, new XSolidBrush(NavyPrimary), new XPoint(50, 38));

            // Badge RE2020
            gfx.DrawRoundedRectangle(new XSolidBrush(AccentBlue), pageWidth - 140, 22, 90, 20, 3, 3);
            gfx.DrawString("RE2020", new XFont("Arial", 8, XFontStyle.Bold), XBrushes.White,
                new XRect(pageWidth - 140, 22, 90, 20), XStringFormats.Center);

            gfx.DrawLine(new XPen(BorderColor, 1), 50, 48, pageWidth - 50, 48);
        }

        /// <summary>
        /// Pied de page avec traçabilité : numéro de page à gauche,
        /// identifiant du rapport (si fourni) et date à droite.
        /// </summary>
        private void DrawRe2020Footer(XGraphics gfx, PdfPage page, string reportId)
        {
            // The page number is the owning document's page count when the footer is drawn. That
            // equals this page's number only because every page draws its footer before the next
            // page is added.
            double pageWidth = page.Width.Point;
            double pageHeight = page.Height.Point;
            var fontFooter = new XFont("Arial", 7, XFontStyle.Regular);

            // Ligne de séparation
            gfx.DrawLine(new XPen(BorderColor, 0.5), 40, pageHeight - 35, pageWidth - 40, pageHeight - 35);

            // Numéro de page (gauche)
            var pageIndex = page.Owner.PageCount;
            gfx.DrawString($"MelriLix — Rapport RE2020 Certifié — Page {pageIndex}", fontFooter,
                new XSolidBrush(TextSecondary), new XPoint(40, pageHeight - 22));

            // Identifiant + date (droite)
            var traceInfo = reportId != null
                ? $"ID: {reportId} — {DateTime.Now.ToString("dd/MM/yyyy HH:mm")}"
                : DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            gfx.DrawString(traceInfo, fontFooter, new XSolidBrush(TextSecondary),
                new XRect(0, pageHeight - 22, pageWidth - 40, 12), XStringFormats.TopRight);
        }

        private void DrawKpiCard(XGraphics gfx, double x, double y, double w, double h,
            string label, string value, XColor accentColor)
        {
            // White rounded card with a 1-point border and a 3-point accent strip inside the top
            // edge. The label is centred in a 14-point band and the value in 18-point bold in the
            // accent colour.
            gfx.DrawRoundedRectangle(new XSolidBrush(XColors.White), x, y, w, h, 4, 4);
            gfx.DrawRoundedRectangle(new XPen(BorderColor, 1), x, y, w, h, 4, 4);
            gfx.DrawRectangle(new XSolidBrush(accentColor), x + 1, y + 1, w - 2, 3);

            var fontLabel = new XFont("Arial", 9, XFontStyle.Regular);
            var fontValue = new XFont("Arial", 18, XFontStyle.Bold);

            gfx.DrawString(label, fontLabel, new XSolidBrush(TextSecondary),
                new XRect(x, y + 12, w, 14), XStringFormats.Center);
            gfx.DrawString(value, fontValue, new XSolidBrush(accentColor),
                new XRect(x, y + 28, w, 28), XStringFormats.Center);
        }

        private double DrawTableHeader(XGraphics gfx, double x, double y, double[] colWidths,
            string[] headers)
        {
            // Header width is the sum of the column widths; the band is 20 points tall and the
            // function returns y + 20.
            var totalW = 0.0;
            foreach (var cw in colWidths) totalW += cw;
            gfx.DrawRectangle(new XSolidBrush(HeaderBg), x, y, totalW, 20);
            gfx.DrawLine(new XPen(BorderColor, 1), x, y + 20, x + totalW, y + 20);

            var fontHeader = new XFont("Arial", 9, XFontStyle.Bold);
            var colX = x;
            // Draws only as many headings as both arrays allow, so a shorter array limits the
            // count. Each heading is inset 4 points on each side of its column.
            for (int i = 0; i < headers.Length && i < colWidths.Length; i++)
            {
                gfx.DrawString(headers[i], fontHeader, new XSolidBrush(TextSecondary),
                    new XRect(colX + 4, y + 3, colWidths[i] - 8, 16), XStringFormats.CenterLeft);
                colX += colWidths[i];
            }
            return y + 20;
        }

        private double DrawTableRow(XGraphics gfx, double x, double y, double[] colWidths,
            string[] values, bool isAlt, bool isBold = false,
            int statusCol = -1, bool isError = false)
        {
            // Rows are 18 points tall with a thin bottom rule; isAlt adds a light fill behind the
            // row before the text is drawn.
            var totalW = 0.0;
            foreach (var cw in colWidths) totalW += cw;

            if (isAlt)
                gfx.DrawRectangle(new XSolidBrush(RowAltBg), x, y, totalW, 18);
            gfx.DrawLine(new XPen(BorderColor, 0.3), x, y + 18, x + totalW, y + 18);

            var fontRow = new XFont("Arial", 9, isBold ? XFontStyle.Bold : XFontStyle.Regular);
            var colX = x;
            for (int i = 0; i < values.Length && i < colWidths.Length; i++)
            {
                var txtBrush = new XSolidBrush(TextPrimary);
                // Only the column at index statusCol is coloured, red when isError and green
                // otherwise; the default of −1 matches no column.
                if (i == statusCol)
                {
                    txtBrush = new XSolidBrush(isError ? ErrorRed : SuccessGreen);
                }
                // A null cell prints as empty text, and text wider than its column is not cut by
                // this method.
                gfx.DrawString(values[i] ?? "", fontRow, txtBrush,
                    new XRect(colX + 4, y + 2, colWidths[i] - 8, 14), XStringFormats.CenterLeft);
                colX += colWidths[i];
            }
            return y + 18;
        }

        private static void DrawWrappedText(XGraphics gfx, string text, XFont font, XColor color,
            double x, double y, double maxWidth, double lineHeight)
        {
            // Greedy word wrap, where each '\n' starts a new paragraph and an empty or
            // whitespace-only paragraph only advances one line. Null or empty text draws nothing.
            // The final y is not returned to the caller.
            if (string.IsNullOrEmpty(text)) return;
            var brush = new XSolidBrush(color);
            var paragraphs = text.Split(new[] { '\n' }, StringSplitOptions.None);

            foreach (var paragraph in paragraphs)
            {
                if (string.IsNullOrWhiteSpace(paragraph))
                {
                    y += lineHeight;
                    continue;
                }

                // Splitting on single spaces keeps empty entries, so two spaces in a row turn into
                // an empty word that is joined back as a double space.
                var words = paragraph.Split(' ');
                var line = "";
                foreach (var word in words)
                {
                    var test = string.IsNullOrEmpty(line) ? word : line + " " + word;
                    var size = gfx.MeasureString(test, font);
                    // Adds words while the measured line fits maxWidth and flushes the line when
                    // the next word would overflow. A single word wider than maxWidth is still
                    // drawn alone on its line and runs past the width.
                    if (size.Width > maxWidth && !string.IsNullOrEmpty(line))
                    {
                        gfx.DrawString(line, font, brush, new XPoint(x, y));
                        y += lineHeight;
                        line = word;
                    }
                    else
                    {
                        line = test;
                    }
                }
                // Draws whatever remains of the last line, then moves down one lineHeight for the
                // next paragraph.
                if (!string.IsNullOrEmpty(line))
                {
                    gfx.DrawString(line, font, brush, new XPoint(x, y));
                    y += lineHeight;
                }
            }
        }

        // ====================================================================
        // CRYPTO & HISTORY
        // ====================================================================

        private static string ComputeSha256Hash(byte[] data)
        {
            // Hex-encodes the 32-byte digest in lowercase, two characters per byte, giving 64
            // characters. VerifyReportIntegrity compares ignoring case.
            using (var sha256 = SHA256.Create())
            {
                var hashBytes = sha256.ComputeHash(data);
                var sb = new StringBuilder(hashBytes.Length * 2);
                foreach (var b in hashBytes)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static string ComputeHmacSignature(byte[] data)
        {
            // Keyed with the static HmacKey bytes. The same input bytes always give the same
            // Base64 signature.
            using (var hmac = new HMACSHA256(HmacKey))
            {
                var sigBytes = hmac.ComputeHash(data);
                return Convert.ToBase64String(sigBytes);
            }
        }

        /// <summary>
        /// Read, add, trim and write back as one whole-file rewrite, with no locking between the
        /// read and the write.
        /// </summary>
        private void AppendHistory(Re2020ReportHistoryEntry entry)
        {
            try
            {
                var history = GetReportHistory();
                history.Add(entry);
                // Above 100 entries the list is sorted newest first and cut to 100, which drops
                // the oldest by GeneratedAt. At or below the cap, entries keep file order with the
                // oldest first.
                if (history.Count > 100)
                    history = history.OrderByDescending(e => e.GeneratedAt).Take(100).ToList();
                SaveHistory(history);
            }
            catch (Exception ex)
            {
                _logger.Warning($"Erreur sauvegarde historique RE2020 : {ex.Message}");
            }
        }

        private void SaveHistory(List<Re2020ReportHistoryEntry> history)
        {
            try
            {
                // Overwrites the whole file as indented JSON; a write error is only logged as a
                // warning.
                var json = JsonConvert.SerializeObject(history, Formatting.Indented);
                File.WriteAllText(_historyPath, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                _logger.Warning($"Erreur écriture historique RE2020 : {ex.Message}");
            }
        }

        private static string ResolveRe2020Version(string targetVersion, DateTime date)
        {
            // Null, empty or exactly "Auto" (case-sensitive) is resolved by DetectVersion from the
            // generation date; any other string is returned unchanged.
            if (string.IsNullOrEmpty(targetVersion) || targetVersion == "Auto")
                return Re2020Versions.DetectVersion(date);
            return targetVersion;
        }

        private static string FormatAreaType(ReferenceAreaType areaType)
        {
            // Only the two named area types get a label; any other value prints "non spécifié".
            switch (areaType)
            {
                case ReferenceAreaType.SHON_RT: return "SHON_RT";
                case ReferenceAreaType.SU: return "SU";
                default: return "non spécifié";
            }
        }

        private static string TruncateString(string s, int maxLen)
        {
            // Returns "" for null or empty input and keeps strings up to maxLen. Longer ones keep
            // maxLen − 1 characters plus "…", so "abcdef" with maxLen 4 becomes "abc…", still 4
            // characters.
            if (string.IsNullOrEmpty(s)) return "";
            if (s.Length <= maxLen) return s;
            return s.Substring(0, maxLen - 1) + "…";
        }
    }
}
