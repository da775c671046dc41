using System.Threading;
using System.Threading.Tasks;
using MelriLix.Core.Models;

namespace MelriLix.Core.Abstractions
{
    /// <summary>
    /// Gateway vers le moteur de calcul.
    /// </summary>
    public interface IComputeGateway
    {
        /// <summary>
        /// Envoie une requête de calcul au serveur et retourne le résultat.
        /// </summary>
        /// <param name="operation">Nom de l'opération (ex: "ComputeScore")</param>
        /// <param name="inputJson">Payload JSON d'entrée pour le calcul</param>
        /// <param name="featureToken">Token de feature (null si feature non requise)</param>
        /// <param name="cancellationToken">Token d'annulation</param>
        /// <returns>Résultat du calcul (JSON payload inclus)</returns>
        Task<ComputeRunResult> RunAsync(string operation, string inputJson, string featureToken = null, CancellationToken cancellationToken = default);
    }
}
