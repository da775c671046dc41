/*
 * Runs smart quantity extraction through SecuredFeatureExecutor under the "SmartQuantities"
 * feature. The executor gets the element count, or zero for a null list, and a closure over the
 * inner ExtractSmartQuantities call with its arguments unchanged.
 */
using System.Collections.Generic;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Services.Security;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Décorateur d'application pour ISmartQuantityService
    /// </summary>
    public class SecuredSmartQuantityService : ISmartQuantityService
    {
        public const string FeatureName = "SmartQuantities";

        private readonly ISmartQuantityService     _inner;
        private readonly SecuredFeatureExecutor    _executor;

        public SecuredSmartQuantityService(
            ISmartQuantityService      inner,
            SecuredFeatureExecutor     executor)
        {
            // Dependencies are stored without null checks, so a null one fails at the first call.
            _inner    = inner;
            _executor = executor;
        }

        public SmartQuantityReport ExtractSmartQuantities(
            List<BimElement>          elements,
            List<QuantityMappingRule> mappingRules,
            string                    modelPath)
        {
            int count = elements?.Count ?? 0;
            return _executor.Execute(FeatureName, count, () =>
                _inner.ExtractSmartQuantities(elements, mappingRules, modelPath));
        }
    }
}
