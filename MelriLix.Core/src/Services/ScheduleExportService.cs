/*
 * Writes an imported schedule, its task-to-element links and its time conflicts to either an Excel
 * workbook or an indented JSON file. Both export methods take the same four arguments and require
 * only the task list and the output path. A null link report or conflict list is treated as empty.
 * The Excel path always writes a Planning sheet and adds the Liaisons and Conflits sheets only
 * when there is something to put in them. The JSON path always writes every section, and each
 * method logs the output path once the file has been written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using ClosedXML.Excel;
using Newtonsoft.Json;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Service d'export du planning annoté.
    /// Exporte le planning enrichi avec les liaisons maquette-planning
    /// et les conflits temporels en format Excel ou JSON.
    /// </summary>
    public class ScheduleExportService
    {
        /// <summary>
        /// Receives one info message per successful export; it is never null after construction.
        /// </summary>
        private readonly ILogger _logger;

        public ScheduleExportService(ILogger logger)
        {
            // A missing logger fails here at construction rather than at the end of the first
            // export.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Exporte le planning annoté vers un fichier Excel.
        /// Inclut : tâches, liaisons, conflits temporels.
        /// </summary>
        public void ExportToExcel(
            List<ScheduleTask> tasks,
            ScheduleLinkingReport linkingReport,
            List<TemporalConflict> conflicts,
            string outputPath)
        {
            // Only tasks and outputPath are required; linkingReport and conflicts may be null and
            // are checked before each use.
            if (tasks == null) throw new ArgumentNullException(nameof(tasks));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentException("Le chemin de sortie ne peut pas être vide.", nameof(outputPath));

            // The workbook is disposed when the block ends, after SaveAs, so nothing stays open
            // once the method returns or throws.
            using (var workbook = new XLWorkbook())
            {
                // ── Onglet 1 : Planning annoté ───────────────────────────
                var wsPlanning = workbook.Worksheets.Add("Planning");
                // Row 1 holds the ten column headers; the data loop and the header styling range
                // below both assume exactly these ten columns.
                wsPlanning.Cell(1, 1).Value = "TaskId";
                wsPlanning.Cell(1, 2).Value = "Nom";
                wsPlanning.Cell(1, 3).Value = "Début";
                wsPlanning.Cell(1, 4).Value = "Fin";
                wsPlanning.Cell(1, 5).Value = "Durée (j)";
                wsPlanning.Cell(1, 6).Value = "Discipline";
                wsPlanning.Cell(1, 7).Value = "Niveau";
                wsPlanning.Cell(1, 8).Value = "Catégories";
                wsPlanning.Cell(1, 9).Value = "Éléments liés";
                wsPlanning.Cell(1, 10).Value = "Avancement (%)";

                // Data starts on row 2, directly under the header.
                int pRow = 2;
                foreach (var task in tasks)
                {
                    // Number of links whose TaskId equals this task's id, ignoring case. Each task
                    // scans the whole link list, so the cost grows with tasks times links. A task
                    // with no link shows 0.
                    int linkedCount = 0;
                    if (linkingReport != null && linkingReport.Links != null)
                    {
                        linkedCount = linkingReport.Links.Count(l =>
                            string.Equals(l.TaskId, task.TaskId, StringComparison.OrdinalIgnoreCase));
                    }

                    wsPlanning.Cell(pRow, 1).Value = task.TaskId;
                    wsPlanning.Cell(pRow, 2).Value = task.Name;
                    // Dates are written as text, not as Excel date values. The slash in the format
                    // is replaced by the current culture's date separator, so the output can
                    // differ between machines.
                    wsPlanning.Cell(pRow, 3).Value = task.StartDate.ToString("dd/MM/yyyy");
                    wsPlanning.Cell(pRow, 4).Value = task.EndDate.ToString("dd/MM/yyyy");
                    // Whole days, rounded up from the exact span: 1 March 08:00 to 3 March 17:00
                    // is 2.375 days and is written as 3. Equal start and end give 0.
                    wsPlanning.Cell(pRow, 5).Value = (int)Math.Ceiling((task.EndDate - task.StartDate).TotalDays);
                    wsPlanning.Cell(pRow, 6).Value = task.Discipline ?? "";
                    wsPlanning.Cell(pRow, 7).Value = task.Level ?? "";
                    // All categories go into one cell, joined with a comma and a space, e.g.
                    // Doors, Windows.
                    wsPlanning.Cell(pRow, 8).Value = task.LinkedCategories != null ? string.Join(", ", task.LinkedCategories) : "";
                    wsPlanning.Cell(pRow, 9).Value = linkedCount;
                    wsPlanning.Cell(pRow, 10).Value = task.ProgressPercent;

                    pRow++;
                }

                // Styling and auto-width run after the data rows so the column widths take the
                // written values into account.
                var pHeader = wsPlanning.Range(1, 1, 1, 10);
                pHeader.Style.Font.Bold = true;
                pHeader.Style.Fill.BackgroundColor = XLColor.LightSteelBlue;
                wsPlanning.Columns().AdjustToContents();

                // ── Onglet 2 : Liaisons ──────────────────────────────────
                if (linkingReport != null && linkingReport.Links.Count > 0)
                {
                    // This sheet is created only when the report has at least one link.
                    var wsLinks = workbook.Worksheets.Add("Liaisons");
                    wsLinks.Cell(1, 1).Value = "TaskId";
                    wsLinks.Cell(1, 2).Value = "ElementId";
                    wsLinks.Cell(1, 3).Value = "Source";

                    int lRow = 2;
                    foreach (var link in linkingReport.Links)
                    {
                        wsLinks.Cell(lRow, 1).Value = link.TaskId;
                        wsLinks.Cell(lRow, 2).Value = link.ElementId;
                        // The link source is written as its text form.
                        wsLinks.Cell(lRow, 3).Value = link.Source.ToString();
                        lRow++;
                    }

                    var lHeader = wsLinks.Range(1, 1, 1, 3);
                    lHeader.Style.Font.Bold = true;
                    lHeader.Style.Fill.BackgroundColor = XLColor.LightSteelBlue;
                    wsLinks.Columns().AdjustToContents();
                }

                // ── Onglet 3 : Conflits temporels ────────────────────────
                if (conflicts != null && conflicts.Count > 0)
                {
                    // Added only for a non-empty conflict list, so a schedule without conflicts
                    // yields a workbook with no Conflits sheet.
                    var wsConflicts = workbook.Worksheets.Add("Conflits");
                    wsConflicts.Cell(1, 1).Value = "Sévérité";
                    wsConflicts.Cell(1, 2).Value = "Tâche A";
                    wsConflicts.Cell(1, 3).Value = "Tâche B";
                    wsConflicts.Cell(1, 4).Value = "Niveau";
                    wsConflicts.Cell(1, 5).Value = "Début chevauchement";
                    wsConflicts.Cell(1, 6).Value = "Fin chevauchement";
                    wsConflicts.Cell(1, 7).Value = "Durée (j)";
                    wsConflicts.Cell(1, 8).Value = "Description";

                    int cRow = 2;
                    foreach (var conflict in conflicts)
                    {
                        wsConflicts.Cell(cRow, 1).Value = conflict.Severity;
                        wsConflicts.Cell(cRow, 2).Value = conflict.TaskNameA;
                        wsConflicts.Cell(cRow, 3).Value = conflict.TaskNameB;
                        wsConflicts.Cell(cRow, 4).Value = conflict.Level;
                        wsConflicts.Cell(cRow, 5).Value = conflict.OverlapStart.ToString("dd/MM/yyyy");
                        wsConflicts.Cell(cRow, 6).Value = conflict.OverlapEnd.ToString("dd/MM/yyyy");
                        // Same rounding as the task duration: an overlap of 0.5 days is written as
                        // 1.
                        wsConflicts.Cell(cRow, 7).Value = (int)Math.Ceiling(conflict.OverlapDuration.TotalDays);
                        wsConflicts.Cell(cRow, 8).Value = conflict.Description;
                        cRow++;
                    }

                    var cHeader = wsConflicts.Range(1, 1, 1, 8);
                    cHeader.Style.Font.Bold = true;
                    // The conflict header uses a different fill colour from the other two sheets.
                    cHeader.Style.Fill.BackgroundColor = XLColor.LightCoral;
                    wsConflicts.Columns().AdjustToContents();
                }

                // Any error while saving propagates to the caller, and the success log below is
                // then skipped.
                workbook.SaveAs(outputPath);
            }

            _logger.Info($"Planning annoté exporté (Excel) : {outputPath}");
        }

        /// <summary>
        /// Exporte le planning annoté vers un fichier JSON structuré.
        /// </summary>
        public void ExportToJson(
            List<ScheduleTask> tasks,
            ScheduleLinkingReport linkingReport,
            List<TemporalConflict> conflicts,
            string outputPath)
        {
            if (tasks == null) throw new ArgumentNullException(nameof(tasks));
            if (string.IsNullOrEmpty(outputPath)) throw new ArgumentException("Le chemin de sortie ne peut pas être vide.", nameof(outputPath));

            // Summary counters are written ahead of the full lists. With no report, the three task
            // counters are 0 and Links and Warnings are written as empty arrays rather than null.
            // ExportDate is local time.
            var json = JsonConvert.SerializeObject(new
            {
                ExportDate = DateTime.Now,
                TaskCount = tasks.Count,
                LinkCount = linkingReport?.Links.Count ?? 0,
                ConflictCount = conflicts?.Count ?? 0,
                LinkedTasks = linkingReport?.LinkedTasks ?? 0,
                UnlinkedTasks = linkingReport?.UnlinkedTasks ?? 0,
                LinkedElements = linkingReport?.LinkedElements ?? 0,
                Tasks = tasks,
                Links = linkingReport != null ? linkingReport.Links : new List<TaskElementLink>(),
                Conflicts = conflicts ?? new List<TemporalConflict>(),
                Warnings = linkingReport != null ? linkingReport.Warnings : new List<string>()
            }, Formatting.Indented);

            // Overwrites any existing file at outputPath.
            File.WriteAllText(outputPath, json);
            _logger.Info($"Planning annoté exporté (JSON) : {outputPath}");
        }
    }
}
