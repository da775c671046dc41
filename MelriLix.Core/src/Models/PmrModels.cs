using System;
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    /// <summary>Résultat d'un contrôle d'accessibilité PMR.</summary>
    public class PmrCheckResult
    {
        public PmrCheckType CheckType { get; set; }
        public string CheckName { get; set; }            // "Largeur portes", "Cercles de rotation", etc.
        public bool IsCompliant { get; set; }             // Tout passe ?
        public int TotalChecked { get; set; }            // Nombre d'éléments vérifiés
        public int CompliantCount { get; set; }          // Nombre conformes
        public int NonCompliantCount { get; set; }       // Nombre non conformes
        /// <summary>
        /// Example: 18 of 20 doors compliant gives 0.9. Scale is 0-1, not 0-100.
        /// </summary>
        public double ComplianceRate { get; set; }       // 0.0 - 1.0
        public List<PmrCheckDetail> Details { get; set; } = new List<PmrCheckDetail>();
        public string Message { get; set; }              // Résumé humain
    }

    public enum PmrCheckType
    {
        DoorPassageWidth,    // Largeur passage de porte ≥ 0,90m
        SanitaryRotationArea, // Surface disponible pour cercle ≥ 1,50m
        RampSlope,           // Pente rampe ≤ 5%
        ElevatorAccess,      // Accès ascenseur présent
        StaircaseWidth       // Largeur de cheminement
    }

    /// <summary>Détail d'un élément vérifié pour l'accessibilité.</summary>
    public class PmrCheckDetail
    {
        public string ElementId { get; set; }
        public string ElementName { get; set; }
        public string Category { get; set; }
        public string Level { get; set; }
        public PmrCheckType CheckType { get; set; }
        public double MeasuredValue { get; set; }        // Valeur mesurée
        public double ThresholdValue { get; set; }       // Seuil réglementaire
        /// <summary>
        /// Gives the unit of both MeasuredValue and ThresholdValue, which must share it for the
        /// comparison to hold.
        /// </summary>
        public string Unit { get; set; }                 // "m", "°", etc.
        public string Issue { get; set; }                // Description du problème
    }

    /// <summary>Seuils réglementaires PMR (France / EN 17210 / ERP).</summary>
    public static class PmrConstants
    {
        /// <summary>Largeur minimum de passage d'une porte : 0,90m.</summary>
        public const double MinDoorPassageWidth = 0.90;

        /// <summary>Diamètre minimum du cercle de rotation : 1,50m.</summary>
        public const double MinRotationDiameter = 1.50;

        /// <summary>Surface minimum pour un cercle de rotation (1,50m) : π × 0,75² ≈ 1,77 m².</summary>
        public static readonly double MinRotationArea = Math.PI * Math.Pow(MinRotationDiameter / 2, 2);

        /// <summary>Pente maximum d'une rampe : 5 % (1:20).</summary>
        public const double MaxRampSlope = 0.05;
    }
}
