using System;
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// État passé du projet (instantané d'analyse) pour l'analyse des tendances.
    /// </summary>
    public class HistoricalData
    {
        public DateTime Date { get; set; }
        public List<BimElement> Elements { get; set; } = new List<BimElement>();
        public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Anomalie détectée sur un élément (valeur statistiquement aberrante, etc.).
    /// </summary>
    public class Anomaly
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string ElementId { get; set; }
        public string Category { get; set; }
        /// <summary>Gravité de 0 à 1.</summary>
        public double Severity { get; set; }
    }

    /// <summary>
    /// Recommandation issue de l'analyse du projet.
    /// </summary>
    public class Recommendation
    {
        public Priority Priority { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Action { get; set; }
    }
}
