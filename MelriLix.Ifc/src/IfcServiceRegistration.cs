/*
 * Registers the IFC extractor, extractor factory, validator and thermal extractor as singletons,
 * and returns the same collection so registration calls can be chained.
 */
using MelriLix.Core.Abstractions;
using MelriLix.Ifc.Adapters;
using Microsoft.Extensions.DependencyInjection;

namespace MelriLix.Ifc;

public static class IfcServiceRegistration
{
  public static IServiceCollection AddIfc(this IServiceCollection services)
  {
    services.AddSingleton<IBimExtractor, IfcExtractor>();
    services.AddSingleton<IExtractorFactory, IfcExtractorFactory>();
    services.AddSingleton<IIfcValidator, IfcValidator>();
    services.AddSingleton<IThermalDataExtractor, MelriLix.Ifc.Thermal.IfcThermalExtractor>();

    return services;
  }
}
