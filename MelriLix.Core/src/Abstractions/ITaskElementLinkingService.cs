using System;
using System.Collections.Generic;
using MelriLix.Core.Models;

namespace MelriLix.Core.Abstractions
{
    /// <summary>
    /// Interface pour le service de liaison automatique tâches ↔ éléments BIM
    /// </summary>
    public interface ITaskElementLinkingService
    {
        /// <summary>
        /// Crée automatiquement les liens entre tâches et éléments
        /// </summary>
        ScheduleLinkingReport LinkAutomatically(
            List<ScheduleTask> tasks,
            List<BimElement> elements);

        /// <summary>
        /// Ajoute un lien manuel de l'utilisateur
        /// </summary>
        void AddManualLink(ScheduleLinkingReport report, string taskId, string elementId);

        /// <summary>
        /// Supprime un lien
        /// </summary>
        void RemoveManualLink(ScheduleLinkingReport report, string taskId, string elementId);

        /// <summary>
        /// Retourne tous les éléments actifs à une date donnée
        /// </summary>
        List<BimElement> GetElementsAtDate(
            ScheduleLinkingReport report,
            List<ScheduleTask> tasks,
            List<BimElement> elements,
            DateTime date);
    }
}
