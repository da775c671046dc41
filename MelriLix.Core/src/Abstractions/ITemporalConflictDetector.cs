using System.Collections.Generic;
using MelriLix.Core.Models;

namespace MelriLix.Core.Abstractions
{
    /// <summary>
    /// Interface pour le service de détection de conflits temporels (logistique)
    /// </summary>
    public interface ITemporalConflictDetector
    {
        /// <summary>
        /// Détecte les conflits temporels de logistique
        /// </summary>
        List<TemporalConflict> DetectConflicts(
            List<ScheduleTask> tasks,
            ScheduleLinkingReport linkingReport);
    }
}
