/*
 * Builds a BCF 2.1 archive from a clash detection report. Each clash gets its own folder, named by
 * a fresh GUID, holding a markup file and a viewpoint file. All entries are first built in memory
 * as UTF-8 byte arrays keyed by their path in the archive, then written to a ZIP in one pass. The
 * XML is assembled by string concatenation, with free-text values passed through EscapeXml.
 * ExportToBcf is the only public entry: it throws on a null report or an empty path, and returns
 * false for an empty clash list or any failure while building or writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Export des resultats de detection de clashes au format BCF (BIM Collaboration Format).
    ///
    /// BCF = standard AEC industry pour echanger des "issues" entre toolchains BIM.
    ///
    /// Specs : https://github.com/buildingSMART/BCF-XML
    /// Version cible : BCF 2.1 (ZIP avec bcf.version, project.bcfp et un dossier par topic)
    /// </summary>
    public class ClashBcfExportService
    {
        /// <summary>
        /// Logger for progress and error messages; the constructor guarantees it is never null.
        /// </summary>
        private readonly ILogger _logger;

        public ClashBcfExportService(ILogger logger)
        {
            // Rejecting null here means the Info and Error calls in ExportToBcf never need a null
            // check.
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Exporte les clashes detectees au format BCF 2.1.
        /// Chaque clash devient un topic BCF avec markup.bcf + viewpoint.bcfv.
        /// </summary>
        public bool ExportToBcf(ClashDetectionReport report, string outputPath, string authorName = null)
        {
            // These argument checks run before the try block, so they reach the caller as
            // exceptions instead of being turned into a false result.
            if (report == null) throw new ArgumentNullException(nameof(report));
            if (string.IsNullOrEmpty(outputPath))
                throw new ArgumentException("Le chemin de sortie ne peut pas etre vide.", nameof(outputPath));

            // An empty clash list writes no file and returns false, the same result as a failure,
            // so only the log tells the two cases apart.
            if (report.Clashes.Count == 0)
            {
                this._logger.Info("Clash BCF Export : aucun clash a exporter.");
                return false;
            }

            try
            {
                // Only a null author falls back to the OS user name; an empty string is kept as
                // given.
                string author = authorName ?? Environment.UserName;

                // Construire les entries du ZIP BCF
                Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();

                // 1. bcf.version : version du format BCF
                entries["bcf.version"] = BuildVersionXml();

                // 2. project.bcfp : metadonnees du projet
                entries["project.bcfp"] = BuildProjectXml(report);

                // 3. Un folder par clash
                foreach (ClashResult clash in report.Clashes)
                {
                    // Folder names come from a new GUID per clash rather than from clash.Id, so
                    // two clashes sharing an Id cannot overwrite each other's dictionary entries.
                    string topicGuid = Guid.NewGuid().ToString();
                    // The forward slash in the key is the ZIP path separator, so each topic's two
                    // files land in the same folder.
                    entries[topicGuid + "/markup.bcf"] = BuildClashMarkupXml(clash, author);
                    entries[topicGuid + "/viewpoint.bcfv"] = BuildViewpointXml(clash);
                }

                // 4. Ecrire le ZIP
                WriteBcfZip(outputPath, entries);

                // The logged count is the size of the Clashes list, which matches the number of
                // topic folders written.
                this._logger.Info(String.Format(
                    "Clash BCF Export : {0} topic(s) exportes dans {1}",
                    report.Clashes.Count, outputPath));
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the XML builders or the file write is logged together with
                // the exception object and reported to the caller as false.
                this._logger.Error(String.Format("Erreur export BCF clash : {0}", ex.Message), ex);
                return false;
            }
        }

        // ============================================================
        // XML BUILDERS
        // ============================================================

        private static byte[] BuildVersionXml()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<Version VersionId=\"2.1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"");
            sb.AppendLine("  xsi:noNamespaceSchemaLocation=\"version.xsd\">");
            sb.AppendLine("  <DetailedVersion>2.1</DetailedVersion>");
            sb.AppendLine("</Version>");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private static byte[] BuildProjectXml(ClashDetectionReport report)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<ProjectExtension xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"");
            sb.AppendLine("  xsi:noNamespaceSchemaLocation=\"project.xsd\">");
            // A new ProjectId is generated on every call, so two exports of the same report get
            // different project ids.
            sb.AppendLine("  <Project ProjectId=\"" + EscapeXml(Guid.NewGuid().ToString()) + "\">");
            // The name uses report.TotalClashes, a separate property from the Clashes list that
            // drives the topic loop.
            sb.AppendLine("    <Name>MelriLix - Clash Detection Report (" + report.TotalClashes.ToString() + " clashes)</Name>");
            sb.AppendLine("  </Project>");
            sb.AppendLine("</ProjectExtension>");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private static byte[] BuildClashMarkupXml(ClashResult clash, string author)
        {
            string priority = MapSeverityToPriority(clash.Severity);
            // The time is converted to UTC before formatting; the T and Z are copied literally, so
            // 14:30 local time at UTC+2 becomes "…T12:30:00Z".
            string creationDate = clash.DetectedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
            // For example, test "Struct-MEP" with elements "Beam 1" and "Duct 7" gives the title
            // "Struct-MEP: Beam 1 vs Duct 7".
            string titleText = String.Format("{0}: {1} vs {2}", clash.TestName, clash.ElementNameA, clash.ElementNameB);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<Markup xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"");
            sb.AppendLine("  xsi:noNamespaceSchemaLocation=\"markup.xsd\">");
            // The topic Guid is the clash's own Id; a null Id becomes an empty attribute through
            // EscapeXml.
            sb.AppendLine("  <Topic Guid=\"" + EscapeXml(clash.Id) + "\"");
            sb.AppendLine("         TopicType=\"Clash\"");
            sb.AppendLine("         TopicStatus=\"Open\"");
            sb.AppendLine("         Priority=\"" + EscapeXml(priority) + "\">");
            sb.AppendLine("    <Title>" + EscapeXml(titleText) + "</Title>");
            sb.AppendLine("    <Description>" + EscapeXml(clash.Description ?? "") + "</Description>");
            sb.AppendLine("    <CreationDate>" + creationDate + "</CreationDate>");
            sb.AppendLine("    <CreationAuthor>" + EscapeXml(author) + "</CreationAuthor>");
            // Modified date and author repeat the creation values, because the topic is written
            // once and never edited here.
            sb.AppendLine("    <ModifiedDate>" + creationDate + "</ModifiedDate>");
            sb.AppendLine("    <ModifiedAuthor>" + EscapeXml(author) + "</ModifiedAuthor>");
            sb.AppendLine("    <AssignedTo/>");
            sb.AppendLine("    <Labels>");
            sb.AppendLine("      <Label>Clash</Label>");
            // Labels are the fixed "Clash", the severity enum name and each non-empty category; if
            // both categories are equal, the label appears twice.
            sb.AppendLine("      <Label>" + EscapeXml(clash.Severity.ToString()) + "</Label>");
            if (!String.IsNullOrEmpty(clash.CategoryA))
            {
                sb.AppendLine("      <Label>" + EscapeXml(clash.CategoryA) + "</Label>");
            }
            if (!String.IsNullOrEmpty(clash.CategoryB))
            {
                sb.AppendLine("      <Label>" + EscapeXml(clash.CategoryB) + "</Label>");
            }
            sb.AppendLine("    </Labels>");
            sb.AppendLine("    <RelatedTopics/>");
            sb.AppendLine("  </Topic>");
            sb.AppendLine("  <Viewpoints>");
            // The Viewpoint element names the file stored beside this markup under the same topic
            // folder, so it must match the "viewpoint.bcfv" key used in ExportToBcf.
            sb.AppendLine("    <ViewPoint Guid=\"" + EscapeXml(Guid.NewGuid().ToString()) + "\">");
            sb.AppendLine("      <Viewpoint>viewpoint.bcfv</Viewpoint>");
            sb.AppendLine("    </ViewPoint>");
            sb.AppendLine("  </Viewpoints>");
            sb.AppendLine("</Markup>");

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private static byte[] BuildViewpointXml(ClashResult clash)
        {
            // Camera simple : point de vue decale de (3, 3, 5) par rapport au clash point, regard au point
            double camX = clash.PointX + 3.0;
            double camY = clash.PointY + 3.0;
            double camZ = clash.PointZ + 5.0;
            // The direction is the clash point minus the camera position, so it is (-3, -3, -5) up
            // to floating rounding and is not normalised; a point (10, 20, 0) gives camera (13,
            // 23, 5).
            double dirX = clash.PointX - camX;
            double dirY = clash.PointY - camY;
            double dirZ = clash.PointZ - camZ;

            // Invariant culture keeps a dot as the decimal separator on any machine, so 13.5 is
            // written as "13.5000" and never as "13,5000".
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<VisualizationInfo Guid=\"" + EscapeXml(Guid.NewGuid().ToString()) + "\"");
            sb.AppendLine("  xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"");
            sb.AppendLine("  xsi:noNamespaceSchemaLocation=\"visinfo.xsd\">");
            sb.AppendLine("  <PerspectiveCamera>");
            sb.AppendLine("    <CameraViewPoint>");
            sb.AppendLine("      <X>" + camX.ToString("F4", invariantCulture) + "</X>");
            sb.AppendLine("      <Y>" + camY.ToString("F4", invariantCulture) + "</Y>");
            sb.AppendLine("      <Z>" + camZ.ToString("F4", invariantCulture) + "</Z>");
            sb.AppendLine("    </CameraViewPoint>");
            sb.AppendLine("    <CameraDirection>");
            sb.AppendLine("      <X>" + dirX.ToString("F4", invariantCulture) + "</X>");
            sb.AppendLine("      <Y>" + dirY.ToString("F4", invariantCulture) + "</Y>");
            sb.AppendLine("      <Z>" + dirZ.ToString("F4", invariantCulture) + "</Z>");
            sb.AppendLine("    </CameraDirection>");
            sb.AppendLine("    <CameraUpVector>");
            // The up vector is fixed to +Z and the field of view to 60, whatever the clash
            // position.
            sb.AppendLine("      <X>0</X>");
            sb.AppendLine("      <Y>0</Y>");
            sb.AppendLine("      <Z>1</Z>");
            sb.AppendLine("    </CameraUpVector>");
            sb.AppendLine("    <FieldOfView>60</FieldOfView>");
            sb.AppendLine("  </PerspectiveCamera>");
            sb.AppendLine("  <Components>");
            sb.AppendLine("    <Selection>");
            // Both element ids are written as IfcGuid attributes exactly as stored, with only XML
            // escaping applied.
            sb.AppendLine("      <Component IfcGuid=\"" + EscapeXml(clash.ElementIdA) + "\"/>");
            sb.AppendLine("      <Component IfcGuid=\"" + EscapeXml(clash.ElementIdB) + "\"/>");
            sb.AppendLine("    </Selection>");
            sb.AppendLine("  </Components>");
            sb.AppendLine("</VisualizationInfo>");

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        // ============================================================
        // HELPERS
        // ============================================================

        /// <summary>
        /// Mappe ClashSeverity vers Priority BCF (Critical/Major/Normal/Minor).
        /// </summary>
        private static string MapSeverityToPriority(ClashSeverity severity)
        {
            // Any severity outside the four listed values falls to the default and gets "Normal".
            switch (severity)
            {
                case ClashSeverity.Critical: return "Critical";
                case ClashSeverity.High: return "Major";
                case ClashSeverity.Medium: return "Normal";
                case ClashSeverity.Low: return "Minor";
                default: return "Normal";
            }
        }

        private static string EscapeXml(string text)
        {
            // Null and empty input both return "", which lets callers pass possibly-null values
            // straight into attributes.
            if (String.IsNullOrEmpty(text)) return "";
            // The ampersand must be replaced first. Otherwise the '&' in the entities added by the
            // later replacements would itself be escaped again, turning "&lt;" into "&amp;lt;".
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }

        private static void WriteBcfZip(string outputPath, Dictionary<string, byte[]> entries)
        {
            // FileMode.Create replaces any existing file at the path.
            using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
            {
                // With leaveOpen false, disposing the archive also closes the file stream; the
                // archive must be disposed to finish the ZIP on disk.
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: false))
                {
                    foreach (KeyValuePair<string, byte[]> kvp in entries)
                    {
                        // Entries go into the archive in dictionary enumeration order, using the
                        // fastest compression level.
                        ZipArchiveEntry entry = zip.CreateEntry(kvp.Key, CompressionLevel.Fastest);
                        using (Stream entryStream = entry.Open())
                        {
                            // Each entry receives its whole byte array in a single write, and its
                            // stream is closed before the next entry is created.
                            entryStream.Write(kvp.Value, 0, kvp.Value.Length);
                        }
                    }
                }
            }
        }
    }
}
