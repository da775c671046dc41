using System.Collections.Generic;
using System.Threading.Tasks;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Abstractions
{
    /// <summary>
    /// Server-side counterparts of rule evaluation, charter compliance and quality scoring.
    /// ComputeScoreAsync takes the same inputs as the first IQualityScoreService.Compute overload.
    /// </summary>
    public interface IServerComputeService
    {
        /// <summary>
        /// Évalue les jeux de règles demandés sur les éléments.
        /// </summary>
        Task<List<RuleResult>> EvaluateRulesAsync(
            List<BimElement> elements,
            List<string> ruleSetIds);

        /// <summary>
        /// Calcule la conformité à la charte.
        /// </summary>
        Task<CharterComputeResult> ComputeCharterAsync(
            List<BimElement> elements,
            CharterComputeConfig config);

        /// <summary>
        /// Calcule le score qualité.
        /// </summary>
        Task<ScoreComputeResult> ComputeScoreAsync(
            int totalElements,
            List<RuleResult> ruleResults);
    }
}
