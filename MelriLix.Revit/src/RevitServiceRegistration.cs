using Autodesk.Revit.DB;
using MelriLix.Core.Abstractions;
using MelriLix.Core.Licensing;
using MelriLix.Revit.Adapters;
using Microsoft.Extensions.DependencyInjection;

namespace MelriLix.Revit;

public static class RevitServiceRegistration
{
  /// <summary>
  /// Enregistre la lecture du document Revit actif. À appeler après AddIfc : la dernière
  /// IExtractorFactory enregistrée (RevitExtractorFactory) est celle que reçoit ModelService,
  /// et elle confie toujours les chemins .ifc à l'IfcExtractor.
  /// </summary>
  public static IServiceCollection AddRevit(this IServiceCollection services, Document document)
  {
    // Fabrique explicite : un enregistrement par type choisirait le constructeur sans document,
    // qui ne peut jamais extraire. Sans gestionnaire de licences, l'extraction est refusée.
    services.AddSingleton<IBimExtractor>(sp => new RevitExtractor(
      document,
      sp.GetRequiredService<ILogger>(),
      sp.GetService<ILicenseManager>()));
    services.AddSingleton<IExtractorFactory, RevitExtractorFactory>();
    services.AddSingleton<IRevitDocumentProvider>(new RevitDocumentProvider(document));

    return services;
  }
}
