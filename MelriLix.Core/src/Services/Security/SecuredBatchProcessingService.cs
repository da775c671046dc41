using System.Threading;
using System.Threading.Tasks;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;

namespace MelriLix.Core.Services.Security
{
    /// <summary>
    /// Décorateur sécurisé de <see cref="IBatchProcessingService"/>.
    /// Le traitement par lot est soumis à licence.
    /// </summary>
    public class SecuredBatchProcessingService : IBatchProcessingService
    {
        /// <summary>
        /// Identifiant de la fonctionnalité soumise à licence.
        /// </summary>
        public const string FeatureName = "BatchProcessing";

        private readonly IBatchProcessingService _inner;
        private readonly SecuredFeatureExecutor _executor;

        /// <summary>
        /// Crée le décorateur autour du service de traitement par lot.
        /// </summary>
        /// <param name="inner">Service réel.</param>
        /// <param name="executor">Vérificateur de licence.</param>
        public SecuredBatchProcessingService(IBatchProcessingService inner, SecuredFeatureExecutor executor)
        {
            // Arguments are not null-checked; a null executor fails on the first call.
            _inner = inner;
            _executor = executor;
        }

        /// <summary>
        /// Vérifie la licence <see cref="FeatureName"/> avant de déléguer
        /// le traitement du dossier au service interne.
        /// </summary>
        public Task<BatchProcessingResult> ProcessDirectoryAsync(
            string directoryPath,
            bool includeSubdirectories,
            CancellationToken cancellationToken,
            System.IProgress<BatchProgressInfo> progress)
        {
            // The call to the inner service is wrapped in a lambda so the executor can choose
            // whether to run it. The meaning of the 0 argument is defined by
            // SecuredFeatureExecutor.
            return _executor.ExecuteAsync(
                FeatureName,
                0,
                () => _inner.ProcessDirectoryAsync(directoryPath, includeSubdirectories, cancellationToken, progress));
        }
    }
}
