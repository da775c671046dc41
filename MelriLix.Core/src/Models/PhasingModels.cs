/*
 * Data shapes for construction phasing: PhasingOptions carries the chosen strategy and an optional
 * step cap, and PhasingReport holds ordered PhasingStep entries, each listing element ids, next to
 * an ElementIndex keyed by the same kind of string id. PhasingStepSummary holds per-step counts, a
 * running total and progress figures.
 */
using System;
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    public enum PhasingStrategy
    {
        ByLevel,
        ByCategory,
        ByCategoryThenLevel,
        ByPhase
    }

    /// <summary>Options globales pour la génération d'un rapport de phasage.</summary>
    public class PhasingOptions
    {
        public PhasingStrategy Strategy { get; set; } = PhasingStrategy.ByCategoryThenLevel;
        /// <summary>
        /// Nullable, so null stays distinct from any number, zero included.
        /// </summary>
        public int? MaxSteps { get; set; }
    }

    /// <summary>Rapport complet de phasage : liste ordonnées d'étapes.</summary>
    public class PhasingReport
    {
        public PhasingStrategy Strategy { get; set; }
        public int TotalElements { get; set; }
        public List<PhasingStep> Steps { get; set; } = new List<PhasingStep>();
        /// <summary>
        /// Starts empty, with string keys of the same type as PhasingStep.ElementIds;
        /// Dictionary.Add throws on a duplicate key.
        /// </summary>
        public Dictionary<string, BimElement> ElementIndex { get; set; } = new Dictionary<string, BimElement>();
    }

    /// <summary>Une étape de construction avec ses éléments.</summary>
    public class PhasingStep
    {
        public int Index { get; set; }
        public string Label { get; set; }
        public List<string> ElementIds { get; set; } = new List<string>();
    }

    /// <summary>Résumé d'une étape avec métriques.</summary>
    public class PhasingStepSummary
    {
        public int StepIndex { get; set; }
        public string Label { get; set; }
        public int ElementCount { get; set; }
        public int CumulativeCount { get; set; }
        public double ProgressPercent { get; set; }
        public Dictionary<string, int> CategoryBreakdown { get; set; } = new Dictionary<string, int>();
    }
}
