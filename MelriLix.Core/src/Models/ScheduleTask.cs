using System;
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Tâche du planning de chantier importé (CSV, MS Project XML) pour le phasage 4D.
    /// </summary>
    public class ScheduleTask
    {
        public string TaskId { get; set; }
        public string Name { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string Discipline { get; set; }
        public string Level { get; set; }
        /// <summary>Catégories BIM liées automatiquement à la tâche (ex. "Walls").</summary>
        public List<string> LinkedCategories { get; set; } = new List<string>();
        public string ParentTaskId { get; set; }
        public int IndentLevel { get; set; }
        public double ProgressPercent { get; set; }
        /// <summary>Rang de la tâche dans le fichier importé.</summary>
        public int Order { get; set; }
    }

    /// <summary>
    /// Chevauchement de deux tâches sur un même niveau.
    /// </summary>
    public class TemporalConflict
    {
        public string TaskIdA { get; set; }
        public string TaskNameA { get; set; }
        public string TaskIdB { get; set; }
        public string TaskNameB { get; set; }
        public string Level { get; set; }
        public DateTime OverlapStart { get; set; }
        public DateTime OverlapEnd { get; set; }
        public TimeSpan OverlapDuration => OverlapEnd - OverlapStart;
        public string Severity { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Lien entre une tâche du planning et un élément du modèle.
    /// </summary>
    public class TaskElementLink
    {
        public string TaskId { get; set; }
        public string ElementId { get; set; }
        public LinkSource Source { get; set; }
    }
}
