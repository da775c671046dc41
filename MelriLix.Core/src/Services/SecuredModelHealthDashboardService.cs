/*
 * Sends dashboard building through SecuredFeatureExecutor under the "Dashboard" feature. The inner
 * BuildDashboard call is deferred into a closure that receives all five arguments unchanged. The
 * count given to the executor is the number of elements, or zero when the list is null.
 */
using System.Collections.Generic;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;
using MelriLix.Core.Services.Security;

namespace MelriLix.Core.Services
{
    /// <summary>
    /// Décorateur d'application pour IModelHealthDashboardService
    /// </summary>
    public class SecuredModelHealthDashboardService : IModelHealthDashboardService
    {
        public const string FeatureName = "Dashboard";

        private readonly IModelHealthDashboardService _inner;
        private readonly SecuredFeatureExecutor       _executor;

        public SecuredModelHealthDashboardService(
            IModelHealthDashboardService inner,
            SecuredFeatureExecutor       executor)
        {
            // Dependencies are stored without null checks, so a null one fails at the first call.
            _inner    = inner;
            _executor = executor;
        }

        public ModelHealthDashboard BuildDashboard(
            List<BimElement>      elements,
            ValidationReport      validationReport,
            List<RuleResult>      ruleResults,
            CharterComplianceReport charterReport,
            string                modelPath)
        {
            int count = elements?.Count ?? 0;
            return _executor.Execute(FeatureName, count, () =>
                _inner.BuildDashboard(elements, validationReport, ruleResults, charterReport, modelPath));
        }
    }
}
