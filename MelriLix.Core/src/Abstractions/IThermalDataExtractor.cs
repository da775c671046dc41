using System.Collections.Generic;
using MelriLix.Core.Models;
using MelriLix.Core.Models.Thermal;

namespace MelriLix.Core.Abstractions
{
    /// <summary>
    /// Interface pour l'extraction des données thermiques BIM
    /// </summary>
    public interface IThermalDataExtractor
    {
        /// <summary>
        /// Extrait les données thermiques depuis des éléments BIM
        /// </summary>
        List<ThermalElementData> ExtractThermalData(List<BimElement> elements);

        /// <summary>
        /// Détecte si un élément est une enveloppe thermique
        /// </summary>
        bool IsEnvelopeElement(BimElement element);

        /// <summary>
        /// Calcule le volume chauffé total
        /// </summary>
        double ExtractHeatedVolume(List<BimElement> elements);
    }
}
