/*
 * Routes both chiffrage operations through SecuredFeatureExecutor under the "Chiffrage" feature,
 * handing it a count and a closure over the inner service call. BuildBordereau passes the element
 * count, or zero for a null list, while Export always passes zero.
 */
using System.Collections.Generic;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Services.Security;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Décorateur d'application pour IChiffrageExportService :
    /// applique le contrôle de feature et l'audit sur chaque appel.
    /// </summary>
    public class SecuredChiffrageExportService : IChiffrageExportService
    {
        public const string FeatureName = "Chiffrage";

        private readonly IChiffrageExportService   _inner;
        private readonly SecuredFeatureExecutor    _executor;

        /// <summary>
        /// Arguments are stored without null checks, so a null inner service or executor fails only
        /// when a method runs.
        /// </summary>
        public SecuredChiffrageExportService(IChiffrageExportService inner, SecuredFeatureExecutor executor)
        {
            _inner    = inner;
            _executor = executor;
        }

        public BordereauReport BuildBordereau(
            List<BimElement>            elements,
            List<RevitParameterMapping> mappingRules,
            string                      modelPath)
        {
            int count = elements?.Count ?? 0;
            return _executor.Execute(FeatureName, count, () =>
                _inner.BuildBordereau(elements, mappingRules, modelPath));
        }

        public ChiffrageExportResult Export(BordereauReport bordereau, string outputPath, ChiffrageFormat format)
        {
            // The inner call is wrapped in a closure, so it runs only if the executor invokes it;
            // the executor's return value is what the caller receives.
            return _executor.Execute(FeatureName, 0, () =>
                _inner.Export(bordereau, outputPath, format));
        }
    }
}
