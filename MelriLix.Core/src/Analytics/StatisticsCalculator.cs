/*
 * Computes descriptive counts for a list of BIM elements in three passes over the same list:
 * elements per category, a count of missing size or material data, and total area per category.
 * Type checks on the concrete element classes decide which properties are read, so each pass
 * covers a different set of types. The work is synchronous and returned as a completed task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Analytics
{
    /// <summary>
    /// Calculateur de statistiques descriptives pour les modèles BIM
    /// </summary>
    public class StatisticsCalculator : IStatisticsCalculator
    {
        /// <summary>
        /// Calcule les statistiques complètes d'un projet
        /// </summary>
        public Task<ProjectStatistics> CalculateStatisticsAsync(List<BimElement> elements)
        {
            // A null or empty list returns a fresh ProjectStatistics with its default values, so
            // TotalElements is not set.
            if (elements == null || elements.Count == 0)
                return Task.FromResult(new ProjectStatistics());

            var stats = new ProjectStatistics
            {
                TotalElements = elements.Count
            };

            // Elements by category
            foreach (var group in elements.GroupBy(e => e.Category ?? "Unknown"))
            {
                // GroupBy yields each category key once, so each dictionary entry is written one
                // time.
                stats.ElementsByCategory[group.Key] = group.Count();
            }

            // Missing parameters count: elements with no area and no volume, elements without material
            int missingParams = 0;

            // Each element can add up to two: one when neither area nor volume is positive, and
            // one when no material is found. For example, a 0.9 by 2.1 Door has area 1.89 but no
            // material check, so it adds one; an element of a type not listed below adds two.
            foreach (var element in elements)
            {
                double elementArea = 0;
                double elementVolume = 0;
                bool hasMaterial = false;

                if (element is Wall wall)
                {
                    elementArea = wall.Area;
                    elementVolume = wall.Volume;
                    hasMaterial = !string.IsNullOrEmpty(wall.Material);
                }
                else if (element is Floor floor)
                {
                    elementArea = floor.Area;
                    elementVolume = floor.Volume;
                    hasMaterial = !string.IsNullOrEmpty(floor.Material);
                }
                else if (element is Slab slab)
                {
                    elementArea = slab.Area;
                    elementVolume = slab.Volume;
                    hasMaterial = !string.IsNullOrEmpty(slab.Material);
                }
                else if (element is Column column)
                {
                    elementArea = column.Area;
                    elementVolume = column.Volume;
                    hasMaterial = !string.IsNullOrEmpty(column.Material);
                }
                else if (element is Roof roof)
                {
                    elementArea = roof.Area;
                    elementVolume = roof.Volume;
                    hasMaterial = !string.IsNullOrEmpty(roof.Material);
                }
                else if (element is Beam beam)
                {
                    // Beams leave area and volume at zero, so every Beam also adds one for size in
                    // the check below.
                    hasMaterial = !string.IsNullOrEmpty(beam.Material);
                }
                else if (element is Door door)
                {
                    // Doors never set hasMaterial, so every Door counts as missing a material.
                    elementArea = door.Width * door.Height;
                }
                else if (element is Window window)
                {
                    elementArea = window.Width * window.Height;
                    hasMaterial = !string.IsNullOrEmpty(window.Material);
                }

                // Size counts as present when either measure is positive, so a wall with area but
                // zero volume adds nothing here.
                if (elementArea <= 0 && elementVolume <= 0)
                    missingParams++;
                if (!hasMaterial)
                    missingParams++;
            }

            stats.MissingParameters = missingParams;

            // Total area by category
            foreach (var group in elements.GroupBy(e => e.Category ?? "Unknown"))
            {
                // These totals read only Wall, Floor, Slab, Column and Roof, so Door and Window
                // areas computed above are not included.
                double catArea = 0;
                foreach (var element in group)
                {
                    if (element is Wall w) { catArea += w.Area; }
                    else if (element is Floor f) { catArea += f.Area; }
                    else if (element is Slab s) { catArea += s.Area; }
                    else if (element is Column c) { catArea += c.Area; }
                    else if (element is Roof r) { catArea += r.Area; }
                }
                // Categories whose summed area is not positive get no entry rather than a zero.
                if (catArea > 0) stats.QuantitiesByCategory[group.Key] = catArea;
            }

            return Task.FromResult(stats);
        }
    }
}
