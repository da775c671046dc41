using System.Collections.Generic;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Union;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Résultat complet de l'analyse de sécurité incendie d'un modèle BIM.
    /// </summary>
    public class FireSafetyResult
    {
        /// <summary>Classification ERP (Établissement Recevant du Public).</summary>
        public string ErpCategory { get; set; }     // "ERP", "Bureau", "Industriel", "Logement"
        /// <summary>
        /// Free text kept apart from ErpCategory. Nothing links the two values.
        /// </summary>
        public string ErpClassification { get; set; } // "catégorie 1", "catégorie 2", etc.

        /// <summary>Résultats de conformité compartimentage (surfaces max).</summary>
        public List<CompartmentResult> CompartmentResults { get; set; } = new List<CompartmentResult>();

        /// <summary>Résultats de conformité des dégagements (distances sortie de secours).</summary>
        public List<EgressResult> EgressResults { get; set; } = new List<EgressResult>();

        /// <summary>Résultats de conformité des portes coupe-feu.</summary>
        public List<FireDoorResult> FireDoorResults { get; set; } = new List<FireDoorResult>();

        /// <summary>Couverture sprinkler en pourcentage [0-1].</summary>
        public double SprinklerCoverage { get; set; }

        /// <summary>Points critiques bloquants.</summary>
        public List<string> CriticalIssues { get; set; } = new List<string>();

        /// <summary>Recommandations non-bloquantes.</summary>
        public List<string> Recommendations { get; set; } = new List<string>();

        /// <summary>Taux de conformité global [0-1].</summary>
        public double GlobalComplianceRate { get; set; }

        /// <summary>Label de conformité globale.</summary>
        public string GlobalComplianceLabel { get; set; }
    }

    /// <summary>
    /// Résultat de conformité compartimentage pour un espace.
    /// </summary>
    public class CompartmentResult
    {
        public string CompartmentId { get; set; }
        public string CompartmentName { get; set; }
        public double Area { get; set; }              // Surface en m²
        /// <summary>
        /// Given in m², like Area, so IsCompliant can compare the two directly.
        /// </summary>
        public double MaxAllowedArea { get; set; }    // Surface max autorisée ERP
        public bool IsCompliant { get; set; }
        public List<string> Issues { get; set; } = new List<string>();
        /// <summary>
        /// Ratings are strings such as "REI 60", so comparing them needs parsing rather than string
        /// ordering.
        /// </summary>
        public string WallFireRating { get; set; }  // REI des murs de ce compartiment
        public string RequiredFireRating { get; set; } // REI requis par la norme
    }

    /// <summary>
    /// Résultat de conformité des dégagements.
    /// </summary>
    public class EgressResult
    {
        public string SpaceId { get; set; }
        public string SpaceName { get; set; }
        public int OccupantLoad { get; set; }       // Effectif
        public int ExitCount { get; set; }
        public int MinRequiredExits { get; set; }   // Minimum requis
        /// <summary>
        /// Distances and widths in this class are in metres.
        /// </summary>
        public double EgressWidth { get; set; } // Largeur dégagement en mètres
        public double MinRequiredWidth { get; set; } // Largeur min requise
        public double MaxEgressDistance { get; set; } // Distance max au plus proche sortie
        public double AllowedEgressDistance { get; set; } // Distance max autorisée
        public bool IsCompliant { get; set; }
        public List<string> Issues { get; set; } = new List<string>();
    }

    /// <summary>
    /// Résultat de conformité d'une porte coupe-feu.
    /// </summary>
    public class FireDoorResult
    {
        public string DoorId { get; set; }
        public string FireRating { get; set; }
        public string RequiredRating { get; set; }
        public bool IsCompliant { get; set; }
        public string Location { get; set; }
    }

    /// <summary>
    /// Règles de classification et de dimensionnement ERP.
    /// </summary>
    public class ErpClassificationRule
    {
        public string ErpType { get; set; }       // "ERP", "Bureau", "Industriel", "Logement"
        public double MaxAreaPerCompartment { get; set; }  // m² max autorisé
        public string RequiredWallRating { get; set; }     // REI 60, REI 120, etc.
        /// <summary>
        /// Door ratings use a duration notation that differs from the REI strings for walls.
        /// </summary>
        public string RequiredDoorRating { get; set; }     // ½h, 1h, 1½h, etc.
        public int MaxOccupantsPerExit { get; set; }       // Effectif max par sortie
    }
}
