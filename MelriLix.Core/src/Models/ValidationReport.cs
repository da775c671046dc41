/*
 * Models for validation outcomes: each CheckResult records one named check, with its failing
 * elements as CheckDetail rows, and ValidationReport gathers the results for a file and derives
 * its totals and overall status from them on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Résultat d'une vérification individuelle.
    /// </summary>
    public class CheckResult
    {
        public string CheckId { get; set; }
        public string CheckName { get; set; }
        public bool IsValid { get; set; }
        public string Status { get; set; } // "OK" ou "KO"
        public string Message { get; set; }
        public List<CheckDetail> Details { get; set; } = new List<CheckDetail>();

        /// <summary>
        /// Sets IsValid and Status together so they agree; Details keeps its default empty list.
        /// </summary>
        public static CheckResult Ok(string checkId, string checkName, string message)
            => new CheckResult { CheckId = checkId, CheckName = checkName, IsValid = true, Status = "OK", Message = message };

        /// <summary>
        /// A null details argument becomes a new empty list, so Details is never null when built by
        /// either factory.
        /// </summary>
        public static CheckResult Ko(string checkId, string checkName, string message, List<CheckDetail> details = null)
            => new CheckResult { CheckId = checkId, CheckName = checkName, IsValid = false, Status = "KO", Message = message, Details = details ?? new List<CheckDetail>() };
    }

    /// <summary>
    /// Détail d'un élément non conforme.
    /// </summary>
    public class CheckDetail
    {
        public string ElementId { get; set; }
        public string ElementName { get; set; }
        public string Type { get; set; }
        public string Issue { get; set; }
        public string Level { get; set; }
        public string View { get; set; }
    }

    /// <summary>
    /// Rapport complet de validation IFC.
    /// </summary>
    public class ValidationReport
    {
        public string FilePath { get; set; }
        public List<CheckResult> Checks { get; set; } = new List<CheckResult>();

        /// <summary>
        /// These values are recomputed by LINQ on every access. With no checks, All returns true,
        /// so an empty report reads as fully valid with status OK.
        /// </summary>
        public int TotalChecks => Checks.Count;
        public int PassedChecks => Checks.Count(c => c.IsValid);
        public int FailedChecks => Checks.Count(c => !c.IsValid);
        public bool IsFullyValid => Checks.All(c => c.IsValid);
        public string OverallStatus => IsFullyValid ? "OK" : "KO";
    }
}
