using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MelriLix.Core.Models
{
    /// <summary>
    /// Mapping entre un paramètre Revit (ou calcul) et une ligne de BPU/Bordereau.
    /// La classe permet :
    /// a. D'extraire une quantité depuis un fichier Revit (modèle JSON / extraction)
    /// b. De l'affecter à un lot / poste CCTP
    /// c. D'ajouter un libellé métier + unité standard
    /// d. D'inclure optionnellement un prix unitaire pour estimation
    /// </summary>
    public class RevitParameterMapping
    {
        /// <summary>
        /// Nom exact du paramètre Revit source (ex : "Surface mur brut", "Longueur structurelle").
        /// </summary>
        [JsonProperty("revitParameter")]
        public string RevitParameter { get; set; }

        /// <summary>
        /// Catégorie Revit concernée (BuiltInCategory name). Null = toutes catégories.
        /// ex : OST_Walls, OST_Floors, OST_Windows, OST_StructuralFoundation, etc.
        /// </summary>
        [JsonProperty("category")]
        public string Category { get; set; }

        /// <summary>
        /// Filtre optionnel par nom de famille.
        /// </summary>
        [JsonProperty("familyFilter")]
        public string FamilyFilter { get; set; }

        /// <summary>
        /// Filtre optionnel par nom de type.
        /// ex : "Mur 20cm", "Dalle 25cm".
        /// </summary>
        [JsonProperty("typeFilter")]
        public string TypeFilter { get; set; }

        /// <summary>
        /// Code lot du bordereau cible
        /// ex : "2.1" (gros œuvre), "5.3" (menuiseries), "0.0" (global).
        /// </summary>
        [JsonProperty("lot")]
        public string Lot { get; set; }

        /// <summary>
        /// Libellé métier du poste dans le CCTP.
        /// ex : "Maconnerie générale", "Isolation murs",
        /// "Charpente métallique".
        /// </summary>
        [JsonProperty("posteCCTP")]
        public string PosteCCTP { get; set; }

        /// <summary>
        /// Libellé de la ligne de bordereau.
        /// </summary>
        [JsonProperty("label")]
        public string Label { get; set; }

        /// <summary>
        /// Unité de mesure du poste.
        /// ex : "m²", "m", "U", "forfait", "m³", "kg", "m²_shuttering".
        /// </summary>
        [JsonProperty("unit")]
        public string Unit { get; set; }

        /// <summary>
        /// Coefficient multiplicateur appliqué à la valeur extraite.
        /// Ex : 1.05 = +5%.
        /// </summary>
        [JsonProperty("coefficient")]
        public double Coefficient { get; set; } = 1.0;

        /// <summary>
        /// Mode de calcul appliqué aux éléments importés.
        /// </summary>
        [JsonProperty("quantityMode")]
        public QuantityMode QuantityMode { get; set; }

        /// <summary>
        /// Formule de calcul personnalisée (si QuantityMode = Formula).
        /// Supporte les paramètres Revit comme {Length}, {Area}, etc.
        /// </summary>
        [JsonProperty("formula")]
        public string Formula { get; set; }

        /// <summary>
        /// Prix unitaire indicatif en euros pour estimation.
        /// </summary>
        [JsonProperty("unitPrice")]
        public double? UnitPrice { get; set; }
    }
    /// <summary>
    /// Une ligne de bordereau issue des datas Revit.
    /// </summary>
    public class BordereauLine
    {
        /// <summary>
        /// The lot code, such as "2.1", is shared with RevitParameterMapping.Lot and
        /// BordereauLotSummary.LotCode, which is how lines are grouped by lot.
        /// </summary>
        [JsonProperty("lot")]
        public string Lot { get; set; }

        [JsonProperty("lotName")]
        public string LotName { get; set; }

        /// <summary>
        /// Poste CCTP du mapping (ex : "Maconnerie générale").
        /// </summary>
        [JsonProperty("posteCCTP")]
        public string PosteCCTP { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }

        /// <summary>
        /// The quantity is held in the line's Unit and has already been scaled by the mapping
        /// coefficient.
        /// </summary>
        [JsonProperty("quantity")]
        public double Quantity { get; set; }

        /// <summary>
        /// Prices are nullable so that a missing price is not taken as a zero-euro line. A null
        /// UnitPrice leaves the line out of any estimate.
        /// </summary>
        [JsonProperty("unitPrice")]
        public double? UnitPrice { get; set; }

        /// <summary>
        /// A total is only meaningful when UnitPrice is set. For example, 12.5 m² at 40 € gives 500
        /// €.
        /// </summary>
        [JsonProperty("totalPrice")]
        public double? TotalPrice { get; set; }

        /// <summary>
        /// Level, Family, Type and Material are the grouping keys of the line. Elements that differ
        /// in any of them belong on separate lines.
        /// </summary>
        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("family")]
        public string Family { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("material")]
        public string Material { get; set; }

        /// <summary>
        /// Nombre d'éléments Revit regroupés dans cette ligne.
        /// </summary>
        [JsonProperty("elementCount")]
        public int ElementCount { get; set; }

        /// <summary>
        /// Commentaire (source du mapping, formule appliquée...).
        /// </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// IDs des éléments.
        /// </summary>
        [JsonProperty("elementIds")]
        public List<string> ElementIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// Bordereau complet issu d'une extraction Revit.
    /// </summary>
    public class BordereauReport
    {
        /// <summary>
        /// This is the path of the model the report was extracted from.
        /// </summary>
        [JsonProperty("modelPath")]
        public string ModelPath { get; set; }

        [JsonProperty("lines")]
        public List<BordereauLine> Lines { get; set; } = new List<BordereauLine>();   

        [JsonProperty("lotSummaries")]
        public List<BordereauLotSummary> LotSummaries { get; set; } = new List<BordereauLotSummary>();

        [JsonProperty("warnings")]
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Catégories Revit présentes dans le modèle mais non mappées dans le BPU.
        /// Indique quels calculs ne seront pas inclus dans le bordereau.
        /// </summary>
        [JsonProperty("unmappedCategories")]
        public List<string> UnmappedCategories { get; set; } = new List<string>();

        /// <summary>
        /// Suggestions de mapping pour les catégories non mappées.
        /// </summary>
        [JsonProperty("unmappedSuggestions")]
        public List<UnmappedCategorySuggestion> UnmappedSuggestions { get; set; } = new List<UnmappedCategorySuggestion>();

        /// <summary>
        /// This is null when no line had a price, as opposed to zero, which means priced lines that
        /// add up to nothing.
        /// </summary>
        [JsonProperty("totalEstimate")]
        public double? TotalEstimate { get; set; }
    }

    /// <summary>
    /// Suggestion de mapping pour une catégorie Revit non encore mappée.
    /// </summary>
    public class UnmappedCategorySuggestion
    {
        /// <summary>
        /// This holds the same BuiltInCategory name as the entries in
        /// BordereauReport.UnmappedCategories.
        /// </summary>
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("elementCount")]
        public int ElementCount { get; set; }

        [JsonProperty("suggestedLot")]
        public string SuggestedLot { get; set; }

        [JsonProperty("suggestedLotName")]
        public string SuggestedLotName { get; set; }

        [JsonProperty("suggestedUnit")]
        public string SuggestedUnit { get; set; }

        [JsonProperty("suggestedParameter")]
        public string SuggestedParameter { get; set; }

        /// <summary>
        /// Confidence is free text. Only the three values shown are expected, but nothing enforces
        /// them.
        /// </summary>
        [JsonProperty("confidence")]
        public string Confidence { get; set; } // "high", "medium", "low"
    }

    /// <summary>
    /// Synthèse par lot.
    /// </summary>
    public class BordereauLotSummary
    {
        /// <summary>
        /// This is the key that lines are grouped under, matching BordereauLine.Lot.
        /// </summary>
        [JsonProperty("lotCode")]
        public string LotCode { get; set; }

        [JsonProperty("lotName")]
        public string LotName { get; set; }

        [JsonProperty("lineCount")]
        public int LineCount { get; set; }

        [JsonProperty("elementCount")]
        public int ElementCount { get; set; }

        /// <summary>
        /// This is null when no line in the lot had a price.
        /// </summary>
        [JsonProperty("subtotal")]
        public double? Subtotal { get; set; }
    }
}
