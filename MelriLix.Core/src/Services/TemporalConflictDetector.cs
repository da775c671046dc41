/*
 * Finds pairs of schedule tasks on the same level whose date ranges overlap and whose disciplines
 * differ, and rates each pair by the length of the overlap. DetectConflicts groups tasks by level
 * and compares every pair within a group. For each overlapping pair it records the overlap window,
 * rates it with ComputeSeverity, and finally sorts the list by SeverityOrder.
 */
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using System;
using System.Collections.Generic;

namespace MelriLix.Core.Services
{
    public class TemporalConflictDetector : ITemporalConflictDetector
    {
        private readonly ILogger _logger;

        public TemporalConflictDetector(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public List<TemporalConflict> DetectConflicts(List<ScheduleTask> tasks, ScheduleLinkingReport linkingReport)
        {
            if (tasks == null) throw new ArgumentNullException(nameof(tasks));

            var conflicts = new List<TemporalConflict>();

            // Group tasks by level
            var tasksByLevel = new Dictionary<string, List<ScheduleTask>>(StringComparer.OrdinalIgnoreCase);
            foreach (var task in tasks)
            {
                string level = task.Level ?? "";
                // Tasks without a level never take part in a comparison. Levels that differ only
                // in case share one group.
                if (string.IsNullOrEmpty(level)) continue;
                if (!tasksByLevel.ContainsKey(level))
                    tasksByLevel[level] = new List<ScheduleTask>();
                tasksByLevel[level].Add(task);
            }

            foreach (var kvp in tasksByLevel)
            {
                string level = kvp.Key;
                var levelTasks = kvp.Value;

                // Compare pairs of tasks on the same level
                for (int i = 0; i < levelTasks.Count - 1; i++)
                {
                    for (int j = i + 1; j < levelTasks.Count; j++)
                    {
                        var taskA = levelTasks[i];
                        var taskB = levelTasks[j];

                        // Skip if same discipline
                        if (AreSameDiscipline(taskA.Discipline, taskB.Discipline)) continue;

                        // Check date overlap
                        DateTime overlapStart = taskA.StartDate > taskB.StartDate ? taskA.StartDate : taskB.StartDate;
                        // The overlap runs from the later start to the earlier end. For A Mar
                        // 1–Mar 10 and B Mar 5–Mar 20 that is Mar 5–Mar 10, five days.
                        DateTime overlapEnd = taskA.EndDate < taskB.EndDate ? taskA.EndDate : taskB.EndDate;

                        // Ranges that only touch, such as A ending exactly when B starts, have
                        // zero length and are skipped, as are ranges that do not overlap at all.
                        if (overlapStart >= overlapEnd) continue;

                        TimeSpan overlapDuration = overlapEnd - overlapStart;
                        string severity = ComputeSeverity(overlapDuration);

                        // The description rounds days up, so a 12-hour overlap reads as 1 day even
                        // though its severity is Low.
                        conflicts.Add(new TemporalConflict
                        {
                            TaskIdA = taskA.TaskId,
                            TaskNameA = taskA.Name,
                            TaskIdB = taskB.TaskId,
                            TaskNameB = taskB.Name,
                            Level = level,
                            OverlapStart = overlapStart,
                            OverlapEnd = overlapEnd,
                            Severity = severity,
                            Description = $"Conflit entre '{taskA.Name}' ({taskA.Discipline ?? "?"}) et '{taskB.Name}' ({taskB.Discipline ?? "?"}) au niveau '{level}' — chevauchement de {(int)Math.Ceiling(overlapDuration.TotalDays)} jour(s)."
                        });
                    }
                }
            }

            // Sort by severity (High first)
            conflicts.Sort((a, b) =>
            {
                // Negating the comparison orders the list High, Medium, Low, then unknown values.
                // List.Sort is not stable, so conflicts of equal severity may not keep the order
                // in which they were found.
                int sevCompare = SeverityOrder(a.Severity).CompareTo(SeverityOrder(b.Severity));
                return sevCompare * -1; // High first
            });

            _logger.Info($"Détection conflits temporels : {conflicts.Count} conflit(s) détecté(s) sur {tasksByLevel.Count} niveau(x)");

            return conflicts;
        }

        private bool AreSameDiscipline(string disciplineA, string disciplineB)
        {
            // A missing discipline on either side counts as different, so such pairs are always
            // checked for overlap. Names are trimmed and compared case-insensitively, so " HVAC"
            // equals "hvac".
            if (string.IsNullOrEmpty(disciplineA) || string.IsNullOrEmpty(disciplineB)) return false;
            return string.Equals(disciplineA.Trim(), disciplineB.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private string ComputeSeverity(TimeSpan overlapDuration)
        {
            // An overlap longer than 7 days is High, 1 to 7 days is Medium, and anything under one
            // day is Low. Exactly 7 days is therefore Medium.
            if (overlapDuration.TotalDays > 7)
                return "High";
            if (overlapDuration.TotalDays >= 1)
                return "Medium";
            return "Low";
        }

        private int SeverityOrder(string severity)
        {
            switch (severity)
            {
                case "High": return 3;
                case "Medium": return 2;
                case "Low": return 1;
                // Any string other than the three known severities ranks 0, below Low, so it sorts
                // last.
                default: return 0;
            }
        }
    }
}
