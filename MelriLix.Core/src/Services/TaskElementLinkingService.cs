/*
 * Links schedule tasks to model elements and answers which elements belong to the work that has
 * started by a given date. LinkAutomatically indexes elements by category and level, matches each
 * task's categories against that index (by level as well when the task has one), and returns a
 * report holding the links, warnings and counts. AddManualLink and RemoveManualLink edit that
 * report's Links list in place. GetElementsAtDate reads the same list together with the task and
 * element lists. The report is the shared state, so the date query sees only the links present
 * when it is called.
 */
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriLix.Core.Services
{
    public class TaskElementLinkingService : ITaskElementLinkingService
    {
        private readonly ILogger _logger;

        public TaskElementLinkingService(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public ScheduleLinkingReport LinkAutomatically(List<ScheduleTask> tasks, List<BimElement> elements)
        {
            if (tasks == null) throw new ArgumentNullException(nameof(tasks));
            if (elements == null) throw new ArgumentNullException(nameof(elements));

            var report = new ScheduleLinkingReport
            {
                TotalTasks = tasks.Count,
                TotalElements = elements.Count
            };

            // Index elements by Category|Level
            var elementsByCategoryLevel = new Dictionary<string, List<BimElement>>(StringComparer.OrdinalIgnoreCase);
            // Elements without an Id are skipped here, so they are never linked. A null Category
            // or Level becomes empty, so Category "Walls" with a null Level gets key "Walls|". The
            // dictionary ignores case, so "walls|L1" and "Walls|l1" share one bucket.
            foreach (var element in elements)
            {
                if (string.IsNullOrEmpty(element.Id)) continue;
                string category = element.Category ?? "";
                string level = element.Level ?? "";
                string key = category + "|" + level;
                if (!elementsByCategoryLevel.ContainsKey(key))
                    elementsByCategoryLevel[key] = new List<BimElement>();
                elementsByCategoryLevel[key].Add(element);
            }

            // These are sets rather than counters, so a task or element reached several times
            // counts once. Links itself can still hold a repeated task-element pair, for example
            // when a task lists the same category twice.
            var linkedTaskIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var linkedElementIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var task in tasks)
            {
                // A task without categories gets a warning and is never added to linkedTaskIds, so
                // it counts as unlinked.
                if (task.LinkedCategories == null || task.LinkedCategories.Count == 0)
                {
                    report.Warnings.Add($"Tâche '{task.Name}' ({task.TaskId}) : aucune catégorie associée, liaison impossible.");
                    continue;
                }

                bool taskWasLinked = false;

                foreach (var category in task.LinkedCategories)
                {
                    // With a level, only the exact "category|level" bucket is looked up. A task
                    // with category "Walls" on level "L1" matches elements keyed "Walls|L1" but
                    // not "Walls|", which holds elements that have no level.
                    if (!string.IsNullOrEmpty(task.Level))
                    {
                        // Match by category + level
                        string key = category + "|" + task.Level;
                        if (elementsByCategoryLevel.TryGetValue(key, out var matchedElements))
                        {
                            foreach (var element in matchedElements)
                            {
                                report.Links.Add(new TaskElementLink
                                {
                                    TaskId = task.TaskId,
                                    ElementId = element.Id,
                                    Source = LinkSource.Automatic
                                });
                                linkedElementIds.Add(element.Id);
                                taskWasLinked = true;
                            }
                        }
                    }
                    else
                    {
                        // No level on task: link by category only
                        foreach (var kvp in elementsByCategoryLevel)
                        {
                            // The prefix "category|" selects every level of that category,
                            // including elements with no level. The trailing separator keeps
                            // category "Wall" from matching key "Walls|L1".
                            if (kvp.Key.StartsWith(category + "|", StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (var element in kvp.Value)
                                {
                                    report.Links.Add(new TaskElementLink
                                    {
                                        TaskId = task.TaskId,
                                        ElementId = element.Id,
                                        Source = LinkSource.Automatic
                                    });
                                    linkedElementIds.Add(element.Id);
                                    taskWasLinked = true;
                                }
                            }
                        }
                    }
                }

                if (taskWasLinked)
                {
                    linkedTaskIds.Add(task.TaskId);
                }
                else
                {
                    report.Warnings.Add($"Tâche '{task.Name}' ({task.TaskId}) : aucun élément correspondant trouvé (catégories: {string.Join(", ", task.LinkedCategories)}, niveau: {task.Level ?? "tous"}).");
                }
            }

            report.LinkedTasks = linkedTaskIds.Count;
            report.UnlinkedTasks = tasks.Count - linkedTaskIds.Count;
            report.LinkedElements = linkedElementIds.Count;
            // The subtraction starts from the elements that have an Id, matching the index built
            // above, whereas TotalElements also counts elements without one.
            report.UnlinkedElements = elements.Count(e => !string.IsNullOrEmpty(e.Id)) - linkedElementIds.Count;

            _logger.Info($"Liaison automatique : {report.LinkedTasks}/{report.TotalTasks} tâches liées, {report.LinkedElements}/{report.TotalElements} éléments liés, {report.Links.Count} liaison(s)");

            return report;
        }

        public void AddManualLink(ScheduleLinkingReport report, string taskId, string elementId)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            if (string.IsNullOrEmpty(taskId)) throw new ArgumentException("taskId ne peut pas être vide.", nameof(taskId));
            if (string.IsNullOrEmpty(elementId)) throw new ArgumentException("elementId ne peut pas être vide.", nameof(elementId));

            // The duplicate check ignores case and Source. A pair already linked automatically is
            // therefore not added again as Manual, and RemoveManualLink cannot remove it
            // afterwards.
            bool exists = report.Links.Any(l => string.Equals(l.TaskId, taskId, StringComparison.OrdinalIgnoreCase)
                                               && string.Equals(l.ElementId, elementId, StringComparison.OrdinalIgnoreCase));
            if (exists) return;

            report.Links.Add(new TaskElementLink
            {
                TaskId = taskId,
                ElementId = elementId,
                Source = LinkSource.Manual
            });

            _logger.Info($"Liaison manuelle ajoutée : tâche={taskId}, élément={elementId}");
        }

        public void RemoveManualLink(ScheduleLinkingReport report, string taskId, string elementId)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));

            // Only a link marked Manual is removed, and only the first match. Automatic links for
            // the same pair stay in the report.
            var linkToRemove = report.Links.FirstOrDefault(l =>
                l.Source == LinkSource.Manual
                && string.Equals(l.TaskId, taskId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(l.ElementId, elementId, StringComparison.OrdinalIgnoreCase));

            if (linkToRemove != null)
            {
                report.Links.Remove(linkToRemove);
                _logger.Info($"Liaison manuelle supprimée : tâche={taskId}, élément={elementId}");
            }
        }

        /// <summary>
        /// Returns the elements linked, in the report, to any task that is running on the date or
        /// has ended by it. They come back in the order of the elements list, each at most once.
        /// </summary>
        public List<BimElement> GetElementsAtDate(ScheduleLinkingReport report, List<ScheduleTask> tasks, List<BimElement> elements, DateTime date)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            if (tasks == null) throw new ArgumentNullException(nameof(tasks));
            if (elements == null) throw new ArgumentNullException(nameof(elements));

            // Find tasks scheduled for this date
            var activeTaskIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var task in tasks)
            {
                // Both bounds are inclusive, so a task from Mar 1 to Mar 10 is active on both of
                // those days. The comparison uses the full DateTime, so time of day matters.
                if (date >= task.StartDate && date <= task.EndDate)
                {
                    activeTaskIds.Add(task.TaskId);
                }
            }

            // Also include tasks that ended on or before this date (for "as-built" queries)
            var completedTaskIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var task in tasks)
            {
                // Together with the active set, this selects every task whose StartDate is on or
                // before the date, provided StartDate is not after EndDate. As a result, elements
                // of started work stay in the result after the task finishes.
                if (date >= task.EndDate)
                {
                    completedTaskIds.Add(task.TaskId);
                }
            }

            // Find linked element IDs
            var linkedElementIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var link in report.Links)
            {
                if (activeTaskIds.Contains(link.TaskId) || completedTaskIds.Contains(link.TaskId))
                {
                    linkedElementIds.Add(link.ElementId);
                }
            }

            // Return matching elements
            var result = new List<BimElement>();
            foreach (var element in elements)
            {
                // The output is built by filtering the elements list, so a linked id that names no
                // element in that list is left out.
                if (!string.IsNullOrEmpty(element.Id) && linkedElementIds.Contains(element.Id))
                {
                    result.Add(element);
                }
            }

            return result;
        }
    }
}
