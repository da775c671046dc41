using System.Collections.Generic;
using System.Threading.Tasks;
using MelriLix.Core.Models;

namespace MelriLix.Core.Abstractions
{
    /// <summary>
    /// Interface pour l'analyseur de tendances
    /// </summary>
    public interface ITrendAnalyzer
    {
        /// <summary>
        /// Analyse les tendances sur plusieurs itérations de modèle
        /// </summary>
        Task<List<Trend>> AnalyzeTrendsAsync(
            List<HistoricalData> historicalData,
            List<BimElement> currentData);
    }
}
