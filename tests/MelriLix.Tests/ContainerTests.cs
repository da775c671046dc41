using MelriLix.Bootstrapper;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Analytics;
using MelriLix.Core.Configuration;
using MelriLix.Core.Licensing;
using MelriLix.Core.Services;
using MelriLix.Ifc;
using Microsoft.Extensions.DependencyInjection;

namespace MelriLix.Tests;

public class ContainerTests
{
    /// <summary>The container as App.OnStartup builds it.</summary>
    public static ServiceProvider BuildProgramContainer() => new ServiceCollection().AddCoreServices().AddIfc().BuildServiceProvider();

    [Fact]
    public void TheProgramContainerResolvesEveryServiceTheMainViewModelTakes()
    {
        using var services = BuildProgramContainer();
        var required = new[]
        {
            // MainViewModel's constructor
            typeof(IRuleEngine), typeof(IExportService), typeof(IModelService), typeof(IIfcValidator), typeof(ILogger),
            typeof(ILicenseManager), typeof(IConfigurationManager), typeof(IElementValidationService), typeof(IQualityScoreService),
            typeof(IAnalysisSnapshotBuilder), typeof(AnalysisHistoryService), typeof(IBimCharterComplianceService),
            typeof(IModelHealthDashboardService), typeof(ISmartQuantityService), typeof(ICarbonEstimationService),
            typeof(IChiffrageExportService), typeof(IDataExploitationService), typeof(IAutoCorrectionService),
            typeof(IDynamoExportService), typeof(IPmrAccessibilityService), typeof(AnalyticsEngine), typeof(ISmartScoringService),
            typeof(IModelComparisonService), typeof(IBatchProcessingService), typeof(IQualityPredictionService),
            // App.Services lookups of its sub-view-models
            typeof(IRe2020CertifiedReportService), typeof(BcfExportService), typeof(IClashDetectionService),
            typeof(ClashBcfExportService), typeof(ClashExcelExportService), typeof(IFireSafetyService), typeof(IFireSafetyExportService),
            typeof(IConstructionPhasingService), typeof(IScheduleImportService), typeof(ITaskElementLinkingService),
            typeof(ITemporalConflictDetector), typeof(ScheduleExportService), typeof(IThermalDataExtractor),
            typeof(ThermalComplianceService), typeof(ThermalBridgeDetector), typeof(ThermalReportGenerator),
            typeof(MelriLix.Core.Telemetry.ITelemetryService), typeof(MelriLix.Core.Updates.UpdateCheckClient)
        };

        foreach (var type in required)
            Assert.True(services.GetService(type) != null, type.Name + " ne se résout pas");

        Assert.IsType<MelriLix.Ifc.Thermal.IfcThermalExtractor>(services.GetRequiredService<IThermalDataExtractor>());
    }
}
