/*
 * Carry the outcome of importing a schedule and of linking its tasks to model elements. Each list
 * starts empty, so callers can add to it without a null check.
 */
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    public class ScheduleImportResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public List<ScheduleTask> Tasks { get; set; } = new List<ScheduleTask>();
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>
        /// A separate counter from Warnings, so adding a warning does not change it.
        /// </summary>
        public int SkippedLines { get; set; }
        public string SourceFormat { get; set; }
        public string SourcePath { get; set; }
    }

    public class ScheduleLinkingReport
    {
        /// <summary>
        /// Plain settable counts. Nothing here keeps LinkedTasks plus UnlinkedTasks equal to
        /// TotalTasks, or the element counts in step, so the code that fills the report must do it.
        /// </summary>
        public int TotalTasks { get; set; }
        public int LinkedTasks { get; set; }
        public int UnlinkedTasks { get; set; }
        public int TotalElements { get; set; }
        public int LinkedElements { get; set; }
        public int UnlinkedElements { get; set; }
        public List<TaskElementLink> Links { get; set; } = new List<TaskElementLink>();
        public List<TemporalConflict> Conflicts { get; set; } = new List<TemporalConflict>();
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
